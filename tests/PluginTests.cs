/*
 * Tests through the plug-in as the loader joins it: a fresh stand-in world, Awake, then the
 * patched host methods or DevHarness commands, and OnDestroy at the end.
 */
using System;
using System.IO;
using System.Reflection;
using DispenserEverywhere.Core;
using DispenserEverywhere.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DispenserEverywhere.Tests
{
    public sealed class PluginTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "de-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Plugin _plugin;
        private readonly PlanetFactory _factory;

        public PluginTests()
        {
            _factory = StandInWorld.Build(_dir);
            Program.WriteDevSettings(_dir);
            _plugin = new Plugin();
            Program.Call(_plugin, "Awake");
        }

        public void Dispose()
        {
            Program.Call(_plugin, "OnDestroy");
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private static string Run(string line) =>
            (string)typeof(Dev.DevHarness).GetMethod("Execute", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { line });

        [Fact]
        public void Start_WritesConfig_InstallsPatches_AndOnDestroyRemovesThem()
        {
            MethodInfo pick = typeof(PlanetFactory).GetMethod("PickFromStorage");
            Assert.Contains("AllowBigMiner = False", File.ReadAllText(Path.Combine(_dir, "config", Plugin.Guid + ".cfg")));
            Assert.Single(HarmonyLib.Harmony.GetPatchInfo(pick).Prefixes);
            Program.Call(_plugin, "OnDestroy");
            Assert.Equal(0, HarmonyLib.Harmony.GetPatchInfo(pick)?.Prefixes.Count ?? 0);
            Program.Call(_plugin, "Awake");
        }

        [Fact]
        public void Placement_OnAssembler_LinksVirtualStorage_AndIsRefusedWhenForceIsOff()
        {
            Run("spawn 2303 14 1");
            Assert.StartsWith("SIMPLACE OK", Run("simplace 1"));
            int storage = _factory.entityPool[1].storageId;
            Assert.True(storage > 0);
            Assert.Equal(storage, _factory.transport.dispenserPool[1].storageId);

            Run("spawn 2303 30 1");
            ModConfig.ForcePlacementOk.Value = false;
            Assert.StartsWith("SIMPLACE FAIL", Run("simplace 3"));
        }

        [Fact]
        public void HiddenDispenser_GetsFullEnergy_ButAnEqualIdOnAnotherPlanetKeepsItsOwn()
        {
            Run("spawn 2303 14 1");
            Run("simplace 1");
            for (int i = 0; i < 3; i++) Program.Call(_plugin, "Update");
            int hidden = HiddenDispensers.HiddenEntityForHost(_factory, 1);
            Assert.True(hidden > 0);
            DispenserComponent hiddenDisp = _factory.transport.dispenserPool[_factory.entityPool[hidden].dispenserId];

            PlanetFactory other = StandInWorld.AddPlanet(2);
            var e = new EntityData { protoId = 2107, modelIndex = (short)LDB.items.Select(2107).ModelIndex, pos = new UnityEngine.Vector3(0, 201, 0) };
            while (other.transport.dispenserCursor <= hiddenDisp.id) other.AddEntityDataWithComponents(e, 0);
            DispenserComponent plain = other.transport.dispenserPool[hiddenDisp.id];

            hiddenDisp.SetPCState(8000);
            plain.SetPCState(8000);
            Assert.Equal(hiddenDisp.energyMax, hiddenDisp.energyPerTick);
            Assert.Equal(8000, plain.energyPerTick);
            Assert.Contains("guid=" + MultipleDeliveryBridge.PluginGuid, Run("mdinfo"));
        }
    }
}

/*
 * Tests through the plug-in as the loader joins it: a fresh stand-in world, Awake, then the
 * patched host methods or DevHarness commands, and OnDestroy at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DispenserEverywhere.Core;
using DispenserEverywhere.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DispenserEverywhere.Tests
{
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's config and save files apart; Dispose removes
        /// the whole folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "de-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Plugin _plugin;
        private readonly PlanetFactory _factory;

        public PluginTests()
        {
            _factory = StandInWorld.Build(_dir);
            Program.WriteDevSettings(_dir);
            // A fresh process starts with these caches empty: the bridge's plug-in lookup and the
            // tech registration.
            typeof(MultipleDeliveryBridge).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            typeof(FlightControlTech).GetProperty("RegisteredId", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
            typeof(FlightControlTech).GetField("_nextAttemptTime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
            _plugin = new Plugin();
            // After Awake the patches are in place for every test; Start_WritesConfig checks for
            // the prefix on PickFromStorage right after this.
            Program.Call(_plugin, "Awake");
        }

        public void Dispose()
        {
            _factory.Free();
            Program.Call(_plugin, "OnDestroy");
            // Only an IOException, such as a file still held open, is swallowed; any other failure
            // to delete still fails the test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Execute is private and static, so it is invoked through reflection; an exception inside
        /// a command reaches the test wrapped in a TargetInvocationException.
        /// </summary>
        private static string Run(string line) =>
            (string)typeof(Dev.DevHarness).GetMethod("Execute", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { line });

        /// <summary>Frames as the example host runs them: game tick, then the plug-in's Update.</summary>
        private void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                // The tick is raised before the call, so the first frame of a test passes the
                // stored tick plus one, and the stored value keeps pace.
                GameMain.data.GameTick(++GameMain.gameTick);
                Program.Call(_plugin, "Update");
            }
        }

        /// <summary>
        /// Takes an entity id and follows that entity's dispenserId into the transport pool; Asm
        /// does the same for the assembler pool.
        /// </summary>
        private DispenserComponent Disp(int entityId) => _factory.transport.dispenserPool[_factory.entityPool[entityId].dispenserId];

        private AssemblerComponent Asm(int entityId) => _factory.factorySystem.assemblerPool[_factory.entityPool[entityId].assemblerId];

        [Fact]
        public void Start_WritesConfig_InstallsPatches_AndOnDestroyRemovesThem()
        {
            MethodInfo pick = typeof(PlanetFactory).GetMethod("PickFromStorage");
            // The file holds the defaults that Awake wrote; AllowBigMiner starts off, which
            // ConfigGates relies on when its first big-miner placement is refused.
            Assert.Contains("AllowBigMiner = False", File.ReadAllText(Path.Combine(_dir, "config", Plugin.Guid + ".cfg")));
            Assert.Single(HarmonyLib.Harmony.GetPatchInfo(pick).Prefixes);
            Program.Call(_plugin, "OnDestroy");
            // Harmony's GetPatchInfo gives null once a method has no patches left, hence the
            // fallback to a count of 0.
            Assert.Equal(0, HarmonyLib.Harmony.GetPatchInfo(pick)?.Prefixes.Count ?? 0);
            // Loading again leaves the plug-in in the state that Dispose expects, since Dispose
            // calls OnDestroy once more.
            Program.Call(_plugin, "Awake");
        }

        [Fact]
        public void Placement_OnAssembler_LinksVirtualStorage_AndIsRefusedWhenForceIsOff()
        {
            Run("spawn 2303 14 1");
            Assert.StartsWith("SIMPLACE OK", Run("simplace 1"));
            // The add-on tool's first preview records entity 1, the host, as its input object.
            Assert.Equal(1, GameMain.mainPlayer.controller.actionBuild.addonTool.buildPreviews[0].inputObjId);
            int storage = _factory.entityPool[1].storageId;
            Assert.True(storage > 0);
            // Dispenser 1, the one just placed, uses the same storage id as its host.
            Assert.Equal(storage, _factory.transport.dispenserPool[1].storageId);

            // With host 1 and its dispenser, entity 2, in place, this spawn becomes entity 3,
            // which the refused placement targets.
            Run("spawn 2303 30 1");
            ModConfig.ForcePlacementOk.Value = false;
            Assert.StartsWith("SIMPLACE FAIL", Run("simplace 3"));
        }

        [Fact]
        public void HiddenDispenser_GetsFullEnergy_ButAnEqualIdOnAnotherPlanetKeepsItsOwn()
        {
            Run("spawn 2303 14 1");
            Run("simplace 1");
            // The hidden dispenser is looked up only after these Updates, in which the plug-in is
            // expected to have made it.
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
            // Only the hidden dispenser's demand is replaced by its energyMax; the dispenser with
            // the same id on the other planet keeps the 8000 it was given, so the two are told
            // apart by planet and not by id alone.
            Assert.Equal(hiddenDisp.energyMax, hiddenDisp.energyPerTick);
            Assert.Equal(8000, plain.energyPerTick);
            Assert.Contains("guid=" + MultipleDeliveryBridge.PluginGuid, Run("mdinfo"));
        }
            [Fact]
        public void Link_AfterPrebuild_InEitherOrder_AndLinkfixRepairsACutLink()
        {
            // In the hd order the host prebuild is built first, so it becomes entity 1 and the
            // dispenser entity 2.
            Assert.Contains("linked=yes", Run("pbpair 2303 hd"));
            Assert.Equal(1, Disp(2).storage.entityId);
            // At another spot the prebuild ids 1 and 2 come again; the dispenser, built first,
            // must wait for its own host, not take the host that prebuild 1 became before.
            GameMain.mainPlayer.position = new UnityEngine.Vector3(0f, 0f, 200.2f);
            // The reply is read between the two builds: dispenser entity 3 exists but is not
            // linked yet; its host then becomes entity 4.
            Assert.Contains("中间态 dispenserEntity=3 linked=no", Run("pbpair 2303 dh"));
            Assert.Equal(4, Disp(3).storage.entityId);

            // Both the storage reference and its id are cleared, so linkfix has to rebuild the
            // link from nothing.
            Disp(3).storage = null;
            Disp(3).storageId = 0;
            Assert.Contains("=> True，linked=yes", Run("linkfix 3"));
            Assert.Equal(_factory.entityPool[4].storageId, Disp(3).storageId);
        }

        [Fact]
        public void PickAndInsert_ThroughAssemblerHost_UseItsCounters()
        {
            Run("spawn 2303 14 1");
            Run("simplace 1");
            Run("setproduced 1 1101 7");
            DispenserComponent d = Disp(2);
            // The precalc call only reports: the real pick right after it still finds all 7, and
            // only that pick empties produced[0].
            Assert.Equal(7, d.PickFromStoragePrecalc(1101, 10));
            Assert.Equal(7, _factory.PickFromStorage(1, 1101, 10, out _));
            Assert.Equal(0, Asm(1).produced[0]);

            // Recipe 1 takes 60 ticks at speed 1: a buffer of 180 / 60 + 1 = 4 batches.
            Assert.Equal(4, d.InsertIntoStoragePrecalc(1001, 10, false));
            Assert.Equal(4, _factory.InsertIntoStorage(1, 1001, 10, 0, out _, false));
            Assert.Equal(4, Asm(1).served[0]);
            // The four batches fill the buffer, so both a further precalc and a one-item insert
            // give 0.
            Assert.Equal(0, d.InsertIntoStoragePrecalc(1001, 10, false));
            Assert.Equal(0, _factory.InsertIntoStorage(1, 1001, 1, 0, out _, false));
        }

        [Fact]
        public void Delivery_MovesTheAssemblersProductIntoAStorage()
        {
            Assert.Contains("E2E SETUP OK host=1 store=3", Run("e2e"));
            Frames(5);
            // All 300 items sit in entity 3's storage and none remain counted as produced, so the
            // delivery moved them out of the assembler rather than copying them.
            Assert.Equal(300, _factory.factoryStorage.storagePool[_factory.entityPool[3].storageId].GetItemCount(1101));
            Assert.Equal(0, Asm(1).produced[0]);
        }

        [Fact]
        public void Removal_OfDispenserOrHost_ClearsTheLink()
        {
            Run("spawn 2303 14 1");
            Run("simplace 1");
            // v is kept from before the removals so that its id and its VirtualStorages entry can
            // still be checked once the host's storageId is 0.
            StorageComponent v = Disp(2).storage;
            // The hidden dispenser shares the storage: its removal leaves the cleanup to the last one.
            Frames(2);
            Run("hdisp remove 1");
            Run("del 2");
            Assert.Equal(0, _factory.entityPool[1].storageId);
            Assert.Null(_factory.factoryStorage.storagePool[v.id]);
            Assert.False(VirtualStorages.TryGetByStorage(v, out _));

            // FreeSlot gives the lowest free entity slot, so the dispenser placed again here is
            // entity 2, and deleting host 1 must clear its storage.
            Run("simplace 1");
            Run("del 1");
            Assert.Null(Disp(2).storage);
        }

        [Fact]
        public void Guess_RotatesThroughTheHostsRecipe_OnlyOnAnExplicitClick()
        {
            Run("spawn 2303 14 2");
            Run("simplace 1");
            Run("setdisp 2 0 1");
            // The third setdisp argument sets the mode shown in the reply, 1 giving Supply here
            // and 2 giving Demand below; each guess steps to the next candidate, wrapping from
            // 1103 back to 1102.
            Assert.EndsWith("0 → 1102 mode=Supply hostKind=None", Run("guess 2"));
            Assert.Contains("1102 → 1103", Run("guess 2"));
            Assert.Contains("1103 → 1102", Run("guess 2"));
            // Calling GuessFilter directly and pressing the inspector's button each take one more
            // step, 1103 to 1102 and back to 1103.
            Disp(2).GuessFilter(_factory);
            Assert.Equal(1102, Disp(2).filter);
            new UIControlPanelDispenserInspector { dispenserId = Disp(2).id, factory = _factory, transport = _factory.transport }.OnGuessFilterButtonClick(0);
            Assert.Equal(1103, Disp(2).filter);

            Run("setdisp 2 0 2");
            Assert.Contains("0 → 1101 mode=Demand", Run("guessbtn 2"));
            // Asked about the host, entity 1, the guess returns the harness's refusal text.
            Assert.Equal("实体 1 不是配送器", Run("guess 1"));
        }

        [Fact]
        public void HiddenDispenser_FollowsTheRecipe_AndGoesWithThePhysicalOne()
        {
            Run("spawn 2303 14 1");
            Run("simplace 1");
            Frames(2);
            int hidden = HiddenDispensers.HiddenEntityForHost(_factory, 1);
            Assert.Equal(1101, Disp(hidden).filter);
            // CreateEntityDisplayComponents would have set modelId to the entity id, so 0 shows
            // that the hidden dispenser never got a display model.
            Assert.Equal(0, _factory.entityPool[hidden].modelId);

            // The game's own recipe paths: the window's picker, a settings paste, a prebuild's parameters.
            UIAssemblerWindow win = UIRoot.instance.uiGame.assemblerWindow;
            win.factory = _factory;
            win.factorySystem = _factory.factorySystem;
            win.assemblerId = _factory.entityPool[1].assemblerId;
            // Recipe 2 moves the hidden filter to 1102, recipe 1 moves it back to 1101 and the
            // prebuild parameters give recipe 2 again; the alternation makes each path show a real
            // change.
            win.OnRecipePickerReturn(LDB.recipes.Select(2));
            Frames(1);
            Assert.Equal(1102, Disp(hidden).filter);
            new BuildingParameters { recipeId = 1 }.PasteToFactoryObject(1, _factory);
            Frames(1);
            Assert.Equal(1101, Disp(hidden).filter);
            BuildingParameters.ApplyPrebuildParametersToEntity(1, 2, 0, _factory);
            Frames(1);
            Assert.Equal(1102, Disp(hidden).filter);

            // A hidden dispenser deleted while the plug-in was off is made again on a sync.
            ModConfig.Enabled.Value = false;
            Run("del " + hidden);
            ModConfig.Enabled.Value = true;
            // The sync first reports the missing hidden dispenser; the new one appears after the
            // next frame and already carries recipe 2's filter, 1102.
            Assert.StartsWith("该宿主没有隐藏配送器", Run("hdisp sync 1"));
            Frames(1);
            hidden = HiddenDispensers.HiddenEntityForHost(_factory, 1);
            Assert.Equal(1102, Disp(hidden).filter);

            Run("del 2");
            Assert.Equal(0, HiddenDispensers.HiddenEntityForHost(_factory, 1));
            // A removed entity's slot no longer carries its own index as id, which is how this
            // checks that the old hidden dispenser is gone.
            Assert.NotEqual(hidden, _factory.entityPool[hidden].id);
        }

        [Fact]
        public void Inspect_HostWithVirtualStorage_OpensTheAssemblerWindow()
        {
            Run("spawn 2303 14 1");
            Run("simplace 1");
            // With FixInspectWindow on, inspecting the host opens the assembler window; with it
            // off, the storage window opens instead.
            Assert.Contains("assembler=True storage=False", Run("inspect 1"));
            ModConfig.FixInspectWindow.Value = false;
            Assert.Contains("assembler=False storage=True", Run("inspect 1"));
        }

        [Fact]
        public void Blueprint_CopyLeavesHiddenOut_AndPasteLinksTheDispenser()
        {
            Run("spawn 2303 14 1");
            Run("simplace 1");
            Frames(2);
            // The selection holds three ids, the host, the dispenser and the hidden dispenser, but
            // the blueprint keeps two buildings; carriage returns are dropped so the check does
            // not depend on the platform's line ending.
            Assert.Contains("ids=3 [[1,2,3]]\nblueprint: buildings=2", Run("bpcopy 1").Replace("\r", ""));
            Assert.Contains("built=2", Run("bppaste 40"));
            // The pasted host and dispenser become entities 4 and 5, and the dispenser links to
            // the pasted host rather than to host 1.
            Assert.Equal(4, Disp(5).storage.entityId);
            Assert.Equal(_factory.entityPool[4].storageId, Disp(5).storageId);
            // RunFresh clears the copy kept from bpcopy above, so bppaste has nothing to paste and
            // answers with its prompt.
            Assert.Equal("先执行 bpcopy <hostEntityId>", RunFresh("bppaste"));

            string battle = Run("bptest battle");
            Assert.Contains("前缀后：input=null inputObjId=-600001", battle);
            Assert.Contains("恢复同一对象=True", battle);
        }

        private string RunFresh(string line)
        {
            // _bpCopied is static, so it outlives the test instance and must be cleared to test a
            // paste without a copy.
            typeof(Dev.DevHarness).GetField("_bpCopied", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            return Run(line);
        }

        [Fact]
        public void SaveAndLoad_RelinkDispensersOnTheirHosts()
        {
            Run("spawn 2303 14 1");
            Run("simplace 1");
            Run("spawn 3009 24");
            Run("simplace 3");
            Frames(2);
            // The dispenser cursor is kept to show that loading makes no extra dispensers, a
            // second hidden one included.
            int hidden = HiddenDispensers.HiddenEntityForHost(_factory, 1), dispensers = _factory.transport.dispenserCursor;
            Assert.True(hidden > 0);
            Assert.EndsWith("=> True", Run("savegame s"));
            Assert.EndsWith("=> True", Run("loadgame s"));
            Frames(2);
            Assert.Equal(dispensers, _factory.transport.dispenserCursor);
            Assert.Equal(hidden, HiddenDispensers.HiddenEntityForHost(_factory, 1));
            // modelId 0 after the load means the hidden dispenser still has no display model.
            Assert.Equal(0, _factory.entityPool[hidden].modelId);
            Assert.Equal(1, Disp(2).storage.entityId);
            Assert.Equal(_factory.entityPool[1].storageId, Disp(2).storageId);
            // The battle-base host 3, spawned from 3009, is relinked to its dispenser 4 as well.
            Assert.Equal(3, Disp(4).storage.entityId);
            // Loading a save that was never written reports False.
            Assert.EndsWith("=> False", Run("loadgame missing"));
        }

        [Fact]
        public void Tech_RegistersOnce_AndResearchSpeedsUpCouriers()
        {
            // A step that fails after the append takes the tech out again, so the retry adds one.
            var harmony = new HarmonyLib.Harmony("tests.preload");
            // The failing prefix is installed for one frame only; after UnpatchAll the retry runs
            // against the normal Preload2.
            harmony.Patch(typeof(TechProto).GetMethod("Preload2"), prefix: new HarmonyLib.HarmonyMethod(typeof(PluginTests).GetMethod(nameof(FailPreload), BindingFlags.NonPublic | BindingFlags.Static)));
            Frames(1);
            harmony.UnpatchAll("tests.preload");
            // The count is back to the three techs that existed before the attempt.
            Assert.Equal(3, LDB.techs.dataArray.Length);
            // Zeroing _nextAttemptTime again lets the very next frame retry.
            typeof(FlightControlTech).GetField("_nextAttemptTime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
            Frames(1);
            Assert.Equal(4, LDB.techs.dataArray.Length);
            Frames(1);
            // A third frame keeps the count at four, so a registered tech is not added twice.
            Assert.Equal(4, LDB.techs.dataArray.Length);
            Assert.Contains("canEnqueue=True currentTech=2099", Run("techqueue"));
            Run("techhash 300000");
            Assert.Equal(11, GameMain.history.logisticCourierSpeedScale);
        }

        /// <summary>
        /// A void prefix that throws makes the patched Preload2 throw the same exception to its
        /// caller.
        /// </summary>
        private static void FailPreload() => throw new InvalidOperationException("preload");

        [Fact]
        public void MultipleDelivery_GuessWritesSixSlots()
        {
            StandInWorld.AddMultipleDelivery();
            Run("spawn 2303 14 2");
            Run("simplace 1");
            Run("setdisp 2 0 1");
            Run("guess 2");
            // The six slots are the dispenser's own filter plus the manager's five side filters;
            // one guess puts 1102 in the vanilla filter and the next candidate, 1103, in the first
            // side slot, leaving the others at 0.
            Assert.Contains("vanillaFilter=1102 sideFilters=1103,0,0,0,0", Run("mdinfo 2"));
        }

        [Fact]
        public void CanForce_OnlyTheListedConditions()
        {
            Run("spawn 2303 14 1");
            var tool = GameMain.mainPlayer.controller.actionBuild.addonTool;
            tool.factory = _factory;
            tool.handItem = LDB.items.Select(2107);
            tool.handPrefabDesc = tool.handItem.prefabDesc;
            // castObjectId 1 aims the tool at the host spawned above.
            tool.castObjectId = 1;
            var paste = new BuildTool_BlueprintPaste { factory = _factory };
            var host = new BuildPreview { item = LDB.items.Select(2303), desc = LDB.items.Select(2303).prefabDesc, objId = -5 };
            // Each row gives a condition and whether the placement tool and the blueprint paste
            // should turn it into a pass; CantBuildInAbyss passes only for blueprints, and Collide
            // passes for neither.
            foreach (var (c, placement, blueprint) in new[]
            {
                (EBuildCondition.ConnectBlock, true, true), (EBuildCondition.NoFrameBelt, true, true),
                (EBuildCondition.InLaunchArea, true, true), (EBuildCondition.NotInSolarSailLifeArea, true, true),
                (EBuildCondition.CantBuildInAbyss, false, true), (EBuildCondition.Collide, false, false),
            })
            {
                tool.buildPreviews.Clear();
                tool.buildPreviews.Add(new BuildPreview { item = tool.handItem, desc = tool.handPrefabDesc, condition = c });
                bool result = false;
                // result starts false, so a true can only come from the postfix forcing the
                // preview through.
                Patches.PatchPlacement.CheckBuildConditions_Postfix(tool, ref result);
                Assert.Equal(placement, result);

                var pv = new BuildPreview { item = tool.handItem, desc = tool.handPrefabDesc, bpgpuiModelId = 1, input = host, condition = c };
                paste.bpPool = new[] { pv };
                paste.bpCursor = 1;
                result = false;
                Patches.PatchBlueprint.CheckBuildConditions_Postfix(paste, ref result);
                Assert.Equal(blueprint, result);
                // A forced blueprint preview takes its host's objId, -5, as inputObjId; an
                // unforced one keeps 0.
                Assert.Equal(blueprint ? -5 : 0, pv.inputObjId);
            }
        }

        [Fact]
        public void ConfigGates_TurnPlacementAndHostIoOff()
        {
            Run("spawn 2316 14");
            // 2316 is the big-miner host of Classify_TellsEachHostKind, refused while
            // AllowBigMiner keeps its default off.
            Assert.StartsWith("SIMPLACE FAIL", Run("simplace 1"));
            ModConfig.AllowBigMiner.Value = true;
            Assert.StartsWith("SIMPLACE OK", Run("simplace 1"));

            Run("spawn 2303 24 1");
            Run("simplace 3");
            Run("setproduced 3 1101 5");
            ModConfig.EnableSupply.Value = false;
            // With supply off, neither the precalc nor the real pick takes anything, so the 5
            // produced stay for the last assert.
            Assert.Equal(0, Disp(4).PickFromStoragePrecalc(1101, 5));
            Assert.Equal(0, _factory.PickFromStorage(3, 1101, 5, out _));
            ModConfig.EnableDemand.Value = false;
            // With demand off, the insert leaves served[0] at 0.
            _factory.InsertIntoStorage(3, 1001, 2, 0, out _, false);
            Assert.Equal(0, Asm(3).served[0]);
            ModConfig.EnableSupply.Value = ModConfig.EnableDemand.Value = true;
            // Turning the whole plug-in off stops host picks and also refuses a new placement on
            // entity 5.
            ModConfig.Enabled.Value = false;
            Assert.Equal(0, _factory.PickFromStorage(3, 1101, 5, out _));
            Run("spawn 2303 34 1");
            Assert.StartsWith("SIMPLACE FAIL", Run("simplace 5"));
            ModConfig.Enabled.Value = true;
            // The 5 set earlier are still there, since every pick before this returned 0.
            Assert.Equal(5, _factory.PickFromStorage(3, 1101, 5, out _));
        }

        [Fact]
        public void Classify_TellsEachHostKind()
        {
            // Each spawn takes the next entity id, so entity n is the host of the n-th line; 2107,
            // a plain dispenser, is no host at all.
            foreach (string line in new[] { "spawn 2303 14 1", "spawn 3009 24", "spawn 2316 34", "spawn 2102 44", "spawn 2107 54" })
                Run(line);
            Assert.Equal(new[] { HostKind.Assembler, HostKind.BattleBase, HostKind.BigMiner, HostKind.RealStorage, HostKind.None },
                new[] { 1, 2, 3, 4, 5 }.Select(e => HostKinds.Classify(_factory, e)));
        }

        [Fact]
        public void HostInventory_RefusesNoCountAndNoRecipe()
        {
            Run("spawn 2303 14");
            Run("simplace 1");
            Run("spawn 2303 24 1");
            Run("simplace 3");
            Run("setproduced 3 1101 5");
            // A pick count of 0 or an insert count of -1 is refused even on host 3, which has a
            // recipe and 5 produced.
            Assert.False(HostInventory.TryPick(_factory, 3, 1101, 0, out _, out _));
            Assert.False(HostInventory.TryInsert(_factory, 3, 1001, -1, 0, out _, out _));
            // Host 1 was spawned without the third argument that host 3 got, so picks, inserts and
            // the insert precalc all refuse it.
            Assert.False(HostInventory.TryPick(_factory, 1, 1101, 5, out _, out _));
            Assert.False(HostInventory.TryInsert(_factory, 1, 1001, 5, 0, out _, out _));
            Assert.Equal(0, HostInventory.PrecalcInsert(_factory, 1, 1001, 5));
            // The refused calls left host 3's produced count untouched.
            Assert.Equal(5, Asm(3).produced[0]);
        }
    }
}

/*
 * The stand-in world the example host (and the tests) start the plug-in in: one planet with an
 * empty factory, the main player on it with a build action and its tools, the game UI, a research
 * history, and the protos the plug-in and its dev commands use by id.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace DispenserEverywhere.Example
{
    /// <summary>
    /// Build fills the global game state that the plug-in reads. Paths, protos and tech states come
    /// before the plug-in exists, because a BaseUnityPlugin's constructor binds its config under
    /// Paths.ConfigPath.
    /// </summary>
    public static class StandInWorld
    {
        /// <summary>
        /// Id of the planet that Build creates; AddPlanet takes its own id for a second planet.
        /// </summary>
        public const int PlanetId = 101;

        public static PlanetFactory Build(string runDir)
        {
            Directory.CreateDirectory(runDir);
            // The config lives under run-dir/config. Program.WriteDevSettings writes the plug-in's
            // .cfg there before the plug-in binds it.
            Paths.ConfigPath = Path.Combine(runDir, "config");
            GameSave.saveFolder = runDir;
            LoadProtos();

            var planet = new PlanetData { id = PlanetId, realRadius = 200f };
            var factory = new PlanetFactory(planet);
            // factoryCount starts at 1 to match the one factory stored in slot 0; AddPlanet
            // appends at this count.
            GameMain.data = new GameData { factoryCount = 1, localLoadedPlanetFactory = factory };
            GameMain.data.factories[0] = factory;
            var player = new Player { planetData = planet };
            // This puts the player 0.2 above the ground: the planet's realRadius is 200, and the
            // player stands on its +y axis.
            player.position = new Vector3(0f, 200.2f, 0f);
            player.controller = new PlayerController { player = player };
            player.controller.actionBuild = new PlayerAction_Build(player.controller);
            player.controller.actionBuild.SetToolsFactoryReferences();
            GameMain.mainPlayer = player;
            GameMain.gameTick = 0;
            GameMain.history = new GameHistoryData();
            // Every tech is marked unlocked at level 1 with all of its HashNeeded (3600 each)
            // uploaded, so each one reads as fully researched.
            foreach (TechProto t in LDB.techs.dataArray)
                GameMain.history.techStates[t.ID] = new TechState { unlocked = true, curLevel = 1, maxLevel = 1, hashNeeded = t.HashNeeded, hashUploaded = t.HashNeeded };
            UIRoot.instance = new UIRoot();
            // Clears any loader registrations left by an earlier Build, so MultipleDelivery counts
            // as installed only when AddMultipleDelivery is called after this.
            BepInEx.Bootstrap.Chainloader.PluginInfos.Clear();
            return factory;
        }

        /// <summary>A second planet with its own factory, for checks that must not mix planets.</summary>
        public static PlanetFactory AddPlanet(int id)
        {
            var factory = new PlanetFactory(new PlanetData { id = id, realRadius = 200f });
            // The post-increment puts the first added planet in slot 1 and makes factoryCount 2,
            // so the count stays equal to the number of filled slots.
            GameMain.data.factories[GameMain.data.factoryCount++] = factory;
            return factory;
        }

        /// <summary>Registers the stand-in MultipleDelivery plug-in with the loader, as if it were installed.</summary>
        public static void AddMultipleDelivery()
        {
            // The entry is keyed by the bridge's GUID, so a repeated call replaces it rather than
            // adding a second one.
            BepInEx.Bootstrap.Chainloader.PluginInfos[Core.MultipleDeliveryBridge.PluginGuid] =
                new BepInEx.PluginInfo { Metadata = new BepInPlugin(Core.MultipleDeliveryBridge.PluginGuid, "MultipleDelivery", "1.0") };
        }

        /// <summary>
        /// Centres the box at half its height, so with ext as half-sizes it spans from 0 up to the
        /// full height. For example, Box(3f, 1.5f) gives pos (0, 1.5, 0) and ext (1.5, 1.5, 1.5).
        /// </summary>
        private static ColliderData Box(float height, float half) =>
            new ColliderData { pos = new Vector3(0, height / 2, 0), ext = new Vector3(half, height / 2, half) };

        private static void LoadProtos()
        {
            var items = new List<ItemProto>();
            // Model 0 has no prefab, so built models start at index 1 and a model index of 0 finds
            // a null PrefabDesc.
            var models = new List<ModelProto> { new ModelProto { ID = 0 } };
            void Item(int id, string name, PrefabDesc desc = null)
            {
                // Only items given a PrefabDesc count as buildable entities and get a model; the
                // ores, ingots and matrices stay plain items.
                var it = new ItemProto { ID = id, Name = name, name = name, IconPath = "Icons/" + name, IsEntity = desc != null, CanBuild = desc != null };
                if (desc != null)
                {
                    // The index is read before the model is added, so it equals the model's list
                    // position: dispenser 1, assembler 2, storage 3, battle-base 4, large-miner 5.
                    desc.modelIndex = models.Count;
                    it.ModelIndex = desc.modelIndex;
                    it.prefabDesc = desc;
                    models.Add(new ModelProto { ID = desc.modelIndex, prefabDesc = desc });
                }
                items.Add(it);
            }
            Item(1001, "iron-ore"); Item(1002, "copper-ore"); Item(1101, "iron-ingot"); Item(1102, "gear"); Item(1103, "magnet");
            Item(2107, "dispenser", new PrefabDesc
            {
                isDispenser = true, addonType = EAddonType.Belt, dispenserMaxCourierCount = 10, dispenserMaxEnergyAcc = 50000000,
                workEnergyPerTick = 8000, buildCollider = Box(1f, 0.5f), colliders = new[] { Box(1f, 0.5f) }
            });
            Item(2303, "assembler", new PrefabDesc
            {
                isAssembler = true, assemblerRecipeType = ERecipeType.Assemble, buildCollider = Box(3f, 1.5f), colliders = new[] { Box(3f, 1.5f) }
            });
            Item(2102, "storage", new PrefabDesc { isStorage = true, storageCol = 10, storageRow = 3, buildCollider = Box(2f, 1f) });
            Item(3009, "battle-base", new PrefabDesc { isBattleBase = true, isStorage = true, storageCol = 10, storageRow = 4, buildCollider = Box(8f, 4f) });
            Item(2316, "large-miner", new PrefabDesc
            {
                isVeinCollector = true, minerType = EMinerType.Vein, isStation = true, buildCollider = Box(4f, 3f)
            });
            Item(6001, "matrix-blue"); Item(6002, "matrix-red"); Item(6003, "matrix-yellow"); Item(6004, "matrix-purple");
            LDB.items = new ItemProtoSet { dataArray = items.ToArray() };
            LDB.items.OnAfterDeserialize();
            LDB.models = new ModelProtoSet { dataArray = models.ToArray() };
            LDB.models.OnAfterDeserialize();
            // descs lines up with the model list, with slot 0 null. PlanetTransport.GameTick looks
            // up each dispenser's prefab here and grants zero power when it finds null.
            var descs = new PrefabDesc[models.Count];
            for (int i = 0; i < models.Count; i++) descs[i] = models[i].prefabDesc;
            PlanetFactory.PrefabDescByModelIndex = descs;

            // AssemblerComponent.SetRecipe looks these recipes up by id; any id other than 1 or 2
            // finds nothing and clears the assembler's recipe.
            LDB.recipes = new RecipeProtoSet
            {
                dataArray = new[]
                {
                    new RecipeProto { ID = 1, Name = "iron-ingot", name = "iron-ingot", Type = ERecipeType.Assemble, TimeSpend = 60,
                        Items = new[] { 1001, 1002 }, ItemCounts = new[] { 1, 1 }, Results = new[] { 1101 }, ResultCounts = new[] { 1 } },
                    new RecipeProto { ID = 2, Name = "gear-magnet", name = "gear-magnet", Type = ERecipeType.Assemble, TimeSpend = 120,
                        Items = new[] { 1101 }, ItemCounts = new[] { 2 }, Results = new[] { 1102, 1103 }, ResultCounts = new[] { 1, 1 } },
                }
            };
            LDB.recipes.OnAfterDeserialize();

            var techs = new List<TechProto>();
            // Three lab techs with no prerequisites, each needing 3600 hashes and using item 6001
            // at one item point.
            foreach (int id in new[] { 1001, 1002, 1901 })
            {
                var t = new TechProto
                {
                    ID = id, Name = "tech" + id, Desc = "tech " + id, Published = true, IsLabTech = true, Level = 1, MaxLevel = 1, HashNeeded = 3600,
                    PreTechs = new int[0], Items = new[] { 6001 }, ItemPoints = new[] { 1 }, UnlockFunctions = new int[0], UnlockValues = new double[0]
                };
                t.Preload();
                techs.Add(t);
            }
            LDB.techs = new TechProtoSet { dataArray = techs.ToArray() };
            LDB.techs.OnAfterDeserialize();
        }
    }
}

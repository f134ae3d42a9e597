using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Runes.Tests {

    /// <summary>
    /// The host's part, once a process as the plugin's content is built once: a config folder holding a player's
    /// file from an earlier launch, the plugin added as the loader does, and the game's content loaded.
    /// </summary>
    public class Game {
        public readonly string configFile;
        public readonly GameObject commando, huntress, loader, excluded, lemurian;
        public readonly ReadOnlyContentPack[] packs;
        public readonly KeystonePlugin plugin;

        public Game() {
            // A new config folder for each process, so the file read at load is exactly the one
            // written below.
            Paths.ConfigPath = Directory.CreateTempSubdirectory("runes").FullName;
            configFile = Path.Combine(Paths.ConfigPath, KeystonePlugin.GUID + ".cfg");
            // Written before the plugin is added, so it is read at load. It turns LoaderBody off
            // and Grasp's heal to 0.03, and later tests check both.
            File.WriteAllText(configFile, "[Survivors]\nLoaderBody = false\n\n[Grasp of the Undying]\nHeal Max Health Fraction = 0.03\n");
            // Lets the server-only keystone paths run.
            NetworkServer.active = true;

            commando = GameAssets.BodyPrefab("CommandoBody", 12f, 110f);
            huntress = GameAssets.BodyPrefab("HuntressBody", 12f, 90f);
            loader = GameAssets.BodyPrefab("LoaderBody", 12f, 160f);
            excluded = GameAssets.BodyPrefab("HereticBody", 18f, 440f);
            lemurian = GameAssets.BodyPrefab("LemurianBody", 11f, 300f);
            // Called before the plugin exists. A later API call is expected to warn instead.
            KeystoneAPI.ExcludeSurvivor(excluded); // as another mod's Awake would

            plugin = new GameObject("BepInEx_Manager").AddComponent<KeystonePlugin>();
            ReadOnlyContentPack[] assignedPacks = null;
            // Only the packs from this load are kept, since the handler is removed right after.
            Action<HG.ReadOnlyArray<ReadOnlyContentPack>> capture = assigned => assignedPacks = assigned.ToArray();
            ContentManager.onContentPacksAssigned += capture;
            ContentManager.LoadContent(GameAssets.Pack(commando, huntress, loader, excluded));
            ContentManager.onContentPacksAssigned -= capture;
            packs = assignedPacks;
        }
    }

    /// <summary>
    /// Runs the unload test after the others, which need the plugin loaded.
    /// </summary>
    public class UnloadLast : ITestCaseOrderer {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase {
            // False sorts before true, and OrderBy is stable, so only the unload test moves, to
            // the end.
            return testCases.OrderBy(c => c.TestMethod.Method.Name == nameof(PluginTests.Unload_RemovesTheStatHook));
        }
    }
}

/*
 * Plugin entry point that wires the mod together in Awake. It sets up config, content, the content
 * pack provider, a slot injector run when content packs are assigned, a stat hook, a kill hook,
 * and each keystone's own hooks. Setup exceptions are logged, not rethrown. After packs are
 * assigned, each survivor body prefab that passes the exclusion list, its config toggle and the
 * global-or-registered rule gets a keystone GenericSkill and a KeystoneHandler. slotsInjected then
 * marks any later KeystoneAPI call as too late.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using R2API.Utils;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace Runes {
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(GUID, NAME, VERSION)]
    public partial class KeystonePlugin : BaseUnityPlugin {
        public const string GUID = "com.Daltalix.Runes";
        public const string NAME = "Runes";
        public const string VERSION = "1.0.0";

        internal static ManualLogSource Log;
        internal static bool slotsInjected;


        private void Awake() {
            Log = Logger;

            try {
                // Config must be bound first, because keystone descriptions built in
                // KeystoneContent.Init read config values.
                KeystoneConfig.Init(Config);
                KeystoneContent.Init();

                new KeystoneContentPack().Initialize();

                ContentManager.onContentPacksAssigned += AddKeystoneSlots;
                On.RoR2.CharacterBody.RecalculateStats += CharacterBody_RecalculateStats;
                GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeathGlobal;

                foreach (var keystone in KeystoneContent.keystones) keystone.Hook();

            } catch (Exception e) { Logger.LogError(e); }
        }//Awake

        private void OnDestroy() {
            ContentManager.onContentPacksAssigned -= AddKeystoneSlots;
            On.RoR2.CharacterBody.RecalculateStats -= CharacterBody_RecalculateStats;
            GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeathGlobal;
            foreach (var keystone in KeystoneContent.keystones) keystone.Unhook();
        }//OnDestroy


        private static void AddKeystoneSlots(HG.ReadOnlyArray<ReadOnlyContentPack> contentPacks) {
            foreach (var contentPack in contentPacks) {
                foreach (var survivorDef in contentPack.survivorDefs) {
                    if (!survivorDef.bodyPrefab || !ShouldHaveSlot(survivorDef)) continue;
                    AddSlot(survivorDef.bodyPrefab);
                }
            }
            slotsInjected = true;

        }//AddKeystoneSlots

        /// <summary>
        /// Exclusion overrides everything else. Binding the per-survivor entry creates it in the
        /// file on first launch, and a false value vetoes the slot. Otherwise the global switch or
        /// an API registration decides.
        /// </summary>
        private static bool ShouldHaveSlot(SurvivorDef survivorDef) {
            string bodyName = survivorDef.bodyPrefab.name;
            if (KeystoneAPI.excluded.Contains(bodyName)) return false;
            if (!KeystoneConfig.BindSurvivor(bodyName, survivorDef.displayNameToken ?? bodyName).Value) return false;
            return KeystoneConfig.allSurvivors.Value || KeystoneAPI.registered.Contains(bodyName);

        }//ShouldHaveSlot

        private static void AddSlot(GameObject bodyPrefab) {
            // Returns early if the prefab already has the family, so a repeat call adds no second
            // slot.
            foreach (var skill in bodyPrefab.GetComponents<GenericSkill>()) {
                if (skill.skillFamily == KeystoneContent.keystoneFamily) return;
            }

            var slot = bodyPrefab.AddComponent<GenericSkill>();
            slot.skillName = "Keystone";
            slot._skillFamily = KeystoneContent.keystoneFamily;
            slot.hideInCharacterSelect = false;

            if (!bodyPrefab.GetComponent<KeystoneHandler>()) bodyPrefab.AddComponent<KeystoneHandler>();

        }//AddSlot


        private static void CharacterBody_RecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self) {
            orig(self);
            if (!self) return;

            // Example: level 9 gives floor(9 / 4) = 2 steps. Every keystone is called, and each
            // checks only its own buffs.
            float levelSteps = Mathf.Floor(self.level / 4f);
            foreach (var keystone in KeystoneContent.keystones) keystone.RecalculateStats(self, levelSteps);
        }//CharacterBody_RecalculateStats

        private static void OnCharacterDeathGlobal(DamageReport damageReport) {
            // Server only. Enemy kills are passed to the killer's current keystone, if it has one.
            if (!NetworkServer.active || damageReport == null) return;
            if (!damageReport.attackerBody || !damageReport.victimBody) return;
            if (damageReport.victimTeamIndex == damageReport.attackerTeamIndex) return;

            var handler = damageReport.attackerBody.GetComponent<KeystoneHandler>();
            var keystone = handler ? handler.Current : null;
            keystone?.OnKillServer(handler, damageReport);

        }//OnCharacterDeathGlobal
    }
}

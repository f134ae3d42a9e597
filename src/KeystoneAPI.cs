using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace Runes {

    /// <summary>
    /// How another mod can use the keystone slots. All of this should be called from the plugin's Awake.
    /// </summary>
    public static class KeystoneAPI {

        /// <summary>
        /// Gives a survivor a keystone slot, for use when "Enable For All Survivors" is off.
        /// </summary>
        public static void RegisterSurvivor(GameObject bodyPrefab) {
            // A missing or destroyed prefab is silently ignored.
            if (!bodyPrefab) return;
            WarnIfLate(bodyPrefab.name);
            // Stored by prefab name, not reference, because ShouldHaveSlot matches against each
            // SurvivorDef's body prefab name. Adding the same name twice has no extra effect.
            registered.Add(bodyPrefab.name);

        }//RegisterSurvivor

        /// <summary>
        /// Keeps a survivor's keystone slot off no matter what, even when every survivor is enabled. Wins over RegisterSurvivor.
        /// </summary>
        public static void ExcludeSurvivor(GameObject bodyPrefab) {
            if (!bodyPrefab) return;
            WarnIfLate(bodyPrefab.name);
            excluded.Add(bodyPrefab.name);

        }//ExcludeSurvivor

        /// <summary>
        /// Returns the keystone a body is running, or KeystoneType.None.
        /// </summary>
        public static KeystoneType GetKeystone(CharacterBody body) {
            if (!body) return KeystoneType.None;
            var handler = body.GetComponent<KeystoneHandler>();
            if (!handler) return KeystoneType.None;
            return handler.CurrentKeystone;

        }//GetKeystone


        /// <summary>
        /// True whenever the body carries a KeystoneHandler, even if its slot is set to No
        /// Keystone.
        /// </summary>
        public static bool HasKeystoneSlot(CharacterBody body) {
            return body && body.GetComponent<KeystoneHandler>();

        }//HasKeystoneSlot


        public static BuffDef ConquerorBuff    => Conqueror.buff;
        public static BuffDef LethalTempoBuff  => LethalTempo.buff;
        public static BuffDef StormraidersSurgeBuff => StormraidersSurge.speedBuff;
        public static BuffDef ElectrocuteBuff  => Electrocute.buff;
        public static BuffDef GraspReadyBuff   => GraspOfTheUndying.readyBuff;
        public static BuffDef GraspHealthBuff  => GraspOfTheUndying.healthBuff;


        /// <summary>
        /// This only warns. The name is still recorded, but slots were already handed out when
        /// content packs were assigned.
        /// </summary>
        private static void WarnIfLate(string bodyName) {
            if (KeystonePlugin.slotsInjected) KeystonePlugin.Log.LogWarning($"KeystoneAPI called for {bodyName} after survivors were already set up; call it from your plugin's Awake instead.");
        }//WarnIfLate

        /// <summary>
        /// Both sets are read in ShouldHaveSlot, and excluded is checked first, so exclusion wins.
        /// </summary>
        internal static readonly HashSet<string> registered = new HashSet<string>();
        internal static readonly HashSet<string> excluded   = new HashSet<string>();
    }

}

/*
 * Binds the mod's BepInEx settings: one global switch, each keystone's own entries, and
 * per-survivor toggles added later as survivors are found. Init must run before BindSurvivor,
 * which writes into the stored file.
 */
using BepInEx.Configuration;

namespace Runes {

    /// <summary>
    /// Auto-populated survivors: open the generated file once and switch off any you do not want.
    /// </summary>
    internal static class KeystoneConfig {

        /// <summary>
        /// Kept after Init so BindSurvivor can add entries when content packs are assigned, long
        /// after plugin setup.
        /// </summary>
        internal static ConfigFile file;
        internal static ConfigEntry<bool> allSurvivors;

        internal static void Init(ConfigFile config) {
            file = config;

            allSurvivors = config.Bind("General", "Enable For All Survivors", true,
                "Give every survivor a Keystone loadout slot. When false, only survivors whose mod registers " +
                "them through KeystoneAPI get one. Individual survivors can still be switched off in the " +
                "[Survivors] section, which fills in after the first launch.");

            foreach (var keystone in KeystoneContent.keystones) {
                keystone.BindConfig(config);
            }

        }//Init

        internal static ConfigEntry<bool> BindSurvivor(string bodyName, string displayName) {
            return file.Bind("Survivors", Sanitize(bodyName), true, $"Give {displayName} a Keystone slot.");

        }//BindSurvivor

        /// <summary>
        /// Swaps characters that would break a config key for underscores. For example, a body
        /// named "A=B" becomes the key "A_B".
        /// </summary>
        private static string Sanitize(string key) {
            foreach (var bad in new[]{'=', '\n', '\t', '\\', '"', '\'', '[', ']'}) key = key.Replace(bad, '_');
            return key;

        }//Sanitize

    }
}

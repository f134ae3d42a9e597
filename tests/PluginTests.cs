/*
 * Tests share one Game fixture, so the plugin, its content and its config file load once, and
 * bodies spawned by earlier tests are not removed here. The helpers build input the way the game
 * would: Spawn makes a master that spawns a body, Pick selects a variant on the body's Keystone
 * slot, Hit sends a DamageInfo through TakeDamage, and Text reads a language token with its markup
 * stripped. The UnloadLast orderer runs Unload_RemovesTheStatHook after the rest, because it
 * destroys the shared plugin.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using Xunit;

namespace Runes.Tests {

    /// <summary>
    /// Loading, survivor slots, the API, the config and unloading, through the plugin as the host joins it.
    /// </summary>
    [TestCaseOrderer("Runes.Tests.UnloadLast", "Runes.Tests")]
    public partial class PluginTests : IClassFixture<Game> {
        /// <summary>
        /// Built once by xUnit for the class and handed to every test instance.
        /// </summary>
        private readonly Game game;

        public PluginTests(Game game) {
            this.game = game;
        }

        /// <summary>
        /// Bodies are placed along the x axis so distance-based tests can set gaps; without
        /// keystoneId the slot stays on its first variant, read as KeystoneType.None.
        /// </summary>
        private CharacterBody Spawn(GameObject bodyPrefab, string keystoneId = null, TeamIndex team = TeamIndex.Player, float x = 0f) {
            var master = new GameObject("Master").AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = team;
            var body = master.SpawnBody(new Vector3(x, 0f, 0f));
            if (keystoneId != null) Pick(body, keystoneId);
            return body;
        }

        /// <summary>
        /// The lemurian prefab has 300 max health; the default x of 5 puts it beside bodies at the
        /// origin.
        /// </summary>
        private CharacterBody Enemy(float x = 5f) => Spawn(game.lemurian, team: TeamIndex.Monster, x: x);

        // the loadout picks a keystone for the body's slot
        private static void Pick(CharacterBody body, string keystoneId) {
            // Single throws unless the body has exactly one Keystone slot and exactly one variant
            // named KEYSTONE_ plus the id; Stormraider's Surge uses the id PHASE_RUSH.
            var slot = body.GetComponents<GenericSkill>().Single(s => s.skillName == "Keystone");
            slot.SetBaseSkill(slot.skillFamily.variants.Single(v => v.skillDef.skillName == "KEYSTONE_" + keystoneId).skillDef);
        }

        private static void Hit(CharacterBody attacker, CharacterBody victim, float damage, float procCoefficient = 1f) {
            // Only attacker, damage and procCoefficient are set; every other DamageInfo field
            // keeps its default.
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = damage, procCoefficient = procCoefficient });
        }

        /// <summary>
        /// The regex drops everything from each &lt; to the next &gt;, so
        /// "&lt;style=x&gt;0.6&lt;/style&gt;" becomes "0.6" and asserts compare plain words.
        /// </summary>
        private static string Text(string token) => Regex.Replace(Language.GetString(token), "<[^>]*>", "");


        [Fact]
        public void Load_WritesTheConfigAndBuildsTheKeystoneContent() {
            // The player's file held only the Survivors and Grasp sections, so the other sections
            // were written on load.
            string config = File.ReadAllText(game.configFile);
            foreach (var section in new[] { "[General]", "[Conqueror]", "[Lethal Tempo]", "[Stormraiders Surge]", "[Electrocute]", "[Grasp of the Undying]" }) {
                Assert.Contains(section, config);
            }
            Assert.Contains("Enable For All Survivors = True", config);

            var pack = game.packs.Single(p => p.identifier == KeystonePlugin.GUID);
            var family = pack.skillFamilies.Single();
            Assert.Equal("KeystoneFamily", family.name);
            // Names are read through their tokens, so they match what the language API registered,
            // with the empty choice first.
            Assert.Equal(new[] { "No Keystone", "Conqueror", "Lethal Tempo", "Stormraider's Surge", "Electrocute", "Grasp of the Undying" },
                family.variants.Select(v => Text(v.skillDef.skillNameToken)));
            // Every variant's icon must be 128 pixels wide.
            Assert.All(family.variants, v => Assert.Equal(128, v.skillDef.icon.texture.width));
            Assert.Equal("Play without a keystone.", Text(family.variants[0].skillDef.skillDescriptionToken));
            Assert.Contains("up to 12 stacks. Each stack grants 0.6 (+0.045 every 4 levels)", Text(family.variants[1].skillDef.skillDescriptionToken));

            var buffs = new[] { KeystoneAPI.ConquerorBuff, KeystoneAPI.LethalTempoBuff, KeystoneAPI.StormraidersSurgeBuff, KeystoneAPI.ElectrocuteBuff, KeystoneAPI.GraspReadyBuff, KeystoneAPI.GraspHealthBuff };
            // The pack's buffs must match the API's properties in this order.
            Assert.Equal(buffs, pack.buffDefs);
            Assert.True(KeystoneAPI.LethalTempoBuff.canStack && KeystoneAPI.GraspHealthBuff.canStack);
        }

        [Fact]
        public void Slots_GoToEachSurvivorThatTheConfigAndTheApiAllow() {
            foreach (var survivor in new[] { game.commando, game.huntress }) {
                // Each allowed survivor gets exactly one GenericSkill, the Keystone slot, plus a
                // KeystoneHandler.
                var slot = survivor.GetComponents<GenericSkill>().Single();
                Assert.Equal(("Keystone", "KeystoneFamily"), (slot.skillName, slot.skillFamily.name));
                Assert.NotNull(survivor.GetComponent<KeystoneHandler>());
            }
            // LoaderBody is false in the player's file; HereticBody was excluded through the API
            Assert.Empty(game.loader.GetComponents<GenericSkill>());
            Assert.Empty(game.excluded.GetComponents<GenericSkill>());
            Assert.Null(game.loader.GetComponent<KeystoneHandler>());

            string config = File.ReadAllText(game.configFile);
            Assert.Contains("[Survivors]", config);
            // Values are written back capitalised, so the player's "false" becomes "False", and
            // each survivor entry has its own description line.
            Assert.Contains("## Give CommandoBody a Keystone slot.\nCommandoBody = True", config);
            Assert.Contains("HuntressBody = True", config);
            Assert.Contains("LoaderBody = False", config);
        }

        [Fact]
        public void Slots_WithAllSurvivorsOff_GoOnlyToRegisteredSurvivors_AndLateApiCallsWarn() {
            // Binding the same section and key returns the plugin's existing entry, so setting
            // Value here changes the plugin's own setting.
            var allSurvivors = game.plugin.Config.Bind("General", "Enable For All Survivors", true, "");
            var registered = GameAssets.BodyPrefab("BanditBody", 12f, 110f);
            var other = GameAssets.BodyPrefab("ToolbotBody", 15f, 250f);
            var registeredThenExcluded = GameAssets.BodyPrefab("CaptainBody", 12f, 110f);
            // Console output is captured to read the warning; finally restores the writer and
            // turns all survivors back on, since later tests share this state.
            var log = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(log);
            try {
                allSurvivors.Value = false;
                KeystoneAPI.RegisterSurvivor(registered);
                KeystoneAPI.RegisterSurvivor(registeredThenExcluded);
                // Exclusion overrides the earlier registration of the same body.
                KeystoneAPI.ExcludeSurvivor(registeredThenExcluded);
                // This second load runs survivor setup for the new pack, where only the registered
                // body qualifies.
                ContentManager.LoadContent(GameAssets.Pack(registered, other, registeredThenExcluded));
            } finally {
                Console.SetOut(stdout);
                allSurvivors.Value = true;
            }

            Assert.NotNull(registered.GetComponent<KeystoneHandler>());
            Assert.Null(other.GetComponent<KeystoneHandler>());
            Assert.Null(registeredThenExcluded.GetComponent<KeystoneHandler>());
            // These API calls come after the first load set up survivors, hence the warning naming
            // BanditBody.
            Assert.Contains("KeystoneAPI called for BanditBody after survivors were already set up", log.ToString());
        }

        [Fact]
        public void Api_AnswersForABodySpawnedFromASurvivor() {
            // A fresh Commando body has a slot on its first variant, answered as
            // KeystoneType.None.
            var body = Spawn(game.commando);
            Assert.True(KeystoneAPI.HasKeystoneSlot(body));
            Assert.Equal(KeystoneType.None, KeystoneAPI.GetKeystone(body));
            Pick(body, "PHASE_RUSH");
            Assert.Equal(KeystoneType.StormraidersSurge, KeystoneAPI.GetKeystone(body));

            var loader = Spawn(game.loader);
            // Loader has no slot, and GetKeystone still answers None for it.
            Assert.False(KeystoneAPI.HasKeystoneSlot(loader));
            Assert.Equal(KeystoneType.None, KeystoneAPI.GetKeystone(loader));
        }

        [Fact]
        public void ConfigValue_FromTheFile_ChangesTheDescriptionAndTheEffect() {
            // the player's file sets Grasp's heal to 3% of max health, where the default is 2%
            Assert.Contains("heals you for 3% of your max health", Text("KEYSTONE_GRASP_OF_THE_UNDYING_DESC"));

            var body = Spawn(game.commando, "GRASP_OF_THE_UNDYING");
            body.healthComponent.health = 50f;
            // 4.1 seconds readies Grasp: 50 + 3% of 110 + 1 = 54.3.
            Time.Advance(4.1f);
            Hit(body, Enemy(), 10f);
            Assert.Equal(50f + 0.03f * 110f + 1f, body.healthComponent.health, 3); // the +1 max health is healed too
        }

        [Fact]
        public void Unload_RemovesTheStatHook() {
            var body = Spawn(game.commando, "LETHAL_TEMPO");
            Hit(body, Enemy(), 10f);
            // One stack gives 1 + 0.1 = 1.1.
            Assert.Equal(1.1f, body.attackSpeed, 3);

            // UnityEngine.Object is written in full because System is also imported and Object
            // alone would be ambiguous; destroying the plugin removes the RecalculateStats hook,
            // so the next recalculation keeps the buff but drops its attack speed.
            UnityEngine.Object.Destroy(game.plugin);
            body.RecalculateStats();
            Assert.Equal(1, body.GetBuffCount(KeystoneAPI.LethalTempoBuff));
            Assert.Equal(1f, body.attackSpeed);
        }
    }
}

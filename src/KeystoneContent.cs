/*
 * Builds the runtime assets the keystones need and hands them to the game's content system.
 * KeystoneContent.Init creates a "none" SkillDef and one SkillDef per keystone. Along the way each
 * keystone makes its buffs and effects through AddBuff, CreatePrefab and AddEffect. Everything is
 * gathered into lists and a single SkillFamily. KeystoneContentPack later copies those lists into
 * a ContentPack when the content manager collects providers, so Init must finish before content
 * loading starts. Get maps a chosen SkillDef back to its keystone object.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace Runes {

    /// <summary>
    /// Assets and language for the content pack.
    /// </summary>
    internal static class KeystoneContent {

        /// <summary>
        /// This order sets the loadout variant order after the "none" entry. It is also the order
        /// in which config binding, hooks and stat recalculation visit the keystones.
        /// </summary>
        internal static readonly Keystone[] keystones = {
            new Conqueror(),
            new LethalTempo(),
            new StormraidersSurge(),
            new Electrocute(),
            new GraspOfTheUndying()
        };

        internal static readonly List<BuffDef>  buffDefs   = new List<BuffDef>();
        internal static readonly List<SkillDef> skillDefs  = new List<SkillDef>();
        internal static readonly List<EffectDef> effectDefs = new List<EffectDef>();
        /// <summary>
        /// Stays null until Init runs. Slot code finds a body's keystone slot by comparing against
        /// this reference.
        /// </summary>
        internal static SkillFamily keystoneFamily;
        /// <summary>
        /// Inactive parent that persists across scenes. Prefabs made here stay loaded but are never
        /// active in the world.
        /// </summary>
        private static GameObject prefabHolder;

        /// <summary>
        /// Only real keystones are recorded here. Get therefore returns null for the "none" skill,
        /// and callers read that as no keystone.
        /// </summary>
        private static readonly Dictionary<SkillDef, Keystone> keystoneBySkill = new Dictionary<SkillDef, Keystone>();
        internal static Keystone Get(SkillDef skillDef) {
            return skillDef != null && keystoneBySkill.TryGetValue(skillDef, out var keystone) ? keystone : null;
        }//Get

        internal static void Init() {
            var noneIcon = LoadSprite("None_rune");
            var variants = new List<SkillFamily.Variant>();

            // Added first, so it becomes variant 0, which is the family's default.
            var none = AddSkill("NONE", noneIcon, null);
            variants.Add(Variant(none));
            LanguageAPI.Add("KEYSTONE_NONE_NAME", "<color=#9a9a9a>No Keystone</color>");
            LanguageAPI.Add("KEYSTONE_NONE_DESC", "Play without a keystone.");

            foreach (var keystone in keystones) {
                // Uses the none icon if the embedded image is missing. The icon is set before
                // CreateBuffs because buffs such as Conqueror's reuse it.
                keystone.icon = LoadSprite(keystone.IconName) ?? noneIcon;
                keystone.CreateBuffs();
                keystone.CreateEffects();

                var skillDef = AddSkill(keystone.Id, keystone.icon, keystone);
                variants.Add(Variant(skillDef));

                LanguageAPI.Add($"KEYSTONE_{keystone.Id}_NAME", $"<color=#ffa700>{keystone.DisplayName}</color>");
                LanguageAPI.Add($"KEYSTONE_{keystone.Id}_DESC", keystone.Description());
            }

            keystoneFamily = ScriptableObject.CreateInstance<SkillFamily>();
            keystoneFamily.name = "KeystoneFamily";
            keystoneFamily.defaultVariantIndex = 0;
            keystoneFamily.variants = variants.ToArray();

        }//Init

        /// <summary>
        /// By default the buff is stackable, visible, white and not a debuff. Every buff made here
        /// is queued for the content pack.
        /// </summary>
        internal static BuffDef AddBuff(string name, Sprite icon, bool canStack = true, bool isDebuff = false, bool hidden = false) {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.buffColor = Color.white;
            buff.canStack = canStack;
            buff.isDebuff = isDebuff;
            buff.isHidden = hidden;
            buff.eliteDef = null;
            buff.iconSprite = icon;
            buffDefs.Add(buff);
            return buff;

        }//AddBuff

        /// <summary>
        /// The shared holder is created lazily, on the first call.
        /// </summary>
        internal static GameObject CreatePrefab(string name) {
            if (!prefabHolder) {
                prefabHolder = new GameObject("RunesPrefabs");
                prefabHolder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(prefabHolder);
            }

            var prefab = new GameObject(name);
            prefab.transform.SetParent(prefabHolder.transform, false);
            return prefab;

        }//CreatePrefab

        internal static void AddEffect(GameObject prefab) {
            // Registers the prefab as an effect with pooling switched off.
            effectDefs.Add(new EffectDef(prefab) { shouldPool = false });
        }//AddEffect

        /// <summary>
        /// Each keystone is a passive one-stock SkillDef that is not a combat skill. Its names and
        /// tokens come from the id: CONQUEROR yields KEYSTONE_CONQUEROR_NAME, matching the
        /// LanguageAPI keys added in Init.
        /// </summary>
        private static SkillDef AddSkill(string id, Sprite icon, Keystone keystone) {
            var skillDef = ScriptableObject.CreateInstance<SkillDef>();
            skillDef.skillName = $"KEYSTONE_{id}";
            skillDef.name = $"KEYSTONE_{id}";
            skillDef.skillNameToken = $"KEYSTONE_{id}_NAME";
            skillDef.skillDescriptionToken = $"KEYSTONE_{id}_DESC";
            skillDef.icon = icon;
            skillDef.baseMaxStock = 1;
            skillDef.rechargeStock = 1;
            skillDef.requiredStock = 1;
            skillDef.stockToConsume = 1;
            skillDef.isCombatSkill = false;
            skillDef.fullRestockOnAssign = true;
            skillDef.keywordTokens = new string[0];

            skillDefs.Add(skillDef);
            if (keystone != null) keystoneBySkill[skillDef] = keystone;
            return skillDef;

        }//AddSkill

        /// <summary>
        /// No unlockable is set, so every keystone variant is available from the start.
        /// </summary>
        private static SkillFamily.Variant Variant(SkillDef skillDef) {
            return new SkillFamily.Variant {
                skillDef = skillDef,
                unlockableDef = null,
                viewableNode = new ViewablesCatalog.Node(skillDef.skillNameToken, false, null)
            };

        }//Variant

        /// <summary>
        /// Reads the embedded resource Runes.Icons.&lt;name&gt;.png, or logs an error and returns
        /// null. LoadImage resizes the 2x2 placeholder texture to the real image size. The sprite
        /// then covers the whole texture, with a centred pivot at 100 pixels per unit.
        /// </summary>
        private static Sprite LoadSprite(string name) {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"Runes.Icons.{name}.png")) {
                if (stream == null) { KeystonePlugin.Log.LogError($"Missing embedded icon: {name}"); return null; }

                byte[] data;
                using (var ms = new MemoryStream()) {
                    stream.CopyTo(ms);
                    data = ms.ToArray();
                }

                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                ImageConversion.LoadImage(texture, data);
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            }

        }//LoadSprite

    }


    /// <summary>
    /// The whole mod is a content pack: one SkillFamily holding every keystone.
    /// </summary>
    internal class KeystoneContentPack : IContentPackProvider {
        public string identifier => KeystonePlugin.GUID;

        internal void Initialize() {
            // The lambda adds this same provider each time the content manager collects providers.
            ContentManager.collectContentPackProviders += add => add(this);
        }//Initialize


        /// <summary>
        /// Copies the lists filled by KeystoneContent.Init into the pack in one step, then reports
        /// full progress.
        /// </summary>
        public System.Collections.IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) {
            contentPack.identifier = identifier;

            contentPack.buffDefs.Add(KeystoneContent.buffDefs.ToArray());
            contentPack.skillDefs.Add(KeystoneContent.skillDefs.ToArray());
            contentPack.effectDefs.Add(KeystoneContent.effectDefs.ToArray());
            contentPack.skillFamilies.Add(new[] { KeystoneContent.keystoneFamily });

            args.ReportProgress(1f);
            yield break;
        }//LoadStaticContentAsync


        public System.Collections.IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) {
            // Passes the built pack to the content manager's output.
            ContentPack.Copy(contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }//GenerateContentPackAsync


        public System.Collections.IEnumerator FinalizeAsync(FinalizeAsyncArgs args) {
            args.ReportProgress(1f);
            yield break;
        }//FinalizeAsync


        private readonly ContentPack contentPack = new ContentPack();
    }
}

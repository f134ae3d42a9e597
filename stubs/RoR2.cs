// Stand-in for Risk of Rain 2 (RoR2.dll and HGCSharpUtils.dll): content loading, skills, buffs, bodies and their
// stats, damage and healing, lightning orbs and target searches, computed plainly from what they are given.
// No networking, loadout screen, physics or rendering: a body is a GameObject in play, an orb lands at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HG;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace HG {
    public readonly struct ReadOnlyArray<T> : IEnumerable<T> {
        private readonly T[] src;

        public ReadOnlyArray(T[] src) {
            this.src = src;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)src).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace RoR2.ContentManagement {
    public interface IContentPackProvider {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public abstract class ContentLoadArgs {
        public float progress { get; private set; }
        public void ReportProgress(float progress) => this.progress = progress;
    }

    public class LoadStaticContentAsyncArgs : ContentLoadArgs { }
    public class FinalizeAsyncArgs : ContentLoadArgs { }

    public class GetContentPackAsyncArgs : ContentLoadArgs {
        public readonly ContentPack output = new ContentPack();
    }

    public class NamedAssetCollection<T> : List<T> {
        public void Add(T[] assets) => AddRange(assets);
    }

    public class ContentPack {
        public string identifier;
        public readonly NamedAssetCollection<BuffDef> buffDefs = new();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new();

        public static void Copy(ContentPack src, ContentPack dest) {
            dest.identifier = src.identifier;
            dest.buffDefs.AddRange(src.buffDefs);
            dest.skillDefs.AddRange(src.skillDefs);
            dest.skillFamilies.AddRange(src.skillFamilies);
            dest.effectDefs.AddRange(src.effectDefs);
            dest.survivorDefs.AddRange(src.survivorDefs);
        }
    }

    public readonly struct ReadOnlyContentPack {
        private readonly ContentPack src;

        public ReadOnlyContentPack(ContentPack src) {
            this.src = src;
        }

        public string identifier => src.identifier;
        public IEnumerable<BuffDef> buffDefs => src.buffDefs;
        public IEnumerable<SkillFamily> skillFamilies => src.skillFamilies;
        public IEnumerable<SurvivorDef> survivorDefs => src.survivorDefs;
    }

    public static class ContentManager {
        public static event Action<Action<IContentPackProvider>> collectContentPackProviders;
        public static event Action<ReadOnlyArray<ReadOnlyContentPack>> onContentPacksAssigned;

        // the game's loading: its own packs, then each registered provider's three steps, the buff catalog, and the
        // assigned packs handed on
        public static void LoadContent(params ContentPack[] gamePacks) {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);

            var packs = gamePacks.ToList();
            foreach (var provider in providers) {
                var generate = new GetContentPackAsyncArgs();
                Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                // Each enumerator is drained at once inside this call; the game runs these stages
                // over several frames, and ReportProgress here only stores the value.
                Run(provider.GenerateContentPackAsync(generate));
                Run(provider.FinalizeAsync(new FinalizeAsyncArgs()));
                packs.Add(generate.output);
            }

            BuffCatalog.Init(packs.SelectMany(p => p.buffDefs).Distinct().ToArray());
            onContentPacksAssigned?.Invoke(new ReadOnlyArray<ReadOnlyContentPack>(packs.Select(p => new ReadOnlyContentPack(p)).ToArray()));
        }

        private static void Run(IEnumerator step) {
            while (step.MoveNext()) { }
        }
    }
}

namespace RoR2.Skills {
    public class SkillDef : ScriptableObject {
        public string skillName, skillNameToken, skillDescriptionToken;
        public Sprite icon;
        public int baseMaxStock, rechargeStock, requiredStock, stockToConsume;
        public bool isCombatSkill, fullRestockOnAssign;
        public string[] keywordTokens;
    }

    public class SkillFamily : ScriptableObject {
        public struct Variant {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public int defaultVariantIndex;
        public Variant[] variants;
    }
}

namespace RoR2.Orbs {
    public abstract class Orb {
        public HurtBox target;
        public abstract void OnArrival();
    }

    public class OrbManager {
        public static OrbManager instance { get; } = new OrbManager();

        /// <summary>
        /// Arrival runs inside AddOrb, while the game's OrbManager holds an orb until its travel
        /// time has passed.
        /// </summary>
        public void AddOrb(Orb orb) => orb.OnArrival();
    }

    public class SimpleLightningStrikeOrb : Orb {
        public GameObject attacker;
        public float damageValue, procCoefficient;
        public bool isCrit;
        public ProcChainMask procChainMask;
        public DamageColorIndex damageColorIndex;

        // the strike's damage lands on its target as the attacker's
        public override void OnArrival() {
            if (!target || !target.healthComponent) return;
            target.healthComponent.TakeDamage(new DamageInfo {
                attacker = attacker, inflictor = attacker, damage = damageValue, crit = isCrit, position = target.transform.position,
                procChainMask = procChainMask, procCoefficient = procCoefficient, damageColorIndex = damageColorIndex
            });
        }
    }
}

namespace RoR2 {
    public static class Language {
        internal static readonly Dictionary<string, string> strings = new();

        public static string GetString(string token) => strings.TryGetValue(token, out var text) ? text : token;
    }

    public class SurvivorDef : ScriptableObject {
        public GameObject bodyPrefab;
        public string displayNameToken;
    }

    public class UnlockableDef : ScriptableObject { }
    public class EliteDef : ScriptableObject { }

    public class EffectDef {
        public GameObject prefab;
        public bool shouldPool;

        public EffectDef(GameObject prefab) {
            this.prefab = prefab;
        }
    }

    public static class ViewablesCatalog {
        public class Node {
            public readonly string name;

            public Node(string name, bool isFolder, Node parent) {
                this.name = name;
            }
        }
    }

    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject {
        public BuffIndex buffIndex = BuffIndex.None;
        public Color buffColor;
        public bool canStack, isDebuff, isHidden;
        public EliteDef eliteDef;
        public Sprite iconSprite;
    }

    public static class BuffCatalog {
        private static BuffDef[] buffDefs = new BuffDef[0];
        public static int buffCount => buffDefs.Length;

        internal static void Init(BuffDef[] defs) {
            buffDefs = defs;
            for (int i = 0; i < defs.Length; i++) defs[i].buffIndex = (BuffIndex)i;
        }

        public static BuffIndex FindBuffIndex(string name) {
            var buffDef = buffDefs.FirstOrDefault(b => b.name == name);
            return buffDef ? buffDef.buffIndex : BuffIndex.None;
        }
    }

    public class GenericSkill : MonoBehaviour {
        public string skillName;
        public SkillFamily _skillFamily;
        public bool hideInCharacterSelect;
        private SkillDef baseSkill;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef => baseSkill ?? skillFamily.variants[skillFamily.defaultVariantIndex].skillDef;

        // the loadout's pick for this slot
        public void SetBaseSkill(SkillDef skillDef) => baseSkill = skillDef;
    }

    public enum TeamIndex { None = -1, Neutral, Player, Monster }

    public struct TeamMask {
        private int mask;

        public bool HasTeam(TeamIndex teamIndex) => teamIndex != TeamIndex.None && (mask & 1 << (int)teamIndex) != 0;
        /// <summary>
        /// Only the given team is left out, so Neutral counts as an enemy here, whereas the game's
        /// GetEnemyTeams also leaves out Neutral.
        /// </summary>
        public static TeamMask GetEnemyTeams(TeamIndex teamIndex) => new TeamMask { mask = ~(1 << (int)teamIndex) };
    }

    public class TeamComponent : MonoBehaviour {
        public TeamIndex teamIndex;
    }

    public enum ProcType { LightningStrikeOnHit }

    public struct ProcChainMask {
        private uint mask;

        public void AddProc(ProcType procType) => mask |= 1u << (int)procType;
        public bool HasProc(ProcType procType) => (mask & 1u << (int)procType) != 0;
    }

    public enum DamageColorIndex { Default, Bleed, Item }

    public class DamageInfo {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient;
        public bool crit;
        public Vector3 position, force;
        public ProcChainMask procChainMask;
        public DamageColorIndex damageColorIndex;
    }

    public class DamageReport {
        public readonly DamageInfo damageInfo;
        public readonly CharacterBody attackerBody, victimBody;
        public readonly TeamIndex attackerTeamIndex, victimTeamIndex;
        public readonly float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt) {
            this.damageInfo = damageInfo;
            this.damageDealt = damageDealt;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            victimBody = victim.body;
            attackerTeamIndex = attackerBody ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
            victimTeamIndex = victimBody.teamComponent.teamIndex;
        }
    }

    public interface IOnDamageDealtServerReceiver {
        void OnDamageDealtServer(DamageReport damageReport);
    }

    public static class GlobalEventManager {
        public static event Action<DamageReport> onCharacterDeathGlobal;

        internal static void OnCharacterDeath(DamageReport damageReport) => onCharacterDeathGlobal?.Invoke(damageReport);
    }

    public static class Util {
        private static readonly System.Random random = new System.Random();

        /// <summary>
        /// The master argument is ignored, so luck never changes the roll; the game's overload
        /// reads luck from that master.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster) => random.NextDouble() * 100.0 < percentChance;
    }

    public class HealthComponent : MonoBehaviour {
        public float health;
        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body.maxHealth;
        public float fullCombinedHealth => fullHealth;
        public bool alive => health > 0f;

        // lowers health, hands the report to each receiver on the attacker, and tells everyone of a kill
        public void TakeDamage(DamageInfo damageInfo) {
            if (!alive) return;
            // Only a crit changes the amount here, doubling it; armor, shields and barrier, which
            // the game applies, play no part, so the health lost equals the damage given.
            float damage = damageInfo.crit ? damageInfo.damage * 2f : damageInfo.damage;
            health = Math.Max(0f, health - damage);

            var damageReport = new DamageReport(damageInfo, this, damage);
            if (damageInfo.attacker) {
                foreach (var receiver in damageInfo.attacker.GetComponents<IOnDamageDealtServerReceiver>()) receiver.OnDamageDealtServer(damageReport);
            }
            if (!alive) GlobalEventManager.OnCharacterDeath(damageReport);
        }

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen) {
            if (!alive) return 0f;
            float healed = Math.Min(amount, fullHealth - health);
            health += healed;
            return healed;
        }
    }

    public class HurtBox : MonoBehaviour {
        /// <summary>
        /// The HurtBox sits on the body's own object here and finds its HealthComponent there; in
        /// the game it is on a child object and holds its healthComponent as a field.
        /// </summary>
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
    }

    public class CharacterMaster : MonoBehaviour {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex;

        // a copy of the body prefab, put in play on the master's team
        public CharacterBody SpawnBody(Vector3 position) {
            var bodyObject = UnityEngine.Object.Instantiate(bodyPrefab);
            bodyObject.transform.position = position;
            bodyObject.GetComponent<TeamComponent>().teamIndex = teamIndex;
            var body = bodyObject.GetComponent<CharacterBody>();
            body.master = this;
            bodyObject.SetActive(true);
            return body;
        }
    }

    public class CharacterBody : MonoBehaviour {
        internal static readonly List<CharacterBody> instances = new();
        internal static readonly Dictionary<string, float> slows = new() {
            ["bdSlow30"] = 0.3f, ["bdSlow50"] = 0.5f, ["bdSlow60"] = 0.6f, ["bdSlow80"] = 0.8f,
            ["bdClayGoo"] = 0.5f, ["bdCripple"] = 1f, ["bdJailerSlow"] = 1f
        };

        public CharacterMaster master;
        public float level = 1f, crit, cursePenalty = 1f;
        public float baseDamage, baseAttackSpeed = 1f, baseMoveSpeed = 7f, baseMaxHealth = 100f;
        public float damage, attackSpeed, moveSpeed, maxHealth;
        private int[] buffs;
        private List<(BuffDef buffDef, float end)> timedBuffs;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public HurtBox mainHurtBox => GetComponent<HurtBox>();
        public Vector3 corePosition => transform.position;

        private void Awake() {
            buffs = new int[BuffCatalog.buffCount];
            timedBuffs = new List<(BuffDef, float)>();
            instances.Add(this);
            RecalculateStats();
        }

        private void OnDestroy() => instances.Remove(this);

        private void FixedUpdate() => EndTimedBuffs(t => t.end <= Time.fixedTime);

        public int GetBuffCount(BuffDef buffDef) => buffs[(int)buffDef.buffIndex];
        public bool HasBuff(BuffDef buffDef) => HasBuff(buffDef.buffIndex);
        public bool HasBuff(BuffIndex buffIndex) => buffIndex != BuffIndex.None && buffs[(int)buffIndex] > 0;
        public void AddBuff(BuffDef buffDef) => SetBuffCount(buffDef.buffIndex, buffDef.canStack ? GetBuffCount(buffDef) + 1 : 1);
        public void RemoveBuff(BuffDef buffDef) => SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef) - 1);

        public void SetBuffCount(BuffIndex buffIndex, int count) {
            buffs[(int)buffIndex] = Math.Max(0, count);
            RecalculateStats();
        }

        // each timed stack runs out on its own
        public void AddTimedBuff(BuffDef buffDef, float duration) {
            // A buff that cannot stack still gets its own timer here and ends with the earliest
            // one; the game instead refreshes the single timer it keeps for such a buff.
            timedBuffs.Add((buffDef, Time.fixedTime + duration));
            AddBuff(buffDef);
        }

        public void ClearTimedBuffs(BuffIndex buffIndex) => EndTimedBuffs(t => t.buffDef.buffIndex == buffIndex);

        private void EndTimedBuffs(Predicate<(BuffDef buffDef, float end)> match) {
            foreach (var timed in timedBuffs.FindAll(match)) {
                timedBuffs.Remove(timed);
                RemoveBuff(timed.buffDef);
            }
        }

        // the game's own stats first, then the hooks; health follows a higher max health and never stands above it
        public void RecalculateStats() {
            float oldMaxHealth = maxHealth;
            On.RoR2.CharacterBody.Run(this, body => body.BaseStats());
            if (healthComponent) healthComponent.health = Math.Min(healthComponent.health + Math.Max(0f, maxHealth - oldMaxHealth), maxHealth);
        }

        /// <summary>
        /// No items or level growth enter here, unlike the game; only the slow debuffs act, so
        /// bdSlow50 alone gives 7 / 1.5 ≈ 4.67 move speed.
        /// </summary>
        private void BaseStats() {
            float slow = slows.Where(s => HasBuff(BuffCatalog.FindBuffIndex(s.Key))).Sum(s => s.Value);
            damage = baseDamage;
            attackSpeed = baseAttackSpeed;
            moveSpeed = baseMoveSpeed / (1f + slow);
            maxHealth = baseMaxHealth;
        }
    }

    public class BullseyeSearch {
        public enum SortMode { None, Distance }

        public Vector3 searchOrigin;
        public float maxDistanceFilter = float.PositiveInfinity;
        public TeamMask teamMaskFilter;
        public SortMode sortMode;
        public bool filterByLoS = true;
        private List<HurtBox> candidates = new();

        // living bodies of the masked teams within range; the stand-in world has no walls to block sight
        public void RefreshCandidates() {
            candidates = CharacterBody.instances
                .Where(b => b.healthComponent.alive && teamMaskFilter.HasTeam(b.teamComponent.teamIndex))
                .Where(b => Vector3.Distance(b.corePosition, searchOrigin) <= maxDistanceFilter)
                .OrderBy(b => sortMode == SortMode.Distance ? Vector3.Distance(b.corePosition, searchOrigin) : 0f)
                .Select(b => b.mainHurtBox).ToList();
        }

        public void FilterOutGameObject(GameObject gameObject) => candidates.RemoveAll(h => h.gameObject == gameObject);
        public IEnumerable<HurtBox> GetResults() => candidates;
    }

    // the game's own assets: a plain body prefab, kept out of play until spawned, and the pack that ships the
    // survivors and the game's slow debuffs
    public static class GameAssets {
        private static readonly BuffDef[] slowDebuffs = CharacterBody.slows.Keys.Select(name => {
            var buffDef = ScriptableObject.CreateInstance<BuffDef>();
            buffDef.name = name;
            buffDef.isDebuff = true;
            return buffDef;
        }).ToArray();

        public static GameObject BodyPrefab(string name, float baseDamage, float baseMaxHealth) {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            var body = prefab.AddComponent<CharacterBody>();
            body.baseDamage = baseDamage;
            body.baseMaxHealth = baseMaxHealth;
            prefab.AddComponent<HealthComponent>();
            prefab.AddComponent<HurtBox>();
            prefab.AddComponent<TeamComponent>();
            return prefab;
        }

        public static ContentPack Pack(params GameObject[] survivorBodyPrefabs) {
            var pack = new ContentPack { identifier = "RoR2.BaseContent" };
            pack.buffDefs.Add(slowDebuffs);
            pack.survivorDefs.Add(survivorBodyPrefabs.Select(bodyPrefab => {
                var survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
                survivorDef.bodyPrefab = bodyPrefab;
                return survivorDef;
            }).ToArray());
            return pack;
        }
    }
}

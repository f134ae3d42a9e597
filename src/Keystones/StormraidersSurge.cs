/*
 * Grants a timed movement speed buff once damage against a single enemy within a sliding window
 * reaches a fraction of that enemy's full combined health. Each hit adds its damage to a
 * SurgeTracker on the attacker's body, which drops entries older than the window and returns the
 * current total for that victim. Reaching the threshold clears all tracked damage and adds the
 * buff. While the buff is up, hits are still recorded but cannot trigger it again.
 * RecalculateStats applies the speed bonus and partly offsets active slows, using a lazily built
 * list of slow buff indices.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace Runes
{
    internal sealed class StormraidersSurge : Keystone
    {
        internal static ConfigEntry<float> damageThreshold;
        internal static ConfigEntry<float> window;
        internal static ConfigEntry<float> duration;
        internal static ConfigEntry<float> speed;
        internal static ConfigEntry<float> slowResistance;
        internal static BuffDef speedBuff;

        /// <summary>
        /// Parallel arrays: the slow fraction for each name sits at the same index in
        /// slowBuffAmounts.
        /// </summary>
        private static readonly string[] slowBuffNames = { "bdSlow30", "bdSlow50", "bdSlow60", "bdSlow80", "bdClayGoo", "bdCripple", "bdJailerSlow" };
        private static readonly float[] slowBuffAmounts = { 0.3f, 0.5f, 0.6f, 0.8f, 0.5f, 1f, 1f };
        /// <summary>
        /// Resolved on the first TotalSlow call. Names not found in the catalog become
        /// BuffIndex.None and are skipped.
        /// </summary>
        private static BuffIndex[] slowBuffs;

        public override KeystoneType Type => KeystoneType.StormraidersSurge;
        public override string Id => "PHASE_RUSH";
        public override string DisplayName => "Stormraider's Surge";
        public override string IconName => "Stormraiders_Surge_rune";

        internal override bool RequiresProcCoefficient => false;

        internal override void BindConfig(ConfigFile config)
        {
            damageThreshold = config.Bind("Stormraiders Surge", "Damage Threshold", 0.25f, "Damage to one enemy, as a fraction of its max health (plus shield), needed to trigger.");
            window = config.Bind("Stormraiders Surge", "Damage Window", 3f, "Seconds the damage has to be dealt in.");
            duration = config.Bind("Stormraiders Surge", "Duration", 4f, "");
            speed = config.Bind("Stormraiders Surge", "Movement Speed", 0.48f, "Fraction of movement speed added.");
            slowResistance = config.Bind("Stormraiders Surge", "Slow Resistance", 0.5f, "Fraction of incoming slows ignored while active.");
        }

        internal override void CreateBuffs()
        {
            speedBuff = KeystoneContent.AddBuff("KeystoneStormraidersSurgeBuff", icon, hidden: false, isDebuff: false);
        }

        internal override string Description()
        {
            return "Dealing damage equal to <color=#f68835>" + Pct(damageThreshold.Value) + " of an enemy's max health</color> within " + Num(window.Value) + " seconds grants <color=#f68835>" + Pct(speed.Value) + "</color> bonus <color=#c9aa71>movement speed</color> and <color=#c9aa71>" + Pct(slowResistance.Value) + " slow resistance</color> for " + Num(duration.Value) + " seconds.";
        }

        internal override void OnHitServer(KeystoneHandler handler, DamageReport damageReport)
        {
            CharacterBody body = handler.body;
            HealthComponent victim = damageReport.victimBody.healthComponent;
            // Hits that dealt no damage, or whose victim has no health component, are ignored.
            if (!victim || damageReport.damageDealt <= 0f) return;

            SurgeTracker tracker = body.GetComponent<SurgeTracker>();
            if (!tracker) tracker = body.gameObject.AddComponent<SurgeTracker>();

            float damage = tracker.AddDamage(victim, damageReport.damageDealt, window.Value);
            // Damage is recorded before this check, so hits during the buff still count toward the
            // next trigger within the window.
            if (body.HasBuff(speedBuff)) return;

            // With the default 0.25, a victim with 800 health and 200 shield triggers the buff
            // once 250 damage lands within the window.
            if (damage >= victim.fullCombinedHealth * damageThreshold.Value)
            {
                tracker.Clear();
                body.AddTimedBuff(speedBuff, duration.Value);
            }
        }

        internal override void RecalculateStats(CharacterBody body, float levelSteps)
        {
            if (!body.HasBuff(speedBuff)) return;
            body.moveSpeed += body.moveSpeed * speed.Value;

            float resist = Mathf.Clamp01(slowResistance.Value);
            float slow = TotalSlow(body);
            // Resistance is clamped to 0..1. Multiplying by (1 + slow) / (1 + slow × (1 − resist))
            // partly offsets slows; a 0.5 slow with 0.5 resistance gives 1.5 / 1.25 = 1.2.
            if (resist > 0f && slow > 0f) body.moveSpeed *= (1f + slow) / (1f + slow * (1f - resist));
        }

        private static float TotalSlow(CharacterBody body)
        {
            if (slowBuffs == null)
            {
                slowBuffs = new BuffIndex[slowBuffNames.Length];
                for (int i = 0; i < slowBuffNames.Length; i++) slowBuffs[i] = BuffCatalog.FindBuffIndex(slowBuffNames[i]);
            }
            float total = 0f;
            // Present slows add together, so 0.3 and 0.5 give 0.8.
            for (int i = 0; i < slowBuffs.Length; i++) if (slowBuffs[i] != BuffIndex.None && body.HasBuff(slowBuffs[i])) total += slowBuffAmounts[i];
            return total;
        }
    }

    /// <summary>
    /// Per-body record of recent hit damage, keyed by victim.
    /// </summary>
    public class SurgeTracker : MonoBehaviour
    {
        private readonly Dictionary<HealthComponent, List<Hit>> hits = new Dictionary<HealthComponent, List<Hit>>();
        /// <summary>
        /// Scratch list, because the dictionary cannot have entries removed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<HealthComponent> stale = new List<HealthComponent>();

        internal float AddDamage(HealthComponent victim, float damage, float window)
        {
            float now = Time.fixedTime;

            stale.Clear();
            foreach (KeyValuePair<HealthComponent, List<Hit>> pair in hits)
            {
                // Prunes every victim's list, not only the current one. A hit exactly window
                // seconds old is kept.
                pair.Value.RemoveAll(h => now - h.time > window);
                // Victims whose component was destroyed, and lists left empty, are dropped.
                if (pair.Value.Count == 0 || !pair.Key) stale.Add(pair.Key);
            }
            foreach (HealthComponent victimKey in stale) hits.Remove(victimKey);

            if (!hits.TryGetValue(victim, out List<Hit> list))
            {
                list = new List<Hit>();
                hits[victim] = list;
            }
            list.Add(new Hit { time = now, damage = damage });

            // The total includes the new hit. Hits of 100 and 150 within the window return 250.
            float total = 0f;
            foreach (Hit h in list) total += h.damage;
            return total;
        }

        /// <summary>
        /// Forgets every victim, not only the one that triggered.
        /// </summary>
        internal void Clear()
        {
            hits.Clear();
        }

        private struct Hit
        {
            public float time;
            public float damage;
        }
    }
}

/*
 * Implements a periodic empowered hit. A server fixed-update timer adds a ready buff once the
 * configured cooldown has passed, and the next hit that reaches OnHitServer consumes it to deal
 * bonus damage and heal, both scaled from the attacker's full health. Each empowered hit also
 * raises a permanent stack count kept on a GraspTracker attached to the character master. That
 * count is mirrored into a hidden buff whose count RecalculateStats turns into extra max health.
 * When the master gets a new body, the fixed-update step resets the timer and reapplies the stored
 * count.
 */
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace Runes
{
    internal sealed class GraspOfTheUndying : Keystone
    {
        internal static ConfigEntry<float> cooldown;
        internal static ConfigEntry<float> damage;
        internal static ConfigEntry<float> heal;
        internal static ConfigEntry<float> healthPerStack;
        internal static BuffDef readyBuff;
        internal static BuffDef healthBuff;

        public override KeystoneType   Type => KeystoneType.GraspOfTheUndying;
        public override string           Id => "GRASP_OF_THE_UNDYING";
        public override string  DisplayName => "Grasp of the Undying";
        public override string     IconName => "Grasp_of_the_Undying_rune";

        internal override void BindConfig(ConfigFile config)
        {
            cooldown = config.Bind("Grasp of the Undying", "Cooldown", 4f, "Seconds after an empowered hit before the next one is ready.");
            damage = config.Bind("Grasp of the Undying", "Damage Max Health Fraction", 0.05f, "Bonus damage on an empowered hit, as a fraction of your max health.");
            heal = config.Bind("Grasp of the Undying", "Heal Max Health Fraction", 0.02f, "Healing on an empowered hit, as a fraction of your max health.");
            healthPerStack = config.Bind("Grasp of the Undying", "Max Health Per Proc", 1f, "Permanent max health gained per empowered hit. Lasts for the rest of the run.");
        }

        internal override void CreateBuffs()
        {
            readyBuff = KeystoneContent.AddBuff("KeystoneGraspReadyBuff", icon, hidden: false, isDebuff: false);
            healthBuff = KeystoneContent.AddBuff("KeystoneGraspHealthBuff", icon, hidden: true, isDebuff: false);
        }

        internal override string Description()
        {
            const string hit = "<color=#c9aa71>hit with a proc coefficient</color>";
            return "Every <color=#ffffff>" + Num(cooldown.Value) + "</color> seconds, your next " + hit + " against an enemy deals bonus damage equal to <color=#f68835>" + Pct(damage.Value) + " of your max health</color>, <color=#c9aa71>heals</color> you for <color=#008744>" + Pct(heal.Value) + " of your max health</color>, and permanently increases your <color=#c9aa71>max health</color> by <color=#008744>" + Num(healthPerStack.Value) + "</color> for the rest of the run.";
        }

        internal override void OnHitServer(KeystoneHandler handler, DamageReport damageReport)
        {
            CharacterBody body = handler.body;
            // Removing the buff right away makes any later hit return here until FixedUpdateServer
            // adds it again.
            if (!body.HasBuff(readyBuff)) return;
            body.RemoveBuff(readyBuff);

            GraspTracker tracker = GetTracker(body);
            // Restarting the stopwatch makes the cooldown count from this hit, not from when the
            // buff appeared.
            if (tracker) tracker.stopwatch = 0f;

            // Uses fullHealth when a health component exists and the body's maxHealth otherwise.
            // With the defaults 0.05 and 0.02, a 500 health attacker deals 25 bonus damage and
            // heals 10.
            float basis = handler.healthComponent ? handler.healthComponent.fullHealth : body.maxHealth;

            CharacterBody victimBody = damageReport.victimBody;
            HealthComponent victim = victimBody.healthComponent;
            if (victim && victim.alive)
            {
                // The bonus damage is attributed to the attacker's body and carries proc
                // coefficient 0, an empty proc chain, no crit and no force.
                victim.TakeDamage(new DamageInfo
                {
                    attacker = body.gameObject,
                    inflictor = body.gameObject,
                    damage = basis * damage.Value,
                    crit = false,
                    position = victimBody.corePosition,
                    force = Vector3.zero,
                    procChainMask = default,
                    procCoefficient = 0f,
                    damageColorIndex = DamageColorIndex.Bleed
                });
            }

            if (handler.healthComponent) handler.healthComponent.Heal(basis * heal.Value, default, true);

            // With a tracker, the stored count is incremented and written to the body as the buff
            // count, so the bonus follows the master. Without a master, only one stack is added to
            // the current body.
            if (tracker)
            {
                tracker.stacks++;
                body.SetBuffCount(healthBuff.buffIndex, tracker.stacks);
            }
            else body.AddBuff(healthBuff);
        }

        internal override void FixedUpdateServer(KeystoneHandler handler)
        {
            CharacterBody body = handler.body;
            GraspTracker tracker = GetTracker(body);
            if (!tracker) return;

            // A different body means the master has a new body. The timer restarts and the stored
            // stacks are written onto that body so the health bonus carries over.
            if (tracker.body != body)
            {
                tracker.body = body;
                tracker.stopwatch = 0f;
                if (tracker.stacks > 0) body.SetBuffCount(healthBuff.buffIndex, tracker.stacks);
            }

            // The timer only runs while the ready buff is absent. With the 4 second default, the
            // buff returns after about 4 seconds of fixed steps.
            if (body.HasBuff(readyBuff)) return;
            tracker.stopwatch += Time.fixedDeltaTime;
            if (tracker.stopwatch >= cooldown.Value) body.AddBuff(readyBuff);
        }

        internal override void RecalculateStats(CharacterBody body, float levelSteps)
        {
            int stacks = body.GetBuffCount(healthBuff);
            if (stacks <= 0) return;
            // A positive cursePenalty divides the bonus, otherwise 1 is used. For example, 10
            // stacks at 1 health each with cursePenalty 2 add 5 max health.
            float cursePenalty = body.cursePenalty > 0f ? body.cursePenalty : 1f;
            body.maxHealth += stacks * healthPerStack.Value / cursePenalty;
        }

        /// <summary>
        /// Finds or adds the tracker on the master, so it lives with the master rather than the
        /// body. Returns null when the body has no master.
        /// </summary>
        private static GraspTracker GetTracker(CharacterBody body)
        {
            CharacterMaster master = body.master;
            if (!master) return null;
            GraspTracker tracker = master.GetComponent<GraspTracker>();
            if (!tracker) tracker = master.gameObject.AddComponent<GraspTracker>();
            return tracker;
        }
    }
}

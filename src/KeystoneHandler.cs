/*
 * Sits on each slotted body and routes server damage events and physics ticks to the keystone
 * currently in the body's keystone slot. The keystone is looked up from the slot's SkillDef on
 * every use, so a loadout change needs no extra state. It also holds shared stack helpers.
 * AddStack caps a buff's count. DecayStacks removes one stack every half second once the body has
 * gone the given time without a proc hit.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Runes {

    /// <summary>
    /// Sits on every body with a keystone slot and passes its hits and server ticks to the chosen keystone.
    /// </summary>
    public class KeystoneHandler : MonoBehaviour, IOnDamageDealtServerReceiver {

        private const float DecayInterval = 0.5f;

        internal CharacterBody body;
        internal HealthComponent healthComponent;
        private GenericSkill keystoneSlot;
        /// <summary>
        /// Seconds since the last hit with a nonzero proc coefficient. It shares decay timing with
        /// whichever keystone is active.
        /// </summary>
        private float uptimeStopwatch;
        private float decayStopwatch;

        internal Keystone Current {
            get {
                if (!keystoneSlot) return null;
                return KeystoneContent.Get(keystoneSlot.skillDef);
            }
        }//Current

        public KeystoneType CurrentKeystone {
            get {
                var keystone = Current;
                return keystone == null ? KeystoneType.None : keystone.Type;
            }
        }//CurrentKeystone


        /// <summary>
        /// Uses the first GenericSkill from the keystone family. If there is none, Current stays
        /// null and the handler does nothing.
        /// </summary>
        private void Awake() {
            body = GetComponent<CharacterBody>();
            healthComponent = GetComponent<HealthComponent>();

            foreach (var skill in GetComponents<GenericSkill>()) {
                if (skill.skillFamily == KeystoneContent.keystoneFamily) {
                    keystoneSlot = skill;
                    return;
                }
            }
        }//Awake

        /// <summary>
        /// Drops self-hits, hits dealt by other attackers, and same-team hits. Hits with zero proc
        /// coefficient reach only keystones that don't require one, and they never reset the decay
        /// timer.
        /// </summary>
        public void OnDamageDealtServer(DamageReport damageReport) {
            if (damageReport == null || damageReport.damageInfo == null) return;
            if (!damageReport.victimBody || damageReport.victimBody == body) return;
            if (damageReport.attackerBody != body) return;
            if (damageReport.victimTeamIndex == damageReport.attackerTeamIndex) return;

            var keystone = Current;
            if (keystone == null) return;

            bool hasProc = damageReport.damageInfo.procCoefficient > 0f;
            if (!hasProc && keystone.RequiresProcCoefficient) return;
            if (hasProc) uptimeStopwatch = 0f;

            keystone.OnHitServer(this, damageReport);
        }//OnDamageDealtServer

        private void FixedUpdate() {
            if (!NetworkServer.active || !body) return;

            Current?.FixedUpdateServer(this);
        }//FixedUpdate


        internal void AddStack(BuffDef buff, int maxStacks) {
            if (body.GetBuffCount(buff) < maxStacks) body.AddBuff(buff);
        }//AddStack

        internal void DecayStacks(BuffDef buff, float duration) {
            // With no stacks, the timer is reset, so decay restarts from zero once stacks return.
            if (body.GetBuffCount(buff) <= 0) {
                uptimeStopwatch = 0f;
                return;
            }

            // Example with duration 4: after more than 4 seconds without a proc hit, one stack
            // drops at once, since decayStopwatch has kept counting. After that one drops every
            // 0.5 s, so 12 stacks are gone about 5.5 s later.
            uptimeStopwatch += Time.fixedDeltaTime;
            decayStopwatch += Time.fixedDeltaTime;

            if (uptimeStopwatch > duration && decayStopwatch >= DecayInterval) {
                body.RemoveBuff(buff);
                decayStopwatch = 0f;
            }
        }//DecayStacks
    }
}

/*
 * Electrocute keystone. Hits add timed stacks that each expire after the window. The hit that
 * would make the third stack instead clears them and fires a lightning orb. The orb aims at the
 * hit victim if it is still alive, otherwise at the nearest living enemy within retarget range.
 * The orb's proc chain carries the lightning flag, so its own hit adds no stacks.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.Orbs;
using UnityEngine;

namespace Runes {

    /// <summary>
    /// Three recent hits on anything within the window calls down lightning. If the third one kills its target
    /// the strike retargets to the nearest enemy.
    /// </summary>
    internal sealed class Electrocute : Keystone {

        private const int HitsToStrike = 3;

        internal static ConfigEntry<float> window;
        internal static ConfigEntry<float> damage;
        internal static ConfigEntry<float> damagePerLevelStep;
        internal static ConfigEntry<float> retargetRange;

        internal static BuffDef buff;

        public override KeystoneType Type => KeystoneType.Electrocute;
        public override string Id => "ELECTROCUTE";
        public override string DisplayName => "Electrocute";
        public override string IconName => "Electrocute_rune";

        internal override void BindConfig(ConfigFile config) {
            window = config.Bind("Electrocute", "Stack Window", 3f, "Seconds each Electrocute stack lasts. Three stacks at once call down lightning.");
            damage = config.Bind("Electrocute", "Damage Coefficient", 2f, "Lightning damage as a multiple of your damage stat.");
            damagePerLevelStep = config.Bind("Electrocute", "Damage Coefficient Per 4 Levels", 0.75f, "");
            retargetRange = config.Bind("Electrocute", "Retarget Range", 30f, "If the third hit kills its target, the lightning strikes the nearest enemy within this many meters instead.");
        }//BindConfig

        internal override void CreateBuffs() {
            buff = KeystoneContent.AddBuff("KeystoneElectrocuteBuff", icon, canStack: true, isDebuff: false);
        }//CreateBuffs

        internal override string Description() {
            return $"{Hit} against enemies grant <color=#c9aa71>1</color> stack. Reaching <color=#ffffff>{HitsToStrike}</color> stacks within {Num(window.Value)} seconds, on any enemies, strikes the enemy you hit with lightning for <color=#f68835>{Pct(damage.Value)}</color> <color=#d62d20>(+{Pct(damagePerLevelStep.Value)} every 4 levels)</color> damage. If that hit was a kill, the lightning strikes the nearest enemy instead.";
        }//Description

        internal override void OnHitServer(KeystoneHandler handler, DamageReport damageReport) {
            // Skips hits already in a lightning proc chain, including the orb's own strike, so one
            // strike cannot feed the next.
            if (damageReport.damageInfo.procChainMask.HasProc(ProcType.LightningStrikeOnHit)) return;

            var body = handler.body;
            // The +1 counts this hit. With 2 live stacks this hit makes 3, so the stacks are
            // cleared and lightning fires instead of a third stack being added.
            if (body.GetBuffCount(buff) + 1 >= HitsToStrike) {
                body.ClearTimedBuffs(buff.buffIndex);
                Fire(body, damageReport.victimBody);
            } else {
                body.AddTimedBuff(buff, window.Value);
            }
        }//OnHitServer

        private static void Fire(CharacterBody attacker, CharacterBody victim) {
            HurtBox target = null;

            if (victim && victim.healthComponent && victim.healthComponent.alive) {
                target = victim.mainHurtBox;
            }
            // If the victim died or is gone, the search starts from its core position, or from the
            // attacker's when there is no victim.
            if (!target) {
                target = FindNearestEnemy(attacker, victim ? victim.corePosition : attacker.corePosition, victim);
            }
            // With no target found, the cleared stacks are spent and nothing strikes.
            if (!target) return;

            float levelSteps = Mathf.Floor(attacker.level / 4f);
            // Example: level 12 gives 3 steps, so 2 + 3 * 0.75 = 4.25 times the attacker's damage
            // stat.
            float coefficient = damage.Value + levelSteps * damagePerLevelStep.Value;

            ProcChainMask proc = default;
            proc.AddProc(ProcType.LightningStrikeOnHit);

            // Crit is rolled once per strike from the attacker's crit chance, with its master
            // passed to the roll.
            OrbManager.instance.AddOrb(new SimpleLightningStrikeOrb {
                attacker = attacker.gameObject,
                damageColorIndex = DamageColorIndex.Item,
                damageValue = attacker.damage * coefficient,
                isCrit = Util.CheckRoll(attacker.crit, attacker.master),
                procChainMask = proc,
                procCoefficient = 1f,
                target = target
            });
        }//Fire

        private static HurtBox FindNearestEnemy(CharacterBody attacker, Vector3 origin, CharacterBody exclude) {
            if (!attacker.teamComponent) return null;

            // Line of sight is ignored, and results are sorted nearest first.
            var search = new BullseyeSearch {
                searchOrigin = origin,
                maxDistanceFilter = retargetRange.Value,
                teamMaskFilter = TeamMask.GetEnemyTeams(attacker.teamComponent.teamIndex),
                sortMode = BullseyeSearch.SortMode.Distance,
                filterByLoS = false
            };
            search.RefreshCandidates();
            // Filters out the victim's own object so the body just killed is not picked again.
            if (exclude) search.FilterOutGameObject(exclude.gameObject);

            // Returns the first living hurt box, which is the nearest one.
            foreach (var hurtBox in search.GetResults()) {
                if (hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.alive) return hurtBox;
            }
            return null;
        }//FindNearestEnemy
    }
}

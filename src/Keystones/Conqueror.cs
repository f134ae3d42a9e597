/*
 * Conqueror keystone. Each qualifying hit adds one stack of its buff up to the configured cap. The
 * handler decays the stacks after a quiet spell, and stat recalculation turns them into flat base
 * damage. At the cap, each hit also heals by a fraction of the damage dealt.
 */
using BepInEx.Configuration;
using RoR2;

namespace Runes {

    /// <summary>
    /// Hits with a proc coefficient grant a stack (max 12), each worth a little damage and some lifesteal while full.
    /// </summary>
    internal sealed class Conqueror : Keystone {

        internal static ConfigEntry<int>   maxStacks;
        internal static ConfigEntry<float> duration;
        internal static ConfigEntry<float> damagePerStack;
        internal static ConfigEntry<float> damagePerStackPerLevelStep;
        internal static ConfigEntry<float> healFraction;

        internal static BuffDef buff;

        public override KeystoneType Type => KeystoneType.Conqueror;
        public override string Id => "CONQUEROR";
        public override string DisplayName => "Conqueror";
        public override string IconName => "Conqueror_rune";

        internal override void BindConfig(ConfigFile config) {
            maxStacks = config.Bind("Conqueror", "Max Stacks", 12, "");
            duration = config.Bind("Conqueror", "Stack Duration", 4f, "Seconds without hitting anything before stacks start falling off.");
            damagePerStack = config.Bind("Conqueror", "Base Damage Per Stack", 0.6f, "Flat base damage added per stack.");
            damagePerStackPerLevelStep = config.Bind("Conqueror", "Base Damage Per Stack Per 4 Levels", 0.045f, "");
            healFraction = config.Bind("Conqueror", "Heal Fraction At Max Stacks", 0.06f, "Fraction of damage dealt returned as healing while fully stacked.");
        }//BindConfig

        internal override void CreateBuffs() {
            buff = KeystoneContent.AddBuff("KeystoneConquerorBuff", icon, canStack: true, isDebuff: false);
        }//CreateBuffs

        internal override string Description() {
            return $"{Hit} against enemies grant <color=#ffffff>1</color> stack of Conqueror, up to {maxStacks.Value} stacks. Each stack grants <color=#f68835>{Num(damagePerStack.Value)}</color> <color=#d62d20>(+{Num(damagePerStackPerLevelStep.Value)} every 4 levels)</color> bonus base damage. While fully stacked, <color=#c9aa71>heal</color> for <color=#008744>{Pct(healFraction.Value)} of damage dealt</color>.";
        }//Description

        internal override void OnHitServer(KeystoneHandler handler, DamageReport damageReport) {
            // The stack is added before the check, so the very hit that reaches the cap already
            // heals.
            handler.AddStack(buff, maxStacks.Value);

            if (handler.body.GetBuffCount(buff) >= maxStacks.Value && handler.healthComponent) {
                // Example: 200 damage dealt with a fraction of 0.06 heals 12. The heal uses a
                // default proc mask, with nonRegen set to true.
                handler.healthComponent.Heal(damageReport.damageDealt * healFraction.Value, default, true);
            }
        }//OnHitServer

        internal override void FixedUpdateServer(KeystoneHandler handler) {
            handler.DecayStacks(buff, duration.Value);
        }//FixedUpdateServer

        internal override void RecalculateStats(CharacterBody body, float levelSteps) {
            int count = body.GetBuffCount(buff);
            if (count <= 0) return;

            // Example: 12 stacks at level 8 gives 2 level steps, so 12 * (0.6 + 2 * 0.045) = 8.28
            // added base damage.
            body.damage += count * (damagePerStack.Value + levelSteps * damagePerStackPerLevelStep.Value);
        }//RecalculateStats
    }

}

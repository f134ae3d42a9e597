/*
 * Grants attack-speed stacks for hits. Each hit that reaches OnHitServer asks the handler to add
 * one stack of a hidden buff, up to the configured cap. Each server fixed update asks the handler
 * to decay those stacks using the configured duration. RecalculateStats reads the buff count back
 * from the body and adds attack speed in proportion to it.
 */
using BepInEx.Configuration;
using RoR2;

namespace Runes
{
    internal sealed class LethalTempo : Keystone
    {
        internal static ConfigEntry<int> maxStacks;
        internal static ConfigEntry<float> duration;
        internal static ConfigEntry<float> attackSpeedPerStack;
        internal static BuffDef buff;

        public override KeystoneType Type => KeystoneType.LethalTempo;
        public override string Id => "LETHAL_TEMPO";
        public override string DisplayName => "Lethal Tempo";
        public override string IconName => "Lethal_Tempo_rune";

        internal override void BindConfig(ConfigFile config)
        {
            maxStacks = config.Bind("Lethal Tempo", "Max Stacks", 6, "");
            duration = config.Bind("Lethal Tempo", "Stack Duration", 6f, "Seconds without hitting anything before stacks start falling off.");
            attackSpeedPerStack = config.Bind("Lethal Tempo", "Attack Speed Per Stack", 0.1f, "Fraction of attack speed added per stack.");
        }

        internal override void CreateBuffs()
        {
            buff = KeystoneContent.AddBuff("KeystoneLethalTempoBuff", icon, hidden: true, isDebuff: false);
        }

        internal override string Description()
        {
            return Hit + " against enemies grant <color=#ffffff>1</color> stack of Lethal Tempo, up to " + maxStacks.Value + " stacks. Gain <color=#f68835>" + Pct(attackSpeedPerStack.Value) + "</color> bonus attack speed per stack, up to <color=#f68835>" + Pct(attackSpeedPerStack.Value * maxStacks.Value) + "</color> at maximum stacks.";
        }

        internal override void OnHitServer(KeystoneHandler handler, DamageReport damageReport)
        {
            // The cap comes from config on every call, so a changed Max Stacks value applies to
            // the next hit.
            handler.AddStack(buff, maxStacks.Value);
        }

        internal override void FixedUpdateServer(KeystoneHandler handler)
        {
            handler.DecayStacks(buff, duration.Value);
        }

        internal override void RecalculateStats(CharacterBody body, float levelSteps)
        {
            int stacks = body.GetBuffCount(buff);
            if (stacks <= 0) return;
            // The bonus scales the attack speed already computed at this point. At 6 stacks of
            // 0.1, an attack speed of 1.0 becomes 1.6.
            body.attackSpeed += body.attackSpeed * stacks * attackSpeedPerStack.Value;
        }
    }
}

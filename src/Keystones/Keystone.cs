/*
 * Base class for keystones. Subclasses must supply identity, config binding and a description.
 * They may override buff and effect creation, hooking, and the server-side hit, kill, fixed-update
 * and stat callbacks, which do nothing by default. Two helpers format numbers for descriptions.
 */
using System.Globalization;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace Runes
{
    internal abstract class Keystone
    {
        protected const string Hit = "<color=#c9aa71>Hits with a proc coefficient</color>";

        internal Sprite icon;

        public abstract KeystoneType Type { get; }
        public abstract string Id { get; }
        public abstract string DisplayName { get; }
        public abstract string IconName { get; }

        internal abstract void BindConfig(ConfigFile config);

        internal virtual void CreateBuffs() { }
        internal virtual void CreateEffects() { }

        internal virtual void Hook() { }
        internal virtual void Unhook() { }

        internal abstract string Description();

        /// <summary>
        /// Stormraider's Surge overrides this to false.
        /// </summary>
        internal virtual bool RequiresProcCoefficient => true;

        internal virtual void OnHitServer(KeystoneHandler handler, DamageReport damageReport) { }
        internal virtual void FixedUpdateServer(KeystoneHandler handler) { }
        internal virtual void OnKillServer(KeystoneHandler handler, DamageReport damageReport) { }
        internal virtual void RecalculateStats(CharacterBody body, float levelSteps) { }

        /// <summary>
        /// Invariant culture with at most three decimals, so 4 prints as 4 and 0.05 as 0.05.
        /// Pct(0.05) gives 5%.
        /// </summary>
        protected static string Num(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        protected static string Pct(float v) => Num(v * 100f) + "%";
    }
}

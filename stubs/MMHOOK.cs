// Stand-in for MMHOOK_RoR2 (the On. hooks that MonoMod generates): the hook on CharacterBody.RecalculateStats,
// run by the stand-in body.
namespace On.RoR2 {
    public static class CharacterBody {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);

        public static event hook_RecalculateStats RecalculateStats;

        // each hook wraps the ones added before it, the game's own method innermost
        internal static void Run(global::RoR2.CharacterBody self, orig_RecalculateStats orig) {
            if (RecalculateStats != null) {
                foreach (hook_RecalculateStats hook in RecalculateStats.GetInvocationList()) {
                    var inner = orig;
                    orig = body => hook(inner, body);
                }
            }
            orig(self);
        }
    }
}

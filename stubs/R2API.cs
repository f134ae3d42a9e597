// Stand-in for R2API (R2API.Language and R2API.Core): language tokens, read back by RoR2.Language, and the
// network compatibility attribute.
using System;

namespace R2API {
    public static class LanguageAPI {
        public static void Add(string key, string value) => RoR2.Language.strings[key] = value;
    }
}

namespace R2API.Utils {
    public enum CompatibilityLevel { EveryoneMustHaveMod = 1 }
    public enum VersionStrictness { EveryoneNeedSameModVersion = 1 }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness) { }
    }
}

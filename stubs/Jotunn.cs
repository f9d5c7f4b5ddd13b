// Stand-in for Jotunn: its logger (to the console), its GUID and the network compatibility attribute.
using System;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "Jotunn";
    }

    public static class Logger
    {
        /// <summary>
        /// Each message goes straight to the console with a level prefix here, where Jotunn logs
        /// through BepInEx's log sources.
        /// </summary>
        public static void LogInfo(object data) { System.Console.WriteLine("[Info   : Jotunn] " + data); }
        public static void LogWarning(object data) { System.Console.WriteLine("[Warning: Jotunn] " + data); }
        public static void LogError(object data) { System.Console.WriteLine("[Error  : Jotunn] " + data); }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel EnforceModOnClients;
        public VersionStrictness EnforceSameVersion;
        public NetworkCompatibility(CompatibilityLevel level, VersionStrictness strictness) { EnforceModOnClients = level; EnforceSameVersion = strictness; }
    }
}

/*
 * Prefixes with [SonsVR] and writes to the plugin log when present.
 */
namespace SonsVR {
    internal static class VRLog {
        public static void Msg(string s) => SonsVRPlugin.LogSource?.LogInfo("[SonsVR] " + s);
        public static void Error(string s) => SonsVRPlugin.LogSource?.LogError("[SonsVR] " + s);
    }
}

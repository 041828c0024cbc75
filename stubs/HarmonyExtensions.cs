// Stand-in for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony lacks: it hands on to
// UnpatchAll with this instance's own id, so only its patches go.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

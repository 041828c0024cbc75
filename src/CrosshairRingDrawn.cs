using HarmonyLib;
using JetBrains.Annotations;

namespace Rodnarok
{

    // Progress of a catch, as the crosshair itself filling - see
    // CrosshairRing for why.
    //
    // Runs after Hud.UpdateCrosshair, so that what it draws is
    // not overwritten the same frame.
    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    internal static class CrosshairRingDrawn
    {
        [UsedImplicitly]
        private static void Postfix(Hud __instance, float bowDrawPercentage)
        {
            // The ring gets the same bow draw share the game drew the crosshair with this frame.
            CrosshairRing.Draw(__instance, bowDrawPercentage);
        }
    }
}

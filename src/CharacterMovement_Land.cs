using HarmonyLib;

namespace Peakle;

/// <summary>
/// A character without hands skips the call and lands as in vanilla.
/// </summary>
[HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.Land))]
static class CharacterMovement_Land
{
    // Let the hands react before vanilla handles the landing.
    static void Prefix(CharacterMovement __instance) => HandsOf.Get(__instance.character)?.BeforePeakLanding();
}

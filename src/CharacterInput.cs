using HarmonyLib;

namespace Peakle;

[HarmonyPatch(typeof(CharacterInput), nameof(CharacterInput.Sample))]
static class CharacterInput_Sample
{
    // Runs after the input has been sampled and before the game reads it; the hands skip
    // everyone but the local player.
    static void Postfix(CharacterInput __instance, bool playerMovementActive)
        => HandsOf.Get(__instance.GetComponent<Character>())?.OnInputSampled(playerMovementActive);
}

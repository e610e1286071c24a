/*
 * Two Harmony postfixes run after the speed-boost and infinite-stamina afflictions update their
 * effect. While the character's hands report Hanging, they set the affliction's climbDelay and
 * bonusTime back to zero.
 */
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

namespace Peakle;

[HarmonyPatch(typeof(Affliction_FasterBoi), nameof(Affliction_FasterBoi.UpdateEffect))]
static class Affliction_FasterBoi_UpdateEffect
{
    static void Postfix(Affliction_FasterBoi __instance)
    {
        // Hands are looked up only for a non-null character. Without hands, or when not hanging,
        // the affliction keeps whatever values vanilla left.
        var hands = __instance.character != null ? HandsOf.Get(__instance.character) : null;
        if (hands != null && hands.Hanging) { __instance.climbDelay = 0f; __instance.bonusTime = 0f; }
    }
}

[HarmonyPatch(typeof(Affliction_InfiniteStamina), nameof(Affliction_InfiniteStamina.UpdateEffect))]
static class Affliction_InfiniteStamina_UpdateEffect
{
    static void Postfix(Affliction_InfiniteStamina __instance)
    {
        var hands = __instance.character != null ? HandsOf.Get(__instance.character) : null;
        if (hands != null && hands.Hanging) { __instance.climbDelay = 0f; __instance.bonusTime = 0f; }
    }
}

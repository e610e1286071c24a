/*
 * Harmony patches let a lit campfire cook with the item in either of the interactor's hands. Both
 * interactability queries go through CampfireCooking.Adjust, which replaces the vanilla answer
 * only when the interactor has hands and the fire is lit. When the cooking cast finishes, a prefix
 * runs before vanilla. It finishes cooking directly for each other cooking item in the hands. If
 * no hand holds the fire's current item, it cancels that item's visuals and clears it.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Peakle;

[HarmonyPatch(typeof(Campfire), nameof(Campfire.IsInteractible))]
static class Campfire_IsInteractible
{
    static void Postfix(Campfire __instance, Character interactor, ref bool __result)
        => CampfireCooking.Adjust(__instance, interactor, ref __result);
}

[HarmonyPatch(typeof(Campfire), nameof(Campfire.IsConstantlyInteractable))]
static class Campfire_IsConstantlyInteractable
{
    static void Postfix(Campfire __instance, Character interactor, ref bool __result)
        => CampfireCooking.Adjust(__instance, interactor, ref __result);
}

// When the cast finishes, the hands' other cooking items finish cooking too; the
// fire's current item is dropped if neither hand holds it any more.
[HarmonyPatch(typeof(Campfire), nameof(Campfire.Interact_CastFinished))]
static class Campfire_Interact_CastFinished
{
    static void Prefix(Campfire __instance, Character interactor)
    {
        var hands = interactor != null ? HandsOf.Get(interactor) : null;
        if (hands == null || !__instance.Lit) return;

        var fireItem = __instance.currentlyCookingItem;
        // adopted records whether a hand still holds the fire's own item. That item is not
        // finished here; it is left to the vanilla method that runs after this prefix.
        bool adopted = false;
        foreach (var item in hands.CookingItems())
        {
            if (item == fireItem) adopted = true;
            else item.GetComponent<ItemCooking>()?.FinishCooking();
        }
        if (fireItem != null && !adopted)
        {
            fireItem.GetComponent<ItemCooking>()?.CancelCookingVisuals();
            // Cleared before the vanilla cast-finish runs, so the dropped item is no longer the
            // fire's current item when it does.
            __instance.currentlyCookingItem = null;
        }
    }
}

/// <summary>The fire can cook with either hand's item.</summary>
static class CampfireCooking
{
    public static void Adjust(Campfire fire, Character interactor, ref bool result)
    {
        var hands = interactor != null ? HandsOf.Get(interactor) : null;
        if (hands == null || !fire.Lit) return;
        // With hands and a lit fire, the vanilla result is overwritten and depends only on the two
        // hands' items. A cookable item in either hand gives true; two empty hands give false.
        result = PeakleHands.CanCook(hands.hands[0].item) || PeakleHands.CanCook(hands.hands[1].item);
    }
}

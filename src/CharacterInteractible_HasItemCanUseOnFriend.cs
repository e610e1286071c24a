using HarmonyLib;
using UnityEngine;

namespace Peakle;

/// <summary>Feeding another scout uses a consumable from either hand; any living scout but yourself can be fed.</summary>
[HarmonyPatch(typeof(CharacterInteractible), nameof(CharacterInteractible.HasItemCanUseOnFriend))]
static class CharacterInteractible_HasItemCanUseOnFriend
{
    static bool Prefix(CharacterInteractible __instance, ref Item currentItem, ref bool __result)
    {
        Character local = Character.localCharacter;
        var hands = local != null ? HandsOf.Get(local) : null;
        if (hands == null) return true; // vanilla

        Item item = hands.FeedItem(out _);
        Character target = __instance.character;
        // A character can never feed itself, and the dead cannot be fed.
        __result = item != null && target != null && !target.data.dead && target != local;
        // The item is handed back only when feeding is possible, else null; vanilla never runs for
        // characters with hands.
        currentItem = __result ? item : null;
        return false;
    }
}

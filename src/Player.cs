using HarmonyLib;

namespace Peakle;

/// <summary>The hands follow an inventory that another client synced.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.SyncInventoryRPC))]
static class Player_SyncInventoryRPC
{
    static void Postfix(Player __instance) => HandsOf.Get(__instance.character)?.OnInventorySynced();
}

/// <summary>On the master client a pickup lands in the hand that clicked, when that hand's slot is empty.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.AddItem))]
static class Player_AddItem
{
    static bool Prefix(Player __instance, ushort itemID, ItemInstanceData instanceData, ref ItemSlot slot, ref bool __result)
    {
        var hands = HandsOf.Get(__instance.character);
        if (hands == null || hands.pickupHand < 0) return true; // vanilla

        // The choice is used once, whether or not that hand is free.
        var chosen = __instance.GetItemSlot(hands.pickupHand == PeakleHands.Right ? (byte)250 : (byte)0);
        hands.pickupHand = -1;
        if (chosen == null || !chosen.IsEmpty() || !ItemDatabase.TryGetItem(itemID, out var prefab)) return true;

        chosen.SetItem(prefab, instanceData);
        slot = chosen;
        __result = true;
        return false;
    }
}

/*
 * Harmony patches extend vanilla inventory handling to players who have hands; characters without
 * hands keep vanilla behaviour. Backpack clicks call Wear directly instead of the vanilla
 * interaction. The climbing-spike and weight postfixes recompute their values across slots 0, 250,
 * 1 and 2 and the contents of carried backpacks. Item.Consume carries a flag from its prefix to
 * its postfix so the local holder's hands learn whether the consumed item was the current one.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Peakle;

/// <summary>Backpack clicks equip it in whichever hand is free.</summary>
[HarmonyPatch(typeof(Backpack), nameof(Backpack.Interact))]
static class Backpack_Interact
{
    static bool Prefix(Backpack __instance, Character interactor)
    {
        if (interactor == null || HandsOf.Get(interactor) == null) return true; // vanilla
        // Returning false skips the vanilla Interact entirely.
        __instance.Wear(interactor);
        return false;
    }
}

/// <summary>Climbing spikes are counted from the selected slot first, then slots 0, 250, 1 and 2.</summary>
[HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.UpdateClimbingSpikeCount))]
static class CharacterItems_UpdateClimbingSpikeCount
{
    static void Postfix(CharacterItems __instance)
    {
        Character character = __instance.character;
        if (character == null || HandsOf.Get(character) == null || character.player == null) return;

        Player player = character.player;
        List<ItemSlot> slots = new List<ItemSlot>();
        // The selected slot goes first, so a charged spike there becomes the current spike. The
        // Contains check stops the fixed slots from adding it a second time.
        if (__instance.currentSelectedSlot.IsSome) slots.Add(player.GetItemSlot(__instance.currentSelectedSlot.Value));
        foreach (byte id in new byte[] { 0, 250, 1, 2 })
        {
            ItemSlot slot = player.GetItemSlot(id);
            if (!slots.Contains(slot)) slots.Add(slot);
        }

        int count = 0;
        // Both current fields are reset before the scan. With no charged spike anywhere they end
        // up null and the count ends at 0.
        __instance.currentClimbingSpikeComponent = null;
        __instance.currentClimbingSpikeItemSlot = null;
        foreach (ItemSlot slot in slots)
        {
            if (slot?.prefab == null) continue;
            var spike = slot.prefab.GetComponent<ClimbingSpikeComponent>();
            if (spike == null) continue;
            // A spike with no CurrentCharge entry still counts; only a recorded charge of zero or
            // less is skipped.
            if (slot.data.TryGetDataEntry(DataEntryKey.CurrentCharge, out IntItemData charge) && charge.Value <= 0) continue;
            count++;
            // Only the first counted spike in slot order is recorded, while every charged spike
            // adds to the count.
            if (__instance.currentClimbingSpikeComponent == null)
            {
                __instance.currentClimbingSpikeComponent = spike;
                __instance.currentClimbingSpikeItemSlot = slot;
            }
        }
        character.data.climbingSpikeCount = count;
    }
}

/// <summary>Items inside carried backpacks weigh the player down too.</summary>
[HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.UpdateWeight))]
static class CharacterAfflictions_UpdateWeight
{
    static void Postfix(CharacterAfflictions __instance)
    {
        Character character = __instance.character;
        if (character == null || character.player == null || HandsOf.Get(character) == null) return;

        // Only backpacks sitting in slots 0 and 250 are read. Each non-empty slot inside them adds
        // its item's CarryWeight.
        int extra = 0;
        foreach (byte slotId in new byte[] { 0, 250 })
        {
            var slot = character.player.GetItemSlot(slotId);
            if (slot == null || slot.IsEmpty() || !(slot.prefab is Backpack)) continue;
            if (!slot.data.TryGetDataEntry(DataEntryKey.ItemSlots, out BackpackData data)) continue;
            foreach (var bagSlot in data.itemSlots)
                if (bagSlot != null && !bagSlot.IsEmpty()) extra += bagSlot.prefab.CarryWeight;
        }
        // Each unit of carry weight adds 0.025 on top of the status vanilla has just set. For
        // example, contents weighing 4 in total add 0.1.
        if (extra > 0)
            __instance.SetStatus(CharacterAfflictions.STATUSTYPE.Weight,
                __instance.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Weight) + 0.025f * extra, true);
    }
}

/// <summary>Tells the local player's hands when an item is consumed, and whether it was
/// the current item.</summary>
[HarmonyPatch(typeof(Item), nameof(Item.Consume))]
static class Item_Consume
{
    static void Prefix(Item __instance, out bool __state)
    {
        Character holder = __instance.holderCharacter;
        // This is captured before Consume runs and passed to the postfix through __state.
        __state = holder != null && holder.data.currentItem == __instance;
    }

    static void Postfix(Item __instance, bool __state)
    {
        Character holder = __instance.holderCharacter;
        // Only a local holder's hands are notified; remote holders are ignored.
        var hands = holder != null && holder.IsLocal ? HandsOf.Get(holder) : null;
        hands?.OnItemConsumed(__instance, __state);
    }
}

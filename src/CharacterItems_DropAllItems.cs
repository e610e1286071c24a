/*
 * After DropAllItems, for a local player with hands, a postfix drops the item in slot 250 if it is
 * present and droppable. It sends an RPC to all clients that places the item 1.5 m above the hip.
 */
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Peakle;

/// <summary>Dropping everything also drops the item in slot 250.</summary>
[HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.DropAllItems))]
static class CharacterItems_DropAllItems
{
    static void Postfix(CharacterItems __instance)
    {
        Character character = __instance.character;
        // Only the local character sends the RPC, so other clients do not issue duplicate drops.
        if (character == null || !character.IsLocal || character.player == null || HandsOf.Get(character) == null) return;

        var slot = character.player.GetItemSlot((byte)250);
        if (slot != null && !slot.IsEmpty() && slot.prefab.UIData.canDrop)
            __instance.photonView.RPC("DropItemFromSlotRPC", RpcTarget.All,
                (byte)250, character.GetBodypart(BodypartType.Hip).transform.position + Vector3.up * 1.5f);
    }
}

using System.Collections.Generic;
using HarmonyLib;
using Zorro.ControllerSupport;

namespace Peakle;

/// <summary>
/// Prompt tags resolve to the hand, pocket and backpack controls that are actually pressed;
/// a tag with no control reads as a space.
/// </summary>
[HarmonyPatch(typeof(InputSpriteData), nameof(InputSpriteData.GetSpriteTag))]
static class InputSpriteData_GetSpriteTag
{
    /// <summary>Extra actions for the slot prompts.</summary>
    internal const InputSpriteData.InputAction RightHandSlot = (InputSpriteData.InputAction)100;
    /// <summary>
    /// Values 100 to 104 sit beside the game's own actions and key SlotControls, so each must stay
    /// distinct.
    /// </summary>
    internal const InputSpriteData.InputAction LeftHandSlot = (InputSpriteData.InputAction)101;
    internal const InputSpriteData.InputAction LeftPocketSlot = (InputSpriteData.InputAction)102;
    internal const InputSpriteData.InputAction RightPocketSlot = (InputSpriteData.InputAction)103;
    internal const InputSpriteData.InputAction BackpackSlot = (InputSpriteData.InputAction)104;

    /// <summary>Slot prompt actions to the controls that replace them.</summary>
    static readonly Dictionary<InputSpriteData.InputAction, string> SlotControls = new()
    {
        [RightHandSlot] = Controls.RightHand,
        [LeftHandSlot] = Controls.LeftHand,
        [LeftPocketSlot] = Controls.LeftPocket,
        [RightPocketSlot] = Controls.RightPocket,
        [BackpackSlot] = Controls.Backpack,
    };

    static bool Prefix(InputSpriteData __instance, InputSpriteData.InputAction action, InputScheme scheme, ref string __result)
    {
        // The control's tag, or a space when it has none.
        string Tag(string name){ string t = Controls.Tag(__instance, name, scheme); return t.Length > 0 ? t : " "; }
        // Other schemes keep vanilla behaviour, slot prompts included.
        if (scheme != InputScheme.KeyboardMouse && scheme != InputScheme.Gamepad) return true; // keep no-control vanilla behaviour

        Character local = Character.localCharacter;
        PeakleHands hands = local != null ? HandsOf.Get(local) : null;

        // The slot prompts map to the controls that replace them.
        if (SlotControls.TryGetValue(action, out string slotControl))
        {
            __result = Tag(slotControl);
            if (__result.Length == 0) __result = " ";
            return false;
        }

        // Slot prompts resolve even without hands; every other action below needs them.
        if (hands == null) return true; // vanilla keys

        // With no active hand, prompts fall back to the left hand's keys.
        bool rightHand = hands.ActiveHand?.id == PeakleHands.Right;
        switch (action)
        {
            // [Interact]: the hands that can act on the target, left then right,
            // joined by '\' inside one nobr span.
            case InputSpriteData.InputAction.Interact:
            case InputSpriteData.InputAction.Interact_OLD:
                // A fully passed-out character gets the vanilla prompt.
                if (local.data.fullyPassedOut) return true;
                var best = Interaction.instance != null ? Interaction.instance.bestInteractable : null;

                bool leftCan = PeakleHands.CanInteractWith(hands.hands[0], best);
                bool rightCan = PeakleHands.CanInteractWith(hands.hands[1], best);
                // Both hands able gives "<nobr>L\R</nobr>" with each hand's tag, one gives just
                // its tag, neither gives an empty span.
                __result = "<nobr>" + (leftCan ? Tag(Controls.LeftHand) : "")
                    + (leftCan && rightCan ? @"\" : "")
                    + (rightCan ? Tag(Controls.RightHand) : "") + "</nobr>";
                return false;

            // Using an item: the active hand's key.
            case InputSpriteData.InputAction.UsePrimary:
                __result = Tag(rightHand ? Controls.RightHand : Controls.LeftHand);
                break;

            // Dropping or throwing: the active hand's drop key.
            case InputSpriteData.InputAction.Drop:
            case InputSpriteData.InputAction.Throw:
                __result = Tag(rightHand ? Controls.DropRight : Controls.DropLeft);
                break;

            // Slot selection: the hand, pocket and backpack keys.
            case InputSpriteData.InputAction.Slot1:
                __result = Tag(Controls.LeftHand);
                break;
            case InputSpriteData.InputAction.Slot2:
                __result = Tag(Controls.LeftPocket);
                break;
            case InputSpriteData.InputAction.Slot3:
                __result = Tag(Controls.RightPocket);
                break;
            case InputSpriteData.InputAction.Backpack:
            case InputSpriteData.InputAction.OpenBackpack:
                __result = Tag(Controls.Backpack);
                break;
            case InputSpriteData.InputAction.Scroll:
            case InputSpriteData.InputAction.ScrollButton:
                __result = " ";
                break;

            // Feeding the hovered target with a consumable carried in either hand.
            case InputSpriteData.InputAction.UseSecondary:
                bool feedable = hands.FeedItem(out var feeding) != null && Interaction.instance != null && Interaction.instance.hasValidTargetCharacter;
                // Shows the key of the hand holding the food, not of the active hand.
                __result = feedable ? Tag(feeding.id == PeakleHands.Right ? Controls.RightHand : Controls.LeftHand) : " ";
                break;

            // Actions not handled here fall through to vanilla.
            default:
                return true;
        }
        // Every case that breaks has set the result, so vanilla is skipped.
        return false;
    }
}

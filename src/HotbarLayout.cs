using UnityEngine;

namespace Peakle;

/// <summary>
/// The left hand's slot (slot 0) and the right hand's (slot 250) side by side at the bottom centre,
/// and each slot's prompt showing the control that fills or empties it.
/// </summary>
internal static class HotbarLayout
{
    public static void Apply()
    {
        var ui = GUIManager.instance;
        if (ui == null || ui.items == null || ui.items.Length < 3 || ui.temporaryItem == null) return;

        SetPrompt(ui.items[0], InputSpriteData_GetSpriteTag.LeftHandSlot);
        SetPrompt(ui.temporaryItem, InputSpriteData_GetSpriteTag.RightHandSlot);
        SetPrompt(ui.items[1], InputSpriteData_GetSpriteTag.LeftPocketSlot);
        SetPrompt(ui.items[2], InputSpriteData_GetSpriteTag.RightPocketSlot);
        SetPrompt(ui.backpack, InputSpriteData_GetSpriteTag.BackpackSlot);

        var left = (RectTransform)ui.items[0].transform;
        var right = (RectTransform)ui.temporaryItem.transform;
        var parent = left.parent as RectTransform;
        if (parent == null || right.parent != parent) return;

        // The bottom centre at Hand Slot Height, in the hotbar's own units.
        var screen = new Vector2(Screen.width * 0.5f, Screen.height * Plugin.HandSlotHeight.Value);
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, null, out var centre)) return;

        // Each slot's centre sits half its width plus half the gap from the middle.
        var half = (left.sizeDelta.x * left.localScale.x + Plugin.HandSlotGap.Value) * 0.5f;
        left.localPosition = new Vector3(centre.x - half, centre.y, 0f);
        right.localPosition = new Vector3(centre.x + half, centre.y, 0f);
    }

    // Rebuilt only when the action changes, so the prompt isn't rebuilt every frame.
    private static void SetPrompt(InventoryItemUI slot, InputSpriteData.InputAction action)
    {
        var prompt = slot != null ? slot.prompt : null;
        if (prompt == null || prompt.action == action) return;
        prompt.action = action;
        prompt.Refresh();
    }
}

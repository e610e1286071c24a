using UnityEngine;

namespace Peakle;

/// <summary>
/// The game builds a prompt's control icon once; these build them again when the tags from
/// InputSpriteData_GetSpriteTag would change (a binding, the active hand, the free hands).
/// </summary>
internal static class PromptRefresher
{
    public static void Init() => PeakleHands.LocalActiveHandChanged += RefreshAll;

    public static void RefreshAll() => Refresh(_ => true);

    public static void RefreshInteract()
        => Refresh(icon => icon.action is InputSpriteData.InputAction.Interact or InputSpriteData.InputAction.Interact_OLD);

    private static void Refresh(System.Func<InputIcon, bool> which)
    {
        foreach (var icon in Object.FindObjectsByType<InputIcon>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (which(icon)) icon.Refresh();
    }
}

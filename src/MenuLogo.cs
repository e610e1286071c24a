using UnityEngine;
using UnityEngine.SceneManagement;

namespace Peakle;

/// <summary>With the menu logo setting on, the main menu shows the plug-in's logo in place of the game's.</summary>
internal static class MenuLogo
{
    private const string Resource = "Peakle.logo.png";
    private static Sprite sprite;

    public static void Init(GameObject plugin)
    {
        SceneManager.sceneLoaded += (_, _) => Apply();
        Apply();
    }

    private static void Apply()
    {
        // Off, the game's logo stays.
        if (!Plugin.ReplaceMenuLogo.Value) return;
        var menu = Object.FindFirstObjectByType<MainMenu>();
        if (menu == null || menu.logo == null) return;
        menu.logo.sprite = sprite ??= Load();
    }

    // The logo ships embedded in the plug-in's assembly.
    private static Sprite Load()
    {
        using var stream = typeof(MenuLogo).Assembly.GetManifestResourceStream(Resource)!;
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        var texture = new Texture2D(2, 2) { name = "Peakle Logo" };
        texture.LoadImage(bytes);
        return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }
}

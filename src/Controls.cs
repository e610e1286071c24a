using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.OnScreen;
using Zorro.ControllerSupport;

namespace Peakle;

// One binding per command, two devices. The defaults: the mouse's two buttons for the hands,
// the keys 1-3 for dropping and swapping, and Q and E or the two shoulder buttons for pockets.
internal static class Controls
{
    public const string LeftHand = "Left Hand";
    public const string RightHand = "Right Hand";
    public const string LeftPocket = "Left Pocket";
    public const string RightPocket = "Right Pocket";
    public const string DropLeft = "Drop Left";
    public const string DropRight = "Drop Right";
    public const string SwapHands = "Swap Hands";
    public const string Backpack = "Backpack";
    public const string HoldStill = "Hold Still";

    /// <summary>
    /// Each row's Name is both the config key and the action name, and the detail text becomes the
    /// config description. Rows are bound in this order.
    /// </summary>
    private static readonly (string Name, string Keyboard, string Gamepad, string Detail)[] Defaults =
    {
        (LeftHand,      "<Mouse>/leftButton",       "<Gamepad>/leftTrigger",    "Grab, use the item, or interact with the left hand."),
        (RightHand,     "<Mouse>/rightButton",      "<Gamepad>/rightTrigger",   "Grab, use the item, or interact with the right hand."),
        (LeftPocket,    "<Keyboard>/q",             "<Gamepad>/leftShoulder",   "Put the left hand's item in the left pocket, or take it out."),
        (RightPocket,   "<Keyboard>/e",             "<Gamepad>/rightShoulder",  "Put the right hand's item in the right pocket, or take it out."),
        (DropLeft,      "<Keyboard>/1",             "<Gamepad>/dpad/left",      "Drop the left hand's item (hold to throw)."),
        (DropRight,     "<Keyboard>/3",             "<Gamepad>/dpad/right",     "Drop the right hand's item (hold to throw)."),
        (SwapHands,     "<Keyboard>/2",             "<Gamepad>/buttonNorth",    "Swap the items in your hands."),
        (Backpack,      "<Keyboard>/tab",           "<Gamepad>/dpad/down",      "Show your backpack; hold to carry a knocked-out scout."),
        (HoldStill,     "<Keyboard>/leftCtrl",      "<Gamepad>/buttonEast",     "Hold while hanging to stay still (White Knuckle's crouch). PEAK's own crouch works too."),
    };

    // name -> (keyboard, gamepad)
    private static readonly Dictionary<string, (ConfigEntry<string> Keyboard, ConfigEntry<string> Gamepad)> entries = new();
    private static readonly Dictionary<string, InputAction> actions = new();
    private static InputActionMap? map;

    // Every binding this mod uses lives in one action map, built the first time a control
    // is asked about. Rebinding in the config file rebuilds it on the spot, so the result
    // can be tried without restarting.
    public static void Bind(ConfigFile config)
    {
        foreach (var (name, keyboard, gamepad, detail) in Defaults)
        {
            // If the file already holds a value for this key, that value is used; the default here
            // applies only when the key is absent.
            ConfigEntry<string> keyboardEntry = config.Bind(
                "Controls - Keyboard", name, keyboard,
                detail);
            ConfigEntry<string> gamepadEntry = config.Bind(
                "Controls - Gamepad", name, gamepad,
                detail);

            // A change to either device's binding rebuilds the whole map, not just that action.
            keyboardEntry.SettingChanged += (_, _) => Rebuild();
            gamepadEntry.SettingChanged += (_, _) => Rebuild();
            entries[name] = (keyboardEntry, gamepadEntry);
        }
    }

    private static void Rebuild()
    {
        // The map is disabled before it is disposed, and set to null so the next question builds a
        // fresh one.
        if (map is not null)
        {
            map.Disable();
            map.Dispose();
            map = null;
        }

        // Cleared along with the map so a disposed action is never handed out; Action refills it
        // from the current config values.
        actions.Clear();
        // Prompts that show binding icons are refreshed so they pick up the new paths.
        PromptRefresher.RefreshAll();
    }

    private static InputAction? Action(string name)
    {
        // Built lazily from whatever is in entries at that moment. Before Bind it is empty, so
        // every name resolves to null and every question answers false.
        if (map is null)
        {
            map = new InputActionMap("Peakle");

            foreach (var (key, pair) in entries)
            {
                InputAction action = map.AddAction(key, InputActionType.Button);
                AddBinding(action, pair.Keyboard.Value);
                AddBinding(action, pair.Gamepad.Value);
                actions[key] = action;
            }

            // Enabled only after every binding is added.
            map.Enable();
        }

        // An unknown name gives null rather than throwing.
        return actions.TryGetValue(name, out InputAction? found) ? found : null;
    }

    private static void AddBinding(InputAction action, string path)
    {
        // A blank path switches that device off for this command; the action still exists with the
        // other device's binding.
        if (string.IsNullOrWhiteSpace(path))
            return;

        // A malformed path throws. It is logged and skipped so one bad entry can't stop the rest
        // of the map from building.
        try
        {
            // Trimmed so stray spaces in the config file don't break the path. Path trims the same
            // way, so icon lookups see the same string.
            action.AddBinding(path.Trim());
        }
        catch (System.Exception exception)
        {
            Plugin.Log.LogWarning($"Controls: can't bind {action.name} to '{path}': {exception.Message}");
        }
    }

    // The questions the code asks; safe before Bind ever runs.
    public static bool Down(string name) => Action(name)?.WasPressedThisFrame() ?? false;
    public static bool Held(string name) => Action(name)?.IsPressed() ?? false;
    public static bool Up(string name) => Action(name)?.WasReleasedThisFrame() ?? false;

    public static bool OnGamepad => InputHandler.GetCurrentUsedInputScheme() == InputScheme.Gamepad;

    // The binding for the given device, as a path. Empty for one that was switched off,
    // which lets that device's prompts hide.
    public static string Path(string name, InputScheme scheme)
    {
        // An unknown name reads the same as a switched-off binding.
        if (!entries.TryGetValue(name, out (ConfigEntry<string> Keyboard, ConfigEntry<string> Gamepad) pair))
            return "";

        return (scheme == InputScheme.Gamepad ? pair.Gamepad.Value : pair.Keyboard.Value)?.Trim() ?? "";
    }

    public static string Tag(InputSpriteData? data, string name, InputScheme scheme)
    {
        if (data == null)
            return "";

        string path = Path(name, scheme);
        // No binding means no icon, so the prompt is drawn without one.
        if (path.Length == 0)
            return "";

        string? tag = scheme == InputScheme.Gamepad
            ? data.GetSpriteTagFromInputPathGamepad(path)
            : data.GetSpriteTagFromInputPathKeyboard(path);
        // Never null, so callers can concatenate the result directly.
        return tag ?? "";
    }

    public static string Tag(string name) => Tag(Zorro.Core.SingletonAsset<InputSpriteData>.Instance, name, InputHandler.GetCurrentUsedInputScheme());

    // The atlas to draw the icon from. Off a gamepad, or when the player forces keyboard
    // icons, that's the keyboard's; the player can also force PS5 or Xbox icons.
    public static TMPro.TMP_SpriteAsset? SpriteAsset()
    {
        InputSpriteData? data = Zorro.Core.SingletonAsset<InputSpriteData>.Instance;
        if (data == null)
            return null;

        // Without a GameHandler there is no icon setting, and only the device in use decides.
        ControllerIconSetting? setting = GameHandler.Instance != null
            ? GameHandler.Instance.SettingsHandler.GetSetting<ControllerIconSetting>()
            : null;

        // Off a gamepad, keyboard icons win even if PS5 or Xbox icons are forced.
        if (!OnGamepad || setting?.Value == ControllerIconSetting.IconMode.ForceKeyboard)
            return data.keyboardSprites;

        if (setting?.Value == ControllerIconSetting.IconMode.ForcePS5)
            return data.ps5Sprites;

        if (setting?.Value == ControllerIconSetting.IconMode.ForceXbox)
            return data.xboxSprites;

        // PS4 shares the PS5 atlas, and any other pad type falls back to Xbox.
        return InputHandler.GetGamepadType() switch
        {
            GamepadType.PS4 or GamepadType.PS5 => data.ps5Sprites,
            GamepadType.Switch => data.switchSprites,
            _ => data.xboxSprites,
        };
    }
}

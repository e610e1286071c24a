// Stand-in for the game's HUD classes (GUIManager, InventoryItemUI, StaminaBar, BarAffliction, UI_UseItemProgress, InputIcon, InputSpriteData, MainMenu) with a stand-in HUD factory and "Title" scene, written for this project's build.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.ControllerSupport;
using Zorro.Core;

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public InventoryItemUI[] items = new InventoryItemUI[3];
    public InventoryItemUI temporaryItem, backpack;
    public TextMeshProUGUI interactPromptText, interactNameText;
    public GameObject interactPrompt; // stand-in: the group shown while something can be interacted with
    public StaminaBar bar;
    public bool windowBlockingInput;

    protected void Awake() => instance = this;
    protected void OnDestroy() { if (instance == this) instance = null; }

    // The name and action of what the local scout looks at.
    protected void Update()
    {
        var best = Interaction.instance != null ? Interaction.instance.bestInteractable : null;
        if (interactPrompt.activeSelf != (best != null)) interactPrompt.SetActive(best != null);
        if (best == null) return;
        interactNameText.text = best.GetName();
        interactPromptText.text = best.GetInteractionText();
    }

    // stand-in: the HUD canvas (overlay: positions are pixels from the screen centre), with the Interaction on it.
    public static GUIManager Create()
    {
        var root = new GameObject("GAME UI", typeof(RectTransform));
        root.SetActive(false); // everything wakes together once built
        root.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        var gui = root.AddComponent<GUIManager>();
        root.AddComponent<Interaction>();
        var rt = (RectTransform)root.transform;

        var hotbar = Ui.Rect("Hotbar", rt, new Vector2(800f, 120f), new Vector2(0f, -460f));
        for (var i = 0; i < 3; i++) gui.items[i] = InventoryItemUI.Create(hotbar, (byte)i, (i - 1) * 110f, InputSpriteData.InputAction.Slot1 + i);
        gui.temporaryItem = InventoryItemUI.Create(hotbar, 250, -250f, InputSpriteData.InputAction.Drop);
        gui.backpack = InventoryItemUI.Create(hotbar, 3, 250f, InputSpriteData.InputAction.Backpack);
        gui.bar = StaminaBar.Create(Ui.Rect("BarGroup", rt, new Vector2(600f, 30f), new Vector2(0f, -380f)));

        var ring = Ui.Rect("UseItemProgress", rt, new Vector2(80f, 80f), Vector2.zero).gameObject.AddComponent<UI_UseItemProgress>();
        ring.empty = Ui.Image("Empty", ring.transform, new Vector2(80f, 80f), Vector2.zero, new Color(1f, 1f, 1f, 0.25f));
        ring.fill = Ui.Image("Fill", ring.transform, new Vector2(80f, 80f), Vector2.zero, Color.white);
        foreach (var image in new[] { ring.empty, ring.fill })
            (image.type, image.fillMethod, image.fillOrigin, image.enabled) = (Image.Type.Filled, Image.FillMethod.Radial360, (int)Image.Origin360.Top, false);

        // The name above, then [key] action.
        var prompt = Ui.Rect("InteractPrompt", rt, new Vector2(500f, 100f), new Vector2(0f, -120f));
        gui.interactPrompt = prompt.gameObject;
        gui.interactNameText = Ui.Text("Name", prompt, new Vector2(500f, 50f), new Vector2(0f, 25f), 32f);
        Ui.Icon("Key", prompt, new Vector2(60f, 50f), new Vector2(-60f, -25f), InputSpriteData.InputAction.Interact);
        gui.interactPromptText = Ui.Text("Action", prompt, new Vector2(200f, 50f), new Vector2(60f, -25f), 28f);
        prompt.gameObject.SetActive(false);
        root.SetActive(true);
        return gui;
    }
}

// stand-in: small builders for the HUD objects (centred anchors and pivot).
internal static class Ui
{
    public static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 position)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        (rt.sizeDelta, rt.anchoredPosition) = (size, position);
        return rt;
    }

    public static Image Image(string name, Transform parent, Vector2 size, Vector2 position, Color color)
    {
        var image = Rect(name, parent, size, position).gameObject.AddComponent<Image>();
        (image.color, image.raycastTarget) = (color, false);
        return image;
    }

    public static TextMeshProUGUI Text(string name, Transform parent, Vector2 size, Vector2 position, float fontSize)
    {
        var text = Rect(name, parent, size, position).gameObject.AddComponent<TextMeshProUGUI>();
        (text.fontSize, text.alignment, text.raycastTarget) = (fontSize, TextAlignmentOptions.Center, false);
        return text;
    }

    public static InputIcon Icon(string name, Transform parent, Vector2 size, Vector2 position, InputSpriteData.InputAction action)
    {
        var text = Text(name, parent, size, position, 28f);
        var icon = text.gameObject.AddComponent<InputIcon>();
        (icon.text, icon.action) = (text, action);
        return icon;
    }

    public static Sprite Sprite(string name, int w, int h)
    {
        var sprite = UnityEngine.Sprite.Create(new Texture2D(w, h) { name = name }, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }
}

// One inventory slot on the hotbar: outline, item icon (tinted by cooking) and its key prompt.
public class InventoryItemUI : MonoBehaviour
{
    private static Sprite outlineSprite;
    public byte slotID; // stand-in: the slot shown
    public Image outline;
    public RawImage icon;
    public InputIcon prompt;

    // stand-in: a slot with its outline, icon and prompt.
    public static InventoryItemUI Create(Transform parent, byte slotID, float x, InputSpriteData.InputAction action)
    {
        var rt = Ui.Rect("Slot " + slotID, parent, new Vector2(100f, 100f), new Vector2(x, 0f));
        var ui = rt.gameObject.AddComponent<InventoryItemUI>();
        ui.slotID = slotID;
        ui.outline = Ui.Image("Outline", rt, new Vector2(100f, 100f), Vector2.zero, Color.white);
        if (outlineSprite == null) outlineSprite = Ui.Sprite("SlotOutline", 64, 64);
        (ui.outline.sprite, ui.outline.type, ui.outline.pixelsPerUnitMultiplier) = (outlineSprite, Image.Type.Sliced, 2f);
        ui.icon = Ui.Rect("Icon", rt, new Vector2(80f, 80f), Vector2.zero).gameObject.AddComponent<RawImage>();
        ui.icon.raycastTarget = false;
        ui.prompt = Ui.Icon("Prompt", rt, new Vector2(60f, 40f), new Vector2(0f, 70f), action);
        return ui;
    }

    protected void Update()
    {
        var local = Character.localCharacter;
        var slot = local != null && local.player != null ? local.player.GetItemSlot(slotID) : null;
        icon.enabled = slot != null && !slot.IsEmpty();
        if (icon.enabled) (icon.texture, icon.color) = (slot.prefab.UIData.GetIcon(), ItemCooking.GetCookColor(ItemCooking.TimesCooked(slot.data)));
        var selected = local != null && local.refs.items.currentSelectedSlot.IsSome && local.refs.items.currentSelectedSlot.Value == slotID;
        outline.color = selected ? new Color(1f, 0.85f, 0.3f) : Color.white;
    }
}

// The stamina bar: stamina from the left end, each status from the right end inwards.
public class StaminaBar : MonoBehaviour
{
    public RectTransform staminaBar;
    public float fullWidth = 600f;
    private BarAffliction[] afflictions;

    // stand-in: the bar, and beside it under the same parent a BarAffliction per status plus a petrify one.
    public static StaminaBar Create(RectTransform group)
    {
        var size = group.sizeDelta;
        var bar = Ui.Rect("StaminaBar", group, size, Vector2.zero).gameObject.AddComponent<StaminaBar>();
        bar.fullWidth = size.x;
        Ui.Image("Back", bar.transform, size, Vector2.zero, new Color(0f, 0f, 0f, 0.5f));
        bar.staminaBar = Ui.Image("Stamina", bar.transform, size, Vector2.zero, new Color(0.55f, 0.85f, 0.2f)).rectTransform;
        var count = System.Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)).Length;
        for (var i = 0; i <= count; i++)
        {
            var petrify = i == count; // it has no status value here, so it stays hidden
            var type = petrify ? CharacterAfflictions.STATUSTYPE.Injury : (CharacterAfflictions.STATUSTYPE)i;
            var h = i * 0.55f; // a colour per status, around the hue circle
            var color = petrify ? Color.grey : new Color(0.55f + 0.45f * Mathf.Cos(h), 0.55f + 0.45f * Mathf.Cos(h - 2.1f), 0.55f + 0.45f * Mathf.Cos(h + 2.1f));
            var fill = Ui.Image(petrify ? "Petrify" : type.ToString(), group, new Vector2(0f, size.y), Vector2.zero, color);
            var affliction = fill.gameObject.AddComponent<BarAffliction>();
            (affliction.afflictionType, affliction.isPetrify) = (type, petrify);
            affliction.icon = Ui.Image("Icon", fill.transform, new Vector2(24f, 24f), new Vector2(0f, 28f), Color.white);
            fill.gameObject.SetActive(false);
        }
        return bar;
    }

    protected void Awake() => afflictions = transform.parent.GetComponentsInChildren<BarAffliction>(true);

    protected void Update()
    {
        var local = Character.localCharacter;
        if (local == null) return;
        Place(staminaBar, -fullWidth * 0.5f, fullWidth * Mathf.Clamp01(local.data.currentStamina));
        var right = fullWidth * 0.5f;
        foreach (var affliction in afflictions)
        {
            affliction.size = affliction.isPetrify ? 0f : local.refs.afflictions.GetCurrentStatus(affliction.afflictionType) * fullWidth;
            var show = affliction.size > 0.5f;
            if (affliction.gameObject.activeSelf != show) affliction.gameObject.SetActive(show);
            if (show) Place((RectTransform)affliction.transform, right -= affliction.size, affliction.size);
        }
    }

    private static void Place(RectTransform rt, float left, float width)
        => (rt.sizeDelta, rt.anchoredPosition) = (new Vector2(width, rt.sizeDelta.y), new Vector2(left + width * 0.5f, 0f));
}

public class BarAffliction : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE afflictionType;
    public bool isPetrify;
    public Image icon;
    public float size; // stand-in: its width on the bar
}

// The ring at the crosshair: the current item's use progress, or the held interaction's.
public class UI_UseItemProgress : MonoBehaviour
{
    public Image fill, empty;

    protected void Update()
    {
        var item = Character.localCharacter != null ? Character.localCharacter.data.currentItem : null;
        var progress = item != null && item.progress > 0f ? item.progress : Interaction.instance != null ? Interaction.instance.castProgress : 0f;
        if (fill == null || empty == null) return;
        fill.enabled = empty.enabled = progress > 0f;
        fill.fillAmount = progress;
    }
}

// A prompt showing an action's control icon. Its text is built when enabled and on Refresh, not every frame.
public class InputIcon : MonoBehaviour
{
    public InputSpriteData.InputAction action;
    public TextMeshProUGUI text;
    public TMP_SpriteAsset keyboardSprites;

    protected void Awake()
    {
        if (text == null) text = GetComponent<TextMeshProUGUI>();
        if (keyboardSprites == null) keyboardSprites = SingletonAsset<InputSpriteData>.Instance.keyboardSprites;
    }

    protected void OnEnable() => Refresh();

    public void Refresh()
    {
        if (text == null) return;
        var data = SingletonAsset<InputSpriteData>.Instance;
        var scheme = InputHandler.GetCurrentUsedInputScheme();
        text.spriteAsset = scheme == InputScheme.Gamepad ? data.GamepadSprites() : keyboardSprites;
        text.text = data.GetSpriteTag(action, scheme);
    }
}

// The control icons: a sprite tag per control path, and the game's own binding per action.
public class InputSpriteData
{
    public enum InputAction { Interact, Interact_OLD, UsePrimary, UseSecondary, Drop, Throw, Slot1, Slot2, Slot3, Backpack, OpenBackpack, Scroll, ScrollButton, Jump }

    public TMP_SpriteAsset keyboardSprites = Atlas("Keyboard"), ps5Sprites = Atlas("PS5"), xboxSprites = Atlas("Xbox"), switchSprites = Atlas("Switch");

    // The game's own bindings, in InputAction order.
    private static readonly string[] keyboardPaths =
    {
        "<Keyboard>/f", "<Keyboard>/e", "<Mouse>/leftButton", "<Mouse>/rightButton", "<Keyboard>/g", "<Keyboard>/g", "<Keyboard>/1", "<Keyboard>/2",
        "<Keyboard>/3", "<Keyboard>/4", "<Keyboard>/tab", "<Mouse>/scroll", "<Mouse>/middleButton", "<Keyboard>/space"
    };
    private static readonly string[] gamepadPaths =
    {
        "<Gamepad>/buttonWest", "<Gamepad>/buttonWest", "<Gamepad>/rightTrigger", "<Gamepad>/leftTrigger", "<Gamepad>/buttonNorth", "<Gamepad>/buttonNorth",
        "<Gamepad>/dpad/left", "<Gamepad>/dpad/up", "<Gamepad>/dpad/right", "<Gamepad>/dpad/down", "<Gamepad>/dpad/down", "<Gamepad>/rightShoulder",
        "<Gamepad>/leftShoulder", "<Gamepad>/buttonSouth"
    };

    // Controls that have an icon, per device (keys a-z and 0-9 besides these).
    private static readonly Dictionary<string, HashSet<string>> icons = new()
    {
        ["keyboard"] = Set("space tab enter escape backspace leftctrl rightctrl leftshift rightshift leftalt rightalt capslock uparrow downarrow leftarrow rightarrow"),
        ["mouse"] = Set("leftbutton rightbutton middlebutton forwardbutton backbutton scroll scroll/up scroll/down delta"),
        ["gamepad"] = Set("buttonsouth buttoneast buttonwest buttonnorth leftshoulder rightshoulder lefttrigger righttrigger dpad dpad/up dpad/down " +
                          "dpad/left dpad/right leftstick rightstick leftstickpress rightstickpress start select"),
    };

    private static HashSet<string> Set(string names) => new(names.Split(' '));
    private static TMP_SpriteAsset Atlas(string name) => new() { name = name + " Sprites" };

    // Vanilla: the game's own binding for the action, as a tag ("" when there is none).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetSpriteTag(InputAction action, InputScheme scheme)
    {
        var i = (int)action;
        if (i < 0 || i >= keyboardPaths.Length) return "";
        return (scheme == InputScheme.Gamepad ? GetSpriteTagFromInputPathGamepad(gamepadPaths[i]) : GetSpriteTagFromInputPathKeyboard(keyboardPaths[i])) ?? "";
    }

    // "<Keyboard>/q" -> <sprite name="keyboard_q">, "<Mouse>/leftButton" -> <sprite name="mouse_leftbutton">; null for an unknown control.
    public string GetSpriteTagFromInputPathKeyboard(string path) => Tag(path, "keyboard", "mouse");

    // "<Gamepad>/dpad/left" -> <sprite name="gamepad_dpad_left">; null for an unknown control.
    public string GetSpriteTagFromInputPathGamepad(string path) => Tag(path, "gamepad", null);

    // stand-in: the pad atlas for the icon setting and the pad in use.
    public TMP_SpriteAsset GamepadSprites()
    {
        var mode = GameHandler.Instance != null ? GameHandler.Instance.SettingsHandler.GetSetting<ControllerIconSetting>().Value : ControllerIconSetting.IconMode.Auto;
        if (mode == ControllerIconSetting.IconMode.ForceKeyboard) return keyboardSprites;
        if (mode == ControllerIconSetting.IconMode.ForcePS5) return ps5Sprites;
        if (mode == ControllerIconSetting.IconMode.ForceXbox) return xboxSprites;
        return InputHandler.GetGamepadType() switch { GamepadType.PS4 or GamepadType.PS5 => ps5Sprites, GamepadType.Switch => switchSprites, _ => xboxSprites };
    }

    // "<Device>/control[/sub]" of one of the devices, with an icon for that control -> its sprite tag.
    private static string Tag(string path, string device, string otherDevice)
    {
        path = path?.Trim().ToLowerInvariant() ?? "";
        var close = path.IndexOf(">/", System.StringComparison.Ordinal);
        if (!path.StartsWith("<") || close < 2 || close + 2 >= path.Length) return null;
        var (dev, control) = (path[1..close], path[(close + 2)..]);
        if (dev != device && dev != otherDevice) return null;
        var key = dev == "keyboard" && control.Length == 1 && char.IsLetterOrDigit(control[0]);
        return key || icons[dev].Contains(control) ? $"<sprite name=\"{dev}_{control.Replace('/', '_')}\">" : null;
    }
}

// The title screen's menu with the game's logo.
public class MainMenu : MonoBehaviour
{
    public Image logo;

    // Registers the "Title" scene as soon as the stand-in assembly loads (stand-in: scenes are built in code).
#pragma warning disable CA2255 // the stand-in's scene list is filled when the assembly loads
    [ModuleInitializer]
    public static void RegisterScene() => SceneManager.Register("Title", BuildTitle);
#pragma warning restore CA2255

    // stand-in: an overlay canvas with the menu and its logo sprite "GameLogo".
    public static void BuildTitle()
    {
        var root = new GameObject("MainMenu", typeof(RectTransform));
        root.SetActive(false);
        root.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        var menu = root.AddComponent<MainMenu>();
        menu.logo = Ui.Image("Logo", root.transform, new Vector2(800f, 400f), new Vector2(0f, 250f), Color.white);
        menu.logo.sprite = Ui.Sprite("GameLogo", 1024, 512);
        root.SetActive(true);
    }
}

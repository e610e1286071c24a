using System.IO;
using System.Linq;
using Peakle;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Zorro.ControllerSupport;
using Action = InputSpriteData.InputAction;

[Collection("host")]
public class HudTests(Host host)
{
    private static string Tag(string control) => Controls.Tag(control);

    private static string Prompt(Action action) => Zorro.Core.SingletonAsset<InputSpriteData>.Instance.GetSpriteTag(action, InputScheme.KeyboardMouse);

    private static Image Find(string ring, string part) => Object.FindObjectsByType<Image>(FindObjectsInactive.Include, FindObjectsSortMode.None)
        .First(i => i.name == part && i.transform.parent.name == ring);

    private void Reload(string from, string to)
    {
        File.WriteAllText(host.ConfigFile, File.ReadAllText(host.ConfigFile).Replace(from, to));
        host.Plugin.Config.Reload();
    }

    // J2: the defaults drive the hands, a reloaded key works at once, a blank one switches the device off.
    [Fact]
    public void ControlsRebindFromTheConfigFile()
    {
        using var world = new World();
        world.Look(0f, 10f);
        world.Press("<Mouse>/leftButton");
        world.Run(0.2f);
        Assert.True(world.Hands.hands[0].grabbing);
        world.Release("<Mouse>/leftButton");
        world.Run(0.5f);

        Reload("Left Hand = <Mouse>/leftButton", "Left Hand = <Keyboard>/z");
        try
        {
            world.Press("<Mouse>/leftButton");
            world.Run(0.2f);
            Assert.False(world.Hands.hands[0].grabbing);
            world.Release("<Mouse>/leftButton");
            world.Press("<Keyboard>/z");
            world.Run(0.2f);
            Assert.True(world.Hands.hands[0].grabbing);
            world.Release("<Keyboard>/z");

            // Blank: the keyboard is off for that command and its prompt has no icon; the pad still works.
            Reload("Left Hand = <Keyboard>/z", "Left Hand = ");
            Assert.Equal(" ", Prompt(Action.Slot1));
            world.Run(0.5f);
            world.Press("<Gamepad>/leftTrigger");
            world.Run(0.2f);
            Assert.True(world.Hands.hands[0].grabbing);
        }
        finally { Reload("Left Hand = \n", "Left Hand = <Mouse>/leftButton\n"); }
    }

    // A malformed path is logged and skipped; the rest of the map still binds.
    [Fact]
    public void MalformedBindingIsLoggedAndSkipped()
    {
        // The pad's Backpack button, bound after the malformed one, works.
        InputSystem.Press("<Gamepad>/dpad/down");
        try { Assert.True(Controls.Held(Controls.Backpack)); }
        finally { InputSystem.Release("<Gamepad>/dpad/down"); }
        Assert.Contains(host.Log, l => l.Contains("can't bind Swap Hands to '<Gamepad/nothing'"));
    }

    // J15: the rings, halves and dot of a holding hand; the hand slots laid out at the bottom.
    [Fact]
    public void HudShowsGripAndLaysOutHandSlots()
    {
        using var world = new World();
        world.Look(0f, 10f);
        world.Press("<Mouse>/leftButton");
        world.Run(1f);
        var grip = world.Hands.hands[0].grip / 10f;
        var max = world.Scout.GetMaxStamina();
        Assert.True(Find("Peakle Hand Ring L", "Fill").enabled);
        Assert.Equal(grip, Find("Peakle Hand Ring L", "Fill").fillAmount, 2);
        Assert.Equal(max, Find("Peakle Hand Ring L", "Empty").fillAmount, 2);
        Assert.Equal(grip * 0.5f, Find("Peakle Grip Half L", "Fill").fillAmount, 2);
        var dot = Find("Peakle Grab Dot L", "Fill");
        Assert.True(dot.enabled);
        Assert.Equal(new Vector3(Screen.width * 0.5f - Plugin.GrabDotOffset.Value, Screen.height * 0.5f, 0f), dot.rectTransform.position);
        Assert.False(Find("Peakle Grab Dot R", "Fill").enabled);

        // An affliction shows as a segment in its bar's colour after the stamina maximum.
        world.Scout.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.2f);
        world.Run(0.1f);
        var cold = Find("Peakle Hand Ring L", "Peakle Affliction Cold");
        Assert.True(cold.enabled);
        Assert.Equal(0.2f, cold.fillAmount, 2);
        // A new HUD canvas (a level change) gets rings with their segments again.
        Object.Destroy(GUIManager.instance.gameObject);
        GUIManager.Create();
        world.Run(0.1f);
        Assert.True(Find("Peakle Hand Ring L", "Peakle Affliction Cold").enabled);

        var gui = GUIManager.instance;
        var left = gui.items[0].transform.position;
        var right = gui.temporaryItem.transform.position;
        var width = ((RectTransform)gui.items[0].transform).sizeDelta.x;
        Assert.Equal(width + Plugin.HandSlotGap.Value, right.x - left.x, 2);
        Assert.Equal(Screen.height * Plugin.HandSlotHeight.Value, left.y, 2);
        Assert.Contains("mouse_leftbutton", gui.items[0].prompt.text.text);
        Assert.Contains("mouse_rightbutton", gui.temporaryItem.prompt.text.text);
        Assert.Contains("keyboard_q", gui.items[1].prompt.text.text);
        Assert.Contains("keyboard_e", gui.items[2].prompt.text.text);
        Assert.Contains("keyboard_tab", gui.backpack.prompt.text.text);
    }

    // J16: the interact prompt names the hands that can act, and is rebuilt when that changes.
    [Fact]
    public void PromptsFollowTheHandsAndBindings()
    {
        using var world = new World(wall: false);
        world.Spawn("Apple", new Vector3(0f, 0.1f, 3.5f));
        world.Look(0f, -55f);
        world.Run(0.2f);
        var interact = GUIManager.instance.interactPrompt.GetComponentInChildren<InputIcon>(true).text;
        Assert.Equal($"<nobr>{Tag("Left Hand")}\\{Tag("Right Hand")}</nobr>", interact.text);

        world.Tap("<Mouse>/rightButton");
        world.Spawn("Granola Bar", new Vector3(0f, 0.1f, 3.5f));
        world.Run(0.5f);
        Assert.NotNull(world.Hands.hands[1].item);
        Assert.Equal($"<nobr>{Tag("Left Hand")}</nobr>", interact.text);
        // The use and drop prompts follow the active hand.
        Assert.Equal(Tag("Right Hand"), Prompt(Action.UsePrimary));
        Assert.Equal(Tag("Drop Right"), Prompt(Action.Drop));
        // A hand freed by its pocket is offered again.
        world.Tap("<Keyboard>/e");
        Assert.Equal($"<nobr>{Tag("Left Hand")}\\{Tag("Right Hand")}</nobr>", interact.text);

        var pocket = Controls.Path(Controls.LeftPocket, InputScheme.KeyboardMouse);
        Reload($"Left Pocket = {pocket}", "Left Pocket = <Keyboard>/x");
        try { Assert.Contains("keyboard_x", GUIManager.instance.items[1].prompt.text.text); }
        finally { Reload("Left Pocket = <Keyboard>/x", $"Left Pocket = {pocket}"); }
    }

    // The tag of each action the plug-in answers; other actions keep the game's.
    [Fact]
    public void EachActionPromptsItsControl()
    {
        using var world = new World(wall: false);
        Assert.Equal(Tag("Left Hand"), Prompt(Action.Slot1));
        Assert.Equal(Tag("Left Pocket"), Prompt(Action.Slot2));
        Assert.Equal(Tag("Right Pocket"), Prompt(Action.Slot3));
        Assert.Equal(Tag("Backpack"), Prompt(Action.Backpack));
        Assert.Equal(Tag("Drop Left"), Prompt(Action.Throw));
        Assert.Equal(" ", Prompt(Action.Scroll));
        Assert.Equal(" ", Prompt(Action.UseSecondary));
        Assert.StartsWith("<sprite", Prompt(Action.Jump));
    }

    // J20: alone the local value counts; a host publishes its values; a client joining the room uses the host's.
    [Fact]
    public void GameplaySettingsComeFromTheHost()
    {
        using var world = new World(new Vector3(0f, 0f, 1.6f));
        world.Look(0f, 0f);
        // Alone: a smaller world scale leaves the wall out of reach.
        Reload("World Scale = 0.85", "World Scale = 0.6");
        try
        {
            world.Press("<Mouse>/leftButton");
            world.Run(0.2f);
            Assert.False(world.Hands.hands[0].grabbing);
            world.Release("<Mouse>/leftButton");
        }
        finally { Reload("World Scale = 0.6", "World Scale = 0.85"); }
        world.Run(0.5f);
        world.Press("<Mouse>/leftButton");
        world.Run(0.2f);
        Assert.True(world.Hands.hands[0].grabbing);

        PhotonNetwork.CreateRoom("host");
        world.Run(0.05f);
        var (key, values) = PhotonNetwork.CurrentRoom.CustomProperties.Select(p => (p.Key, p.Value as float[])).Single();
        Assert.Equal(0.85f, values[Plugin.WkScale.Index]);
        Plugin.Pace.Entry.Value = 1f;
        try
        {
            world.Run(0.05f);
            Assert.Equal(1f, ((float[])PhotonNetwork.CurrentRoom.CustomProperties[key])[Plugin.Pace.Index]);
            PhotonNetwork.LeaveRoom();
        }
        finally { Plugin.Pace.Entry.Value = (float)Plugin.Pace.Entry.DefaultValue; }

        // The room stays; joined again as a client, the host's value counts over the local one.
        PhotonNetwork.JoinRoom("host");
        world.Run(0.05f);
        Assert.Equal(1f, Plugin.Pace.Value);
    }

    // J21: the plug-in's logo on the main menu with the setting on; the game's with it off.
    [Fact]
    public void MainMenuShowsTheLogoOfTheSetting()
    {
        SceneManager.LoadScene("Title");
        Assert.Equal("Peakle Logo", Object.FindFirstObjectByType<MainMenu>().logo.sprite.texture.name);
        Plugin.ReplaceMenuLogo.Value = false;
        try
        {
            SceneManager.LoadScene("Title");
            Assert.Equal("GameLogo", Object.FindFirstObjectByType<MainMenu>().logo.sprite.texture.name);
        }
        finally { Plugin.ReplaceMenuLogo.Value = true; }
    }
}

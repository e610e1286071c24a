/*
 * Serves as the BepInEx entry point. Awake binds every setting, then applies each patch class in
 * the assembly, then starts the prompt refresher and the menu logo. Gameplay settings are
 * registered through HostSettings, and their descriptions say the host's value is used in
 * multiplayer. Number entries stay local. Every number setting carries an accepted range built
 * from its min and max. Controls.Bind adds the key bindings to the same config before patching
 * begins.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace Peakle;

/// <summary>
/// Guid also names the Harmony instance created in Awake.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "peakle.hands";
    public const string Name = "Peakle";
    public const string Version = "1.0.0";

    /// <summary>
    /// These statics are null until Awake assigns them, and null! only silences nullable warnings.
    /// Reading any of them before the plugin has loaded gives null.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log = null!;

    // Gameplay values use the host's setting; visuals stay local.
    internal static HostSetting WkScale = null!, Pace = null!, JumpStrength = null!;
    /// <summary>
    /// Hand pull, wall distance and item spread are plain ConfigEntry values, so each player keeps
    /// their own.
    /// </summary>
    internal static ConfigEntry<float> HandPullForce = null!, HandSurfaceOffset = null!, ItemSideOffset = null!;
    internal static HostSetting RopeDrag = null!;
    /// <summary>
    /// The catch-slide tuning is a HostSetting like the other gameplay values, so all players use
    /// the host's numbers.
    /// </summary>
    internal static HostSetting SlideMinFallSpeed = null!, SlideGripPerMetre = null!, SlideDamping = null!, SlideDeceleration = null!;
    internal static HostSetting WetSlideSpeed = null!, SlideOnlySpeed = null!, WorldPushStrength = null!;
    /// <summary>
    /// HUD, logo and backpack visuals are per-player toggles and sizes.
    /// </summary>
    internal static ConfigEntry<bool> ShowGripRings = null!, ReplaceMenuLogo = null!, StretchArms = null!, SlotOutlines = null!;
    internal static ConfigEntry<float> RingScale = null!, CrosshairRingScale = null!, GrabDotScale = null!, GrabDotOffset = null!;
    internal static ConfigEntry<float> HandSlotGap = null!, HandSlotHeight = null!;
    internal static HostSetting DragHoldDistance = null!;
    internal static ConfigEntry<float> PanelSlotAngle = null!, TabDistance = null!;
    internal static HostSetting ScoutMass = null!, ConsciousDragGive = null!;

    /// <summary>
    /// Settings are bound before any patch is applied, so no patched method can run with these
    /// statics still null.
    /// </summary>
    void Awake() // main thread
    {
        Log = Logger;

        // Gameplay wraps Number and also registers the entry with HostSettings. Here the config
        // accepts 0.4 to 1.5, with a default of 0.85.
        WkScale = Gameplay("Feel", "World Scale", 0.85f, 0.4f, 1.5f,
            "PEAK metres per White Knuckle metre. Every White Knuckle distance and speed (reach 2.5, arm length 1.2, climb speed...) is multiplied by this.");
        Pace = Gameplay("Feel", "Pace", 0.8f, 0.3f, 1.5f,
            "Speed of White Knuckle's motion in time (1 = White Knuckle exactly). Lower is slower climbing, swinging and jumps along the same paths.");
        JumpStrength = Gameplay("Feel", "Grab Jump Strength", 1.0f, 0f, 3f, "Grab jump strength multiplier (1 = White Knuckle's jump).");
        RopeDrag = Gameplay("Feel", "Rope Damping", 6f, 1f, 30f, "Extra damping while a hand holds a rope, vine or chain (x White Knuckle's air drag), so grabbing one doesn't slingshot and keep swinging.");
        SlideMinFallSpeed = Gameplay("Catch Slide", "Min Fall Speed", 3f, 0f, 20f, "Falling faster than this (m/s) when a hand grabs makes the hold slide down the wall.");
        SlideGripPerMetre = Gameplay("Catch Slide", "Grip Cost Per Metre", 1f, 0f, 5f, "Grip a sliding hand loses per metre slid (a full hand has 10).");
        SlideDamping = Gameplay("Catch Slide", "Slow Down", 0.2f, 0.01f, 1f, "Fraction of slide speed kept after one second (exponential slow-down).");
        SlideDeceleration = Gameplay("Catch Slide", "Braking", 4f, 0f, 30f, "Constant slow-down of the slide (m/s per second).");
        WetSlideSpeed = Gameplay("Catch Slide", "Wet Slide Speed", 0.6f, 0f, 5f, "How fast holds slide down in storms/rain at full wetness (m/s), and on slippery surfaces.");
        SlideOnlySpeed = Gameplay("Catch Slide", "Slide-Only Surface Speed", 1.5f, 0f, 6f, "How fast holds slide on surfaces PEAK only lets you slide down (m/s).");
        WorldPushStrength = Gameplay("Feel", "World Push Strength", 1.0f, 0f, 2f, "How much wind, blasts and knock back push you while hanging or grab jumping (1 = like PEAK).");

        // Number binds a local-only float; nothing here is shared with other players.
        HandPullForce = Number("Visual", "Hand Pull", 15f, 0f, 200f, "How hard a holding hand's ragdoll part is pulled onto its hold (gentle; the arm IK does the placing).");
        HandSurfaceOffset = Number("Visual", "Hand Distance From Wall", 0.06f, 0f, 0.3f, "How far off the surface a holding hand sits (m).");
        ItemSideOffset = Number("Visual", "Held Item Spread", 0.22f, 0f, 0.6f, "How far to the side of centre a held item sits (m).");
        StretchArms = Config.Bind("Visual", "Stretch Arms", true,
            "Holding arms stretch to reach their hold, like White Knuckle's hands (only how it looks).");
        ReplaceMenuLogo = Config.Bind("Visual", "Peakle Menu Logo", true,
            "Show the Peakle logo instead of PEAK's on the main menu.");

        ShowGripRings = Config.Bind("HUD", "Grip Rings", true, "Show each hand's grip rings (on the hands and around the crosshair).");
        RingScale = Number("HUD", "Hand Ring Size", 0.5f, 0.1f, 2f, "Size of the grip ring on each hand, relative to PEAK's crosshair progress ring.");
        CrosshairRingScale = Number("HUD", "Crosshair Ring Size", 0.4f, 0.1f, 2f, "Size of the split grip ring around the crosshair (left half = left hand, right half = right hand).");
        GrabDotScale = Number("HUD", "Grab Dot Size", 0.12f, 0.02f, 1f, "Size of the dot beside the crosshair that shows a hand is holding on to something.");
        GrabDotOffset = Number("HUD", "Grab Dot Distance", 30f, 0f, 200f, "Distance of the grab dots from the crosshair (screen pixels).");
        HandSlotGap = Number("HUD", "Hand Slot Gap", 24f, 0f, 400f, "Gap between the left and right hand slots at the bottom of the screen (UI units).");
        HandSlotHeight = Number("HUD", "Hand Slot Height", 0.09f, 0f, 0.5f, "Height of the hand slots above the bottom of the screen (fraction of screen height).");
        PanelSlotAngle = Number("Backpack", "Slot Size", 7f, 2f, 20f,
            "Size of a floating backpack slot, in degrees of view (they look the same size near or far).");
        SlotOutlines = Config.Bind("Backpack", "Slot Outlines", true,
            "Draw the white outline around each floating backpack slot.");
        TabDistance = Number("Backpack", "Tab Distance", 0.75f, 0.3f, 2f, "How far in front of your eyes Tab shows your backpack (m).");
        // Key bindings are bound into the same config file as the settings above.
        Controls.Bind(Config);

        // Scouts
        DragHoldDistance = Gameplay("Scouts", "Drag Distance", 1.2f, 0.4f, 3f, "How far in front of your eyes a grabbed scout is pulled to (White Knuckle props: 2).");
        // The scout drag settings are host-shared, like the other gameplay values.
        ScoutMass = Gameplay("Scouts", "Scout Weight", 2.5f, 0.5f, 10f, "How heavy a grabbed scout is to drag (White Knuckle prop mass; higher = slower to move).");
        ConsciousDragGive = Gameplay("Scouts", "Conscious Give", 0.25f, 0f, 1f, "How much a conscious scout gives in to being dragged each physics step (knocked-out scouts: fully).");

        Harmony patcher = new Harmony(Guid);
        // Every type in the plugin's assembly is handed to Harmony's class processor in turn.
        var patchTypes = AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly);
        int miss = 0;
        foreach (var t in patchTypes)
        {
            // The try wraps each type on its own, so one failing patch class is logged and counted
            // while the rest still apply. GetBaseException unwraps nested exceptions to report the
            // root message.
            try { patcher.CreateClassProcessor(t).Patch(); }
            catch (System.Exception e) { miss++; Log.LogError($"Patch {t.Name} failed: {e.GetBaseException().Message}"); }
        }
        // A single summary error follows the per-class errors, so a partial load is easy to spot
        // in the log.
        if (miss > 0) Log.LogError($"{miss} patch(es) failed; those features won't work.");
        // Both start only after patching has finished.
        PromptRefresher.Init();
        MenuLogo.Init(gameObject);

        Log.LogInfo($"{Name} {Version} loaded");
    }

    /// <summary>A number setting every player sees the same value of.</summary>
    HostSetting Gameplay(string section, string key, float value, float min, float max, string description)
        => HostSettings.Add(Number(section, key, value, min, max,
            $"{description} Multiplayer: the host's value is used."));

    /// <summary>
    /// AcceptableValueRange makes BepInEx clamp values from the config file into min..max, so a
    /// hand-edited value outside the range is pulled back to the nearest bound.
    /// </summary>
    ConfigEntry<float> Number(string section, string key, float value, float min, float max, string description)
        => Config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
}

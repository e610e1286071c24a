using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace Peakle;

// The two hand rings, each next to the hand it belongs to, half rings at the crosshair, a dot
// for each grabbing hand and the carry prompt. The rings are clones of the game's item-use
// progress ring; their colours come from the game's affliction and stamina bars.
internal static class HandHud
{
    /// <summary>
    /// The tint a ring's fill moves toward once grip drops below 30% of the stamina maximum.
    /// </summary>
    private static readonly Color LowColor = new(0.9f, 0.25f, 0.2f);

    /// <summary>
    /// Filled once by ReadBar and then kept. barAfflictions and barColors are index-aligned.
    /// </summary>
    private static BarAffliction[]? barAfflictions;
    private static Color[]? barColors;
    private static Color? staminaColor;

    private static UI_UseItemProgress? source;
    private static RectTransform? parent;
    private static Camera? canvasCamera;

    private static Ring? handLeft;
    private static Ring? handRight;
    private static Ring? halfLeft;
    private static Ring? halfRight;
    private static Ring? dotLeft;
    private static Ring? dotRight;
    private static Ring? carryRing;
    private static TextMeshProUGUI? carryLabel;

    // The HUD is drawn from Canvas.willRenderCanvases, hooked once.
    private static bool hooked;
    /// <summary>
    /// The last hands passed to Update; Draw renders from these.
    /// </summary>
    private static PeakleHands? owner;

    private class Ring
    {
        public RectTransform rt = null!;
        public Image fill = null!;
        public Image empty = null!;
        public Color fillColor;
        public Color emptyColor;
        public float shown;
        public bool clockwise;
        public Image[]? segments; // one per affliction bar; null until the game's bars are read
    }

    /// <summary>
    /// This only records what to draw. Drawing happens in Draw, just before canvases render, hooked
    /// on the first call.
    /// </summary>
    public static void Update(Character character, PeakleHands hands)
    {
        owner = hands;

        if (!hooked)
        {
            hooked = true;
            Canvas.willRenderCanvases += Draw;
        }
    }

    private static void Draw()
    {
        // Only the local player's hands get a HUD.
        if (owner == null || owner.character == null || !owner.character.IsLocal)
            return;

        HotbarLayout.Apply();
        owner.RenderBackpacks();

        // This builds when nothing is built yet, or when the clones have been destroyed with their
        // canvas. If the build fails, nothing draws this frame and it is tried again next frame.
        if ((source == null || handLeft == null || handLeft.rt == null) && !Build())
            return;

        // The per-bar colours come from the game's own bars, read once they exist.
        // Until then the rings go without them.
        if (ReadBar() && barAfflictions != null)
        {
            // Non-null here because Build succeeded above.
            AddSegments(handLeft!);
            AddSegments(handRight!);
            AddSegments(halfLeft!);
            AddSegments(halfRight!);
        }

        Character character = owner.character;
        // Floored so the grip / max divisions below never divide by zero.
        float max = Mathf.Max(character.GetMaxStamina(), 0.0001f);
        // hands[0] is the left hand and hands[1] the right.
        var (left, right) = (owner.hands[0], owner.hands[1]);
        bool showRings = Plugin.ShowGripRings.Value;

        // The rings at the hands and the ones at the crosshair are scaled apart.
        handLeft!.rt.localScale = handRight!.rt.localScale = Vector3.one * Plugin.RingScale.Value;
        halfLeft!.rt.localScale = halfRight!.rt.localScale = Vector3.one * Plugin.CrosshairRingScale.Value;
        dotLeft!.rt.localScale = dotRight!.rt.localScale = Vector3.one * Plugin.GrabDotScale.Value;
        // 1.4 times the crosshair ring, the same factor Build uses.
        carryRing!.rt.localScale = Vector3.one * Plugin.CrosshairRingScale.Value * 1.4f;

        DrawRing(handLeft!, left, max, 1f, showRings && Showing(left, max), HandScreenPoint(character, left));
        DrawRing(handRight!, right, max, 1f, showRings && Showing(right, max), HandScreenPoint(character, right));

        // Each hand's grip also shows as half a ring at the crosshair, turning red as it runs low.
        bool renderHalves = showRings && (Showing(left, max) || Showing(right, max));
        // The crosshair is taken as the screen centre, e.g. (960, 540) at 1920×1080.
        Vector2 crosshair = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);

        // Both halves fill from the bottom in opposite directions. halfLeft is clockwise and
        // climbs the left side, halfRight the right.
        DrawRing(halfLeft!, left, max, 0.5f, renderHalves, crosshair);
        DrawRing(halfRight!, right, max, 0.5f, renderHalves, crosshair);

        DrawCarryPrompt(crosshair);

        // Each grab dot sits beside the crosshair, left and right.
        float offset = Plugin.GrabDotOffset.Value;
        DrawDot(dotLeft!, showRings && left.grabbing, crosshair + new Vector2(-offset, 0f));
        DrawDot(dotRight!, showRings && right.grabbing, crosshair + new Vector2(offset, 0f));
    }

    // The carry prompt below the crosshair, and a ring at the crosshair that fills while the
    // carry is held.
    private static void DrawCarryPrompt(Vector2 crosshair)
    {
        // A null prompt means there is nothing to carry; label and ring both hide.
        string? prompt = owner!.carryPrompt;
        bool wanted = prompt != null;

        if (carryLabel != null)
        {
            carryLabel.enabled = wanted;

            // The label sits 7% of screen height below the crosshair, about 76 px at 1080.
            if (wanted)
            {
                // The atlas follows the device in use, so it is checked every frame.
                TMP_SpriteAsset? atlas = Controls.SpriteAsset();
                if (atlas != null && carryLabel.spriteAsset != atlas)
                    carryLabel.spriteAsset = atlas;

                // If Backpack has no binding on this device, the tag is empty and the text reads
                // with no icon.
                carryLabel.text = "Hold " + Controls.Tag(Controls.Backpack) + " to " + prompt;

                // A little below the crosshair.
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, crosshair - new Vector2(0f, Screen.height * 0.07f), canvasCamera, out Vector2 local))
                    carryLabel.rectTransform.localPosition = local;
            }
        }

        // The ring appears only once holding has started to fill it.
        bool showRing = wanted && owner!.carryProgress > 0f;

        // Set directly rather than faded, so it appears and vanishes with the hold.
        carryRing!.shown = showRing ? 1f : 0f;
        carryRing.fill.enabled = showRing;
        carryRing.empty.enabled = showRing;

        if (showRing)
        {
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, crosshair, canvasCamera, out Vector2 local))
                carryRing.rt.localPosition = local;

            carryRing.fill.fillAmount = owner.carryProgress;
            carryRing.empty.fillAmount = 1f;
            carryRing.fill.color = carryRing.fillColor;
            carryRing.empty.color = carryRing.emptyColor;
        }
    }

    // The label takes the font, size and colour of the game's interact prompt, and stays
    // hidden until there is a prompt to show.
    private static TextMeshProUGUI BuildLabel()
    {
        GameObject go = new GameObject("Peakle Carry Prompt", typeof(RectTransform), typeof(TextMeshProUGUI));
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        // A 600×60 box with no wrapping keeps the prompt on one line.
        rt.sizeDelta = new Vector2(600f, 60f);

        TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
        // With no GUIManager, the label keeps TextMeshPro's defaults.
        TextMeshProUGUI? source = GUIManager.instance != null ? GUIManager.instance.interactPromptText : null;
        if (source != null)
        {
            text.font = source.font;
            text.fontSize = source.fontSize;
            text.color = source.color;
        }

        // Start from the keyboard atlas an InputIcon in the scene uses.
        InputIcon? icon = Object.FindFirstObjectByType<InputIcon>(FindObjectsInactive.Include);
        // If no InputIcon is found, the atlas is left for DrawCarryPrompt to set each frame.
        if (icon != null && icon.keyboardSprites != null)
            text.spriteAsset = icon.keyboardSprites;

        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.raycastTarget = false;
        // Hidden until DrawCarryPrompt has a prompt to show.
        text.enabled = false;
        return text;
    }

    private static void DrawDot(Ring dot, bool active, Vector2 screen)
    {
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, canvasCamera, out Vector2 local))
            dot.rt.localPosition = local;

        // It fades at 8 per second, so 0 to 1 takes 0.125 s. Unscaled time keeps it fading while
        // the game is paused.
        dot.shown = Mathf.MoveTowards(dot.shown, active ? 1f : 0f, Time.unscaledDeltaTime * 8f);
        bool visible = dot.shown > 0.001f;
        dot.fill.enabled = visible;
        // A dot is drawn from its fill alone, as a full disc.
        dot.empty.enabled = false;

        if (visible)
        {
            dot.fill.fillAmount = 1f;
            Color color = dot.fillColor;
            color.a *= dot.shown;
            dot.fill.color = color;
        }
    }

    // A hand's ring shows while it grabs, or while its grip is below the stamina maximum.
    private static bool Showing(PeakleHands.Hand hand, float max) =>
        hand.grabbing || hand.grip / 10f < max - 0.005f;

    // portion is how much of a full turn a full hand fills: 1 around the hand, 0.5 at the crosshair.
    // screen is where the ring belongs on screen; NaN hides it, null leaves it where it is.
    private static void DrawRing(Ring ring, PeakleHands.Hand hand, float max, float portion, bool active, Vector2? screen)
    {
        if (screen.HasValue)
        {
            // A NaN point fades the ring out and leaves it where it last was.
            if (float.IsNaN(screen.Value.x))
            {
                active = false;
            }
            else if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen.Value, canvasCamera, out Vector2 local))
                ring.rt.localPosition = local;
        }

        // It fades at 4 per second, a quarter second end to end.
        ring.shown = Mathf.MoveTowards(ring.shown, active ? 1f : 0f, Time.unscaledDeltaTime * 4f);
        bool visible = ring.shown > 0.001f;
        ring.fill.enabled = visible;
        ring.empty.enabled = visible;
        if (!visible)
        {
            // Segments are separate images and must be hidden on their own.
            if (ring.segments != null)
                foreach (Image segment in ring.segments)
                    segment.enabled = false;
            return;
        }

        // Grip is kept on a 0–10 scale and drawn as a fraction of a turn, e.g. 7 gives 0.7.
        float grip = Mathf.Clamp01(hand.grip / 10f);

        ring.fill.fillAmount = grip * portion;
        // The empty track marks the stamina maximum. For example, max 0.6 at the crosshair gives
        // 0.3. Unity clamps fillAmount to 0–1.
        ring.empty.fillAmount = max * portion;

        DrawSegments(ring, max, portion);

        // Above 30% of max there is no tint. For example, with max 1 and grip 0.15, low is 1 -
        // 0.15/0.3 = 0.5, halfway to red, and at grip 0 it is fully red.
        float low = grip / max < 0.3f ? 1f - (grip / max / 0.3f) : 0f;
        Color fill = Color.Lerp(ring.fillColor, LowColor, low);
        fill.a *= ring.shown;
        ring.fill.color = fill;

        Color empty = ring.emptyColor;
        empty.a *= ring.shown;
        ring.empty.color = empty;
    }

    // One segment per affliction bar, in that bar's colour, stacked after the stamina maximum
    // and never past the full ring.
    private static void DrawSegments(Ring ring, float max, float portion)
    {
        if (ring.segments == null)
            return;

        CharacterAfflictions afflictions = owner!.character.refs.afflictions;

        // Segments begin where the empty track ends.
        float cursor = Mathf.Clamp01(max);

        // Each segment starts where the one before it stopped.
        for (int i = 0; i < ring.segments.Length; i++)
        {
            Image segment = ring.segments[i];
            // Each status is clipped to the room left in the turn. For example, at max 0.7,
            // statuses 0.2 and 0.3 fill 0.7–0.9, and then only 0.1 more.
            float status = Mathf.Min(Mathf.Max(afflictions.GetCurrentStatus(barAfflictions![i].afflictionType), 0f), 1f - cursor);

            segment.enabled = status > 0.001f;
            if (!segment.enabled)
                continue;

            segment.fillAmount = status * portion;

            // This turns the segment so its start lands on the cursor. For example, cursor 0.5 on
            // a full ring gives 180°, with the sign following the fill direction.
            float position = cursor * portion * 360f;
            segment.rectTransform.localRotation = Quaternion.Euler(0f, 0f, ring.clockwise ? -position : position);

            Color color = barColors![i];
            color.a *= ring.shown;
            segment.color = color;

            cursor += status;
        }
    }

    /// <summary>
    /// Returns false while the game's bar doesn't exist yet. Once read it returns true, even if no
    /// bars were found.
    /// </summary>
    private static bool ReadBar()
    {
        if (barAfflictions != null)
            return true;

        // The affliction bars are read from the container that holds the game's stamina bar,
        // hidden ones included; petrify is skipped. The stamina bar's own fill colour becomes
        // the rings' fill.
        StaminaBar? bar = GUIManager.instance != null ? GUIManager.instance.bar : null;
        if (bar == null)
            return false;

        // The true includes bars that are currently hidden.
        BarAffliction[] all = bar.transform.parent.GetComponentsInChildren<BarAffliction>(true);

        List<BarAffliction> good = new();
        List<Color> colors = new();

        foreach (BarAffliction affliction in all)
        {
            if (affliction == null || affliction.isPetrify)
                continue;

            // Bars with no fill image are dropped, so both lists stay index-aligned.
            Image? image = SegmentImage(affliction.gameObject, affliction.icon);
            if (image == null)
                continue;

            good.Add(affliction);
            Color color = image.color;
            // Opaque here because ring.shown scales alpha later.
            color.a = 1f;
            colors.Add(color);
            Plugin.Log.LogInfo($"Grip rings: {affliction.afflictionType} colour {image.color}");
        }

        Image? staminaImage = bar.staminaBar != null ? SegmentImage(bar.staminaBar.gameObject, null) : null;
        // If no stamina colour is found, the rings keep the progress ring's own fill colour.
        staminaColor = staminaImage != null ? new Color(staminaImage.color.r, staminaImage.color.g, staminaImage.color.b, 1f) : null;

        barAfflictions = good.ToArray();
        barColors = colors.ToArray();
        return true;
    }

    // A bar's own fill: the first image on it or under it that isn't its icon.
    private static Image? SegmentImage(GameObject go, Image? icon)
    {
        Image? direct = go.GetComponent<Image>();
        if (direct != null && direct != icon)
            return direct;

        foreach (Image image in go.GetComponentsInChildren<Image>(true))
            if (image != icon && (icon == null || !image.transform.IsChildOf(icon.transform)))
                return image;

        return null;
    }

    private static void AddSegments(Ring ring)
    {
        // This runs only once per ring, and only after the bars have been read.
        if (ring == null || ring.segments != null || barAfflictions == null)
            return;

        if (staminaColor.HasValue)
            ring.fillColor = staminaColor.Value;

        ring.segments = new Image[barAfflictions.Length];

        // Each copy is inserted at the empty track's index, so all segments draw beneath the empty
        // track.
        int slot = ring.empty.transform.GetSiblingIndex();

        for (int i = 0; i < ring.segments.Length; i++)
        {
            GameObject copy = Object.Instantiate(ring.empty.gameObject, ring.empty.transform.parent);
            copy.name = "Peakle Affliction " + barAfflictions[i].afflictionType;

            // Children are removed so each copy is a single image. Destroy takes effect at the end
            // of the frame.
            for (int j = copy.transform.childCount - 1; j >= 0; j--)
                Object.Destroy(copy.transform.GetChild(j).gameObject);

            copy.transform.SetSiblingIndex(slot);

            Image image = copy.GetComponent<Image>();
            // Stays off until DrawSegments has a status to show.
            image.enabled = false;

            ring.segments[i] = image;
        }
    }

    // Where the hand is on screen: its grip point while grabbing, else its bodypart.
    // NaN when there is no camera or the point is behind it, which hides the ring.
    private static Vector2 HandScreenPoint(Character character, PeakleHands.Hand hand)
    {
        // Falls back to Camera.main when the game's camera holder is absent.
        Camera? camera = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
        if (camera == null)
            return new Vector2(float.NaN, float.NaN);

        Vector3 world = hand.grabbing ? hand.point : character.GetBodypartRig(hand.Bodypart).transform.position;

        Vector3 screen = camera.WorldToScreenPoint(world);
        // A point behind the camera, or almost on it, would project to a meaningless spot.
        if (screen.z <= 0.05f)
            return new Vector2(float.NaN, float.NaN);

        return new Vector2(screen.x, screen.y);
    }

    private static bool Build()
    {
        // Inactive objects are included because the game's progress ring is hidden while no item
        // is in use.
        source = Object.FindFirstObjectByType<UI_UseItemProgress>(FindObjectsInactive.Include);
        if (source == null || source.fill == null)
            return false;

        // Screen points are mapped into the parent's own rectangle.
        parent = (RectTransform)source.transform.parent;

        // Outside a screen-space overlay canvas the mapping needs the canvas's camera.
        Canvas? canvas = source.GetComponentInParent<Canvas>();
        // An overlay canvas needs a null camera for the mapping.
        canvasCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;

        handLeft = Clone("Peakle Hand Ring L", Plugin.RingScale.Value, false);
        handRight = Clone("Peakle Hand Ring R", Plugin.RingScale.Value, true);
        halfLeft = Clone("Peakle Grip Half L", Plugin.CrosshairRingScale.Value, true);
        halfRight = Clone("Peakle Grip Half R", Plugin.CrosshairRingScale.Value, false);
        carryRing = Clone("Peakle Carry Ring", Plugin.CrosshairRingScale.Value * 1.4f, true);
        carryLabel = BuildLabel();
        dotLeft = Clone("Peakle Grab Dot L", Plugin.GrabDotScale.Value, true);
        dotRight = Clone("Peakle Grab Dot R", Plugin.GrabDotScale.Value, true);
        // carryLabel is left out of the check; DrawCarryPrompt skips it when null.
        return handLeft != null && handRight != null && halfLeft != null && halfRight != null && dotLeft != null && dotRight != null && carryRing != null;
    }

    private static Ring? Clone(string name, float scale, bool clockwise)
    {
        // A copy of the game's progress ring, next to the original.
        GameObject go = Object.Instantiate(source!.gameObject, source.transform.parent);
        // Named so the clones can be told apart from the game's own objects.
        go.name = name;

        UI_UseItemProgress copy = go.GetComponent<UI_UseItemProgress>();

        Ring ring = new()
        {
            rt = (RectTransform)go.transform,
            fill = copy.fill,
            empty = copy.empty,
            clockwise = clockwise
        };

        // The copy's progress script goes at once, so it never runs on the clone.
        Object.DestroyImmediate(copy);

        // fill and empty were read before the script was destroyed. Without both, the clone is
        // discarded and Build reports failure.
        if (ring.fill == null || ring.empty == null)
        {
            Object.Destroy(go);
            return null;
        }

        // These are the base colours; each frame multiplies their alpha by shown.
        ring.fillColor = ring.fill.color;
        ring.emptyColor = ring.empty.color;

        ring.rt.localScale = Vector3.one * scale;

        foreach (Image image in new[] { ring.fill, ring.empty })
        {
            // Radial from the bottom, so a fillAmount of 0.5 is exactly half a turn.
            image.type = Image.Type.Filled;
            image.fillMethod = Image.FillMethod.Radial360;
            image.fillOrigin = (int)Image.Origin360.Bottom;
            image.fillClockwise = clockwise;
            image.enabled = false;
            // Kept from catching clicks meant for the UI beneath.
            image.raycastTarget = false;
        }

        return ring;
    }
}

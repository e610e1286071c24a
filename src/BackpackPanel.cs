using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Peakle;

/// <summary>The slots of a backpack, drawn into the game's own HUD canvas. Each icon is placed at the screen
/// point of its spot in the world and scaled by its distance from the camera.</summary>
internal class BackpackPanel
{
    private static readonly Color FillColor = new(0f, 0f, 0f, 0.45f);
    private static readonly Color HoverFill = new(1f, 0.85f, 0.35f, 0.45f);
    private static readonly Color Yellow = new(1f, 0.85f, 0.35f, 1f);
    /// <summary>
    /// Index of the centre slot. Indices 0 to 3 are the slots around it, which is why there are
    /// five slots.
    /// </summary>
    public const int Middle = 4;
    private const float SlotPx = 100f;

    private sealed class SlotUI
    {
        public RectTransform rt;
        public Image fill;
        public Image outline;
        public RawImage icon;
        public TextMeshProUGUI name;
    }

    /// <summary><see cref="label"/>, when set, is always shown in place of the item's own name.</summary>
    public struct Cell
    {
        public Item prefab;
        public ItemInstanceData data;
        public Texture icon;
        public bool faded;
        public string label;
    }

    private readonly Canvas hud;
    private readonly RectTransform hudRect;
    private readonly RectTransform container;
    private readonly RectTransform names;
    private readonly SlotUI[] slots = new SlotUI[5];
    /// <summary>
    /// Which slots the last Show drew. HitTest picks only among these.
    /// </summary>
    private readonly bool[] shown = new bool[5];

    private Vector3 center;
    private Quaternion facing = Quaternion.identity;
    private float metresPerPx;
    private float spread;

    public bool Visible => container != null && container.gameObject.activeSelf;

    /// <summary>False once its container or its canvas is gone.</summary>
    public bool Alive => container != null && hud != null;

    private BackpackPanel(Canvas hudCanvas, InventoryItemUI hotbarSlot, TextMeshProUGUI fontLike)
    {
        hud = hudCanvas;
        hudRect = (RectTransform)hud.transform;

        container = NewRect("Peakle Backpack Slots", hudRect, Vector2.zero);
        names = NewRect("Names", container, Vector2.zero);
        for (int i = 0; i < slots.Length; i++) slots[i] = Build(i, hotbarSlot, fontLike);
        names.SetAsLastSibling(); // the names on top of every fill and outline

        container.gameObject.SetActive(false);
    }

    /// <summary>The outline is the hotbar's own <c>InventoryItemUI</c> sprite, and the name is a TMP label
    /// with the game's font, so the slots look like the hotbar the player already knows.</summary>
    public static BackpackPanel Create()
    {
        var ui = GUIManager.instance;
        // The hotbar's second slot supplies the outline sprite and the canvas. Without it no panel
        // is made.
        if (ui == null || ui.items == null || ui.items.Length < 2 || ui.items[1] == null) return null;
        var hud = ui.items[1].GetComponentInParent<Canvas>();
        if (hud == null) return null;
        return new BackpackPanel(hud.rootCanvas, ui.items[1], ui.interactNameText ?? ui.interactPromptText);
    }

    public void Destroy()
    {
        if (container != null) Object.Destroy(container.gameObject);
    }

    private SlotUI Build(int index, InventoryItemUI hotbarSlot, TextMeshProUGUI fontLike)
    {
        var root = NewRect($"Slot {index}", container, Vector2.one * SlotPx);
        var ui = new SlotUI { rt = root };

        ui.fill = NewRect("Fill", root, Vector2.one * SlotPx * 0.86f).gameObject.AddComponent<Image>();
        ui.fill.raycastTarget = false;

        // The hotbar's own outline, so the two UIs look like one.
        var gameOutline = hotbarSlot.outline;
        ui.outline = NewRect("Outline", root, Vector2.one * SlotPx).gameObject.AddComponent<Image>();
        ui.outline.raycastTarget = false;
        if (gameOutline != null && gameOutline.sprite != null)
        {
            ui.outline.sprite = gameOutline.sprite;
            ui.outline.type = gameOutline.type;
            ui.outline.pixelsPerUnitMultiplier = gameOutline.pixelsPerUnitMultiplier;
            // Only the ring is drawn, so the fill image shows through it.
            ui.outline.fillCenter = false;
        }

        ui.icon = NewRect("Icon", root, Vector2.one * SlotPx * 0.85f).gameObject.AddComponent<RawImage>();
        ui.icon.raycastTarget = false;

        var nameRt = NewRect($"Name {index}", names, new Vector2(400f, 50f));
        ui.name = nameRt.gameObject.AddComponent<TextMeshProUGUI>();
        if (fontLike != null)
        {
            ui.name.font = fontLike.font;
            ui.name.fontSharedMaterial = fontLike.fontSharedMaterial;
        }

        ui.name.color = Color.white;
        ui.name.fontSize = SlotPx * 0.3f;
        ui.name.alignment = TextAlignmentOptions.Center;
        ui.name.textWrappingMode = TextWrappingModes.NoWrap;
        ui.name.raycastTarget = false;

        return ui;
    }

    private static RectTransform NewRect(string name, Transform parent, Vector2 size)
    {
        // Takes the parent's layer so the HUD canvas renders the new object.
        var rt = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer }.transform as RectTransform;
        rt.SetParent(parent, false);
        // Centred anchors and pivot, so a slot's centre lands on the point it is moved to.
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        return rt;
    }

    /// <summary>Where each icon sits around the item, in slot pixels. Slots 0 and 1 are on the left and 2 and 3
    /// on the right, the even ones above and the odd ones below; the middle one sits on the item's centre.</summary>
    private Vector2 SlotOffset(int i)
    {
        if (i == Middle) return Vector2.zero;
        // With spread 1.2, side is 120 px: slot 0 sits at (-120, 62) and slot 3 at (120, -62).
        float side = SlotPx * spread;
        float up = 62f;
        return new Vector2(i < 2 ? -side : side, i % 2 == 0 ? up : -up);
    }

    /// <summary>Where slot <paramref name="i"/> sits, in the plane of the item's own card.</summary>
    private Vector3 SlotWorld(int i)
    {
        // Slot pixels turn into metres on the card plane, then into the item's facing.
        var o = SlotOffset(i) * metresPerPx;
        return center + facing * new Vector3(o.x, o.y, 0f);
    }

    /// <summary>Shows the backpack's first slots around the item, and <paramref name="middle"/> in the centre.</summary>
    /// <param name="slotCount">How many of the backpack's slots to show, at most four.</param>
    /// <param name="hovered">The slot whose item the player is pointing at, drawn enlarged and yellow.</param>
    public void Show(Vector3 worldCenter, Quaternion worldFacing, BackpackData data, int slotCount, Cell? middle, int hovered, float spread)
    {
        // At most four slots go around the item. A negative count gives none, and null data leaves
        // every cell empty.
        var aroundCells = new Cell[Mathf.Clamp(slotCount, 0, 4)];
        for (int i = 0; i < aroundCells.Length; i++)
        {
            var slot = data?.itemSlots[i];
            if (slot == null || slot.IsEmpty()) continue;
            aroundCells[i].prefab = slot.prefab;
            aroundCells[i].data = slot.data;
            aroundCells[i].icon = slot.prefab.UIData.GetIcon();
        }
        Show(worldCenter, worldFacing, aroundCells, middle, hovered, spread);
    }

    /// <summary>Shows <paramref name="aroundCells"/> around the item and <paramref name="middle"/> in the centre.</summary>
    public void Show(Vector3 worldCenter, Quaternion worldFacing, Cell[] aroundCells, Cell? middle, int hovered, float spread)
    {
        var cam = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
        if (cam == null || hud == null || !hud.isActiveAndEnabled)
        {
            Hide();
            return;
        }
        if (!container.gameObject.activeSelf) container.gameObject.SetActive(true);
        container.SetAsFirstSibling(); // under the rest of the HUD
        this.spread = spread;

        center = worldCenter;
        facing = worldFacing;
        // Kept at 0.2 m or more, so an item at the camera still gets a size.
        float dist = Mathf.Max(Vector3.Distance(cam.transform.position, center), 0.2f);
        // The metres that one slot-width occupies at this distance, which is what its on-screen size is
        // measured against.
        float slotWorld = 2f * dist * Mathf.Tan(Plugin.PanelSlotAngle.Value * 0.5f * Mathf.Deg2Rad);
        metresPerPx = slotWorld / SlotPx;

        // The camera a world canvas must be placed with; null in an overlay one.
        Camera mapCam = hud.renderMode == RenderMode.ScreenSpaceOverlay ? null : hud.worldCamera;
        // The icon's size in screen pixels; divided by the canvas scale factor below so that it does not
        // change size with the resolution.
        float iconScale = Screen.height * Mathf.Tan(Plugin.PanelSlotAngle.Value * 0.5f * Mathf.Deg2Rad)
                          / Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        // The floor keeps the division below finite.
        float scaleFactor = Mathf.Max(hud.scaleFactor, 0.0001f);

        int nAround = Mathf.Clamp(aroundCells.Length, 0, 4);
        for (int i = 0; i < slots.Length; i++)
        {
            bool isSlot = i == Middle ? middle.HasValue : i < nAround;
            var ui = slots[i];

            var w = SlotWorld(i);
            var screen = cam.WorldToScreenPoint(w);
            if (screen.z <= 0.05f) isSlot = false; // behind the camera
            // Too far off to the side of the view, it is not drawn.
            if (Vector3.Angle(cam.transform.forward, w - cam.transform.position) > 70f) isSlot = false;
            shown[i] = isSlot;

            bool active = ui.rt.gameObject.activeSelf;
            if (active != isSlot) ui.rt.gameObject.SetActive(isSlot);
            if (!isSlot)
            {
                // Names live under their own container, so hiding a slot's root does not hide its
                // name.
                ui.name.enabled = false;
                continue;
            }

            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(hudRect, screen, mapCam, out var local))
                ui.rt.localPosition = local;

            // The hovered slot is drawn 15% larger; the name sits below the icon at the same scale.
            bool hover = i == hovered;
            // With 164 px and a scale factor of 1, s is 1.64, and 1.886 when hovered.
            float s = iconScale / scaleFactor / SlotPx * (hover ? 1.15f : 1f);
            ui.rt.localScale = Vector3.one * s;
            // The name sits 0.8 slot-widths below the icon centre.
            var pos = (Vector3)(local + new Vector2(0f, -SlotPx * 0.8f * s));
            var nt = ui.name.rectTransform;
            nt.localPosition = pos;
            nt.localScale = Vector3.one * s;

            Draw(ui, i == Middle ? middle.Value : aroundCells[i], hover);
        }
    }

    private static void Draw(SlotUI ui, Cell cell, bool hover)
    {
        ui.fill.color = hover ? HoverFill : FillColor;

        ui.outline.enabled = Plugin.SlotOutlines.Value;
        ui.outline.color = hover ? Yellow : Color.white;

        var icon = cell.icon;
        ui.icon.enabled = icon != null;
        if (icon != null)
        {
            ui.icon.texture = icon;
            // A cooked item is tinted by how far it is cooked, as in the hotbar.
            ui.icon.color = cell.data != null && cell.data.TryGetDataEntry(DataEntryKey.Cooking, out IntItemData v) ? ItemCooking.GetCookColor(v.Value) : Color.white;
        }

        // Without a label, a name shows only on the hovered slot. The prefab check lets the line
        // below call it when the label is null.
        ui.name.enabled = cell.label != null || (hover && cell.prefab != null);
        if (ui.name.enabled)
        {
            ui.name.text = cell.label ?? cell.prefab.GetItemName(cell.data);
        }
    }

    public void Hide()
    {
        if (container != null && container.gameObject.activeSelf) container.gameObject.SetActive(false);
    }

    /// <summary>The shown slot the given ray points at, or -1.</summary>
    public int HitTest(Ray ray)
    {
        // metresPerPx stays zero until the first Show, so nothing can be hit before then.
        if (!Visible || metresPerPx <= 0f) return -1;
        var plane = new Plane(facing * Vector3.forward, center);
        // Misses when the ray runs parallel to the card or the card lies behind it.
        if (!plane.Raycast(ray, out float t)) return -1;

        // The hit point in slot pixels, the same units that SlotOffset uses.
        var local = Quaternion.Inverse(facing) * (ray.GetPoint(t) - center) / metresPerPx;
        // Half-width 55 px against a fill half-width of 43 px.
        const float half = SlotPx * 0.55f; // a little larger than its fill, so aiming at an icon works
        for (int i = 0; i < slots.Length; i++)
        {
            if (!shown[i]) continue;
            var o = SlotOffset(i);
            // The lowest index wins. Above and below slots are 124 px apart, so they never
            // overlap. With spread under 1.1, a side slot overlaps the middle one and takes the
            // hit.
            if (Mathf.Abs(local.x - o.x) <= half && Mathf.Abs(local.y - o.y) <= half) return i;
        }
        return -1;
    }
}

/*
 * Gives each character two independently controlled hands. Each hand carries its own inventory
 * item, or grabs terrain, ropes, vines, handles or another character, and the body hangs from
 * those holds on a separately simulated body while any hold bears weight. The owning client
 * samples the hand buttons in OnInputSampled, rewrites the game's use, drop and interact inputs
 * for whichever hand is acting, and broadcasts grabs, releases and item changes as RPCs so every
 * peer shows the same hands. Inventory moves run on the master client, which rewrites slots and
 * syncs the inventory; Reconcile then spawns or despawns networked hand items to match the hand
 * slots. Update manages grip, FixedUpdate steps the hanging or flying body and places held items,
 * and LateUpdate draws the floating backpack and its slot panel.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using Zorro.Core.Serizalization;
using Object = UnityEngine.Object;

namespace Peakle;

// Visible hands and climbing.
[DefaultExecutionOrder(-50)]
public class PeakleHands : MonoBehaviour
{
    /// <summary>
    /// Hand ids double as indexes into hands, and expressions such as hands[1 - hand.id] depend on
    /// them being exactly 0 and 1 to find the other hand.
    /// </summary>
    public const int Left = 0;
    public const int Right = 1;

    /// <summary>
    /// Always two entries, left at index 0 and right at index 1. Ids that arrive over the network
    /// are checked against Length in each RPC before indexing.
    /// </summary>
    public readonly Hand[] hands =
    [
        new() { id = Left },
        new() { id = Right }
    ];

    /// <summary>
    /// Sent over the network as a byte in RPCA_PeakleGrab. Surface holds can slide and take slip,
    /// Piton holds regain grip instead of draining it, Scout holds follow another character's body
    /// part, and Rope and Vine holds drain grip at the game's rope and vine stamina rates.
    /// </summary>
    public enum HoldKind : byte { Surface, Rope, Vine, Piton, Scout }

    /// <summary>
    /// Per-hand state. The owner runs the input, grip, slide and cooldown fields; the grab, item,
    /// reaching and off-use fields are kept in step on every peer by the RPCA_ methods.
    /// </summary>
    public class Hand
    {
        public int id;
        /// <summary>
        /// Inventory slot indexes for this hand's carried item and its pocket; every slot move,
        /// spawn and throw for the hand goes through these.
        /// </summary>
        public byte HandSlot => id == Left ? (byte)0 : (byte)250;
        public byte PocketSlot => id == Left ? (byte)1 : (byte)2;
        public BodypartType Bodypart => id == Left ? BodypartType.Hand_L : BodypartType.Hand_R;
        public string GripName => id == Left ? "Hand_L" : "Hand_R";
        /// <summary>
        /// -1 for left and +1 for right, multiplied into sideways offsets so the hands mirror each
        /// other. For example, the backpack grip sits 0.17 × scale to the right for the right hand
        /// and the same distance to the left for the left hand.
        /// </summary>
        public float Side => id == Left ? -1f : 1f;

        /// <summary>
        /// Grip reserve, in units of 10 × max stamina. UpdateGrip clamps it to between 0 and that
        /// maximum, and a holding hand at or below SlipGrip (0.1) lets go.
        /// </summary>
        public float grip = 10f;
        public HoldKind kind;
        /// <summary>
        /// Transform of the rope, vine or handle being held; null for surface and Scout holds.
        /// FollowAnchors releases the hand once this is destroyed or inactive.
        /// </summary>
        public Transform anchor;
        public ClimbModifierSurface surface;
        public CollisionModifier hazard;
        /// <summary>
        /// The item the cached colliders belong to, so GetComponentsInChildren runs only when the
        /// hand's item changes.
        /// </summary>
        public Item collidersOf;
        public Collider[] colliders;

        // Another hand's item working from here (feeding, taking the cap off a bandage)
        public bool offUsing;
        /// <summary>
        /// Time.time when the off-hand use began, stamped on every peer. Remote peers estimate use
        /// progress from it because they don't run the use.
        /// </summary>
        public float offUseStart;

        // A hand holding on to a person (Scout)
        public Character target;
        public Bodypart targetPart;
        public Vector3 targetLocal;

        // Climbing a fixed item: the grip point in its own space
        public Vector3 anchorLocal;
        /// <summary>
        /// Countdown until the next moved-hold RPC for an anchored hold; reset to 0.1 s after each
        /// send.
        /// </summary>
        public float anchorSync;

        public bool grabbing;
        public Vector3 point;
        public Vector3 normal;
        /// <summary>
        /// Seconds since the hold was taken. Hang clamps it to 2 and uses it to ramp how fast
        /// vertical velocity is eased toward climbing speed, so a fresh grab doesn't snap the body.
        /// </summary>
        public float holdTime;
        /// <summary>
        /// Slide speed in metres per second along the surface. It is set from the fall speed when
        /// grabbing and raised by slippery surfaces; SlideHolds moves the hold by it and decays it.
        /// </summary>
        public float slide;
        public float slideSync;
        /// <summary>
        /// Cooldown before this hand may grab again. It counts down every frame and may go
        /// negative; TryGrab waits until it is at or below 0.
        /// </summary>
        public float grabWait;
        /// <summary>
        /// Delay after a release before grip regenerates while airborne.
        /// </summary>
        public float regenWait;

        public bool interacting;
        public bool cooking;
        /// <summary>
        /// Synced flag: the empty hand is held out while its button is down and it isn't grabbing.
        /// </summary>
        public bool reaching;

        public Item item;
        /// <summary>
        /// True from the spawn request until RPCA_PeakleHandItem arrives. Reconcile and hand swaps
        /// leave the hand alone meanwhile, so its item isn't spawned twice.
        /// </summary>
        public bool spawnPending;

        /// <summary>
        /// This frame's button edges, written in OnInputSampled. down and held are forced false
        /// while input is inactive; up is read regardless.
        /// </summary>
        public bool down;
        public bool held;
        public bool up;
    }

    /// <summary>
    /// Orders hits nearest first. SphereCastNonAlloc fills the buffer in no set order, so both grab
    /// casts sort before scanning.
    /// </summary>
    private class HitDistance : IComparer<RaycastHit>
    {
        public static readonly HitDistance Instance = new();

        public int Compare(RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance);
    }

    /// <summary>
    /// Degrees between the camera's forward and the direction your own backpack was opened toward.
    /// Beyond this, your own panel and floating pack are hidden.
    /// </summary>
    private const float HideAngle = 75f;

    /// <summary>
    /// While set, the own-slots panel stays open without Tab, and this hand's drop button drops the
    /// worn backpack. UpdateBackpackInput clears it once the button is released or the pack can't
    /// be taken off.
    /// </summary>
    internal Hand backpackHand;

    /// <summary>
    /// The previous frame's value (tabWasHeld) lets the opening direction be captured only on the
    /// press edge.
    /// </summary>
    private bool tabHeld;
    private bool tabWasHeld;
    /// <summary>
    /// Starts at -1, so LookingAtOwnBackpack treats the bounds as stale until the pack has been
    /// drawn once.
    /// </summary>
    private float ownPackBoundsTime = -1f;

    // Where the backpack panel is drawn, and which kind (see below)
    private Vector3 openDirection;
    private PanelKind panelKind;
    private BackpackOnBackVisuals panelWorn;
    private Backpack panelItem;
    /// <summary>
    /// Seconds a looked-at panel stays open after looking away; refreshed to 0.3 s while a target
    /// is found. Own and held panels ignore it and close at once.
    /// </summary>
    private float panelGrace;
    /// <summary>
    /// -1 when the camera ray is over no cell.
    /// </summary>
    private int hoveredSlot = -1;
    /// <summary>
    /// The last kind written to the log, so each change is logged only once.
    /// </summary>
    private PanelKind loggedKind;

    /// <summary>
    /// Static, so all instances share one panel; it is rebuilt after a scene load destroys its UI.
    /// </summary>
    private static BackpackPanel panel;

    internal bool OwnBackpackShown => panelKind == PanelKind.OwnSlots && TabThingsInView;

    /// <summary>
    /// False without a camera. Example: after opening straight ahead, turning 80° away exceeds the
    /// 75° limit and hides your pack and panel.
    /// </summary>
    private bool TabThingsInView =>
        Cam != null && Vector3.Angle(Cam.forward, openDirection) <= HideAngle;

    // The visuals of the backpack you are wearing, if any
    private BackpackOnBackVisuals OwnWornVisuals()
    {
        var player = character.player;
        // Null without a player, with an empty backpack slot or without a backpack handler. Every
        // caller treats null as "not wearing a backpack".
        if (player == null || player.backpackSlot is null || player.backpackSlot.IsEmpty() ||
            character.refs.backpackHandler == null)
            return null;

        return character.refs.backpackHandler.activeBackpackVisuals;
    }

    private static bool IsRocket(BackpackOnBackVisuals visuals) =>
        visuals != null && visuals.backpackType == BackpackSlot.BackpackType.Rocket;

    private static bool IsJetpack(BackpackOnBackVisuals visuals) =>
        visuals != null && visuals.backpackType == BackpackSlot.BackpackType.Jetpack;

    /// <summary>
    /// Only a looked-at worn pack or a ground pack can count as a jetpack here. Own and held panels
    /// always report false, so fuel cells and refuelling only appear for those two kinds.
    /// </summary>
    private bool PanelIsJetpack
    {
        get
        {
            if (panelKind == PanelKind.WornSlots) return IsJetpack(panelWorn);
            return panelKind == PanelKind.ItemSlots && panelItem is { backpackType: BackpackSlot.BackpackType.Jetpack };
        }
    }
    /// <summary>
    /// Requires a filled backpack slot whose prefab allows dropping. When the slot is emptied some
    /// other way, this turns false and closes the own panel.
    /// </summary>
    private bool CanTakeOff()
    {
        var slot = character.player != null ? character.player.backpackSlot : null;
        return slot != null && !slot.IsEmpty() && slot.prefab != null && slot.prefab.UIData.canDrop;
    }

    /// <summary>
    /// The first hand whose item is a Backpack, checking left before right; null if neither hand
    /// holds one.
    /// </summary>
    private Hand HandHoldingBackpack()
    {
        foreach (var hand in hands)
            if (hand.item is Backpack) return hand;
        return null;
    }

    /// <summary>
    /// Runs once per input frame from OnInputSampled. It picks what the backpack panel shows, in
    /// priority order: your own worn pack (Tab, or a hand holding it open), a backpack in hand,
    /// another character's worn pack you're looking at, then a backpack lying on the ground. It
    /// then keeps or drops the previous choice, checks that the panel can be placed, and hit-tests
    /// the camera ray to find the hovered slot.
    /// </summary>
    private void UpdateBackpackInput()
    {
        var worn = OwnWornVisuals();

        tabHeld = Controls.Held(Controls.Backpack);
        var looked = Interaction.instance != null ? Interaction.instance.bestInteractable : null;

        // When a passed-out friend can be carried or put down, Tab belongs to that for this frame,
        // and the panel logic sees it as not held.
        if (UpdateCarry(tabHeld, looked))
            tabHeld = false;

        // Captured only on the press edge: the direction halfway between the flat look and the
        // camera's forward. Example: looking 60° up, the pack opens 30° up and stays in that
        // direction while the head turns.
        if (tabHeld && !tabWasHeld && Cam != null)
            openDirection = Vector3.Lerp(character.data.lookDirection_Flat.normalized, Cam.forward, 0.5f).normalized;
        tabWasHeld = tabHeld;

        // Let go when the slot's been emptied some other way (rocket fired, a backpack overwrote it)
        if (backpackHand != null && (!backpackHand.held || worn == null || !CanTakeOff() ||
                                     backpackHand.item != null || backpackHand.grabbing))
            backpackHand = null;

        // If nothing is found, kind stays None, and the block below decides whether the previous
        // panel lingers.
        var kind = PanelKind.None;
        BackpackOnBackVisuals wornTarget = null;
        Backpack itemTarget = null;

        if ((tabHeld || backpackHand != null) && worn != null && CanTakeOff())
        {
            kind = PanelKind.OwnSlots;
            wornTarget = worn;
        }
        else if (tabHeld && HandHoldingBackpack() is { } heldSlot)
        {
            kind = PanelKind.Held;
            itemTarget = (Backpack)heldSlot.item;
        }
        else if (looked is BackpackOnBackVisuals otherWorn && otherWorn.character != null &&
                 otherWorn.character != character && otherWorn.character.player != null &&
                 !otherWorn.character.player.backpackSlot.IsEmpty())
        {
            wornTarget = otherWorn;
            // A rocket pack gets its own panel holding only the launch cell. A worn pack with no
            // slots that isn't a jetpack shows nothing.
            kind = IsRocket(otherWorn) ? PanelKind.Rocket :
                otherWorn.slotCount > 0 || IsJetpack(otherWorn) ? PanelKind.WornSlots : PanelKind.None;
        }
        else if (looked is Backpack item && item.itemState == ItemState.Ground &&
                 (item.slotCount > 0 || item.backpackType == BackpackSlot.BackpackType.Jetpack))
        {
            kind = PanelKind.ItemSlots;
            itemTarget = item;
        }

        // A found target replaces the panel's target and restarts the 0.3 s grace.
        if (kind != PanelKind.None)
        {
            panelKind = kind;
            panelWorn = wornTarget;
            panelItem = itemTarget;
            panelGrace = 0.3f;
        }
        else if ((panelGrace -= Time.deltaTime) <= 0f ||
                 panelKind == PanelKind.OwnSlots || panelKind == PanelKind.Held)
        {
            // Reached when the grace runs out, or immediately for own and held panels, which have
            // no grace.
            panelKind = PanelKind.None;
            panelWorn = null;
            panelItem = null;
        }

        // A panel that can't be placed (no camera, no opening direction, or a target over 2.5 ×
        // scale away) is dropped.
        if (panelKind != PanelKind.None && !PanelAnchor(out _, out _))
            panelKind = PanelKind.None;
        if (panelKind != loggedKind)
        {
            loggedKind = panelKind;
            Plugin.Log.LogInfo($"Backpack panel: {panelKind} (looking at {(looked == null ? "nothing" : looked.GetType().Name)})");
        }

        // Only tested while the panel is visible and a kind is chosen; otherwise nothing is
        // hovered.
        hoveredSlot = panel != null && panel.Visible && panelKind != PanelKind.None && Cam != null
            ? panel.HitTest(new Ray(Cam.position, Cam.forward))
            : -1;
    }

    // What the panel shows and how its slots work
    private enum PanelKind { None, OwnSlots, Held, WornSlots, ItemSlots, Rocket }

    // Dropping from a held backpack puts it down instead
    private bool TryDropHeldBackpack(Hand hand, bool dropPressed)
    {
        // Applies only to the hand holding your worn pack, on a drop press, with something on your
        // back; otherwise the normal drop handling runs for this hand.
        if (hand != backpackHand || !dropPressed || character.player.backpackSlot.IsEmpty())
            return false;

        // Drops at the floating pack's position when it has one, otherwise half a metre ahead of
        // the body's centre along the flat look.
        var pose = OwnTabPose(out var position, out var rotation) ? position : character.Center + character.data.lookDirection_Flat * 0.5f;
        character.refs.items.photonView.RPC("DropItemFromSlotRPC", RpcTarget.All, (byte)3, pose);
        backpackHand = null;
        return true;
    }

    /// <summary>
    /// Returns true when the button was spent on the backpack, so HandleHandButton skips item use
    /// and grabbing this frame. The hand holding the pack open is always consumed. A press over a
    /// hovered cell uses that slot, and a free hand pressing on your own floating pack takes it off
    /// your back into this hand.
    /// </summary>
    private bool HandleBackpackButton(Hand hand)
    {
        if (hand == backpackHand) return true;
        if (!hand.down || hand.grabbing) return false;

        if (panelKind != PanelKind.None && hoveredSlot >= 0)
        {
            UseSlot(hand, hoveredSlot);
            return true;
        }

        // Left alone, the button picks your backpack off your back
        if (panelKind == PanelKind.OwnSlots && IsFree(hand) && LookingAtOwnBackpack() &&
            !character.player.backpackSlot.IsEmpty())
        {
            // The move runs on the master client, which rewrites the slots and syncs the
            // inventory; Reconcile then spawns the pack in this hand.
            view.RPC("RPCM_PeakleMoveSlots", RpcTarget.MasterClient, (byte)3, hand.HandSlot, false);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Acts on the hovered cell with this hand. An empty hand takes the slot's item out, and a hand
    /// holding a backpackable, idle item stashes it into an empty slot.
    /// </summary>
    private void UseSlot(Hand hand, int slotIndex)
    {
        // Index 4 gets the extra cell's actions: lighting a worn rocket, putting a held pack on
        // when your back is free, or refuelling a jetpack with the hand's item.
        if (slotIndex == 4)
        {
            if (panelKind == PanelKind.Rocket)
                panelWorn.character.refs.backpackHandler.LightRocket(3f);
            else if (panelKind == PanelKind.Held && hand.item == panelItem && character.player.backpackSlot.IsEmpty())
                view.RPC("RPCM_PeakleMoveSlots", RpcTarget.MasterClient, hand.HandSlot, (byte)3, false);
            else if (PanelIsJetpack && hand.item != null && hand.item != panelItem &&
                     hand.item.progress <= 0f && hand.item.UIData.canDrop)
            {
                SetActiveHand(hand); // JetpackRefuel reads currentItem
                // Ground packs take fuel through the item; worn jetpacks take it through their
                // wearer's backpack handler.
                if (panelKind == PanelKind.ItemSlots) panelItem.AddFuel(character);
                else panelWorn.character.refs.backpackHandler.AddFuelToJetpack(character, 50f);
            }
            return;
        }
        var data = PanelData();
        if (data == null) return;

        var slot = data.itemSlots[slotIndex];
        // Worn packs use the on-back visuals. Held and ground packs use the item's own visuals
        // component, which may be null and then blocks taking out.
        var visuals = (panelKind == PanelKind.WornSlots || panelKind == PanelKind.OwnSlots) ? (BackpackVisuals)panelWorn : panelItem.GetComponent<ItemBackpackVisuals>();

        if (!slot.IsEmpty() && hand.item == null)
        {
            // A held backpack's slots are taken out on the master client
            if (panelKind == PanelKind.Held)
                view.RPC("RPCM_PeakleTakeFromBackpackItem", RpcTarget.MasterClient, panelItem.photonView.ViewID,
                    (byte)slotIndex, hand.HandSlot);
            else if (visuals != null && visuals.TryGetSpawnedItem((byte)slotIndex, out var spawned) && spawned != null)
            {
                // The pickup lands in this hand
                SetPickupHand(hand.id);
                // Interacting with the spawned slot item picks it up like a looked-at item, and
                // SetPickupHand has already routed it to this hand.
                spawned.Interact(character);
            }
        }
        else if (slot.IsEmpty() && hand.item != null && hand.item.UIData.canBackpack && hand.item.progress <= 0f &&
                 hand.item != panelItem)
        {
            SetActiveHand(hand); // StashItemRPC passes currentItem to the visuals
            // Ground and held packs stash through the item; worn ones go through the wearer's
            // handler, and the wearer may be another character.
            if (panelKind is PanelKind.ItemSlots or PanelKind.Held) panelItem.Stash(character, (byte)slotIndex);
            else panelWorn.character.refs.backpackHandler.StashInBackpack(character, (byte)slotIndex);
        }
    }

    // Run on the master client: moves one item out of a backpack item into an empty hand slot
    [PunRPC]
    public void RPCM_PeakleTakeFromBackpackItem(int backpackViewID, byte backpackSlot, byte handSlot)
    {
        // Does nothing anywhere but on the master client. The view id, slot index and hand slot
        // all arrive from the network and are checked; the move happens only from a filled
        // backpack slot into an empty hand slot.
        if (!PhotonNetwork.IsMasterClient || character.player == null) return;

        var pv = PhotonView.Find(backpackViewID);
        var item = pv != null ? pv.GetComponent<Backpack>() : null;
        if (item == null || item.data == null || !item.data.TryGetDataEntry<BackpackData>(DataEntryKey.ItemSlots, out var data))
            return;

        if (data.itemSlots == null || backpackSlot >= data.itemSlots.Length) return;

        var from = data.itemSlots[backpackSlot];
        var to = character.player.GetItemSlot(handSlot);
        if (from == null || from.IsEmpty() || to == null || !to.IsEmpty()) return;

        // The hand slot takes the prefab and data first, and only then is the source emptied.
        to.SetItem(from.prefab, from.data);
        from.EmptyOut();
        // The backpack item's changed slot data goes to the other peers, and its visuals are
        // refreshed here.
        pv.RPC("SetItemInstanceDataRPC", RpcTarget.Others, item.data);
        item.GetComponent<ItemBackpackVisuals>()?.RefreshVisuals();

        // Broadcast the whole inventory so every peer sees the hand slot filled
        var player = character.player;
        var serialized = IBinarySerializable.ToManagedArray(new InventorySyncData(
            player.itemSlots, player.backpackSlot, player.tempFullSlot));
        player.photonView.RPC("SyncInventoryRPC", RpcTarget.Others, serialized, false);
        player.itemsChangedAction?.Invoke(player.itemSlots);

        // When this master also owns the character, the hands reconcile at once instead of waiting
        // for the timer.
        if (view.IsMine) Reconcile();
    }

    // The jetpack's fuel cell: its icon and fuel level
    private BackpackPanel.Cell? FuelCell()
    {
        // Null for anything but a jetpack, so no extra cell is shown. The level is a 0–1 fraction:
        // 0.456 shows as "Fuel 46%", and missing fuel data shows 0%.
        if (!PanelIsJetpack) return null;
        var item = panelKind == PanelKind.ItemSlots ? panelItem : panelWorn.character.player.backpackSlot.prefab;
        var data = panelKind == PanelKind.ItemSlots ? panelItem.data : panelWorn.character.player.backpackSlot.data;

        var level = data != null && data.TryGetDataEntry<FloatItemData>(DataEntryKey.JetpackFuel, out var fuel)
            ? fuel.Value : 0f;
        return new BackpackPanel.Cell
        {
            prefab = item,
            icon = item != null ? item.UIData.GetIcon() : null,
            label = $"Fuel {Mathf.RoundToInt(Mathf.Clamp01(level) * 100f)}%"
        };
    }

    /// <summary>
    /// Slot data for the current panel. Held and ground packs read it from the item; worn and
    /// rocket panels read it from the wearer's backpack slot. Null whenever a link in that chain is
    /// missing.
    /// </summary>
    private BackpackData PanelData()
    {
        if (panelKind == PanelKind.ItemSlots || panelKind == PanelKind.Held)
            return panelItem != null && panelItem.data != null && panelItem.data.TryGetDataEntry<BackpackData>(DataEntryKey.ItemSlots, out var itemData) ? itemData : null;

        // This local named character is the wearer, not this component's character.
        var character = panelWorn != null ? panelWorn.character : null;
        if (character == null || character.player == null || character.player.backpackSlot.IsEmpty())
            return null;
        return character.player.backpackSlot.data.TryGetDataEntry<BackpackData>(DataEntryKey.ItemSlots, out var data) ? data : null;
    }

    private Transform Cam => MainCamera.instance != null ? MainCamera.instance.transform : null;

    /// <summary>
    /// Gives the panel's centre and facing, or false to hide it. Own and held panels sit at the tab
    /// pose. Others sit 0.15 × scale in front of the target toward the camera, within 2.5 × scale
    /// only, and face along the ray from the camera.
    /// </summary>
    private bool PanelAnchor(out Vector3 center, out Quaternion facing)
    {
        var cam = Cam;
        center = default;
        facing = Quaternion.identity;
        if (cam == null) return false;

        if (panelKind == PanelKind.OwnSlots || panelKind == PanelKind.Held)
            return OwnTabPose(out center, out facing);

        var target = panelWorn != null ? panelWorn.transform : panelItem != null ? panelItem.transform : null;
        if (target == null || Vector3.Distance(target.position, cam.position) > 2.5f * Scale) return false;

        center = target.position + (cam.position - target.position).normalized * (0.15f * Scale);
        facing = Quaternion.LookRotation(center - cam.position, Vector3.up);
        return true;
    }

    // Pose for your own backpack: at arm's reach in the direction you first pointed
    internal bool OwnTabPose(out Vector3 position, out Quaternion rotation)
    {
        var cam = Cam;
        // A zero opening direction means Tab hasn't been pressed yet, so there is no pose.
        if (cam == null || openDirection == Vector3.zero) { position = default; rotation = default; return false; }

        // Follows the camera's position but keeps the direction captured when Tab was pressed, at
        // TabDistance along it.
        position = cam.position + openDirection * Plugin.TabDistance.Value;
        rotation = Quaternion.LookRotation(openDirection, Vector3.up);
        return true;
    }

    // Set by RenderBackpacks (LateUpdate) from the backpack's real renderer bounds
    private Bounds ownPackBounds;
    /// <summary>
    /// Renderer cache and the visuals it was built for; it is rebuilt when the worn pack changes.
    /// </summary>
    private Renderer[] ownPackRenderers;
    private BackpackOnBackVisuals ownPackRenderersOf;

    // Whether you're aiming at your own floating backpack, from the bounds it was last drawn with
    private bool LookingAtOwnBackpack()
    {
        var cam = Cam;
        // Bounds older than half a second count as stale, so a pack that is no longer drawn can't
        // be aimed at.
        if (cam == null || Time.time - ownPackBoundsTime > 0.5f) return false;

        // The slots stand proud of the housing box
        var bounds = ownPackBounds;
        bounds.Expand(0.06f);
        return bounds.IntersectRay(new Ray(cam.position, cam.forward));
    }

    // Renderers cached per backpack
    private bool PackBounds(BackpackOnBackVisuals visuals, out Bounds bounds)
    {
        // The cache includes inactive renderers, and disabled or inactive ones are skipped when
        // read, so it stays valid as parts toggle. Returns false when nothing visible is found.
        if (ownPackRenderersOf != visuals || ownPackRenderers == null)
        {
            // Prefers the visuals' view object when one is set.
            ownPackRenderers = visuals.view != null
                ? visuals.view.GetComponentsInChildren<Renderer>(true)
                : visuals.GetComponentsInChildren<Renderer>(true);
            ownPackRenderersOf = visuals;
        }

        bounds = default;
        var found = false;
        foreach (var renderer in ownPackRenderers)
        {
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                continue;
            if (found) bounds.Encapsulate(renderer.bounds);
            else { bounds = renderer.bounds; found = true; }
        }
        return found;
    }

    // Where a hand holds your own backpack: to its side of the backpack's pose
    internal Vector3 BackpackGripPoint(Hand hand)
    {
        OwnTabPose(out var position, out var rotation);
        // Example: at WkScale 1, the right hand grips 0.17 m to the right of the pose along its
        // rotated right axis, and the left hand 0.17 m to its left.
        return position + rotation * Vector3.right * (hand.Side * 0.17f * Plugin.WkScale.Value);
    }

    // LateUpdate, after the animator has posed everything
    internal void RenderBackpacks()
    {
        // Your own backpack, floated in front of your eyes
        var visuals = OwnWornVisuals();
        // Only while your own panel is shown and in view. ArmVisuals.SaveForRender is given the
        // transform before it is moved to the floating pose.
        if (visuals != null && OwnBackpackShown && OwnTabPose(out var pose, out var poseRot))
        {
            visuals.SetViewActive(true);
            ArmVisuals.SaveForRender(visuals.transform);
            visuals.transform.SetPositionAndRotation(pose, poseRot);

            // Center what's drawn on the pose, and remember its bounds for aiming
            if (PackBounds(visuals, out var bounds))
            {
                // Shifts the transform so the drawn bounds, not the transform's origin, are
                // centred on the pose; the stored bounds are moved to match for aiming.
                visuals.transform.position += pose - bounds.center;
                bounds.center = pose;
                ownPackBounds = bounds;
                ownPackBoundsTime = Time.time;
            }

            // And the contents hang out of the slot openings the way they do worn
            for (byte i = 0; i < visuals.backpackSlots.Length; i++)
                if (visuals.TryGetSpawnedItem(i, out var spawned) && spawned != null && visuals.backpackSlots[i] != null)
                {
                    var opening = visuals.backpackSlots[i];
                    // Each spawned item sits at its slot opening, set back by half its centre of
                    // mass along the opening's rotation.
                    spawned.transform.SetPositionAndRotation(
                        opening.position - opening.rotation * spawned.centerOfMass * 0.5f, opening.rotation);
                }
        }

        // Your own panels close once you look away from them
        var ownPanel = panelKind == PanelKind.OwnSlots || panelKind == PanelKind.Held;
        // Nothing is drawn when there is no kind, your own panel is turned away past HideAngle, or
        // there is no anchor.
        if (panelKind == PanelKind.None || (ownPanel && !TabThingsInView) || !PanelAnchor(out var center, out var facing))
        {
            panel?.Hide();
            return;
        }

        // The game destroys the dynamically-built UI when a scene loads
        if (panel is { Alive: false })
        {
            // A panel whose UI is gone is destroyed here and rebuilt below.
            panel.Destroy();
            panel = null;
        }

        // Hidden while a window blocks input or the character can't act
        if (GUIManager.instance == null || GUIManager.instance.windowBlockingInput || !character.CanDoInput())
        {
            panel?.Hide();
            return;
        }

        // Created lazily. If Create returns null nothing is drawn this frame, and it is tried
        // again on a later frame.
        panel ??= BackpackPanel.Create();
        if (panel == null) return;

        switch (panelKind)
        {
            case PanelKind.Rocket:
                var rocket = panelWorn.character.player.backpackSlot.prefab;
                // No slot cells here, only the rocket's icon as the extra cell.
                panel.Show(center, facing, [], new BackpackPanel.Cell
                {
                    prefab = rocket, icon = rocket != null ? rocket.UIData.GetIcon() : null
                }, hoveredSlot, 0f);
                return;

            case PanelKind.Held:
                // A faded cell for putting it on, when your back is free
                panel.Show(center, facing, PanelData(), panelItem.slotCount,
                    character.player.backpackSlot.IsEmpty()
                        ? new BackpackPanel.Cell { icon = panelItem.UIData.GetIcon(), faded = true } : null,
                    hoveredSlot, 1.3f);
                return;

            case PanelKind.ItemSlots:
                panel.Show(center, facing, PanelData(), panelItem.slotCount, FuelCell(), hoveredSlot, 1.3f);
                return;

            default: // your own slots around the floating pack, and another scout's worn one
                panel.Show(center, facing, PanelData(), panelWorn.slotCount, FuelCell(), hoveredSlot, 1.3f);
                return;
        }
    }

    /// <summary>
    /// Prompt text and its 0–1 fill for carrying; the prompt is null when there's nobody to carry
    /// or put down.
    /// </summary>
    internal string carryPrompt;
    internal float carryProgress;
    /// <summary>
    /// Set after a carry or put-down completes, so a still-held Tab doesn't repeat it; cleared once
    /// Tab is released.
    /// </summary>
    private bool carryNeedsRelease;
    /// <summary>
    /// Seconds Tab must be held. Progress adds dt / 0.6, so at 60 fps a carry completes after 36
    /// frames.
    /// </summary>
    private const float CarryHoldTime = 0.6f;

    // Returns whether Tab belongs to carrying, for this frame
    private bool UpdateCarry(bool tab, IInteractible looked)
    {
        // carriedPlayer is someone you already carry. A new candidate must be another character
        // that is fully passed out, alive, and not carried by anyone.
        Character friend = character.data.carriedPlayer;
        Character candidate = null;
        if (friend == null && looked is CharacterInteractible ci && ci.character != null && ci.character != character &&
            ci.character.data.fullyPassedOut && !ci.character.data.dead && ci.character.data.carrier == null)
            candidate = ci.character;

        if (friend == null && candidate == null)
        {
            carryPrompt = null;
            carryProgress = 0f;
            // With nobody to carry, the latch survives only while Tab stays held, so a Tab still
            // held after a carry can't start on a new target.
            carryNeedsRelease &= tab;
            return false;
        }

        carryPrompt = friend != null ? "put down" : "carry";
        if (!tab) carryNeedsRelease = false;

        if (tab && !carryNeedsRelease)
        {
            carryProgress += Time.deltaTime / CarryHoldTime;
            if (carryProgress >= 1f)
            {
                carryProgress = 0f;
                carryNeedsRelease = true;
                if (friend != null) character.refs.carriying.Drop(friend);
                else character.refs.carriying.StartCarry(candidate);
            }
        }
        else carryProgress = 0f;

        // Any carry target claims Tab, even before the hold fills, so the backpack panel doesn't
        // open at the same time.
        return true;
    }

    /// <summary>
    /// Sphere-casts 2.5 × scale along the look direction and grabs the nearest body part of another
    /// character. Your own ragdoll colliders are skipped. The first other collider decides:
    /// anything that isn't a living other character, or has no Bodypart, blocks the grab.
    /// </summary>
    private bool TryGrabScout(Hand hand)
    {
        var cam = MainCamera.instance.transform;
        var origin = cam.position;
        var direction = character.data.lookDirection;
        var range = 2.5f * Scale;

        var hits = Physics.SphereCastNonAlloc(origin, 0.08f * Scale, direction, grabHits, range,
            HelperFunctions.GetMask(HelperFunctions.LayerType.AllPhysical), QueryTriggerInteraction.Ignore);
        Array.Sort(grabHits, 0, hits, HitDistance.Instance);

        for (var i = 0; i < hits; i++)
        {
            var collider = grabHits[i].collider;
            if (collider == null || character.refs.ragdoll.colliderList.Contains(collider)) continue;

            // Only a living friend, conscious or not, counts as something to grab
            if (!CharacterRagdoll.TryGetCharacterFromCollider(collider, out var other) ||
                other == character || other.data.dead)
                return false;

            var part = collider.GetComponentInParent<Bodypart>();
            if (part == null) return false;

            // A cast that starts inside a collider reports distance 0 with no usable point, so the
            // collider's closest point to the camera is used instead.
            var local = grabHits[i].distance > 0f ? grabHits[i].point : collider.ClosestPoint(origin);
            local = part.transform.InverseTransformPoint(local); // onto the bone, so it moves with them

            // Sent to all peers so each stores the same target, part type and bone-local offset.
            view.RPC("RPCA_PeakleGrabScout", RpcTarget.All, (byte)hand.id,
                other.photonView.ViewID, (byte)part.partType, local);
            return true;
        }

        return false;
    }

    // Scout holds are re-aimed at their target every frame so they move with the target's ragdoll
    // rather than where it was when the hand grabbed
    private void FollowScoutHolds()
    {
        foreach (var hand in hands)
        {
            if (!hand.grabbing || hand.kind != HoldKind.Scout) continue;

            // A missing target or part, or a dead target, ends the hold. Only the owner sends the
            // release; other peers wait for it.
            if (hand.target == null || hand.targetPart == null || hand.target.data.dead)
            {
                if (view.IsMine) view.RPC("RPCA_PeakleRelease", RpcTarget.All, (byte)hand.id);
                continue;
            }

            hand.point = hand.targetPart.transform.TransformPoint(hand.targetLocal);
            // The normal points from the grip back to the body's centre, using the simulated
            // body's position when it is active.
            var center = body.Active ? body.Position : character.Center;
            hand.normal = (center - hand.point).normalized;

            // Stretching past 1.5 × grab range (3.75 × scale) lets go.
            if (view.IsMine && Vector3.Distance(center, hand.point) > 2.5f * Scale * 1.5f)
                view.RPC("RPCA_PeakleRelease", RpcTarget.All, (byte)hand.id);
        }
    }

    [PunRPC]
    public void RPCA_PeakleGrabScout(byte id, int viewID, byte part, Vector3 local)
    {
        // Runs on every peer. The id and view id come from the network and are checked, and the
        // body part is looked up locally from the part type.
        if (id >= hands.Length) return;

        var pv = PhotonView.Find(viewID);
        var target = pv != null ? pv.GetComponent<Character>() : null;
        if (target == null) return;

        var hand = hands[id];
        hand.grabbing = true;
        hand.kind = HoldKind.Scout;
        // Slide and hold time start at zero; Scout holds never slide.
        hand.slide = 0f;
        hand.holdTime = 0f;
        hand.anchor = null;
        hand.target = target;
        hand.targetPart = target.GetBodypart((BodypartType)part);
        hand.targetLocal = local;
        hand.point = hand.targetPart.transform.TransformPoint(local);
    }

    // Others holding on to this character: they pull it along while they're anchored
    private void ApplyDrags(float dt)
    {
        // Scans every other character's hands for Scout holds on this one. Each such hand unsticks
        // this character, eases cold and heat by 1 and resets its grab-friend timer. Only an
        // anchored holder also pulls it.
        foreach (var holder in Character.AllCharacters)
        {
            if (holder == null || holder == character) continue;

            var theirs = HandsOf.Get(holder);
            if (theirs == null) continue;

            foreach (var hand in theirs.hands)
            {
                if (!hand.grabbing || hand.kind != HoldKind.Scout || hand.target != character || hand.targetPart == null)
                    continue;

                if (character.IsStuck()) character.UnStick();
                character.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Cold, 1f, false, false);
                character.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hot, 1f, false, false);
                character.data.sinceGrabFriend = 0f;

                // Only an anchored holder pulls
                if (!theirs.Anchored) continue;
                character.LimitFalling();

                // The target point is DragHoldDistance × scale ahead of the holder's torso, offset
                // 0.2 × scale to the holding hand's side.
                var anchor = holder.GetBodypart(BodypartType.Torso).Rig.position +
                             holder.data.lookDirection * (Plugin.DragHoldDistance.Value * Scale) +
                             holder.data.lookDirection_Right * (hand.Side * 0.2f * Scale);
                var grip = hand.targetPart.transform.TransformPoint(hand.targetLocal);

                // Toward a spot in front of the holder, scaled down by the scout's mass
                var pull = (anchor - grip) / Plugin.ScoutMass.Value * 8f;
                // An unconscious scout uses give 1 and takes the pull outright; a conscious one
                // only blends toward it by ConsciousDragGive.
                var give = character.data.fullyConscious ? Plugin.ConsciousDragGive.Value : 1f;
                // With the simulated body, the pull is converted into its units by dividing by
                // WkBody.Metres; otherwise every moving ragdoll part's velocity is nudged toward
                // the pull.
                if (body.Active) body.vel = Vector3.Lerp(body.vel, pull / WkBody.Metres, give);
                else AddBodyVelocity((pull - AverageVelocity()) * give);
            }
        }
    }

    /// <summary>
    /// The hand whose item is the game's current item. Null when there is no current item, or when
    /// it is in neither hand.
    /// </summary>
    public Hand ActiveHand
    {
        get
        {
            var current = character != null ? character.data.currentItem : null;
            if (current == null) return null;
            foreach (var hand in hands)
                if (hand.item == current) return hand;
            return null;
        }
    }

    // A hand on a person only holds you while you're off the ground and they are anchored
    private bool Holds(Hand hand) => hand.grabbing &&
        (hand.kind != HoldKind.Scout || (!character.data.isGrounded && IsAnchored(hand.target)));

    // Held up by the ground or by a hold that isn't a person
    internal bool Anchored
    {
        get
        {
            if (character.data.isGrounded) return true;
            foreach (var hand in hands) if (hand.grabbing && hand.kind != HoldKind.Scout) return true;
            return false;
        }
    }

    /// <summary>
    /// Scout holds don't count toward Anchored, so two characters holding only each other never
    /// hold each other up.
    /// </summary>
    private static bool IsAnchored(Character scout)
    {
        if (scout == null) return false;
        var hands = HandsOf.Get(scout);
        // With hands of their own their holds count too; otherwise only the ground
        return hands != null ? hands.Anchored : scout.data.isGrounded;
    }

    public bool Hanging => Holds(hands[0]) || Holds(hands[1]);

    // Hanging with the body off the ground
    public bool HangingAirborne => Hanging && !BodyGrounded;

    /// <summary>
    /// 0, 1 or 2. With both hands holding, each hand drains grip at half rate and a jump costs 0.48
    /// per hand instead of 1.
    /// </summary>
    public int HangingCount => (Holds(hands[0]) ? 1 : 0) + (Holds(hands[1]) ? 1 : 0);

    /// <summary>
    /// On the owner this comes from its own holds and flight; on other peers it is the flag
    /// RPCA_PeakleWkBody last set.
    /// </summary>
    public bool OnWkPhysics => view.IsMine ? Hanging || wkFlight : remoteWk;

    // --------------------------------------------------------------- setup

    internal Character character;
    private PhotonView view;
    /// <summary>
    /// The hand whose button edges drive the game's use input until that button is released.
    /// </summary>
    private Hand useHand;
    /// <summary>
    /// The hand whose drop key drives the game's drop input. Set on press; cleared on release or
    /// after a pair throw.
    /// </summary>
    private Hand dropHand;
    /// <summary>
    /// Reconcile waits until this time after a hand swap, so it doesn't revert the locally swapped
    /// items before the inventory catches up. An inventory sync or the master's slot move sets it
    /// back to 0.
    /// </summary>
    private float swapGraceUntil;
    private WkBody body;
    private bool interactionActive;
    private bool useFeeds;
    /// <summary>
    /// The non-current hand using its own item at the same time as the current one; at most one at
    /// a time.
    /// </summary>
    private Hand offUseHand;
    private Hand pairHand;
    private const float SlipGrip = 0.1f;
    /// <summary>
    /// Airborne after jumping off a hold, still on the simulated body. It ends on landing, on a new
    /// hold, or when knocked out or taken into the game's own climbing.
    /// </summary>
    internal bool wkFlight;
    internal float camWeight;
    internal Vector3 camOffsetFromHip;
    private bool remoteWk;
    /// <summary>
    /// The body state last sent to other peers, so the RPC goes out only when it changes.
    /// </summary>
    private bool sentWk;
    /// <summary>
    /// Makes the landing event fire once per flight; cleared by a new hold or a jump.
    /// </summary>
    private bool landedOnWk;
    private CharacterSyncer syncer;
    /// <summary>
    /// Which hand a pickup should land in, or -1 for none; RPCM_PeakleSetPickupHand also sets it on
    /// the master.
    /// </summary>
    internal int pickupHand = -1;

    /// <summary>
    /// A static buffer shared by every instance's grab casts; its contents are valid only until the
    /// next cast. Hits beyond 32 are dropped.
    /// </summary>
    private static readonly RaycastHit[] grabHits = new RaycastHit[32];

    /// <summary>
    /// Raised only for the local character, whenever its current item is pointed at a hand.
    /// </summary>
    internal static event Action LocalActiveHandChanged;

    internal bool Disabled => character == null || character.isBot || character.isZombie;

    private float Scale => Plugin.WkScale.Value;

    private void Awake()
    {
        character = GetComponent<Character>();
        view = GetComponent<PhotonView>();
        // The simulated body is created once per character here and destroyed in OnDestroy.
        body = new WkBody(character);
    }

    private void Start()
    {
        if (Disabled || !view.IsMine)
            return;

        PromptRefresher.RefreshAll();
    }

    // Runs after the input has been sampled and before the game reads it
    internal void OnInputSampled(bool active)
    {
        // Only the local character rewrites input, and never for bots or zombies.
        if (Disabled || !view.IsMine)
            return;

        var input = character.input;

        var left = hands[0];
        var right = hands[1];
        // down and held require active input, but up is read regardless, so a release is never
        // lost while input is blocked.
        left.down = active && Controls.Down(Controls.LeftHand);
        left.held = active && Controls.Held(Controls.LeftHand);
        left.up = Controls.Up(Controls.LeftHand);
        right.down = active && Controls.Down(Controls.RightHand);
        right.held = active && Controls.Held(Controls.RightHand);
        right.up = Controls.Up(Controls.RightHand);

        // Holding still while hanging is passed to the game as crouch, which Hang reads to damp
        // motion and pin the body.
        if (active && Hanging && Controls.Held(Controls.HoldStill))
            input.crouchIsPressed = true;

        // Start from a clean slate, then hand the buttons back to the game
        var jump = input.jumpWasPressed;

        // Saved before clearing, so a passed-out character's interaction can be restored below.
        var interact = input.interactWasPressed;
        var interacting = input.interactIsPressed;
        var released = input.interactWasReleased;

        // Use, interact and drop inputs are all cleared, then written back only for the hand that
        // owns them this frame.
        input.usePrimaryWasPressed = input.usePrimaryIsPressed = input.usePrimaryWasReleased = false;
        input.useSecondaryWasPressed = input.useSecondaryIsPressed = input.useSecondaryWasReleased = false;
        input.interactWasPressed = input.interactIsPressed = input.interactWasReleased = false;
        input.dropWasPressed = input.dropIsPressed = input.dropWasReleased = false;

        // When unable to act, every hand's button is treated as up, interactions and reaching
        // stop, and all per-hand routing is reset; holds are not released here.
        if (!active || !character.data.fullyConscious || character.data.dead || !character.CanDoInput())
        {
            // Passed out, only the interaction goes through
            if (character.data.fullyPassedOut)
            {
                input.interactWasPressed = interact;
                input.interactIsPressed = interacting;
                input.interactWasReleased = released;
            }

            foreach (var hand in hands)
            {
                hand.held = hand.down = false;
                StopInteracting(hand);
                if (hand.reaching)
                    view.RPC("RPCA_PeakleReach", RpcTarget.All, (byte)hand.id, false);
            }

            useHand = null;
            dropHand = null;
            pairHand = null;
            backpackHand = null;
            tabHeld = false;
            return;
        }

        // Runs before the hand buttons, so the hovered slot and backpackHand are current when
        // HandleBackpackButton reads them.
        UpdateBackpackInput();

        if (hands[0].grabbing || hands[1].grabbing)
            input.emoteIsPressed = false; // no emotes while holding on

        // On a gamepad the pockets share the scroll inputs: an item that's scrolling keeps them,
        // otherwise the game doesn't get them
        var scrollable = true;
        if (Controls.OnGamepad)
        {
            if (ItemScrolling(character.data.currentItem))
            {
                scrollable = false;
            }
            else
            {
                input.scrollForwardWasPressed = input.scrollBackwardWasPressed = false;
                input.scrollForwardIsPressed = input.scrollBackwardIsPressed = false;
            }
        }

        if (scrollable && Controls.Down(Controls.LeftPocket)) TryPocket(left);
        if (scrollable && Controls.Down(Controls.RightPocket)) TryPocket(right);
        if (Controls.Down(Controls.SwapHands)) TrySwapHands();

        // A pair throw takes over both drop keys, so single-hand drops are skipped for that frame.
        if (!HandlePairThrow())
        {
            HandleDropKey(left, Controls.DropLeft);
            HandleDropKey(right, Controls.DropRight);
        }

        foreach (var hand in hands)
            HandleHandButton(hand);

        // Runs after the hand buttons, so an off-hand use started this frame is continued straight
        // away.
        UpdateOffHandUse();

        // The using hand's button edges become the game's primary use, or its secondary use when
        // feeding a friend.
        if (useHand != null)
        {
            if (useFeeds)
            {
                input.useSecondaryWasPressed = useHand.down;
                input.useSecondaryIsPressed = useHand.held;
                input.useSecondaryWasReleased = useHand.up;
            }
            else
            {
                input.usePrimaryWasPressed = useHand.down;
                input.usePrimaryIsPressed = useHand.held;
                input.usePrimaryWasReleased = useHand.up;
            }

            // Routing ends only after the release edge has been passed on to the game.
            if (!useHand.held)
            {
                useHand = null;
                useFeeds = false;
            }
        }

        if (left.interacting || right.interacting)
        {
            // Interacting has no dedicated button: it belongs to the hand, and does whatever
            // you're pointing at
            var holding = (left.interacting && left.held) || (right.interacting && right.held);
            // Pressed only on the first frame, held while either interacting hand's button is
            // held, and released once neither is.
            input.interactWasPressed = !interactionActive;
            input.interactIsPressed = holding;
            input.interactWasReleased = !holding;
            interactionActive = holding;

            foreach (var hand in hands)
                if (hand.interacting && (!hand.held || !holding))
                    StopInteracting(hand);
        }
        else
        {
            interactionActive = false;
        }

        // Pressing jump on a wall lets go and launches off it
        if (jump && Hanging)
        {
            // The game's own jump is swallowed, so it doesn't also jump from the ground.
            input.jumpWasPressed = false;
            GrabJump();
        }
    }

    // ---------------------------------------------------------------- input

    private void HandleHandButton(Hand hand)
    {
        // The order below decides what a press means: an active hold, then the backpack, cooking,
        // item use, interaction, and finally climbing. Reaching means an empty, held, non-grabbing
        // hand, and its RPC is sent only when that changes.
        var reach = hand.held && hand.item == null && !hand.grabbing;
        if (reach != hand.reaching)
            view.RPC("RPCA_PeakleReach", RpcTarget.All, (byte)hand.id, reach);

        // A grabbing hand does nothing else; letting go of its button releases the hold on every
        // peer.
        if (hand.grabbing)
        {
            if (!hand.held)
                view.RPC("RPCA_PeakleRelease", RpcTarget.All, (byte)hand.id);
            return;
        }

        if (HandleBackpackButton(hand)) return;

        if (hand.down)
        {
            var other = hands[1 - hand.id];

            // Holding a cookable item at a lit campfire
            if (hand.item != null && IsCookingTarget(hand.item))
            {
                // The other hand may be cooking too, but not doing another interaction
                if (!other.interacting || other.cooking)
                {
                    // The first cooking hand makes its item current; a second hand only starts the
                    // cooking visuals on its own item.
                    if (!other.cooking) SetActiveHand(hand);
                    else hand.item.GetComponent<ItemCooking>()?.StartCookingVisuals();

                    hand.interacting = true;
                    hand.cooking = true;
                    return;
                }
            }

            // Using an item
            if (hand.item != null)
            {
                // Only one hand drives use or drop at a time. A press from the other hand while
                // one is using may start an off-hand use instead.
                if (useHand == null && dropHand == null)
                {
                    SetActiveHand(hand); // the item animation holds and aims the current item
                    useHand = hand;
                    // Feeding a friend is the item's secondary use
                    useFeeds = hand.item.canUseOnFriend && Interaction.instance != null && Interaction.instance.hasValidTargetCharacter;
                }
                // The other hand can use its own consumable or flare at the same time
                else if (useHand != null && hand != useHand && offUseHand == null && CanUseOffHand(hand.item))
                {
                    offUseHand = hand;
                    // The item's use is started directly, bypassing the game's input, and the
                    // off-use flag is broadcast to peers.
                    hand.item.StartUsePrimary();
                    view.RPC("RPCA_PeakleOffUse", RpcTarget.All, (byte)hand.id, true);
                }
                return;
            }

            // Interacting with what you look at; a pickup lands in this hand
            if (Interaction.instance != null && Interaction.instance.bestInteractable != null &&
                !hands[1 - hand.id].interacting && !IsLitCampfire(Interaction.instance.bestInteractable) &&
                !IsHoldInteractable(Interaction.instance.bestInteractable))
            {
                // Only when the other hand isn't interacting, and never for lit campfires (which
                // only cook) or for things handled by grabbing, such as ropes and people.
                hand.interacting = true;
                SetPickupHand(hand.id);
                return;
            }
        }

        // Climbing, from a free hand
        if (hand.held && !hand.interacting && hand.item == null)
            TryGrab(hand);
    }

    // Items the off hand can use: consumables and flares
    private static bool CanUseOffHand(Item item) =>
        item != null && item.progress <= 0f && item.CanUsePrimary() && (
            item.GetComponent<Action_Consume>() != null ||
            item.GetComponent<Action_ConsumeAndSpawn>() != null ||
            item.GetComponent<Action_Flare>() != null);

    /// <summary>
    /// Sets the off-use flag and stamps its start time on every peer; UseProgress reads the stamp
    /// on remote peers.
    /// </summary>
    [PunRPC]
    public void RPCA_PeakleOffUse(byte id, bool on)
    {
        if (id >= hands.Length) return;
        hands[id].offUsing = on;
        hands[id].offUseStart = Time.time;
    }

    /// <summary>
    /// Clears the local off hand, and broadcasts only if the flag was actually set.
    /// </summary>
    private void EndOffHandUse(Hand hand)
    {
        offUseHand = null;
        if (hand.offUsing)
            view.RPC("RPCA_PeakleOffUse", RpcTarget.All, (byte)hand.id, false);
    }

    // How far along a hand's use is: locally the item's own progress, remotely from the synced start time
    internal float UseProgress(Hand hand, Item item)
    {
        // Example: 0.6 s into a 1.2 s use gives 0.5. The owner uses the item's own progress
        // instead, since it is running the use.
        if (hand.offUsing && item.usingTimePrimary > 0f && !view.IsMine)
            return Mathf.Clamp01((Time.time - hand.offUseStart) / item.usingTimePrimary);
        return item.progress;
    }

    // Keeps an off-hand use going while its button is held
    private void UpdateOffHandUse()
    {
        // The off use ends when the item is gone or inactive, becomes current, is released, or can
        // no longer be used; otherwise it continues each frame.
        var hand = offUseHand;
        if (hand == null) return;
        var item = hand.item;
        if (item == null || !item.gameObject.activeInHierarchy)
        {
            EndOffHandUse(hand);
            return;
        }

        if (item == character.data.currentItem)
        {
            EndOffHandUse(hand);
            // Became the current item: the normal use takes over
            if (hand.held && item.isUsingPrimary) { useHand = hand; useFeeds = false; }
            return;
        }

        if (!hand.held || !item.CanUsePrimary())
        {
            // Released or no longer usable: cancel an unfinished use
            if (item.isUsingPrimary && !item.finishedCast) item.CancelUsePrimary();
            EndOffHandUse(hand);
            return;
        }

        item.ContinueUsePrimary();
    }

    // A consumed item that wasn't the current one: empty the hand slot that held it
    internal void OnItemConsumed(Item item, bool wasInHand)
    {
        // When wasInHand is true nothing is done here. Otherwise the matching hand slot is emptied
        // and the hands reconcile at once.
        if (wasInHand) return;
        foreach (var hand in hands)
            if (hand.item == item)
            {
                character.player.EmptySlot(Zorro.Core.Optionable<byte>.Some(hand.HandSlot), true);
                Reconcile();
                return;
            }
    }

    // Something to feed a friend with, the active hand first
    internal Item FeedItem(out Hand feedHand)
    {
        var active = ActiveHand;
        // The active hand comes first, then the other; with no active hand, left is checked before
        // right.
        Hand[] order = active != null ? [active, hands[1 - active.id]] : hands;
        foreach (var hand in order)
            if (hand.item != null && hand.item.canUseOnFriend)
            {
                feedHand = hand;
                return hand.item;
            }

        feedHand = null;
        return null;
    }

    // A push from the world, added to the simulated body while it's active
    internal void AddWorldPush(Vector3 deltaVelocity)
    {
        // Ignored unless this is the owner and the simulated body is active. The push is scaled by
        // WorldPushStrength and converted into body units by dividing by WkBody.Metres.
        if (!view.IsMine || !body.Active) return;
        body.vel += deltaVelocity * Plugin.WorldPushStrength.Value / WkBody.Metres;
    }

    private void StopInteracting(Hand hand)
    {
        // Cooking visuals are cancelled here only for a cooking item that isn't the current one.
        if (hand.cooking && hand.item != null && hand.item != character.data.currentItem)
            hand.item.GetComponent<ItemCooking>()?.CancelCookingVisuals();
        hand.interacting = false;
        hand.cooking = false;
    }

    // Cooking items in hand: the campfire reads the cook progress from the carried cooking item
    internal IEnumerable<Item> CookingItems()
    {
        foreach (var hand in hands)
            if (hand.cooking && hand.held && hand.item != null)
                yield return hand.item;
    }

    private static bool IsCookingTarget(Item item) =>
        Interaction.instance != null &&
        IsLitCampfire(Interaction.instance.bestInteractable) && CanCook(item);

    internal static bool IsLitCampfire(IInteractible interactible) => interactible is Campfire campfire && campfire.Lit;

    internal static bool CanCook(Item item) => item != null && item.cooking != null && item.cooking.canBeCooked;

    // A cookable works over the fire; anything else needs the hand free
    internal static bool CanInteractWith(Hand hand, IInteractible target) =>
        IsLitCampfire(target) ? CanCook(hand.item) : IsFree(hand);

    // Whether the item takes scroll input right now
    private static bool ItemScrolling(Item item) =>
        item != null &&
        (item.OnScrollBackwardPressed != null || item.OnScrollForwardPressed != null ||
         item.OnScrollBackwardHeld != null || item.OnScrollForwardHeld != null) &&
        (item.isUsingPrimary || (item is Guidebook guidebook && guidebook.isOpen));

    // -------------------------------------------------------------- pair throwing

    // Both drop buttons held throws both items together on release.
    // Returns whether this frame's drop was a pair throw
    private bool HandlePairThrow()
    {
        // Starts when a drop is already routed to one hand and the other hand's drop key is held
        // with a droppable, idle item that isn't a backpack. While both keys stay held, the game
        // charges a throw; as soon as either key or item is gone, both items are thrown with the
        // shared charge.
        var input = character.input;

        if (pairHand == null)
        {
            if (dropHand == null)
                return false;

            var other = hands[1 - dropHand.id];
            if (!Controls.Held(other.id == Left ? Controls.DropLeft : Controls.DropRight) ||
                other.item == null || !other.item.UIData.canDrop || other.item.progress > 0f ||
                other.item is Backpack)
                return false;

            pairHand = other;
        }

        var here = dropHand.id == Left ? Controls.DropLeft : Controls.DropRight;
        var there = pairHand.id == Left ? Controls.DropLeft : Controls.DropRight;

        // The game only charges; the throw itself is done here
        input.dropWasPressed = input.dropWasReleased = false;

        // Still charging; the game sees drop held but no press or release edge.
        if (Controls.Held(here) && Controls.Held(there) && dropHand.item != null && pairHand.item != null)
        {
            input.dropIsPressed = true;
            return true;
        }

        input.dropIsPressed = false;
        var items = character.refs.items;
        var charge = items.throwChargeLevel;
        // Both throws use the charge read before it is reset. ThrowFromHand skips a hand whose
        // item or slot is already empty.
        ThrowFromHand(dropHand, charge);
        ThrowFromHand(pairHand, charge);
        items.throwChargeLevel = 0f;
        items.pressedDrop = false;

        // The throw animation only for a charged throw
        if (charge > 0.1f && character.refs.animations != null)
            character.refs.animations.throwTime = 0.125f;

        // After the throw, no slot is equipped.
        items.EquipSlot(Zorro.Core.Optionable<byte>.None);

        dropHand = null;
        pairHand = null;
        return true;
    }

    // Throws the hand's item, making it the current item first
    private void ThrowFromHand(Hand hand, float charge)
    {
        var item = hand.item;
        var slot = character.player.GetItemSlot(hand.HandSlot);
        if (item == null || slot == null || slot.IsEmpty()) return;

        SetActiveHand(hand);
        // An RPC to all runs locally at once, so currentItem already reflects a successful change.
        // If SetActiveHand refused because another item was busy, the throw is skipped.
        if (character.data.currentItem != item) return;

        // The item's current position, velocity and rotation, along with the slot's data, go to
        // every peer.
        character.refs.items.photonView.RPC("DropItemRpc", RpcTarget.All, charge, hand.HandSlot, item.transform.position,
            item.rig != null ? item.rig.linearVelocity : Vector3.zero, item.transform.rotation, slot.data, false);
    }

    // -------------------------------------------------------------- dropping

    // Each hand's drop button goes through the game's drop input (holding charges a throw)
    private void HandleDropKey(Hand hand, string key)
    {
        // Key edges are read directly, because the game's drop input was cleared at the start of
        // the frame.
        var down = Controls.Down(key);
        var held = Controls.Held(key);
        var up = Controls.Up(key);

        if (TryDropHeldBackpack(hand, down)) return;

        // A press claims the drop input only when no hand is using or dropping.
        if (down && hand.item != null && dropHand == null && useHand == null)
        {
            SetActiveHand(hand);
            dropHand = hand;
        }

        if (dropHand != hand)
            return;

        var input = character.input;
        input.dropWasPressed = down;
        input.dropIsPressed = held;
        input.dropWasReleased = up;

        // Routing ends on the frame the key is released, after the release edge has been passed
        // on.
        if (!held)
            dropHand = null;
    }

    /// <summary>
    /// Tries a person first, then a rope, vine or handle, and only then terrain. It runs only when
    /// the hand is off cooldown with grip above SlipGrip, and none of the game's own climbing,
    /// rope, vine or carry states is active.
    /// </summary>
    private void TryGrab(Hand hand)
    {
        if (hand.grabWait > 0f || hand.grip <= SlipGrip || character.data.currentClimbHandle != null ||
            character.data.isRopeClimbing || character.data.isVineClimbing || character.data.carrier != null)
            return;

        // People and ropes, vines and handles first
        if (TryGrabScout(hand) || TryGrabSpecial(hand))
            return;

        var cam = MainCamera.instance.transform;
        var origin = cam.position;
        // Reach is 2.5 × scale along the look direction.
        var target = origin + character.data.lookDirection * (2.5f * Scale);

        // A thin line first, then a thicker one
        var hit = HelperFunctions.LineCheck(origin, target, HelperFunctions.LayerType.TerrainMap);
        if (!hit.transform)
            hit = HelperFunctions.LineCheck(origin, target, HelperFunctions.LayerType.TerrainMap, 0.15f * Scale);

        // The game's own climbing rules decide whether the hit surface's angle can be held.
        if (!hit.transform || !character.refs.climbing.AcceptableGrabAngle(hit.normal, hit.collider))
            return;

        view.RPC("RPCA_PeakleGrab", RpcTarget.All, (byte)hand.id, hit.point, hit.normal, (byte)HoldKind.Surface);
        // Surface and hazard components are remembered locally, for slip, stamina cost and damage.
        RememberSurface(hand, hit.collider);

        // Coming in falling fast, the hand slides
        hand.kind = HoldKind.Surface;
        hand.anchor = null;
        // Set after the RPC has already run locally, which leaves slide untouched for surface
        // holds. Example: falling at 9 m/s with SlideMinFallSpeed 5 starts a 4 m/s slide; slower
        // falls start none.
        var descent = -((body.Active ? body.VelocityMetres : AverageVelocity()).y);
        hand.slide = Mathf.Max(0f, descent - Plugin.SlideMinFallSpeed.Value);
    }

    // Ropes, vines and climb handles, which the terrain check doesn't find
    private bool TryGrabSpecial(Hand hand)
    {
        var cam = MainCamera.instance.transform;
        var origin = cam.position;
        var direction = character.data.lookDirection;
        var range = 2.5f * Scale;

        // Triggers are included in this cast, so trigger colliders can be ropes, vines or handles,
        // but they never block the grab.
        var hits = Physics.SphereCastNonAlloc(origin, 0.08f * Scale, direction, grabHits, range,
            HelperFunctions.GetMask(HelperFunctions.LayerType.AllPhysical), QueryTriggerInteraction.Collide);
        Array.Sort(grabHits, 0, hits, HitDistance.Instance);

        Item heldItem = null;
        for (var i = 0; i < hits; i++)
        {
            var hit = grabHits[i];
            var collider = hit.collider;
            // A zero distance with a zero point means the cast began inside that collider and has
            // no usable contact, so it is skipped.
            if (collider == null || character.refs.ragdoll.colliderList.Contains(collider) ||
                (hit.distance <= 0f && hit.point == Vector3.zero))
                continue;

            var special = SpecialKind(collider);
            if (special != null)
            {
                // The grip point is the collider's closest point to where the cast reached it,
                // stored in the anchor's local space so it moves with the rope or vine. The normal
                // faces back toward the camera.
                var point = collider.ClosestPoint(origin + direction * hit.distance);
                hand.anchor = collider.transform;
                hand.anchorLocal = collider.transform.InverseTransformPoint(point);
                view.RPC("RPCA_PeakleGrab", RpcTarget.All, (byte)hand.id, point, -direction, (byte)special.Value);
                RememberSurface(hand, collider);
                return true;
            }

            if (collider.isTrigger) continue;

            // Your own held items don't block the cast; anything else solid does
            if (Item.TryGetItemFromCollider(collider, ref heldItem) && heldItem != null &&
                (heldItem == hands[0].item || heldItem == hands[1].item))
                continue;

            // The first solid collider that isn't special blocks the grab; terrain is left to
            // TryGrab's line checks.
            return false;
        }

        return false;
    }

    /// <summary>
    /// Parents are searched, so any child collider of a rope segment, vine or handle counts.
    /// </summary>
    private static HoldKind? SpecialKind(Collider collider)
    {
        if (collider.GetComponentInParent<RopeSegment>() != null || collider.GetComponentInParent<Rope>() != null)
            return HoldKind.Rope;
        if (collider.GetComponentInParent<JungleVine>() != null)
            return HoldKind.Vine;
        if (collider.GetComponentInParent<ClimbHandle>() != null)
            return HoldKind.Piton;
        return null;
    }

    // Things a free hand grabs or carries rather than interacting with
    internal static bool IsHoldInteractable(IInteractible target) =>
        target is RopeSegment || target is JungleVine || target is ClimbHandle ||
        target is BackpackOnBackVisuals || target is CharacterInteractible;

    /// <summary>
    /// Bit 0 means the left hand can interact with what's looked at, bit 1 the right; -1 forces the
    /// first refresh.
    /// </summary>
    private int lastFreeMask = -1;

    // Holds on ropes, vines and handles move with what they hold
    private void FollowAnchors(float dt)
    {
        foreach (var hand in hands)
        {
            // Only rope, vine and piton holds are followed here: surface holds stay fixed or
            // slide, and people are followed in FollowScoutHolds.
            if (!hand.grabbing || hand.kind == HoldKind.Surface || hand.kind == HoldKind.Scout) continue;

            if (hand.anchor == null || !hand.anchor.gameObject.activeInHierarchy)
            {
                view.RPC("RPCA_PeakleRelease", RpcTarget.All, (byte)hand.id);
                continue;
            }

            var point = hand.anchor.TransformPoint(hand.anchorLocal);

            // Sent to the others at intervals, only while the point is moving
            hand.anchorSync -= dt;
            // Throttled to one send per 0.1 s, and only when the point has moved since the last
            // locally stored value.
            if (hand.anchorSync <= 0f && (point - hand.point).sqrMagnitude > 0.0004f) // 2 cm
            {
                hand.anchorSync = 0.1f;
                view.RPC("RPCA_PeakleMoveHold", RpcTarget.Others, (byte)hand.id, point, hand.normal);
            }
            hand.point = point;
        }
    }

    // Ropes and vines cost grip at the game's own rates, relative to climbing
    private float GripCostMultiplier(Hand hand)
    {
        // The floor avoids dividing by zero. Example: rope usage 0.5 against a climbing maximum of
        // 1 costs half a wall's grip; the ratio is capped at 1.
        var maximum = Mathf.Max(character.refs.climbing.maxStaminaUsage, 0.0001f);
        return hand.kind switch
        {
            HoldKind.Rope => Mathf.Clamp01(character.refs.ropeHandling.staminaUsageUp / maximum),
            HoldKind.Vine => Mathf.Clamp01(character.refs.vineClimbing.staminaUsage / maximum),
            _ => 1f
        };
    }

    // Letting go with a jump: costs grip on the holding hands, then launches along ClimbDir
    private void GrabJump()
    {
        var both = HangingCount == 2;
        var cost = both ? 0.48f : 1f; // one hand 1.0, both together 0.48

        foreach (var hand in hands)
            if (hand.grabbing)
                hand.grip -= 1f * cost;

        // Scaled by JumpStrength and sent to every peer, each of which releases both hands and
        // starts the jump state.
        var dir = ClimbDir().normalized * (0.080000006f * Plugin.JumpStrength.Value);
        view.RPC("RPCA_PeakleGrabJump", RpcTarget.All, dir);
    }

    // Up along the wall when there is one, straight up on the ground; down under an overhang
    private Vector3 ClimbDir()
    {
        if (BodyGrounded) return Vector3.up;

        var normal = body.hitNormal;
        var direction = body.hasHit ? Vector3.ProjectOnPlane(Vector3.up, normal).normalized : Vector3.up;

        // Within 10° of straight down, the contact is a ceiling, so the result is a small push
        // downward.
        if (body.hasHit && Vector3.Angle(Vector3.down, normal) < 10f)
            return Vector3.down * 0.15f;

        // Example: on a vertical wall whose normal points along x, the direction becomes (0.1, 1,
        // 0), rising while easing off the face.
        if (direction != Vector3.up)
            direction += normal * 0.1f;

        return direction;
    }

    private bool BodyGrounded => !body.Active ? character.data.isGrounded : body.IsGrounded;

    // ---------------------------------------------------------------- update

    private void Update()
    {
        if (Disabled || !view.IsMine)
            return;

        // Only the owner checks, and a single RPC releases both hands everywhere.
        if (Hanging && ShouldForceRelease())
            view.RPC("RPCA_PeakleReleaseAll", RpcTarget.All);

        foreach (var hand in hands)
            hand.grabWait -= Time.deltaTime;

        SurfaceEffects(Time.deltaTime);
        // Surface effects run first, so the wind multiplier and slides they set apply to this
        // frame's grip drain.
        UpdateGrip(Time.deltaTime);

        // The hands follow the inventory at intervals (Reconcile sets the timer)
        reconcileTimer -= Time.deltaTime;
        // Runs every 0.25 s even without an inventory event, catching slot changes made elsewhere.
        if (reconcileTimer <= 0f) Reconcile();

        // The interact prompt depends on which hands can interact with what you look at
        var looked = Interaction.instance != null ? Interaction.instance.bestInteractable : null;
        // Example: with the left hand holding an item and the right hand free, looking at
        // something other than a lit campfire, the mask is 2.
        var mask = (CanInteractWith(hands[0], looked) ? 1 : 0) | (CanInteractWith(hands[1], looked) ? 2 : 0);
        if (mask != lastFreeMask)
        {
            lastFreeMask = mask;
            PromptRefresher.RefreshInteract();
        }
    }

    private float reconcileTimer;

    internal static bool IsFree(Hand hand) => hand.item == null && !hand.grabbing;

    private float windCost = 1f; // the game's climbing cost multiplier, taken each frame

    // What would force you off anyway: death, knockout, carrier, climbing on rope or vine
    private bool ShouldForceRelease()
    {
        var data = character.data;
        // Any of the game's own climbing modes also forces a release, as does losing ragdoll
        // control below 0.25.
        return data.dead || !data.fullyConscious || data.currentRagdollControll < 0.25f ||
               data.carrier != null || data.isRopeClimbing || data.isVineClimbing ||
               data.currentClimbHandle != null || data.isClimbing;
    }


    // Effects of the surfaces the hands hold on to
    private void SurfaceEffects(float dt)
    {
        var climbing = character.refs.climbing;

        // Take the game's climbing cost multiplier for the hands, then reset it
        windCost = Mathf.Max(climbing.climbingStamMinimumMultiplier, 1f);
        // Reset every frame, so the value taken here is only what the game set since the previous
        // frame; anything below 1 counts as 1.
        climbing.climbingStamMinimumMultiplier = 1f;

        var slip = Mathf.Clamp01(character.data.slippy);

        foreach (var hand in hands)
        {
            if (!hand.grabbing)
                continue;

            // Slippery surfaces make the hand slide
            var effect = 0f;
            if (hand.surface != null)
            {
                // Each holding hand calls the surface's OnClimb every frame, so holding one
                // surface with both hands calls it twice.
                hand.surface.OnClimb(character);

                // Example: a slide-only surface adds SlideOnlySpeed, and a slip modifier of 0.5
                // adds half of WetSlideSpeed; negative modifiers add nothing.
                effect += hand.surface.onlySlideDown ? Plugin.SlideOnlySpeed.Value : 0f;
                effect += Mathf.Max(hand.surface.slipModifier, 0f) * Plugin.WetSlideSpeed.Value;
            }

            if (hand.kind == HoldKind.Surface) // rope and vine skip the slip entirely
            {
                // The character's slipperiness, clamped to 0–1, adds to the effect. The slide is
                // only ever raised here, never lowered.
                effect += slip * Plugin.WetSlideSpeed.Value;
                if (effect > 0f)
                    hand.slide = Mathf.Max(hand.slide, effect);
            }

            // One cooldown is shared by both hands, with at least 0.5 s between hurts.
            if (hand.hazard != null && hand.hazard.applyEffects && Time.time >= nextHazardTime)
            {
                nextHazardTime = Time.time + Mathf.Max(hand.hazard.cooldown, 0.5f);
                HurtHand(hand.hazard);
            }
        }
    }

    private float nextHazardTime;

    private void HurtHand(CollisionModifier hazard)
    {
        var afflictions = character.refs.afflictions;

        // All additional statuses apply on every hurt; after that, either petrify or the main
        // status applies.
        foreach (var mod in hazard.additionalMods)
            afflictions.AddStatus(mod.statusType, mod.amount);

        if (hazard.applyPetrify)
        {
            if (RunSettings.GetValue(RunSettings.SETTINGTYPE.DefenceMulti, false) != 0) // petrify on, per the run settings
                afflictions.AddPetrify(Mathf.RoundToInt(hazard.damage));
        }
        else if (hazard.damage != 0f)
            afflictions.AddStatus(hazard.statusType, hazard.damage);
    }

    /// <summary>
    /// Both are found from the collider's parents, and either may be null.
    /// </summary>
    private static void RememberSurface(Hand hand, Collider collider)
    {
        hand.surface = collider != null ? collider.GetComponentInParent<ClimbModifierSurface>() : null;
        hand.hazard = collider != null ? collider.GetComponentInParent<CollisionModifier>() : null;
    }

    /// <summary>
    /// Negative multipliers are treated as 0, which makes the hold free.
    /// </summary>
    private static float SurfaceCostMultiplier(Hand hand) =>
        hand.surface == null ? 1f : Mathf.Max(hand.surface.staminaUsageMultiplier, 0f);

    /// <summary>
    /// Each hand's grip is counted against 10 × max stamina. Holding drains it, except when
    /// grounded or on a piton, where it recovers at 0.75 per second. Free hands recover at 0.9 per
    /// second on the ground, or 0.75 in the air once regenWait has passed. A hand that drains to
    /// SlipGrip lets go.
    /// </summary>
    private void UpdateGrip(float dt)
    {
        var maximum = 10f * character.GetMaxStamina();
        // With both hands holding, each drains at half rate.
        var scaling = HangingCount == 2 ? 0.5f : 1f;
        var grounded = BodyGrounded;

        foreach (var hand in hands)
        {
            // Infinite stamina keeps every hand full.
            if (character.infiniteStam)
            {
                hand.grip = maximum;
                continue;
            }

            if (hand.grabbing)
            {
                hand.holdTime += dt;
                if (grounded || hand.kind == HoldKind.Piton)
                {
                    hand.grip += dt * 0.75f;
                }
                else
                {
                    // Example: one hand on a wall with every multiplier at 1 drains 1 grip per
                    // second; both hands on a rope costing half the climbing rate drain 0.25 per
                    // second each.
                    hand.grip -= dt * scaling * GripCostMultiplier(hand) * SurfaceCostMultiplier(hand) * windCost;

                    // Extra stamina tops up a nearly empty grip
                    var shortBy = 0.15f - hand.grip;
                    // Example: grip 0.05 is 0.10 short of 0.15. With 0.5 extra stamina (5 grip),
                    // it moves 0.10 into the hand and spends 0.01 extra stamina.
                    var reserve = character.data.extraStamina * 10f;
                    if (shortBy > 0f && reserve > 0f)
                    {
                        // 10 units of grip to a unit of extra stamina
                        var moved = Mathf.Min(reserve, shortBy);
                        character.AddExtraStamina(-moved / 10f);
                        hand.grip += moved;
                    }
                }
            }
            else
            {
                hand.holdTime = 0f;
                if (grounded) hand.grip += dt * 0.9f;
                else if (hand.regenWait <= 0f) hand.grip += dt * 0.75f;
                hand.regenWait -= dt;
            }

            hand.grip = Mathf.Clamp(hand.grip, 0f, maximum);

            // The release RPC runs locally first, and then grabWait is set to 1 s, overriding the
            // 0.25 s that ReleaseHand adds, so the hand can't regrab at once.
            if (hand.grabbing && hand.grip <= SlipGrip && hand.grabWait < 0.1f)
            {
                view.RPC("RPCA_PeakleRelease", RpcTarget.All, (byte)hand.id);
                hand.grabWait = 1f;
            }
        }
    }

    // ----------------------------------------------------- host physics

    private void FixedUpdate()
    {
        // Runs on every instance: held items and Scout holds are followed everywhere, and remote
        // characters are steered toward their synced position. Only the owner simulates the body.
        if (Disabled) return;

        var dt = Time.fixedDeltaTime;

        // Held items follow the hands on every instance
        PlaceHandItems(physicsStep: true);
        FollowScoutHolds();

        if (!view.IsMine)
        {
            foreach (var hand in hands)
                if (hand.grabbing) hand.holdTime += dt;
            // A remote flight ends once they hold on, land or lose consciousness
            if (wkFlight && (Hanging || character.data.isGrounded || !character.data.fullyConscious))
                wkFlight = false;
            FollowRemoteWkBody(dt);
            return;
        }

        if (wkFlight && (!character.data.fullyConscious || character.data.isRopeClimbing ||
                         character.data.isVineClimbing || character.data.currentClimbHandle != null ||
                         character.data.isClimbing))
            wkFlight = false; // interrupted mid-flight

        // Others holding on to this character pull it along
        ApplyDrags(dt);

        // A stuck character never enters the simulated body.
        var wantBody = (Hanging || wkFlight) && !character.IsStuck();

        // Entering takes over the ragdoll's mean velocity, so a grab keeps the current fall speed.
        if (wantBody && !body.Active) body.Enter(AverageVelocity());
        else if (!wantBody && body.Active) ExitBody();

        // The on/off state goes to the other peers only when it changes, and is logged at the same
        // time.
        if (body.Active != sentWk)
        {
            sentWk = body.Active;
            view.RPC("RPCA_PeakleWkBody", RpcTarget.Others, sentWk);
            Plugin.Log.LogInfo(
                $"WK physics {(sentWk ? "on" : "off")}: left {HoldName(hands[0])}, right {HoldName(hands[1])}, " +
                $"flight {wkFlight}, grounded {character.data.isGrounded}, crouching {character.data.isCrouching}");
        }

        if (!body.Active) return;
        if (Hanging) landedOnWk = false;

        // Steps scaled by the pace setting
        var frames = dt * Plugin.Pace.Value;

        if (Hanging)
        {
            // A hold ends any flight.
            wkFlight = false;
            // Holds are moved and slid before Hang reads their points.
            FollowAnchors(dt);
            SlideHolds(dt);
            Hang(frames);
        }
        else
        {
            Fly(frames);
        }

        body.SetCrouched(character.input.crouchIsPressed);
        var stepped = body.VelocityMetres; // before the move, so a landing keeps the full fall speed
        body.Move(frames);
        body.DriveRagdoll(dt);

        if (Hanging)
        {
            // Hanging resets the game's grounded and jump timers
            character.data.sinceGrounded = 0f;
            character.data.sinceJump = 0f;
            character.data.isJumping = false;
        }
        else if (body.IsGrounded)
        {
            // Touching ground while not hanging fires the landing and hands the body's velocity
            // back to the ragdoll.
            wkFlight = false; // landed
            LandOnWk(stepped);
            ExitBody();
        }
    }

    private static string HoldName(Hand hand) => hand.grabbing ? hand.kind.ToString() : "free";

    private void ExitBody()
    {
        // Keep the speed it was flown at: the ragdoll carries the body's velocity on
        var carried = body.VelocityMetres;
        body.Exit();
        // Every moving part is shifted by the same difference, so the ragdoll's mean velocity
        // equals the body's last velocity.
        AddBodyVelocity(carried - AverageVelocity());
    }

    private void OnDestroy() => body?.Destroy();

    private void LateUpdate()
    {
        if (Disabled) return;

        // Items are placed again after animation, as transforms, so what's drawn matches the posed
        // hands.
        PlaceHandItems(physicsStep: false);
        ArmVisuals.Stretch(character, this);

        if (view.IsMine)
        {
            // The host settings and the hand HUD are updated only by the local character's
            // component.
            HostSettings.Update();
            HandHud.Update(character, this);
        }
    }

    /// <summary>
    /// Null unless this is the owner and the body is active.
    /// </summary>
    internal Vector3? WkEyePosition =>
        view.IsMine && body.Active ? body.EyePosition(character.data.lookDirection_Flat) : null;

    /// <summary>
    /// Received by other peers whenever the owner's body starts or stops.
    /// </summary>
    [PunRPC]
    public void RPCA_PeakleWkBody(bool active) => remoteWk = active;

    // A remote character's body follows their synced hip position, pushed ahead by their velocity
    // so it doesn't trail every jump and flight by the buffer delay
    private void FollowRemoteWkBody(float dt)
    {
        // Skipped while someone carries this character.
        if (!remoteWk || character.data.carrier != null) return;

        syncer ??= character.GetComponent<CharacterSyncer>();
        if (syncer == null || syncer.RemoteValue.IsNone) return;

        var velocity = character.data.avarageVelocity;
        // Example: 0.1 s since the last package, moving at 5 m/s, puts the target 0.5 m ahead of
        // the synced hip; the lead is capped at 0.25 s.
        var target = (Vector3)syncer.RemoteValue.Value.hipLocation +
                   velocity * Mathf.Min(syncer.sinceLastPackageUpdate, 0.25f);
        var current = character.GetBodypart(BodypartType.Hip).Rig.position;
        // Closes 15 × dt of the gap each step: at a 0.02 s step, 30% of the way.
        character.refs.ragdoll.MoveAllRigsInDirection((target - current) * Mathf.Clamp01(dt * 15f));

        // Every moving part takes the remote velocity, so the next step carries on in that
        // direction.
        foreach (var part in character.refs.ragdoll.partList)
            if (!part.Rig.isKinematic)
                part.Rig.linearVelocity = velocity;
    }

    // Before the game's own landing: it reads the body's velocity, and this landing counts as done
    internal void BeforePeakLanding()
    {
        if (!view.IsMine || !body.Active) return;

        // The game's landing reads these averaged velocities, so both are set to the body's.
        // landedOnWk then keeps LandOnWk from landing a second time.
        var velocity = body.VelocityMetres;
        character.data.avarageLastFrameVelocity = velocity;
        character.data.avarageVelocity = velocity;
        landedOnWk = true;
    }


    // The game's landing, with the body's impact velocity
    private void LandOnWk(Vector3 impact)
    {
        if (landedOnWk) return;
        landedOnWk = true;

        character.data.avarageLastFrameVelocity = impact;
        character.data.avarageVelocity = impact;
        character.refs.movement.Land(); // the game's own landing event (footstep, reset timers)
        character.data.sinceGrounded = 0f;
    }

    // Sliding hands move down along the surface, losing grip as they go
    private void SlideHolds(float dt)
    {
        foreach (var hand in hands)
        {
            if (!hand.grabbing || hand.slide <= 0f)
                continue;

            // Down projected onto the surface. A vertical wall gives a full-length vector straight
            // down; a slope gives a shorter one, which is normalized below.
            var direction = Vector3.ProjectOnPlane(Vector3.down, hand.normal);
            if (direction.sqrMagnitude < 0.01f) // Flat ground ends it cleanly
            {
                hand.slide = 0f;
                continue;
            }

            var step = hand.slide * dt;
            var next = hand.point + direction.normalized * step;

            // The slid point is found again on terrain by a line from 0.3 above to 0.5 below the
            // surface. Losing the surface, or reaching an angle that can't be held, lets go.
            var hit = HelperFunctions.LineCheck(next + hand.normal * 0.3f, next - hand.normal * 0.5f,
                HelperFunctions.LayerType.TerrainMap);
            if (!hit.transform || !character.refs.climbing.AcceptableGrabAngle(hit.normal, hit.collider))
            {
                view.RPC("RPCA_PeakleRelease", RpcTarget.All, (byte)hand.id);
                continue;
            }

            hand.point = hit.point;
            hand.normal = hit.normal;
            // Example: sliding 0.2 m with SlideGripPerMetre 2 costs 0.4 grip.
            hand.grip -= step * Plugin.SlideGripPerMetre.Value;
            // Decays by the factor SlideDamping each second, then drops by SlideDeceleration per
            // second toward 0.
            hand.slide = Mathf.MoveTowards(hand.slide * Mathf.Pow(Plugin.SlideDamping.Value, dt), 0f, Plugin.SlideDeceleration.Value * dt);

            hand.slideSync -= dt;
            // Sent every 0.1 s, and once more when the slide stops, so peers end on the final
            // point.
            if (hand.slideSync <= 0f || hand.slide <= 0f)
            {
                hand.slideSync = 0.1f;
                view.RPC("RPCA_PeakleMoveHold", RpcTarget.Others, (byte)hand.id, hand.point, hand.normal);
            }
        }
    }

    private void Fly(float dt)
    {
        var data = character.data;
        var velocity = body.vel;

        // Without a current contact, the stored normal is reset to up.
        if (!body.hasHit || body.hitTime <= 0f)
            body.hitNormal = Vector3.up;

        velocity += Vector3.up * (-0.2f * dt);

        var input = character.input.movementInput;
        var climb = data.lookDirection_Flat.normalized * input.y + data.lookDirection_Right * input.x;
        // Air steering is small: full input adds about 0.038 per unit of dt.
        velocity += Vector3.ClampMagnitude(climb, 1f) * 0.25500003f * dt * 0.15f;
        velocity = ApplyDrag(velocity, 8f, dt);

        body.vel = velocity;
    }

    // Hanging from one or both hands: pulled toward the holds, climbing with the movement input
    private void Hang(float dt)
    {
        var data = character.data;
        var scale = Scale;
        var origin = body.Position;
        var input = character.input.movementInput;
        var look = data.lookDirection;
        var right = data.lookDirection_Right;
        var grounded = body.IsGrounded;
        var crouching = character.input.crouchIsPressed;
        var velocity = body.vel;

        velocity += Vector3.up * (-0.2f * dt);

        // Only a climb speed mod above 1 counts. Example: 1.5 adds 50% to the wish and to the
        // upward climb speed.
        var climbModifier = Mathf.Max(character.refs.climbing.climbSpeedMod - 1f, 0f);
        var drag = 8f;

        // Drag rises from 8 to 120 on the ground while moving (800 while still), and to 240
        // against a wall (2400 while holding still), damping the swing.
        if (grounded)
        {
            velocity.y = Mathf.Max(velocity.y, -0.05f);
            drag *= input.magnitude > Mathf.Epsilon ? 15f : 100f;
        }
        else if (body.hitTime > 0f)
        {
            drag *= crouching ? 300f : 30f;
            if (crouching)
                velocity = Vector3.Lerp(velocity, Vector3.zero, dt * 5f);
        }

        // Ropes and vines swing less
        foreach (var hand in hands)
            if (hand.grabbing && (hand.kind == HoldKind.Rope || hand.kind == HoldKind.Vine))
                drag = Mathf.Max(drag, 8f * Plugin.RopeDrag.Value);

        var climbDir = ClimbDir();

        // Facing a wall close up, pushing forward climbs along it
        Vector3 wish;
        // When a wall is within 0.75 × scale straight ahead, forward input blends the look
        // direction with the reverse of the climb direction.
        if (Physics.Raycast(MainCamera.instance.transform.position, data.lookDirection_Flat.normalized,
            0.75f * scale, HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap)))
        {
            wish = right * (input.x * 0.5f) + input.y * Vector3.Lerp(look, -climbDir, 0.3f).normalized;
        }
        else
        {
            wish = right * (input.x * 0.5f) + input.y * (look + climbDir);
        }

        const float handLength = 2.5f; // the arm's comfortable reach
        var pull = Vector3.zero;
        var lookUp = Vector3.Dot(look, Vector3.up);
        foreach (var hand in hands)
        {
            if (!hand.grabbing) continue;

            var offset = (hand.point - origin) / scale; // in unscaled metres
            var distance = offset.magnitude;
            // The first 1.2 m of the offset is slack; beyond it the pull grows with the extra
            // distance. Example: a hold 2 m away pulls 0.8 toward it.
            offset = distance <= 1.2f ? Vector3.zero : offset.normalized * (distance - 1.2f);

            // A stretched arm pulls hard, and lets go past twice its reach
            if (distance > handLength * 1.25f)
            {
                // Past 3.125 m (1.25 × 2.5) the pull is four times as strong, and past 5 m the
                // hand releases.
                offset *= 4f;
                if (distance > handLength * 2f)
                    view.RPC("RPCA_PeakleRelease", RpcTarget.All, (byte)hand.id);
            }

            pull += offset;
            // Each holding hand also adds a push along the contact normal.
            if (body.hitNormal != Vector3.zero)
                pull += body.hitNormal * 0.09f;

            // Looking up, forward input climbs at up to 0.02. Looking down, the input is blended
            // toward its opposite by how far down you look, so pulling back climbs while looking
            // straight down.
            var speed = lookUp >= 0f
                ? Mathf.Clamp(input.y * 0.015f, 0f, 0.02f)
                : Mathf.Clamp(Mathf.Lerp(input.y, -input.y, Mathf.Abs(lookUp)) * 0.015f, 0f, 0.02f);
            if (lookUp > 0.5f)
                speed *= 1f + climbModifier;
            // Slide-only surfaces stop the climb entirely; other surfaces scale it by their speed
            // multiplier.
            if (hand.surface != null)
                speed *= hand.surface.onlySlideDown ? 0f : Mathf.Max(hand.surface.speedMultiplier, 0f);

            velocity.x += climbDir.x * speed * dt;
            // Horizontal climb is added, while vertical speed is eased toward the climb, at a rate
            // that grows with hold time up to 2 s.
            velocity.y = Mathf.Lerp(velocity.y, speed * climbDir.y, dt * 8f * Mathf.Clamp(hand.holdTime, 0f, 2f));
            velocity.z += climbDir.z * speed * dt;

            // Sliding blends toward the fall along the surface
            if (hand.slide > 0f)
            {
                var fall = Vector3.ProjectOnPlane(Vector3.down, hand.normal).normalized * (hand.slide / WkBody.Metres);
                // Each step moves velocity a fraction dt × 10 of the way toward the slide's fall
                // along the surface.
                velocity = Vector3.Lerp(velocity, fall, dt * 10f);
            }
            // Holding still with no wish pins the body: vertical speed goes to zero and the rest
            // eases out.
            if (wish.magnitude < 0.05f && crouching)
            {
                velocity.y = 0f;
                velocity = Vector3.Lerp(velocity, Vector3.zero, dt * 5f);
            }
        }

        // One drag for both hands
        velocity += (wish * (0.85f * (1f + climbModifier)) + pull * 1.5f) * dt
                    * 0.15f;
        velocity = ApplyDrag(velocity, drag, dt);
        body.vel = velocity;
    }

    /// <summary>
    /// Quadratic drag opposite the motion, capped at half the speed per step so it never reverses
    /// the direction. Example: speed 0.1, drag 8 and dt 1 give 8 × 0.1² = 0.08, which is capped to
    /// 0.05.
    /// </summary>
    private static Vector3 ApplyDrag(Vector3 vel, float drag, float dt)
    {
        var resistance = -vel.normalized * (drag * vel.sqrMagnitude);
        return vel + Vector3.ClampMagnitude(resistance * dt, vel.magnitude / 2f);
    }

    // Mean velocity of the ragdoll's moving parts
    private Vector3 AverageVelocity()
    {
        // Kinematic parts are left out; the result is zero when no part moves.
        var sum = Vector3.zero;
        var count = 0;
        foreach (var part in character.refs.ragdoll.partList)
        {
            if (part.Rig.isKinematic) continue;
            sum += part.Rig.linearVelocity;
            count++;
        }
        return count <= 0 ? Vector3.zero : sum / count;
    }

    private void AddBodyVelocity(Vector3 delta)
    {
        // The same change is added to every non-kinematic part.
        foreach (var part in character.refs.ragdoll.partList)
            if (!part.Rig.isKinematic)
                part.Rig.linearVelocity += delta;
    }

    // ------------------------------------------------------------- hand items

    // Spawns and removes the hand items to match the inventory's hand slots
    internal void Reconcile()
    {
        // The timer restarts even when the call returns early, so Update retries after 0.25 s.
        reconcileTimer = 0.25f;
        // Skipped during the swap grace, while the hands already show swapped items the inventory
        // hasn't caught up with.
        if (Disabled || !view.IsMine || character.player == null || Time.time < swapGraceUntil)
            return;

        foreach (var hand in hands)
        {
            var slot = character.player.GetItemSlot(hand.HandSlot);
            var filled = slot != null && !slot.IsEmpty();
            // A hand waiting for its spawned item is left alone.
            if (hand.spawnPending) continue;

            // Compared by item id, so a slot holding the same kind of item keeps its spawned
            // instance.
            if (filled && (hand.item == null || hand.item.itemID != slot.prefab.itemID))
            {
                if (hand.item != null) DespawnHandItem(hand);
                SpawnHandItem(hand, slot);
                continue;
            }

            // is not null bypasses Unity's destroyed-object equality, so a destroyed item still
            // gets despawned and the hand cleared.
            if (!filled && hand.item is not null) DespawnHandItem(hand); // a destroyed one too (dropped, eaten)
        }

        // With nothing current, the left hand's item becomes current, or else the right's.
        if (ActiveHand == null && character.data.currentItem == null)
        {
            var first = hands[0].item != null ? hands[0] : hands[1].item != null ? hands[1] : null;
            if (first != null) SetActiveHand(first);
        }
    }

    private void SpawnHandItem(Hand hand, ItemSlot slot)
    {
        // Spawned at the hand's rig facing the look direction. The slot's data is then set on
        // every peer, and the hand is announced to all by view id.
        var position = character.GetBodypartRig(hand.Bodypart).position;
        var spawned = PhotonNetwork.Instantiate("0_Items/" + slot.GetPrefabName(), position,
            Quaternion.LookRotation(character.data.lookDirection), 0, null).GetComponent<PhotonView>();
        spawned.RPC("SetItemInstanceDataRPC", RpcTarget.All, slot.data);
        hand.spawnPending = true;
        view.RPC("RPCA_PeakleHandItem", RpcTarget.All, (byte)hand.id, spawned.ViewID);
    }

    private void DespawnHandItem(Hand hand)
    {
        var item = hand.item;
        view.RPC("RPCA_PeakleHandItem", RpcTarget.All, (byte)hand.id, -1);
        // The hand is emptied everywhere first; only the item's owner stashes and destroys it.
        if (item != null && item.photonView.IsMine)
        {
            item.OnStash();
            PhotonNetwork.Destroy(item.gameObject);
        }
    }

    // Makes the hand's item the current one, unless the current one is busy
    internal void SetActiveHand(Hand hand)
    {
        if (hand.item == null || character.data.currentItem == hand.item) return;

        var current = character.data.currentItem;
        // A current item in the middle of a use keeps its place, and the change is skipped without
        // notice.
        if (current != null && (current.progress > 0f || current.isUsingPrimary)) return;

        view.RPC("RPCA_PeakleSetActive", RpcTarget.All, (byte)hand.id);
    }

    // Moves the hand's item into its pocket, or back out of it
    private void TryPocket(Hand hand)
    {
        // A backpack can't be pocketed.
        if (hand.item is Backpack) return;

        var player = character.player;
        var handSlot = player.GetItemSlot(hand.HandSlot);
        var pocketSlot = player.GetItemSlot(hand.PocketSlot);

        // Hand to pocket when the pocket is free and the item is idle and pocketable; pocket to
        // hand when the hand is empty and not holding on.
        if (!handSlot.IsEmpty() && pocketSlot.IsEmpty())
        {
            if (hand.item != null && (hand.item.progress > 0f || !hand.item.UIData.canPocket)) return;
            view.RPC("RPCM_PeakleMoveSlots", RpcTarget.MasterClient, hand.HandSlot, hand.PocketSlot, false);
            return;
        }

        if (handSlot.IsEmpty() && !pocketSlot.IsEmpty() && !hand.grabbing)
            view.RPC("RPCM_PeakleMoveSlots", RpcTarget.MasterClient, hand.PocketSlot, hand.HandSlot, false);
    }

    /// <summary>
    /// Swaps only when some item is in hand, no spawn is pending, neither hand is holding on, and
    /// the current item isn't mid-use.
    /// </summary>
    private void TrySwapHands()
    {
        var left = hands[0];
        var right = hands[1];
        if ((left.item == null && right.item == null) || left.spawnPending || right.spawnPending ||
            left.grabbing || right.grabbing)
            return;

        var current = character.data.currentItem;
        if (current != null && (current.progress > 0f || current.isUsingPrimary)) return;

        // The items swap at once; the inventory catches up on the master client
        swapGraceUntil = Time.time + 1f;
        view.RPC("RPCA_PeakleSwapHands", RpcTarget.All);
        // Swap mode exchanges both slots, even when one of them is empty.
        view.RPC("RPCM_PeakleMoveSlots", RpcTarget.MasterClient, left.HandSlot, right.HandSlot, true);
    }

    private void SetPickupHand(int id)
    {
        pickupHand = id;
        if (!PhotonNetwork.IsMasterClient)
            view.RPC("RPCM_PeakleSetPickupHand", RpcTarget.MasterClient, (byte)id);
    }

    // Held items sit in the hands: moved as rigidbodies in the physics step, as transforms after animation
    private void PlaceHandItems(bool physicsStep)
    {
        var rotation = Quaternion.LookRotation(character.data.lookDirection, character.data.lookDirection_Up);
        foreach (var hand in hands)
        {
            var item = hand.item;
            if (item == null) continue;

            // An item that isn't kinematic is made carried again before being placed.
            if (!item.rig.isKinematic) MakeCarried(item);

            if (physicsStep)
            {
                if (hand.collidersOf != item)
                {
                    hand.collidersOf = item;
                    hand.colliders = item.GetComponentsInChildren<Collider>(true);
                }

                // Every enabled solid collider is switched off on each physics step; triggers are
                // left on.
                foreach (var collider in hand.colliders)
                    if (collider != null && collider.enabled && !collider.isTrigger)
                        collider.enabled = false;
            }

            var rig = character.GetBodypartRig(hand.Bodypart);
            // The grip point's offset, rotated with the look, is subtracted so the grip rather
            // than the origin sits at the hand. The physics step uses the rig's position; after
            // animation, the transform's position.
            var position = (physicsStep ? rig.position : rig.transform.position) - rotation * GripOffset(hand, item);
            if (physicsStep)
            {
                item.rig.MovePosition(position);
                item.rig.MoveRotation(rotation);
            }
            else
            {
                item.transform.SetPositionAndRotation(position, rotation);
            }
        }
    }

    // Where the item's grip point sits relative to its origin
    private static Vector3 GripOffset(Hand hand, Item item)
    {
        // Falls back to the right-hand grip child, then to the item's origin.
        var grip = item.transform.Find(hand.GripName) ?? item.transform.Find("Hand_R");
        // Scaled by the item's world scale, because the child's position is in local units.
        return grip != null ? Vector3.Scale(grip.localPosition, item.transform.lossyScale) : Vector3.zero;
    }

    // Where the hand goes to hold an item in its usual carried position
    internal Vector3 ItemGripTarget(Hand hand, Item item)
    {
        // The item's default carry position in the animation's look space, moved from the
        // animation hip to the physical hip and pushed ItemSideOffset to the hand's side.
        var data = character.data;
        var animated = character.refs.animationLookTransform.TransformPoint(item.defaultPos) +
                       data.lookDirection_Right * (hand.Side * Plugin.ItemSideOffset.Value);
        var position = character.refs.hip.Rig.position + (animated - character.refs.animationHipTransform.position);
        var rotation = Quaternion.LookRotation(data.lookDirection, data.lookDirection_Up);
        return position + rotation * GripOffset(hand, item);
    }

    /// <summary>
    /// The active hand while its item is in use, has progress, or the game is overriding IK;
    /// otherwise null.
    /// </summary>
    internal Hand UsingHand
    {
        get
        {
            var hand = ActiveHand;
            if (hand == null) return null;

            var item = hand.item;
            return item.isUsingPrimary || item.progress > 0f || character.data.overrideIKForSeconds > 0f ? hand : null;
        }
    }

    // While using, the hand moves from the carry position toward the mouth
    internal Vector3 UseTarget(Hand hand, Item item)
    {
        var grip = ItemGripTarget(hand, item);
        if (item.usingTimePrimary <= 0f) return grip;

        var data = character.data;
        var mouth = character.GetBodypart(BodypartType.Torso).Rig.position + data.lookDirection * 0.3f -
                    data.lookDirection_Up * 0.15f + data.lookDirection_Right * (hand.Side * 0.05f);
        // The hand reaches the mouth a third of the way into the use. Example: progress 0.2 gives
        // a smoothed blend of 0.648.
        var blend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(UseProgress(hand, item) * 3f));
        return Vector3.Lerp(grip, mouth, blend);
    }

    /// <summary>
    /// Hangs 0.3 to the hand's side, 0.45 below the centre, and slightly forward.
    /// </summary>
    internal Vector3 RestTarget(Hand hand)
    {
        var data = character.data;
        return character.Center + data.lookDirection_Right * (hand.Side * 0.3f) - Vector3.up * 0.45f +
               data.lookDirection_Flat.normalized * 0.05f;
    }

    internal Vector3 ReachTarget(Hand hand)
    {
        var data = character.data;
        return character.GetBodypart(BodypartType.Torso).Rig.position + data.lookDirection * 0.75f +
               data.lookDirection_Right * (hand.Side * 0.18f) - data.lookDirection_Up * 0.1f;
    }

    /// <summary>
    /// Made kinematic, with colliders set through the game's SetColliders and no interpolation,
    /// since it is moved every step.
    /// </summary>
    private static void MakeCarried(Item item)
    {
        item.SetKinematic(true);
        item.SetColliders(false, false, true);
        item.rig.interpolation = RigidbodyInterpolation.None;
    }

    // ------------------------------------------------------------------ RPCs

    [PunRPC]
    public void RPCA_PeakleGrab(byte id, Vector3 point, Vector3 normal, byte kind)
    {
        // A surface grab keeps whatever slide the owner sets after this call; other kinds start
        // without one. The anchor is set locally by the grabbing owner, not here.
        if (id >= hands.Length) return;
        var hand = hands[id];
        hand.kind = (HoldKind)kind;
        if (hand.kind != HoldKind.Surface)
            hand.slide = 0f;
        hand.grabbing = true;
        hand.point = point;
        hand.normal = normal;
        hand.holdTime = 0f;
    }

    [PunRPC]
    public void RPCA_PeakleReach(byte id, bool reaching)
    {
        if (id >= hands.Length) return;
        hands[id].reaching = reaching;
    }

    [PunRPC]
    public void RPCA_PeakleMoveHold(byte id, Vector3 point, Vector3 normal)
    {
        if (id >= hands.Length) return;
        var hand = hands[id];
        // A late move arriving after a release is ignored.
        if (!hand.grabbing) return;
        hand.point = point;
        hand.normal = normal;
    }

    [PunRPC]
    public void RPCA_PeakleRelease(byte id)
    {
        if (id >= hands.Length) return;
        ReleaseHand(hands[id]);
    }

    [PunRPC]
    public void RPCA_PeakleReleaseAll()
    {
        ReleaseHand(hands[0]);
        ReleaseHand(hands[1]);
    }

    [PunRPC]
    public void RPCA_PeakleGrabJump(Vector3 jump)
    {
        // Every peer releases both hands and starts the jump state, but only the owner sets the
        // body's velocity.
        ReleaseHand(hands[0]);
        ReleaseHand(hands[1]);

        var data = character.data;
        data.isJumping = true;
        data.sinceJump = 0f;
        data.sinceGrounded = 0f;
        landedOnWk = false;
        character.OnStartJump();
        character.OnJump();
        wkFlight = true;

        if (!view.IsMine) return;

        if (!body.Active) body.Enter(AverageVelocity());

        // Never downward, at least the jump's rise, plus its sideways push
        var velocity = body.vel;
        if (velocity.y < 0f) velocity.y = 0f;
        // Example: falling at -0.3 with a jump rise of 0.08 leaves 0.08; already rising at 0.1
        // keeps 0.1.
        velocity.y = Mathf.Max(velocity.y, jump.y);
        velocity.x += jump.x;
        velocity.z += jump.z;
        body.vel = velocity;
    }

    [PunRPC]
    public void RPCA_PeakleHandItem(byte id, int viewID)
    {
        // Runs on every peer. It clears the current item if it was the hand's old item, then
        // attaches the new view's item as held by this character; -1 just empties the hand.
        if (id >= hands.Length) return;
        var hand = hands[id];
        hand.spawnPending = false;

        var old = hand.item;
        if (old != null && character.data.currentItem == old)
            ClearCurrentItem();
        hand.item = null;

        if (viewID >= 0)
        {
            var pv = PhotonNetwork.GetPhotonView(viewID);
            var item = pv != null ? pv.GetComponent<Item>() : null;
            if (item != null)
            {
                hand.item = item;
                item.SetState(ItemState.Held, character);
                item.holderCharacter = character;
                MakeCarried(item);
                // An item that arrives while nothing is current becomes current.
                if (character.data.currentItem == null)
                    PointCurrentItemAt(hand);
            }
        }

        character.player?.itemsChangedAction?.Invoke(character.player.itemSlots);
    }

    [PunRPC]
    public void RPCA_PeakleSetActive(byte id)
    {
        if (id >= hands.Length) return;
        var hand = hands[id];
        if (hand.item != null && character.data.currentItem != hand.item)
            PointCurrentItemAt(hand);
    }

    [PunRPC]
    public void RPCA_PeakleSwapHands()
    {
        // Swaps only the item references. The current item then follows whichever hand now holds
        // it, or else falls to the left hand's item, then the right's.
        var left = hands[0];
        var right = hands[1];
        (left.item, right.item) = (right.item, left.item);

        var active = ActiveHand;
        if (active != null) PointCurrentItemAt(active);
        else if (character.data.currentItem != null) ClearCurrentItem();

        if (character.data.currentItem == null)
        {
            var first = left.item != null ? left : right.item != null ? right : null;
            if (first != null) PointCurrentItemAt(first);
        }
    }

    // The game's current item and selected slot follow the given hand
    private void PointCurrentItemAt(Hand hand)
    {
        // Points the game's selected and last-selected slots at this hand's slot and makes its
        // item current, then raises the game's change events.
        var items = character.refs.items;
        items.currentSelectedSlot = Zorro.Core.Optionable<byte>.Some(hand.HandSlot);
        items.lastSelectedSlot = items.currentSelectedSlot;
        character.data.currentItem = hand.item;
        hand.item.holderCharacter = character;
        character.player?.itemsChangedAction?.Invoke(character.player.itemSlots);
        items.onSlotEquipped?.Invoke();

        if (view.IsMine) LocalActiveHandChanged?.Invoke();
    }

    private void ClearCurrentItem()
    {
        character.data.currentItem = null;
        character.refs.items.currentSelectedSlot = Zorro.Core.Optionable<byte>.None;
    }

    [PunRPC]
    public void RPCM_PeakleSetPickupHand(byte id) => pickupHand = id;

    // Run on the master client: moves or swaps two of the player's inventory slots, then syncs the inventory
    [PunRPC]
    public void RPCM_PeakleMoveSlots(byte from, byte to, bool swap)
    {
        // Does nothing except on the master client; the requesting peer receives the result
        // through the inventory sync.
        if (!PhotonNetwork.IsMasterClient || character.player == null) return;

        var player = character.player;
        var fromSlot = player.GetItemSlot(from);
        var toSlot = player.GetItemSlot(to);
        if (fromSlot == null || toSlot == null) return;

        if (swap)
        {
            // Both sides are read before either is emptied, and an empty side stays empty after
            // the swap.
            var fromItem = fromSlot.IsEmpty() ? null : fromSlot.prefab;
            var fromData = fromSlot.data;
            var toItem = toSlot.IsEmpty() ? null : toSlot.prefab;
            var toData = toSlot.data;

            fromSlot.EmptyOut();
            toSlot.EmptyOut();
            if (toItem != null) fromSlot.SetItem(toItem, toData);
            if (fromItem != null) toSlot.SetItem(fromItem, fromData);
        }
        else
        {
            // A plain move needs a filled source and an empty target.
            if (fromSlot.IsEmpty() || !toSlot.IsEmpty()) return;

            // Only a backpack goes on your back, and the slot takes its type
            if (toSlot is BackpackSlot backpackSlot)
            {
                if (fromSlot.prefab is not Backpack backpack) return;
                backpackSlot.backpackType = backpack.backpackType;
            }

            var prefab = fromSlot.prefab;
            // A worn slot may have no prefab; the item is then looked up by name in the item
            // database.
            if (prefab == null && fromSlot is BackpackSlot wornSlot &&
                ItemDatabase.TryGetItem(wornSlot.GetPrefabName(), out var found))
                prefab = found;
            if (prefab == null) return;

            toSlot.SetItem(prefab, fromSlot.data);
            fromSlot.EmptyOut();
        }

        // The whole inventory goes to every other peer, not just the changed slots.
        var serialized = IBinarySerializable.ToManagedArray(new InventorySyncData(
            player.itemSlots, player.backpackSlot, player.tempFullSlot));
        player.photonView.RPC("SyncInventoryRPC", RpcTarget.Others, serialized, false);
        player.itemsChangedAction?.Invoke(player.itemSlots);

        // When the master also owns this character, it reconciles at once; OnInventorySynced does
        // the same on other peers.
        if (view.IsMine)
        {
            swapGraceUntil = 0f;
            Reconcile();
        }
    }

    internal void OnInventorySynced()
    {
        swapGraceUntil = 0f;
        Reconcile();
    }

    private void ReleaseHand(Hand hand)
    {
        // Does nothing unless the hand is grabbing. It adds 0.25 s to any remaining grab cooldown
        // and waits 0.17 s before grip regenerates in the air. anchor and kind are left as they
        // are for the next grab to overwrite.
        if (!hand.grabbing) return;

        hand.grabbing = false;
        hand.holdTime = 0f;
        hand.slide = 0f;
        hand.target = null;
        hand.targetPart = null;
        hand.grabWait = Mathf.Max(hand.grabWait, 0f) + 0.25f;
        hand.regenWait = 0.17f;
        hand.surface = null;
        hand.hazard = null;
    }
}

// Stand-in for the game's backpack classes (Backpack, BackpackVisuals, ItemBackpackVisuals, BackpackOnBackVisuals, CharacterBackpackHandler), written for this project's build.
using System;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

// A backpack item: on the ground its slots show their items; worn, it sits in the backpack slot with the same data.
public class Backpack : Item
{
    public BackpackSlot.BackpackType backpackType;
    public int slotCount = 4;
    private bool worn;

    public override void PrepareData(ItemInstanceData instanceData)
    {
        if (slotCount > 0) instanceData.GetOrAdd<BackpackData>(DataEntryKey.ItemSlots).EnsureSlots(slotCount);
        if (backpackType == BackpackSlot.BackpackType.Jetpack && !instanceData.HasData(DataEntryKey.JetpackFuel))
            instanceData.RegisterNewEntry<FloatItemData>(DataEntryKey.JetpackFuel).Value = 1f;
    }

    public override bool IsInteractible(Character interactor) => !worn && base.IsInteractible(interactor);

    // Vanilla: picked up like any item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Interact(Character interactor) => base.Interact(interactor);

    // Onto the interactor's back, when that slot is empty.
    public void Wear(Character interactor)
    {
        if (interactor != null && itemState == ItemState.Ground && !worn)
            photonView.RPC("RPCM_RequestWear", RpcTarget.MasterClient, interactor.photonView.ViewID);
    }

    [PunRPC]
    public void RPCM_RequestWear(int characterViewID)
    {
        var who = CharacterOf(characterViewID);
        var slot = who != null ? who.player.backpackSlot : null;
        if (slot == null || worn || itemState != ItemState.Ground || !slot.IsEmpty() || !ItemDatabase.TryGetItem(itemID, out var prefab)) return;
        worn = true;
        slot.backpackType = backpackType;
        slot.SetItem(prefab, data);
        who.player.SyncInventory(RpcTarget.All, true);
        Remove();
    }

    // The interactor's current item goes into that slot of this backpack.
    public void Stash(Character interactor, byte slot)
    {
        if (!data.TryGetDataEntry(DataEntryKey.ItemSlots, out BackpackData bag) || !CharacterBackpackHandler.StashCurrentItem(interactor, bag, slot, this)) return;
        photonView.RPC("SetItemInstanceDataRPC", RpcTarget.Others, data);
        GetComponent<ItemBackpackVisuals>()?.RefreshVisuals();
    }

    // Jetpack: the interactor's current item is used up as fuel, half a tank.
    public void AddFuel(Character interactor)
    {
        if (backpackType != BackpackSlot.BackpackType.Jetpack || !CharacterBackpackHandler.BurnCurrentItem(interactor, this)) return;
        var fuel = data.GetOrAdd<FloatItemData>(DataEntryKey.JetpackFuel);
        fuel.Value = Mathf.Clamp01(fuel.Value + 0.5f);
        photonView.RPC("SetItemInstanceDataRPC", RpcTarget.Others, data);
    }
}

// Shows a backpack's slot items at its slot transforms, as InBackpack copies that can be taken out.
public class BackpackVisuals : MonoBehaviour
{
    public Transform[] backpackSlots = Array.Empty<Transform>();
    protected Item[] spawnedItems = Array.Empty<Item>();

    protected virtual BackpackData GetBackpackData() => null;
    protected virtual void BeforeRefresh() { }
    protected virtual void SendBackpackData() { }

    public bool TryGetSpawnedItem(byte slot, out Item item) => (item = slot < spawnedItems.Length ? spawnedItems[slot] : null) != null;

    protected void Update()
    {
        BeforeRefresh();
        RefreshVisuals();
    }

    // Spawns or removes copies until every slot shows its item.
    public void RefreshVisuals()
    {
        var bag = GetBackpackData();
        if (spawnedItems.Length != backpackSlots.Length) Array.Resize(ref spawnedItems, backpackSlots.Length);
        for (var i = 0; i < spawnedItems.Length; i++)
        {
            var slot = bag != null && i < bag.itemSlots.Length ? bag.itemSlots[i] : null;
            var want = slot != null && !slot.IsEmpty() && backpackSlots[i] != null;
            var have = spawnedItems[i];
            if (have != null && want && have.itemID == slot.prefab.itemID && have.data == slot.data) continue;
            if (have != null) have.Remove();
            spawnedItems[i] = null;
            if (!want) continue;
            var at = backpackSlots[i];
            var copy = PhotonNetwork.Instantiate("0_Items/" + slot.GetPrefabName(), at.position, at.rotation).GetComponent<Item>();
            copy.SetItemInstanceDataRPC(slot.data);
            copy.SetState(ItemState.InBackpack);
            copy.transform.SetParent(at, true);
            (copy.inBackpack, copy.backpackSlotID, spawnedItems[i]) = (this, (byte)i, copy);
        }
    }

    // A copy was picked up: its slot empties and the backpack's data goes out.
    public void TakeOut(byte slot, Item copy)
    {
        if (slot < spawnedItems.Length && spawnedItems[slot] == copy) spawnedItems[slot] = null;
        var bag = GetBackpackData();
        if (bag == null || slot >= bag.itemSlots.Length) return;
        bag.itemSlots[slot].EmptyOut();
        SendBackpackData();
    }
}

public class ItemBackpackVisuals : BackpackVisuals
{
    private Backpack Pack => GetComponent<Backpack>();

    // Only a backpack lying on the ground shows its contents.
    protected override BackpackData GetBackpackData()
        => Pack != null && Pack.itemState == ItemState.Ground && Pack.data != null && Pack.data.TryGetDataEntry(DataEntryKey.ItemSlots, out BackpackData bag) ? bag : null;

    protected override void SendBackpackData() => Pack.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.Others, Pack.data);
}

// The backpack on a scout's back (built by CharacterBackpackHandler); its view shows while the backpack slot is filled.
public class BackpackOnBackVisuals : BackpackVisuals, IInteractible
{
    public Character character;
    public BackpackSlot.BackpackType backpackType;
    public int slotCount;
    public GameObject view;

    private BackpackSlot Slot => character != null && character.player != null ? character.player.backpackSlot : null;
    private bool Worn => Slot != null && !Slot.IsEmpty();

    protected override BackpackData GetBackpackData() => Worn && Slot.data != null && Slot.data.TryGetDataEntry(DataEntryKey.ItemSlots, out BackpackData bag) ? bag : null;
    protected override void SendBackpackData() => character.player.SyncInventory();

    protected override void BeforeRefresh()
    {
        var worn = Worn;
        if (worn && Slot.prefab is Backpack pack) (backpackType, slotCount) = (pack.backpackType, pack.slotCount);
        if (view != null && view.activeSelf != worn) view.SetActive(worn);
        foreach (var c in GetComponents<Collider>()) c.enabled = worn;
    }

    public void SetViewActive(bool active) => view?.SetActive(active);

    public bool IsInteractible(Character interactor) => Worn && interactor != null && interactor != character;

    // Vanilla: the interactor's current item goes into the first free slot.
    public void Interact(Character interactor)
    {
        var bag = GetBackpackData();
        var free = bag != null && IsInteractible(interactor) ? Array.FindIndex(bag.itemSlots, s => s.IsEmpty()) : -1;
        if (free >= 0) character.refs.backpackHandler.StashInBackpack(interactor, (byte)free);
    }

    public string GetInteractionText() => "stash";
    public string GetName() => Worn ? Slot.prefab.UIData.itemName : "Backpack";
}

// The backpack a scout wears: its visuals, stashing into it, the rocket and the jetpack.
public class CharacterBackpackHandler : MonoBehaviour
{
    public Character character;
    public BackpackOnBackVisuals activeBackpackVisuals;
    public bool rocketLit;        // stand-in: the rocket is burning
    public float rocketBurnLeft;  // stand-in: seconds it still pushes
    public float rocketLift = 14f, jetpackLift = 13f, jetpackBurnTime = 8f; // stand-in: m/s² upwards; seconds of a full tank

    protected void Awake() => character = GetComponent<Character>();

    // A trigger box behind the torso (for others' interaction), a view with a renderer and four slot openings.
    protected void Start()
    {
        var torso = character.GetBodypart(BodypartType.Torso);
        var go = new GameObject("BackpackOnBack") { layer = 8 };
        go.transform.SetParent(torso != null ? torso.transform : transform, false);
        go.transform.localPosition = new Vector3(0f, 0f, -0.3f);
        var box = go.AddComponent<BoxCollider>();
        (box.size, box.isTrigger, box.enabled) = (new Vector3(0.45f, 0.55f, 0.3f), true, false);
        var view = ItemDatabase.Child("View", go.transform, Vector3.zero).gameObject;
        view.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, new Vector3(0.4f, 0.5f, 0.25f));
        view.SetActive(false);
        activeBackpackVisuals = go.AddComponent<BackpackOnBackVisuals>();
        (activeBackpackVisuals.character, activeBackpackVisuals.view) = (character, view);
        activeBackpackVisuals.backpackSlots = ItemDatabase.Slots(go.transform, 4);
    }

    private BackpackSlot Worn(BackpackSlot.BackpackType type)
    {
        var slot = character.player != null ? character.player.backpackSlot : null;
        return slot != null && slot.prefab is Backpack pack && pack.backpackType == type ? slot : null;
    }

    public void LightRocket(float burnTime)
    {
        if (!rocketLit && Worn(BackpackSlot.BackpackType.Rocket) != null) character.photonView.RPC("RPCA_LightRocket", RpcTarget.All, burnTime);
    }

    [PunRPC]
    public void RPCA_LightRocket(float burnTime) => (rocketLit, rocketBurnLeft) = (true, burnTime);

    public void AddFuelToJetpack(Character interactor, float amount)
    {
        var slot = Worn(BackpackSlot.BackpackType.Jetpack);
        if (slot == null || !BurnCurrentItem(interactor, null)) return;
        var fuel = slot.data.GetOrAdd<FloatItemData>(DataEntryKey.JetpackFuel);
        fuel.Value = Mathf.Clamp01(fuel.Value + amount / 100f); // amount in percent of a tank
        character.player.SyncInventory();
    }

    public void StashInBackpack(Character interactor, byte slot)
    {
        var pack = character.player.backpackSlot;
        if (pack.IsEmpty() || !pack.data.TryGetDataEntry(DataEntryKey.ItemSlots, out BackpackData bag) || !StashCurrentItem(interactor, bag, slot, null)) return;
        character.player.SyncInventory();
        activeBackpackVisuals?.RefreshVisuals();
    }

    // The interactor's current item moves into the bag slot (its prefab and data); the interactor's slot empties and the held copy goes.
    internal static bool StashCurrentItem(Character interactor, BackpackData bag, byte slot, Item bagItem)
    {
        var item = interactor != null ? interactor.data.currentItem : null;
        if (item == null || item == bagItem || !item.UIData.canBackpack || item.progress > 0f || bag == null || slot >= bag.itemSlots.Length ||
            !bag.itemSlots[slot].IsEmpty() || !ItemDatabase.TryGetItem(item.itemID, out var prefab)) return false;
        bag.itemSlots[slot].SetItem(prefab, item.data);
        interactor.player.EmptySlot(interactor.refs.items.currentSelectedSlot, true);
        interactor.data.currentItem = null;
        item.OnStash();
        item.Remove();
        return true;
    }

    // The interactor's current item is used up (as fuel).
    internal static bool BurnCurrentItem(Character interactor, Item fuelFor)
    {
        var item = interactor != null ? interactor.data.currentItem : null;
        if (item == null || item == fuelFor || !item.UIData.canDrop) return false;
        item.Consume();
        return true;
    }

    protected void FixedUpdate()
    {
        if (character == null || character.player == null) return;
        if (rocketLit)
        {
            // The burning rocket lifts its wearer (every body is simulated in this process); burnt out, it is spent.
            character.AddForce(Vector3.up * rocketLift); // an acceleration over this step
            if ((rocketBurnLeft -= Time.fixedDeltaTime) > 0f) return;
            rocketLit = false;
            if (!PhotonNetwork.IsMasterClient || Worn(BackpackSlot.BackpackType.Rocket) == null) return;
            character.player.backpackSlot.EmptyOut();
            character.player.SyncInventory();
            return;
        }
        // Jetpack: holding jump in the air burns fuel for lift.
        var jet = character.IsLocal && !character.data.isGrounded && character.input.jumpIsPressed ? Worn(BackpackSlot.BackpackType.Jetpack) : null;
        var fuel = jet?.data.GetOrAdd<FloatItemData>(DataEntryKey.JetpackFuel);
        if (fuel == null || fuel.Value <= 0f) return;
        fuel.Value = Mathf.Max(0f, fuel.Value - Time.fixedDeltaTime / jetpackBurnTime);
        character.AddForce(Vector3.up * jetpackLift);
    }
}

// Stand-in for the game's item classes (Item, ItemUIData, ItemState, ItemInstanceData and its data entries, ItemAction and the actions, ClimbingSpikeComponent, ItemCooking, Guidebook) and a stand-in ItemDatabase, written for this project's build.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

public enum ItemState { Ground, Held, InBackpack }

[Serializable]
public class ItemUIData { public string itemName; public bool canDrop = true, canPocket = true, canBackpack = true; public Texture2D icon; public Texture2D GetIcon() => icon; }

public enum DataEntryKey : byte { ItemSlots, CurrentCharge, JetpackFuel, Cooking, FlareActive }

// One piece of per-item data; it writes itself so the inventory sync can carry it.
public abstract class DataEntryValue
{
    public abstract void Write(BinaryWriter w);
    public abstract void Read(BinaryReader r);
    // A byte per concrete type, so the reader can rebuild it.
    internal byte Tag => this switch { IntItemData => 0, FloatItemData => 1, BackpackData => 2, _ => throw new InvalidOperationException(GetType().Name) };
    internal static DataEntryValue Make(byte tag) => tag switch
    {
        0 => new IntItemData(), 1 => new FloatItemData(), 2 => new BackpackData(), _ => throw new InvalidDataException($"item data tag {tag}")
    };
}

public class IntItemData : DataEntryValue { public int Value; public override void Write(BinaryWriter w) => w.Write(Value); public override void Read(BinaryReader r) => Value = r.ReadInt32(); }
public class FloatItemData : DataEntryValue { public float Value; public override void Write(BinaryWriter w) => w.Write(Value); public override void Read(BinaryReader r) => Value = r.ReadSingle(); }

// The slots inside a backpack; they travel with the backpack's own data.
public class BackpackData : DataEntryValue
{
    public ItemSlot[] itemSlots = Array.Empty<ItemSlot>();

    // Resizes to count slots, keeping the existing ones.
    public void EnsureSlots(int count)
    {
        var old = itemSlots;
        if (old.Length != count) itemSlots = Enumerable.Range(0, count).Select(i => i < old.Length ? old[i] : new ItemSlot((byte)i)).ToArray();
    }

    public override void Write(BinaryWriter w) { w.Write((byte)itemSlots.Length); foreach (var slot in itemSlots) slot.Write(w); }
    public override void Read(BinaryReader r) { EnsureSlots(r.ReadByte()); foreach (var slot in itemSlots) slot.Read(r); }
}

public class ItemInstanceData
{
    // One data object per item in this process: reading a known guid back updates that object in place, so the
    // slot, the held copy and the backpack contents that share it stay one.
    private static readonly Dictionary<Guid, WeakReference<ItemInstanceData>> known = new();

    public Guid guid;
    public Dictionary<DataEntryKey, DataEntryValue> entries = new();

    public ItemInstanceData() : this(Guid.NewGuid()) { }

    public ItemInstanceData(Guid guid) => known[this.guid = guid] = new WeakReference<ItemInstanceData>(this);

    public bool HasData(DataEntryKey key) => entries.ContainsKey(key);

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        value = entries.TryGetValue(key, out var found) ? found as T : null;
        return value != null;
    }

    public T RegisterNewEntry<T>(DataEntryKey key) where T : DataEntryValue, new() => (T)(entries[key] = new T());

    // stand-in: the entry, registered when missing.
    public T GetOrAdd<T>(DataEntryKey key) where T : DataEntryValue, new() => TryGetDataEntry(key, out T v) ? v : RegisterNewEntry<T>(key);

    public void Write(BinaryWriter w)
    {
        w.Write(guid.ToByteArray());
        w.Write((byte)entries.Count);
        foreach (var (key, value) in entries)
        {
            w.Write((byte)key);
            w.Write(value.Tag);
            value.Write(w);
        }
    }

    public static ItemInstanceData Read(BinaryReader r)
    {
        var guid = new Guid(r.ReadBytes(16));
        var data = known.TryGetValue(guid, out var weak) && weak.TryGetTarget(out var found) ? found : new ItemInstanceData(guid);
        var seen = new HashSet<DataEntryKey>();
        for (int i = 0, n = r.ReadByte(); i < n; i++)
        {
            var key = (DataEntryKey)r.ReadByte();
            var tag = r.ReadByte();
            if (!data.entries.TryGetValue(key, out var value) || value.Tag != tag) data.entries[key] = value = DataEntryValue.Make(tag);
            value.Read(r);
            seen.Add(key);
        }
        foreach (var key in data.entries.Keys.Where(k => !seen.Contains(k)).ToList()) data.entries.Remove(key);
        return data;
    }
}

public class Item : MonoBehaviour, IInteractible
{
    public ushort itemID;
    public ItemUIData UIData = new();
    public float usingTimePrimary = 1f;
    public bool canUseOnFriend;
    public int CarryWeight = 1;
    public Vector3 defaultPos = new(0.25f, -0.25f, 0.45f), centerOfMass;
    public float progress;
    public bool isUsingPrimary, finishedCast;
    public bool isUsingSecondary; // stand-in: feeding a friend is under way
    public Character holderCharacter;
    public ItemState itemState;
    public ItemInstanceData data;
    public ItemCooking cooking;
    public Rigidbody rig;
    public PhotonView photonView;
    public Action OnScrollBackwardPressed, OnScrollForwardPressed, OnScrollBackwardHeld, OnScrollForwardHeld;
    public BackpackVisuals inBackpack; // stand-in: the backpack whose slot this copy shows
    public byte backpackSlotID;        // stand-in: that slot
    private Character feedTarget;
    private bool removed;

    protected void Awake()
    {
        rig = GetComponent<Rigidbody>();
        photonView = GetComponent<PhotonView>();
        cooking = GetComponent<ItemCooking>();
        data = new ItemInstanceData(); // its own until a slot's data arrives
        PrepareData(data);
    }

    // Fills the entries this kind of item needs (a backpack's slots, a jetpack's fuel); also called on prefabs.
    public virtual void PrepareData(ItemInstanceData instanceData) { }

    [PunRPC]
    public void SetItemInstanceDataRPC(ItemInstanceData data)
    {
        this.data = data ?? new ItemInstanceData();
        PrepareData(this.data);
        if (cooking != null) cooking.timesCooked = ItemCooking.TimesCooked(this.data);
    }

    public void SetState(ItemState state, Character holder = null)
    {
        itemState = state;
        holderCharacter = state == ItemState.Held ? holder : null;
        if (state != ItemState.InBackpack) inBackpack = null;
        if (state == ItemState.Ground && transform.parent != null) transform.SetParent(null, true);
        SetKinematic(state != ItemState.Ground);
        SetColliders(state != ItemState.Held, state == ItemState.Ground);
        // In a backpack it is a target for the interaction, never an obstacle.
        if (state == ItemState.InBackpack) foreach (var c in OwnColliders()) c.isTrigger = true;
    }

    public void SetKinematic(bool kinematic)
    {
        if (rig != null && kinematic) rig.linearVelocity = rig.angularVelocity = Vector3.zero;
        if (rig != null) rig.isKinematic = kinematic;
    }

    // enabled: on or off; forceNonTrigger: solid again; ignoreTriggers: trigger colliders are left alone.
    public void SetColliders(bool enabled, bool forceNonTrigger = false, bool ignoreTriggers = false)
    {
        foreach (var c in OwnColliders())
        {
            if (ignoreTriggers && c.isTrigger) continue;
            c.enabled = enabled;
            if (forceNonTrigger) c.isTrigger = false;
        }
    }

    // Not those of items shown inside this one (a backpack's contents).
    private IEnumerable<Collider> OwnColliders() => GetComponentsInChildren<Collider>(true).Where(c => c.GetComponentInParent<Item>(true) == this);

    public virtual bool CanUsePrimary() => itemState == ItemState.Held && GetComponents<ItemAction>().Any(a => a.CanRun());

    public void StartUsePrimary()
    {
        if (isUsingPrimary || !CanUsePrimary()) return;
        (isUsingPrimary, finishedCast, progress) = (true, false, 0f);
        if (usingTimePrimary <= 0f) FinishCast();
    }

    public void ContinueUsePrimary()
    {
        if (isUsingPrimary && !finishedCast && (progress += Time.deltaTime / usingTimePrimary) >= 1f) FinishCast();
    }

    public void CancelUsePrimary() => (isUsingPrimary, finishedCast, progress) = (false, false, 0f);

    private void FinishCast()
    {
        (isUsingPrimary, finishedCast, progress) = (false, true, 0f);
        RunActions();
    }

    protected virtual void RunActions()
    {
        foreach (var action in GetComponents<ItemAction>())
            if (action.CanRun()) action.RunAction();
    }

    // The game's consume: the holder's current slot empties when this is the current item, and the item goes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Consume()
    {
        var holder = holderCharacter;
        if (holder != null && holder.data.currentItem == this)
        {
            holder.player.EmptySlot(holder.refs.items.currentSelectedSlot, true);
            holder.data.currentItem = null;
        }
        OnStash();
        Remove();
    }

    // stand-in: gone from the world, for everyone.
    public void Remove() { removed = true; PhotonNetwork.Destroy(gameObject); }

    public void OnStash()
    {
        (isUsingPrimary, finishedCast, progress, isUsingSecondary) = (false, false, 0f, false);
        if (cooking != null) cooking.CancelCookingVisuals();
    }

    protected void Update()
    {
        if (itemState != ItemState.Held || holderCharacter == null) return;
        // Carried in the holder's right hand (a later LateUpdate may place it more exactly).
        var hand = holderCharacter.GetBodypart(BodypartType.Hand_R);
        var look = holderCharacter.data.lookDirection;
        var rot = look.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(look) : holderCharacter.transform.rotation;
        var grip = transform.Find("Hand_R");
        if (hand != null) transform.SetPositionAndRotation(hand.transform.position - rot * (grip != null ? grip.localPosition : Vector3.zero), rot);
        if (holderCharacter.IsLocal && holderCharacter.data.currentItem == this) HolderInput(holderCharacter.input);
    }

    private void HolderInput(CharacterInput input)
    {
        if (input.scrollForwardWasPressed) OnScrollForwardPressed?.Invoke();
        if (input.scrollBackwardWasPressed) OnScrollBackwardPressed?.Invoke();
        if (input.scrollForwardIsPressed) OnScrollForwardHeld?.Invoke();
        if (input.scrollBackwardIsPressed) OnScrollBackwardHeld?.Invoke();

        // Primary use: progress while held; released early, it cancels.
        if (input.usePrimaryWasPressed) StartUsePrimary();
        if (isUsingPrimary && !input.usePrimaryIsPressed) CancelUsePrimary();
        else if (isUsingPrimary) ContinueUsePrimary();
        else if (finishedCast && !input.usePrimaryIsPressed) finishedCast = false;
        if (removed) return;

        // Secondary use on the friend the interaction points at: feeding, over the eating time.
        var interaction = Interaction.instance;
        var friend = interaction != null && interaction.hasValidTargetCharacter ? interaction.bestCharacter : null;
        if (input.useSecondaryWasPressed && canUseOnFriend && friend != null && !isUsingPrimary) (feedTarget, isUsingSecondary, progress) = (friend, true, 0f);
        if (!isUsingSecondary) return;
        var going = input.useSecondaryIsPressed && friend == feedTarget;
        if (going && (progress += Time.deltaTime / Mathf.Max(usingTimePrimary, 0.01f)) < 1f) return;
        (isUsingSecondary, progress) = (false, 0f);
        if (!going) return;
        var food = GetComponent<Action_Consume>();
        feedTarget.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, food != null ? food.hungerAmount : 0.1f);
        Consume();
    }

    // Pickup goes through the master client's inventory.
    public virtual bool IsInteractible(Character interactor) => itemState != ItemState.Held && !removed;

    public virtual void Interact(Character interactor)
    {
        if (interactor != null && IsInteractible(interactor))
            photonView.RPC("RPCM_RequestPickup", RpcTarget.MasterClient, interactor.photonView.ViewID);
    }

    [PunRPC]
    public void RPCM_RequestPickup(int characterViewID)
    {
        var who = CharacterOf(characterViewID);
        if (who == null || removed || itemState == ItemState.Held || !who.player.AddItem(itemID, data, out _)) return;
        if (inBackpack != null) inBackpack.TakeOut(backpackSlotID, this);
        who.player.SyncInventory(RpcTarget.All, true);
        Remove();
    }

    internal static Character CharacterOf(int viewID)
    {
        var view = PhotonView.Find(viewID);
        var who = view != null ? view.GetComponent<Character>() : null;
        return who != null && who.player != null ? who : null;
    }

    public string GetInteractionText() => "pick up";
    public string GetName() => GetItemName(data);

    public string GetItemName(ItemInstanceData data = null)
    {
        var name = UIData.itemName ?? gameObject.name;
        return ItemCooking.TimesCooked(data ?? this.data) switch { 0 => name, 1 => "Cooked " + name, 2 => "Well-Done " + name, _ => "Burnt " + name };
    }

    public static bool TryGetItemFromCollider(Collider collider, ref Item item) => (item = collider != null ? collider.GetComponentInParent<Item>() : null) != null;
}

// An effect that runs when an item's primary use finishes.
public class ItemAction : MonoBehaviour
{
    private Item owner;
    public Item item => owner != null ? owner : owner = GetComponent<Item>();
    public virtual bool CanRun() => true;
    public virtual void RunAction() { }
}

public class Action_Consume : ItemAction
{
    public float hungerAmount = 0.2f;

    public override void RunAction()
    {
        var holder = item.holderCharacter;
        if (holder != null) holder.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, hungerAmount);
        item.Consume();
    }
}

// Eaten; in the game what is left (a core, a peel) then drops where it was held.
public class Action_ConsumeAndSpawn : Action_Consume { }

// A flare lights once; the lit state is in the item's data so it survives stashing.
public class Action_Flare : ItemAction
{
    public bool lit => item != null && item.data != null && item.data.TryGetDataEntry(DataEntryKey.FlareActive, out IntItemData v) && v.Value > 0;
    public override bool CanRun() => !lit;

    public override void RunAction()
    {
        item.data.GetOrAdd<IntItemData>(DataEntryKey.FlareActive).Value = 1;
        item.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.Others, item.data);
    }
}

// A spike hammered into the wall in front of the holder becomes a climb handle.
public class ClimbingSpikeComponent : ItemAction
{
    public float reach = 3f;

    public override void RunAction()
    {
        var holder = item.holderCharacter;
        if (holder == null) return;
        var from = MainCamera.instance != null ? MainCamera.instance.transform.position : holder.Center;
        var hit = HelperFunctions.LineCheck(from, from + holder.data.lookDirection * reach, HelperFunctions.LayerType.TerrainMap);
        if (hit.transform == null) return;
        var handle = new GameObject("ClimbHandle");
        handle.transform.SetPositionAndRotation(hit.point + hit.normal * 0.05f, Quaternion.LookRotation(hit.normal));
        handle.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.1f, 0.3f);
        handle.AddComponent<ClimbHandle>();
        item.Consume();
    }
}

public class ItemCooking : MonoBehaviour
{
    public bool canBeCooked = true;
    public int timesCooked;

    public void StartCookingVisuals() { }
    public void CancelCookingVisuals() { }

    // Once more over the fire, written into the item's data (which its slot shares).
    public void FinishCooking()
    {
        var item = GetComponent<Item>();
        timesCooked = TimesCooked(item.data) + 1;
        item.data.GetOrAdd<IntItemData>(DataEntryKey.Cooking).Value = timesCooked;
        item.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.Others, item.data);
    }

    public static int TimesCooked(ItemInstanceData data) => data != null && data.TryGetDataEntry(DataEntryKey.Cooking, out IntItemData v) ? v.Value : 0;

    public static Color GetCookColor(int timesCooked) => timesCooked switch
    {
        <= 0 => Color.white, 1 => new Color(1f, 0.8f, 0.55f), 2 => new Color(0.7f, 0.45f, 0.25f), _ => new Color(0.2f, 0.15f, 0.1f)
    };
}

// Opened and closed with the primary use.
public class Guidebook : Item
{
    public bool isOpen;
    public Transform bookTransform;

    public override bool CanUsePrimary() => itemState == ItemState.Held;
    protected override void RunActions() => isOpen = !isOpen;
}

// stand-in: the game's item prefabs: inactive templates, spawnable through PhotonNetwork as "0_Items/<name>".
public static class ItemDatabase
{
    private static readonly Dictionary<string, Item> byName = new();
    private static readonly Dictionary<ushort, Item> byId = new();

    public static void Register(Item prefab)
    {
        byName[prefab.gameObject.name] = byId[prefab.itemID] = prefab;
        PhotonNetwork.RegisterPrefab("0_Items/" + prefab.gameObject.name, prefab.gameObject);
    }

    public static bool TryGetItem(string name, out Item item) => Find(byName, name ?? "", out item);
    public static bool TryGetItem(ushort itemID, out Item item) => Find(byId, itemID, out item);

    private static bool Find<K>(Dictionary<K, Item> table, K key, out Item item)
    {
        EnsureDefaults();
        return table.TryGetValue(key, out item) && item != null;
    }

    // The example's items, built on first use (again if their templates were destroyed).
    public static void EnsureDefaults()
    {
        if (byName.TryGetValue("Apple", out var apple) && apple != null) return;
        Food("Apple", 1, 0.2f, true);
        Food("Granola Bar", 2, 0.35f, false);
        Create<Item>("Flare", 3, new Vector3(0.05f, 0.05f, 0.3f)).gameObject.AddComponent<Action_Flare>();
        var spike = Create<Item>("Climbing Spike", 4, new Vector3(0.04f, 0.04f, 0.25f));
        spike.usingTimePrimary = 0.3f;
        spike.gameObject.AddComponent<ClimbingSpikeComponent>();
        Backpack("Backpack", 5, BackpackSlot.BackpackType.Backpack, 4);
        Backpack("Rocket Backpack", 6, BackpackSlot.BackpackType.Rocket, 0);
        Backpack("Jetpack", 7, BackpackSlot.BackpackType.Jetpack, 0);
        var book = Create<Guidebook>("Guidebook", 8, new Vector3(0.2f, 0.03f, 0.25f));
        book.usingTimePrimary = 0f;
        book.bookTransform = Child("Book", book.transform, Vector3.zero);
    }

    // An inactive template: a view, a rigidbody, a box collider on the Item layer, hand grip points.
    public static T Create<T>(string name, ushort id, Vector3 size, int weight = 1) where T : Item
    {
        var go = new GameObject(name) { layer = 9 };
        go.SetActive(false);
        Object.MarkAsPrefab(go);
        go.AddComponent<PhotonView>();
        go.AddComponent<Rigidbody>().mass = 1f;
        go.AddComponent<BoxCollider>().size = size;
        Child("Hand_R", go.transform, new Vector3(size.x * 0.5f, 0f, 0f));
        Child("Hand_L", go.transform, new Vector3(-size.x * 0.5f, 0f, 0f));
        var item = go.AddComponent<T>();
        item.itemID = id;
        item.CarryWeight = weight;
        item.UIData = new ItemUIData { itemName = name, icon = new Texture2D(64, 64) { name = name } };
        Register(item);
        return item;
    }

    public static Item Food(string name, ushort id, float hunger, bool cookable)
    {
        var item = Create<Item>(name, id, new Vector3(0.1f, 0.1f, 0.1f));
        item.canUseOnFriend = true;
        item.gameObject.AddComponent<Action_Consume>().hungerAmount = hunger;
        if (cookable) item.gameObject.AddComponent<ItemCooking>();
        return item;
    }

    public static Backpack Backpack(string name, ushort id, BackpackSlot.BackpackType type, int slots)
    {
        var pack = Create<Backpack>(name, id, new Vector3(0.4f, 0.5f, 0.25f), 2);
        (pack.backpackType, pack.slotCount) = (type, slots);
        pack.UIData.canPocket = pack.UIData.canBackpack = false;
        if (slots > 0) pack.gameObject.AddComponent<ItemBackpackVisuals>().backpackSlots = Slots(pack.transform, slots);
        return pack;
    }

    // stand-in: a copy of the named item lying on the ground.
    public static Item Spawn(string name, Vector3 position, Quaternion? rotation = null)
    {
        if (!TryGetItem(name, out _)) throw new ArgumentException($"ItemDatabase: no item '{name}'");
        var item = PhotonNetwork.Instantiate("0_Items/" + name, position, rotation ?? Quaternion.identity).GetComponent<Item>();
        item.SetState(ItemState.Ground);
        return item;
    }

    internal static Transform Child(string name, Transform parent, Vector3 local)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = local;
        return t;
    }

    // A backpack's slot openings on its top, in pairs.
    internal static Transform[] Slots(Transform parent, int count)
        => Enumerable.Range(0, count).Select(i => Child("Slot " + i, parent, new Vector3(i % 2 == 0 ? -0.12f : 0.12f, 0.28f, i < 2 ? 0.05f : -0.05f))).ToArray();
}

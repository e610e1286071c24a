// Stand-in for the game's inventory classes (Player, ItemSlot, BackpackSlot, InventorySyncData, CharacterItems), written for this project's build.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    public ItemSlot(byte slotID) => itemSlotID = slotID;
    public bool IsEmpty() => prefab == null;
    public void SetItem(Item prefab, ItemInstanceData data) => (this.prefab, this.data) = (prefab, data ?? new ItemInstanceData());
    public void EmptyOut() => (prefab, data) = (null, null);
    public string GetPrefabName() => prefab != null ? prefab.gameObject.name : "";
    public override string ToString() => $"slot {itemSlotID}: {(IsEmpty() ? "empty" : GetPrefabName())}";

    // The prefab by name, then its data; an empty slot is an empty name.
    public virtual void Write(BinaryWriter w)
    {
        w.Write(GetPrefabName());
        if (!IsEmpty()) (data ?? new ItemInstanceData()).Write(w);
    }

    public virtual void Read(BinaryReader r)
    {
        var name = r.ReadString();
        var read = name.Length > 0 ? ItemInstanceData.Read(r) : null;
        if (read != null && ItemDatabase.TryGetItem(name, out var found)) SetItem(found, read);
        else EmptyOut();
    }

    // stand-in: takes another slot's content; true when it differed.
    public virtual bool CopyFrom(ItemSlot other)
    {
        var changed = prefab != other.prefab || data != other.data;
        (prefab, data) = (other.prefab, other.data);
        return changed;
    }
}

public class BackpackSlot : ItemSlot
{
    public enum BackpackType { Backpack, Rocket, Jetpack }
    public BackpackType backpackType;

    public BackpackSlot(byte slotID) : base(slotID) { }
    public override void Write(BinaryWriter w) { w.Write((byte)backpackType); base.Write(w); }
    public override void Read(BinaryReader r) { backpackType = (BackpackType)r.ReadByte(); base.Read(r); }

    public override bool CopyFrom(ItemSlot other)
    {
        if (other is BackpackSlot b) backpackType = b.backpackType;
        return base.CopyFrom(other);
    }
}

// One player's whole inventory as bytes: slots 0-2, the backpack slot and the temporary slot.
public class InventorySyncData : IBinarySerializable
{
    public ItemSlot[] itemSlots = Array.Empty<ItemSlot>();
    public BackpackSlot backpackSlot = new(3);
    public ItemSlot tempFullSlot = new(250);

    public InventorySyncData() { }
    public InventorySyncData(ItemSlot[] slots, BackpackSlot backpack, ItemSlot temp) => (itemSlots, backpackSlot, tempFullSlot) = (slots, backpack, temp);

    public void Serialize(BinaryWriter writer)
    {
        writer.Write((byte)itemSlots.Length);
        foreach (var slot in itemSlots) slot.Write(writer);
        backpackSlot.Write(writer);
        tempFullSlot.Write(writer);
    }

    public void Deserialize(BinaryReader reader)
    {
        itemSlots = new ItemSlot[reader.ReadByte()];
        for (var i = 0; i < itemSlots.Length; i++) (itemSlots[i] = new ItemSlot((byte)i)).Read(reader);
        backpackSlot.Read(reader);
        tempFullSlot.Read(reader);
    }

    // stand-in: puts the received slots into the player's; true when any changed.
    public bool ApplyTo(Player player)
    {
        var changed = player.backpackSlot.CopyFrom(backpackSlot) | player.tempFullSlot.CopyFrom(tempFullSlot);
        for (var i = 0; i < Math.Min(itemSlots.Length, player.itemSlots.Length); i++) changed |= player.itemSlots[i].CopyFrom(itemSlots[i]);
        return changed;
    }
}

// A scout's inventory, on the character object: slots 0-2, backpack slot 3 and temporary slot 250.
public class Player : MonoBehaviour
{
    public Character character;
    public PhotonView photonView;
    public ItemSlot[] itemSlots = { new(0), new(1), new(2) };
    public ItemSlot tempFullSlot = new(250);
    public BackpackSlot backpackSlot = new(3);
    public Action<ItemSlot[]> itemsChangedAction;

    protected void Awake()
    {
        character = GetComponent<Character>();
        photonView = GetComponent<PhotonView>();
        // Own slot objects (a copied component would share them).
        (itemSlots, tempFullSlot, backpackSlot) = (new[] { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) }, new ItemSlot(250), new BackpackSlot(3));
    }

    public ItemSlot GetItemSlot(byte slotID) => slotID switch { < 3 => itemSlots[slotID], 3 => backpackSlot, 250 => tempFullSlot, _ => null };

    // On the master client: the first empty of slots 0-2, or the backpack slot for a backpack while it is empty.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ushort itemID, ItemInstanceData instanceData, out ItemSlot slot)
    {
        slot = null;
        if (!ItemDatabase.TryGetItem(itemID, out var prefab)) return false;
        if (prefab is Backpack pack && backpackSlot.IsEmpty()) (slot, backpackSlot.backpackType) = (backpackSlot, pack.backpackType);
        else slot = Array.Find(itemSlots, s => s.IsEmpty());
        if (slot == null) return false;
        var data = instanceData ?? new ItemInstanceData();
        prefab.PrepareData(data);
        slot.SetItem(prefab, data);
        return true;
    }

    public void EmptySlot(Optionable<byte> slot, bool sync)
    {
        var s = slot.IsSome ? GetItemSlot(slot.Value) : null;
        if (s == null) return;
        s.EmptyOut();
        if (sync) SyncInventory();
        else itemsChangedAction?.Invoke(itemSlots);
    }

    // stand-in: sends this inventory; with Others the change is already here, so only the local listeners hear of it.
    public void SyncInventory(RpcTarget target = RpcTarget.Others, bool forceSync = false)
    {
        var bytes = IBinarySerializable.ToManagedArray(new InventorySyncData(itemSlots, backpackSlot, tempFullSlot));
        photonView.RPC("SyncInventoryRPC", target, bytes, forceSync);
        if (target is RpcTarget.Others or RpcTarget.MasterClient) itemsChangedAction?.Invoke(itemSlots);
    }

    // Applies a sent inventory; listeners hear of it when something changed, or always with forceSync.
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncInventoryRPC(byte[] data, bool forceSync)
    {
        if (IBinarySerializable.FromManagedArray<InventorySyncData>(data).ApplyTo(this) || forceSync) itemsChangedAction?.Invoke(itemSlots);
    }
}

// What a scout holds, equips and drops.
public class CharacterItems : MonoBehaviour
{
    public Character character;
    public PhotonView photonView;
    public Optionable<byte> currentSelectedSlot = Optionable<byte>.None, lastSelectedSlot = Optionable<byte>.None;
    public Action onSlotEquipped;
    public float throwChargeLevel;
    public bool pressedDrop;
    public ClimbingSpikeComponent currentClimbingSpikeComponent;
    public ItemSlot currentClimbingSpikeItemSlot;
    public float maxThrowSpeed = 15f; // stand-in: added along the look at full charge

    protected void Awake() => (character, photonView) = (GetComponent<Character>(), GetComponent<PhotonView>());

    // Holds a fresh copy of the slot's item in the hand, or nothing.
    public void EquipSlot(Optionable<byte> slot)
    {
        var itemSlot = slot.IsSome ? character.player.GetItemSlot(slot.Value) : null;
        var held = character.data.currentItem;
        character.data.currentItem = null;
        if (currentSelectedSlot.IsSome) lastSelectedSlot = currentSelectedSlot;
        currentSelectedSlot = Optionable<byte>.None;
        if (held != null) { held.OnStash(); held.Remove(); }
        if (itemSlot != null && !itemSlot.IsEmpty())
        {
            var hand = character.GetBodypart(BodypartType.Hand_R);
            var look = character.data.lookDirection;
            var item = PhotonNetwork.Instantiate("0_Items/" + itemSlot.GetPrefabName(), hand != null ? hand.transform.position : character.Center,
                look.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(look) : Quaternion.identity).GetComponent<Item>();
            item.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, itemSlot.data);
            item.SetState(ItemState.Held, character);
            character.data.currentItem = item;
            currentSelectedSlot = slot;
        }
        onSlotEquipped?.Invoke();
    }

    // Every droppable item of slots 0-2 and the backpack lands above the scout.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropAllItems()
    {
        if (!photonView.IsMine || character.player == null) return;
        var hip = character.GetBodypart(BodypartType.Hip).transform.position;
        foreach (byte id in new byte[] { 0, 1, 2, 3 })
        {
            var slot = character.player.GetItemSlot(id);
            if (!slot.IsEmpty() && slot.prefab.UIData.canDrop)
                photonView.RPC("DropItemFromSlotRPC", RpcTarget.All, id, hip + Vector3.up * (1f + 0.3f * id));
        }
    }

    // Climbing spikes in slots 0-2: how many, and the first one (spent ones, with no charge left, do not count).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateClimbingSpikeCount()
    {
        (currentClimbingSpikeComponent, currentClimbingSpikeItemSlot) = (null, null);
        var count = 0;
        foreach (var slot in character.player.itemSlots)
        {
            var spike = slot.IsEmpty() ? null : slot.prefab.GetComponent<ClimbingSpikeComponent>();
            if (spike == null || slot.data.TryGetDataEntry(DataEntryKey.CurrentCharge, out IntItemData charge) && charge.Value <= 0) continue;
            if (count++ == 0) (currentClimbingSpikeComponent, currentClimbingSpikeItemSlot) = (spike, slot);
        }
        character.data.climbingSpikeCount = count;
    }

    [PunRPC]
    public void DropItemFromSlotRPC(byte slotID, Vector3 spawnPosition)
    {
        var slot = character.player.GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty()) return;
        var (name, data) = (slot.GetPrefabName(), slot.data);
        LeaveSlot(slot, true);
        if (photonView.IsMine) SpawnDropped(name, data, spawnPosition, Quaternion.identity, Vector3.zero);
    }

    // Empties the slot, removes the held copy when it is that slot's, and throws the item with the charge.
    [PunRPC]
    public void DropItemRpc(float throwCharge, byte slotID, Vector3 spawnPos, Vector3 velocity, Quaternion rotation, ItemInstanceData itemInstanceData, bool fromInventory)
    {
        var slot = character.player.GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty()) return;
        var name = slot.GetPrefabName();
        LeaveSlot(slot, !fromInventory);
        var thrown = velocity + (character.data.lookDirection * maxThrowSpeed + Vector3.up * 2f) * Mathf.Clamp01(throwCharge);
        if (photonView.IsMine) SpawnDropped(name, itemInstanceData, spawnPos, rotation, thrown);
    }

    private void LeaveSlot(ItemSlot slot, bool removeHeld)
    {
        slot.EmptyOut();
        var held = character.data.currentItem;
        if (removeHeld && held != null && currentSelectedSlot.IsSome && currentSelectedSlot.Value == slot.itemSlotID)
        {
            character.data.currentItem = null;
            held.OnStash();
            held.Remove();
        }
        character.player.itemsChangedAction?.Invoke(character.player.itemSlots);
    }

    private static void SpawnDropped(string prefabName, ItemInstanceData data, Vector3 position, Quaternion rotation, Vector3 velocity)
    {
        var item = PhotonNetwork.Instantiate("0_Items/" + prefabName, position, rotation).GetComponent<Item>();
        item.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, data);
        item.SetState(ItemState.Ground);
        item.rig.linearVelocity = velocity;
    }

    protected void Update()
    {
        if (character == null || character.player == null) return;
        UpdateClimbingSpikeCount();
        if (!character.IsLocal) return;
        // Drop: a press arms it, holding charges a throw over a second, letting go drops the current item.
        var (input, item) = (character.input, character.data.currentItem);
        if (item == null || currentSelectedSlot.IsNone || !item.UIData.canDrop)
        {
            (pressedDrop, throwChargeLevel) = (false, 0f);
            return;
        }
        if (input.dropWasPressed) (pressedDrop, throwChargeLevel) = (true, 0f);
        if (!pressedDrop) return;
        if (input.dropIsPressed) throwChargeLevel = Mathf.Clamp01(throwChargeLevel + Time.deltaTime);
        if (input.dropIsPressed && !input.dropWasReleased) return;
        photonView.RPC("DropItemRpc", RpcTarget.All, throwChargeLevel, currentSelectedSlot.Value, item.transform.position, Vector3.zero,
            item.transform.rotation, character.player.GetItemSlot(currentSelectedSlot.Value).data, false);
        (pressedDrop, throwChargeLevel) = (false, 0f);
    }
}

using System.Linq;
using Peakle;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Status = CharacterAfflictions.STATUSTYPE;

// Carrying, two hands of items, pockets, drops, swaps, backpacks, cooking (J8-J14), J19's item rules.
[Collection("host")]
public class ItemTests(Host host)
{
    private const string L = "<Mouse>/leftButton", R = "<Mouse>/rightButton", Tab = "<Keyboard>/tab", D1 = "<Keyboard>/1", D3 = "<Keyboard>/3";
    private readonly int logFrom = host.Log.Count;

    private static ItemSlot Slot(World w, byte id) => w.Scout.player.GetItemSlot(id);

    private static Item Prefab(string name) => ItemDatabase.TryGetItem(name, out var item) ? item : null;

    private static string Names(World w, params byte[] ids) => string.Join(",", ids.Select(id => Slot(w, id).GetPrefabName()));

    // An item into the slot, through the game's inventory sync.
    private static void Give(World w, string name, byte slot, ItemInstanceData data = null)
    {
        Slot(w, slot).SetItem(Prefab(name), data);
        w.Scout.player.SyncInventory(Photon.Pun.RpcTarget.All, true);
        w.Run(0.1f);
    }

    // Items into the left and right hands (of a new level).
    private static World InHands(World w, string left, string right)
    {
        Give(w, left, 0);
        Give(w, right, 250);
        return w;
    }

    private static World With(string left, string right, bool wall = true) => InHands(new World(wall: wall), left, right);

    // Looks along dir, at a point, or at a backpack panel cell.
    private static void Aim(World w, Vector3 dir)
    {
        w.Look(Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg);
        w.Run(0.1f);
    }

    private static void AimAt(World w, Vector3 point) => Aim(w, point - MainCamera.instance.transform.position);

    private static void AimAtCell(World w, int i) => Aim(w, MainCamera.instance.cam.ScreenPointToRay(Object.FindObjectsByType<RectTransform>(
        FindObjectsInactive.Exclude, FindObjectsSortMode.None).First(t => t.name == $"Slot {i}" && t.parent.name == "Peakle Backpack Slots").position).direction);

    // The panel showed that kind in this test.
    private void Shown(string kind) => Assert.Contains(host.Log.Skip(logFrom), l => l.Contains($"Backpack panel: {kind} ("));

    private static void Hold(World w, float seconds, params string[] buttons)
    {
        foreach (var b in buttons) { w.Press(b); w.Run(0.1f); }
        w.Run(seconds);
        foreach (var b in buttons) w.Release(b);
        w.Run(0.05f);
    }

    private static Item[] Ground(string name) => Object.FindObjectsByType<Item>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
        .Where(i => i.itemState == ItemState.Ground && i.UIData.itemName == name).ToArray();

    private static float Speed(string name) => Ground(name).Single().rig.linearVelocity.magnitude;

    private static BackpackData Bag(ItemInstanceData data) => data.GetOrAdd<BackpackData>(DataEntryKey.ItemSlots);

    // J8: the Backpack control held on a passed-out scout fills the ring, then carries; again puts down.
    [Fact]
    public void HoldingTheBackpackControlCarriesAKnockedOutScout()
    {
        using var w = new World();
        var friend = Character.Spawn(new Vector3(1.5f, 0f, 2.5f), local: false);
        friend.PassOut();
        AimAt(w, friend.Center);
        w.Press(Tab);
        w.Run(0.3f);
        Assert.Equal("carry", w.Hands.carryPrompt);
        Assert.InRange(w.Hands.carryProgress, 0.3f, 0.7f);
        w.Run(0.4f);
        w.Release(Tab);
        w.Run(0.1f);
        Assert.Equal(friend, w.Scout.data.carriedPlayer);
        Assert.Equal("put down", w.Hands.carryPrompt);
        Hold(w, 0.7f, Tab);
        Assert.Null(w.Scout.data.carriedPlayer);
    }

    // J9: a pickup lands in the hand that clicked; each hand uses its item, both at once; the off hand's empties.
    [Fact]
    public void EachHandPicksUpAndUsesItsOwnItem()
    {
        using var w = new World();
        var afflictions = w.Scout.refs.afflictions;
        afflictions.SetStatus(Status.Hunger, 0.8f);
        AimAt(w, w.Spawn("Apple", new Vector3(1f, 0.1f, 2.5f)).transform.position);
        w.Tap(R);
        AimAt(w, w.Spawn("Granola Bar", new Vector3(-1f, 0.1f, 2.5f)).transform.position);
        w.Tap(L);
        w.Run(0.3f);
        Assert.Equal("Granola Bar,Apple", Names(w, 0, 250));
        Assert.Equal("Granola Bar", w.Hands.hands[0].item.UIData.itemName);
        Hold(w, 1.1f, L, R);
        Assert.Equal(",", Names(w, 0, 250));
        Assert.Equal(0.8f - 0.35f - 0.2f, afflictions.GetCurrentStatus(Status.Hunger), 2);
    }

    // J10: a pocket key moves its hand's item into that side's pocket, and back.
    [Fact]
    public void PocketKeysMoveTheHandsItemsInAndOut()
    {
        using var w = With("Apple", "Flare");
        w.Tap("<Keyboard>/q");
        w.Tap("<Keyboard>/e");
        Assert.Equal(",,Apple,Flare", Names(w, 0, 250, 1, 2));
        w.Tap("<Keyboard>/q");
        Assert.Equal("Apple,", Names(w, 0, 1));
    }

    // J11: a tap drops the hand's item, a hold throws it; both keys held throw both, never a backpack.
    [Fact]
    public void DropKeysDropTapsThrowHoldsAndThrowBothTogether()
    {
        using var w = With("Apple", "Flare");
        w.Look(180f, 0f);
        w.Tap(D1);
        Assert.InRange(Speed("Apple"), 0f, 1f);
        Hold(w, 0.9f, D3);
        Assert.InRange(Speed("Flare"), 10f, 20f);

        InHands(w, "Granola Bar", "Climbing Spike");
        Hold(w, 0.4f, D1, D3);
        Assert.Equal(",", Names(w, 0, 250));
        Assert.InRange(Speed("Granola Bar"), 5f, 15f);
        Assert.Equal(Speed("Granola Bar"), Speed("Climbing Spike"), 0);
        InHands(w, "Apple", "Backpack");
        Hold(w, 0.3f, D1, D3);
        Assert.Equal(",Backpack", Names(w, 0, 250));

        // Passing out with both keys held: awake again, the drop keys still work.
        InHands(w, "Apple", "Flare");
        w.Press(D1);
        w.Press(D3);
        w.Run(0.2f);
        w.Scout.PassOut();
        w.Run(0.1f);
        w.Release(D1);
        w.Release(D3);
        w.Scout.WakeUp();
        w.Run(0.1f);
        w.Tap(D3);
        Assert.Equal(",", Names(w, 0, 250));
    }

    // J12: Swap Hands swaps the two hands' items and slots; not while an item is in use.
    [Fact]
    public void SwapHandsSwapsItemsButNotWhileOneIsInUse()
    {
        using var w = With("Apple", "Flare");
        w.Tap("<Keyboard>/2");
        Assert.Equal("Flare", w.Hands.hands[0].item.UIData.itemName);
        Assert.Equal("Flare,Apple", Names(w, 0, 250));
        w.Look(180f, 0f);
        w.Press(R);
        w.Run(0.3f);
        w.Tap("<Keyboard>/2");
        Assert.Equal("Flare,Apple", Names(w, 0, 250));
        Assert.True(w.Hands.hands[1].item.progress > 0f);
    }

    // J13: your pack floats before you: a free hand takes out, a full one stashes, a free one on the pack takes it off;
    // held, its middle cell puts it on.
    [Fact]
    public void TheOwnBackpackFloatsAndItsSlotsAreUsedWithTheHands()
    {
        using var w = new World();
        var pack = (Backpack)w.Spawn("Backpack", w.Scout.Center);
        Bag(pack.data).itemSlots[1].SetItem(Prefab("Apple"), null);
        pack.Wear(w.Scout);
        Give(w, "Granola Bar", 0);
        var bag = Bag(Slot(w, 3).data).itemSlots;
        w.Look(180f, 0f);
        w.Run(0.1f);
        w.Press(Tab);
        w.Run(0.3f);
        Shown("OwnSlots");
        AimAtCell(w, 1);
        w.Tap(R);
        AimAtCell(w, 2);
        w.Tap(L);
        Assert.Equal(",Apple/,,Granola Bar,", Names(w, 0, 250) + "/" + string.Join(",", bag.Select(b => b.GetPrefabName())));

        w.Hands.OwnTabPose(out var middle, out _);
        AimAt(w, middle);
        w.Tap(L);
        Assert.Equal("Backpack,", Names(w, 0, 3));
        w.Release(Tab);
        w.Run(0.1f);
        w.Press(Tab);
        w.Run(0.3f);
        AimAtCell(w, 4);
        w.Tap(L);
        Assert.Equal(",Backpack", Names(w, 0, 3));
    }

    // J13: another scout's worn pack and a ground one show their slots; a rocket's middle cell lights it, a jetpack's
    // refuels it; clicking a backpack wears it.
    [Fact]
    public void OthersAndGroundBackpacksShowTheirSlotsToUse()
    {
        using var w = With("Apple", "Flare", wall: false);
        Character Wearing(string pack, float x)
        {
            var friend = Character.Spawn(new Vector3(x, 0f, 4f), local: false);
            w.Run(0.1f);
            ((Backpack)w.Spawn(pack, friend.Center)).Wear(friend);
            w.Run(0.2f);
            AimAt(w, friend.refs.backpackHandler.activeBackpackVisuals.transform.position);
            AimAtCell(w, pack == "Backpack" ? 0 : 4);
            w.Tap(L);
            return friend;
        }
        Assert.Equal("Apple", Bag(Wearing("Backpack", 0f).player.backpackSlot.data).itemSlots[0].GetPrefabName());
        Shown("WornSlots");
        Assert.True(Wearing("Rocket Backpack", 1.5f).refs.backpackHandler.rocketLit);
        Shown("Rocket");

        var jetpack = w.Spawn("Jetpack", new Vector3(-1f, 0.25f, 2.5f));
        var fuel = jetpack.data.GetOrAdd<FloatItemData>(DataEntryKey.JetpackFuel);
        fuel.Value = 0.25f;
        AimAt(w, jetpack.transform.position);
        AimAtCell(w, 4);
        w.Tap(R);
        Shown("ItemSlots");
        Assert.Equal((",", 0.75f), (Names(w, 0, 250), fuel.Value));

        AimAt(w, w.Spawn("Backpack", new Vector3(1f, 0.25f, 1.5f)).transform.position);
        w.Tap(L);
        Assert.Equal("Backpack", Names(w, 3));
    }

    // J14: the fire takes either hand's cookable, and the prompt offers it to that hand; when the cast ends both
    // hands' items are cooked.
    [Fact]
    public void BothHandsCookAtTheFire()
    {
        using var w = With("Granola Bar", "Apple");
        var fire = Campfire.Create(new Vector3(1.5f, 0.2f, 2.5f));
        AimAt(w, fire.transform.position);
        Assert.Equal($"<nobr>{Controls.Tag("Right Hand")}</nobr>", GUIManager.instance.interactPrompt.GetComponentInChildren<InputIcon>().text.text);
        Give(w, "Apple", 0);
        Hold(w, fire.cookTime, L, R);
        Assert.Equal((1, 1), (ItemCooking.TimesCooked(Slot(w, 0).data), ItemCooking.TimesCooked(Slot(w, 250).data)));
        InHands(w, "Granola Bar", "Flare");
        Assert.False(fire.IsInteractible(w.Scout));
    }

    // Food in either hand makes a friend a target; that hand's button feeds them with it.
    [Fact]
    public void AFriendIsFedFromEitherHand()
    {
        using var w = new World();
        var friend = Character.Spawn(new Vector3(1.5f, 0f, 2.5f), local: false);
        friend.refs.afflictions.SetStatus(Status.Hunger, 0.5f);
        Give(w, "Flare", 0);
        AimAt(w, friend.Center);
        Assert.False(Interaction.instance.hasValidTargetCharacter);
        Give(w, "Apple", 250);
        Assert.Equal("Flare", w.Scout.data.currentItem.UIData.itemName);
        Assert.True(Interaction.instance.hasValidTargetCharacter);
        Hold(w, 1.1f, R);
        Assert.Equal("", Names(w, 250));
        Assert.Equal(0.3f, friend.refs.afflictions.GetCurrentStatus(Status.Hunger), 2);
    }

    // J19: dropping everything drops slot 250 too; spikes count in 0, 250, 1, 2 with the selected slot first; a carried
    // backpack's contents weigh.
    [Fact]
    public void TheGamesItemRulesCountBothHands()
    {
        using var w = With("Apple", "Climbing Spike");
        var items = w.Scout.refs.items;
        (int, int) Spikes() => (w.Scout.data.climbingSpikeCount, items.currentClimbingSpikeItemSlot.itemSlotID);
        var charged = new ItemInstanceData();
        charged.GetOrAdd<IntItemData>(DataEntryKey.CurrentCharge).Value = 2;
        Give(w, "Climbing Spike", 1, charged);
        Assert.Equal((2, 250), Spikes());
        Give(w, "Climbing Spike", 0);
        w.Hands.SetActiveHand(w.Hands.hands[1]);
        w.Run(0.1f);
        Assert.Equal((3, 250), Spikes());
        items.DropAllItems();
        w.Run(0.1f);
        Assert.Equal((",,", 3), (Names(w, 0, 250, 1), Ground("Climbing Spike").Length));

        var data = new ItemInstanceData();
        Bag(data).EnsureSlots(2);
        foreach (var slot in Bag(data).itemSlots) slot.SetItem(Prefab("Apple"), null);
        Give(w, "Backpack", 250, data);
        Assert.Equal(0.025f * (2 + 1 + 1), w.Scout.refs.afflictions.GetCurrentStatus(Status.Weight), 3);
    }
}

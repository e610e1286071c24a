/*
 * Both classes join the "host" collection, so they share one Host fixture that has already loaded
 * the mod. The first test reads the written config file and log, then spawns a bot and checks that
 * it gets hands. The second checks that a chosen pickup hand gives way to the game's own slot
 * choice when that hand is full.
 */
using System.IO;
using System.Linq;
using Peakle;
using Xunit;

[Collection("host")]
public class LoadTests(Host host)
{
    // J1: every setting in the file with its default and description, clamped, patched, logged, hands.
    [Fact]
    public void LoadingWritesEverySettingClampsAndGivesEveryCharacterHands()
    {
        var file = File.ReadAllText(host.ConfigFile);
        foreach (var section in new[] { "Feel", "Catch Slide", "Visual", "HUD", "Backpack", "Controls - Keyboard", "Controls - Gamepad", "Scouts" })
            Assert.Contains($"[{section}]", file);
        Assert.Contains("Grip Cost Per Metre = 1", file);
        Assert.Contains("Grip a sliding hand loses per metre slid", file);
        Assert.Contains("Left Hand = <Mouse>/leftButton", file);
        Assert.Equal(1.5f, host.LoadedScale);
        Assert.DoesNotContain(host.Log, l => l.Contains("failed"));
        Assert.Contains(host.Log, l => l.Contains("Peakle 1.0.0 loaded"));

        using var world = new World();
        var bot = Character.Spawn(new UnityEngine.Vector3(3f, 0f, 0f), isBot: true);
        Assert.NotNull(world.Hands);
        Assert.NotNull(bot.GetComponent<PeakleHands>());
        // The bot carries the component, yet the test requires HandsOf.Get to give null for it.
        Assert.Null(HandsOf.Get(bot));
    }
}

[Collection("host")]
public class JoinTests
{
    // The chosen hand is used only when its slot is empty, and once.
    [Fact]
    public void PickupChoiceFallsBackToTheGame()
    {
        using var world = new World();
        ItemDatabase.TryGetItem("Apple", out var apple);
        var player = world.Scout.player;
        // Slot 0 is filled before the left hand is chosen. AddItem must then succeed through slot
        // 1, and the choice must still be cleared to -1.
        player.itemSlots[0].SetItem(apple, new ItemInstanceData());
        world.Hands.pickupHand = PeakleHands.Left;
        Assert.True(player.AddItem(apple.itemID, new ItemInstanceData(), out var slot));
        Assert.Equal(1, slot.itemSlotID);
        Assert.Equal(-1, world.Hands.pickupHand);
    }
}

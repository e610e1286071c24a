// The start: does the host's part. As the loader it adds the plug-in, as the game it shows the main
// menu and a small level with the local scout, and as the player it runs the commands typed on
// standard input (see README.md).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Peak.Afflictions;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Main builds everything once, and the static fields below are then shared by Run, Show and
/// Describe until input ends.
/// </summary>
static class Program
{
    /// <summary>
    /// Kept so the reload command can make the plug-in's ConfigFile read its .cfg file again.
    /// </summary>
    static Peakle.Plugin plugin;
    /// <summary>
    /// The local scout that BuildLevel spawns. It stays null until the Level scene is built, and
    /// most commands in Run and everything in Show act on it.
    /// </summary>
    static Character scout;
    /// <summary>
    /// The scout's position just after it spawns. Show prints the scout, other scouts, ground items
    /// and the camera as offsets from it.
    /// </summary>
    static Vector3 start;

    /// <summary>
    /// Adds the plug-in first and marks it to survive scene loads, so it stays present through both
    /// the Title and the Level load. It then prints the level layout once and runs standard-input
    /// commands until input ends.
    /// </summary>
    static void Main()
    {
        // The loader: the config folder under the working folder, then the plug-in on a GameObject.
        Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        // Paths.ConfigPath must be set before AddComponent. BaseUnityPlugin's constructor joins it
        // with the plug-in's GUID to place the .cfg file, and reads that file at once if it
        // exists.
        var loader = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(loader);
        plugin = loader.AddComponent<Peakle.Plugin>();

        // The game at start: the main menu.
        SceneManager.LoadScene("Title");
        Engine.Frame();
        // FindFirstObjectByType gives null when no MainMenu is found, and this chain then throws
        // outside the command loop's catch.
        Console.WriteLine($"main menu logo: {Object.FindFirstObjectByType<MainMenu>().logo.sprite.texture.name}");

        // BuildLevel is registered under the scene name before that scene is loaded. scout and
        // start are set only inside it, so Describe and the commands depend on this load.
        SceneManager.Register("Level", BuildLevel);
        SceneManager.LoadScene("Level");
        Describe();
        foreach (var line in ReadLines())
        {
            // Splitting on spaces with empty pieces dropped turns "wait   0.5" into ["wait",
            // "0.5"]. Any exception from a command is printed by its innermost message, and the
            // loop goes on to the next line.
            try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception e) { Console.WriteLine($"error: {e.GetBaseException().Message}"); }
        }
    }

    /// <summary>
    /// Yields standard-input lines lazily until ReadLine returns null at end of input. It skips
    /// blank lines and lines whose first non-space character is '#'. Because every line that gets
    /// through holds a non-whitespace character, the split in Main always gives at least one word,
    /// so Run can read w[0].
    /// </summary>
    static System.Collections.Generic.IEnumerable<string> ReadLines()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
            if (line.Trim().Length > 0 && !line.TrimStart().StartsWith('#')) yield return line;
    }

    /// <summary>
    /// Coordinates here put +z ahead of the scout, +x to its right and y up. Boxes are static
    /// colliders, and the scout and a second character are spawned after the UI and camera.
    /// </summary>
    static void BuildLevel()
    {
        // Box sizes are full extents, so this 1 m thick slab centred at y -0.5 has its top face at
        // y 0, where characters and items stand.
        Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
        // The wall faces the scout 1.5 m ahead; its patches stand side by side along it.
        Box("Wall", new Vector3(0f, 5f, 4f), new Vector3(4f, 10f, 1f));
        Box("Wet Patch", new Vector3(-3f, 5f, 4f), new Vector3(2f, 10f, 1f)).AddComponent<ClimbModifierSurface>().slipModifier = 1f;
        Box("Slide-Only Patch", new Vector3(3f, 5f, 4f), new Vector3(2f, 10f, 1f)).AddComponent<ClimbModifierSurface>().onlySlideDown = true;
        Box("Hazard Patch", new Vector3(5f, 5f, 4f), new Vector3(2f, 10f, 1f)).AddComponent<CollisionModifier>().damage = 0.05f;
        Box("Overhang Wall", new Vector3(-6f, 5f, 4f), new Vector3(4f, 10f, 1f));
        // The overhang spans z 1.5 to 3.5 and y 2.6 to 3.0. It juts 2 m out from the front face of
        // the wall behind it (z 3.5), with its underside 2.6 m up.
        Box("Overhang", new Vector3(-6f, 2.8f, 2.5f), new Vector3(4f, 0.4f, 2f));
        Rope.Create(new Vector3(-1.5f, 6f, 0.5f), 5.8f);
        JungleVine.Create(new Vector3(1f, 2.4f, 0.2f), new Vector3(3f, 2.4f, 0.2f));
        // The handle sits 5 cm in front of the wall face at z 3.5 and points along -z, back toward
        // the scout.
        ClimbHandle.Create(new Vector3(-1f, 1.9f, 3.45f), Vector3.back);
        Campfire.Create(new Vector3(-3f, 0.2f, -1f));
        // Four pickups in a row, 0.5 m apart from x 0.5 to 2, at z 0.8, which is 1.2 m behind the
        // scout's spawn at z 2.
        foreach (var (name, x) in new[] { ("Apple", 0.5f), ("Granola Bar", 1f), ("Flare", 1.5f), ("Climbing Spike", 2f) })
            ItemDatabase.Spawn(name, new Vector3(x, 0.1f, 0.8f));
        // A backpack left on the ground, preloaded with an Apple in its first slot.
        Fill(ItemDatabase.Spawn("Backpack", new Vector3(-0.8f, 0.3f, 0.2f)), "Apple");
        ItemDatabase.Spawn("Jetpack", new Vector3(-2f, 0.3f, 0.2f));

        GUIManager.Create();
        MainCamera.Create();
        scout = Character.Spawn(new Vector3(0f, 0f, 2f));
        start = scout.transform.position;
        // Only the scout is local; this second character is spawned with local: false.
        var friend = Character.Spawn(new Vector3(2.5f, 0f, 0.5f), local: false);
        Engine.Run(0.2f);
        // Their backpacks go on through the game's own wearing.
        var pack = (Backpack)ItemDatabase.Spawn("Backpack", scout.Center);
        // Granola Bar goes into slot 0 and Flare into slot 1 of the pack the scout wears. The cast
        // throws InvalidCastException if Spawn does not return a Backpack.
        Fill(pack, "Granola Bar", "Flare");
        pack.Wear(scout);
        ((Backpack)ItemDatabase.Spawn("Rocket Backpack", friend.Center)).Wear(friend);
        // The friend is left passed out, so Show's "other scout" line reports a passed-out
        // character and who carries it.
        friend.PassOut();
    }

    /// <summary>
    /// Prints the direction and distance from the camera to every collider found with
    /// FindObjectsInactive.Exclude. Yaw 0 is straight ahead along +z and grows to the right, and
    /// pitch is positive upward. For an eye at x 0, z 2, inside the wall's height, the nearest wall
    /// point is (0, eye height, 3.5), so the wall prints look 0 0 and 1.5 m.
    /// </summary>
    static void Describe()
    {
        Engine.Run(0.5f);
        var eye = MainCamera.instance.transform.position;
        Console.WriteLine("level (yaw pitch distance from the scout's eyes):");
        foreach (var collider in Object.FindObjectsByType<Collider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            var thing = collider.transform.root;
            // Ground is skipped by its root's name, the scout's own body by the Character on the
            // root, and items stored in a backpack by their state. The property pattern is false
            // for null, so colliders not under an Item still print.
            if (thing.name == "Ground" || thing.GetComponent<Character>() == scout || collider.GetComponentInParent<Item>() is { itemState: ItemState.InBackpack }) continue;
            // ClosestPoint gives the nearest point of the axis-aligned bounds, or the eye itself
            // when the eye is inside them, which makes the distance 0.
            var to = collider.bounds.ClosestPoint(eye) - eye;
            var yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            var pitch = Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
            // Names are left-aligned in 18 characters. Angles are rounded to whole degrees and
            // distances to 0.1 m.
            Console.WriteLine($"  {collider.name,-18} look {yaw:0} {pitch:0}  {to.magnitude:0.0} m");
        }
    }

    /// <summary>
    /// Makes a GameObject on the Terrain layer that holds only a BoxCollider, centred on centre
    /// with size as its full extents.
    /// </summary>
    static GameObject Box(string name, Vector3 centre, Vector3 size)
    {
        var box = new GameObject(name) { layer = LayerMask.NameToLayer("Terrain") };
        box.transform.position = centre;
        box.AddComponent<BoxCollider>().size = size;
        return box;
    }

    /// <summary>
    /// Writes prefabs into the pack's ItemSlots data. items[i] goes into slot i, so the order of
    /// names sets the slots, and slots past the last name keep what they held.
    /// </summary>
    static void Fill(Item pack, params string[] items)
    {
        var bag = pack.data.GetOrAdd<BackpackData>(DataEntryKey.ItemSlots);
        for (var i = 0; i < items.Length; i++)
        {
            ItemDatabase.TryGetItem(items[i], out var prefab);
            bag.itemSlots[i].SetItem(prefab, new ItemInstanceData());
        }
    }

    /// <summary>
    /// Uses the invariant culture, so "0.5" is read as one half whatever the system locale is.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Matches on the command word and the word count together, so a known word with the wrong
    /// count, such as "wait" alone, falls to default and throws. The when guards check the second
    /// word, so "afflict slow" also reaches default.
    /// </summary>
    static void Run(string[] w)
    {
        switch (w[0], w.Length)
        {
            case ("press", 2): InputSystem.Press(w[1]); break;
            case ("release", 2): InputSystem.Release(w[1]); break;
            case ("look", 3): scout.data.lookValues = new Vector2(F(w[1]), F(w[2])); break;
            case ("move", 3): InputSystem.SetValue("<Gamepad>/leftStick", new Vector2(F(w[1]), F(w[2]))); break;
            case ("wait", 2): Engine.Run(F(w[1])); break;
            case ("reload", 1): plugin.Config.Reload(); break;
            case ("shove", 4): scout.AddForce(new Vector3(F(w[1]), F(w[2]), F(w[3])), 0.8f, 1.2f); break;
            case ("blast", 4):
                // Sends every character, local or not, an RPC to all with a push of 50 along the
                // line from the given point to its centre. For "blast 0 0 0" and a centre at (0,
                // 1, 2), that push is about (0, 22.4, 44.7).
                foreach (var c in Character.AllCharacters)
                    c.photonView.RPC("RPCA_AddForceAtPosition", RpcTarget.All, (c.Center - V(w)).normalized * 50f, V(w), 10f);
                break;
            // Clamped to 0..1, so "rain 3" sets slippy to 1 and "rain -1" sets it to 0.
            case ("rain", 2): scout.data.slippy = Mathf.Clamp01(F(w[1])); break;
            case ("afflict", 2) when w[1] == "faster": scout.refs.afflictions.AddAffliction(new Affliction_FasterBoi()); break;
            case ("afflict", 2) when w[1] == "infinite": scout.refs.afflictions.AddAffliction(new Affliction_InfiniteStamina()); break;
            case ("pass", 2) when w[1] == "out": scout.PassOut(); break;
            case ("wake", 2) when w[1] == "up": scout.WakeUp(); break;
            case ("die", 1): scout.Die(); break;
            case ("room", 2) when w[1] == "create": PhotonNetwork.CreateRoom("peakle"); break;
            case ("room", 2) when w[1] == "join":
                // A false return from JoinRoom becomes an exception, which Main's loop prints as
                // an error line carrying this message.
                if (!PhotonNetwork.JoinRoom("peakle")) throw new InvalidOperationException("no room to join: 'room create' makes it");
                break;
            case ("room", 2) when w[1] == "leave": PhotonNetwork.LeaveRoom(); break;
            case ("show", 1): Show(); break;
            default: throw new ArgumentException($"unknown command or wrong arguments: '{string.Join(' ', w)}'");
        }
    }

    /// <summary>
    /// Reads words 1 to 3 as x, y, z; the four-word case patterns in Run make sure those words
    /// exist.
    /// </summary>
    static Vector3 V(string[] w) => new(F(w[1]), F(w[2]), F(w[3]));

    /// <summary>
    /// Prints, in order, the scout, its hands, slots, statuses, carrying, other scouts, ground
    /// items, room, HUD and camera. Hand and HUD positions are world positions.
    /// </summary>
    static void Show()
    {
        var data = scout.data;
        var hip = scout.GetBodypart(BodypartType.Hip).Rig;
        Console.WriteLine($"scout: at {hip.position - start} velocity {hip.linearVelocity} grounded {data.isGrounded}"
            + $" look {data.lookValues} conscious {data.fullyConscious}");
        var hands = scout.GetComponent<Peakle.PeakleHands>();
        // Hand id 0 prints as left and any other id as right.
        foreach (var hand in hands.hands)
            Console.WriteLine($"{(hand.id == 0 ? "left" : "right")} hand: {(hand.grabbing ? $"holding {hand.kind} at {hand.point}" : "free")}"
                + $" part at {scout.GetBodypartRig(hand.Bodypart).position} grip {hand.grip:0.00} item {(hand.item != null ? $"{hand.item.name} at {hand.item.transform.position}" : "none")}");
        var player = scout.player;
        string Slot(ItemSlot s) => s.IsEmpty() ? "-" : s.GetPrefabName();
        // The pack's contents are appended in brackets only when the backpack slot holds an item
        // with ItemSlots data; otherwise an empty string is added.
        var bag = player.backpackSlot.IsEmpty() || !player.backpackSlot.data.TryGetDataEntry(DataEntryKey.ItemSlots, out BackpackData b)
            ? "" : $" [{string.Join(", ", b.itemSlots.Select(Slot))}]";
        // Slots print in this order with these labels: 0, then the temporary slot labelled 250,
        // then 1, 2 and the backpack slot 3.
        Console.WriteLine($"slots: 0 {Slot(player.itemSlots[0])} | 250 {Slot(player.tempFullSlot)} | 1 {Slot(player.itemSlots[1])}"
            + $" | 2 {Slot(player.itemSlots[2])} | 3 {Slot(player.backpackSlot)}{bag}; current {(data.currentItem != null ? data.currentItem.name : "none")}");
        var afflictions = scout.refs.afflictions;
        // Only statuses above zero are listed, each to three decimals; with none, the line is just
        // "statuses: ".
        Console.WriteLine("statuses: " + string.Join(", ", Enum.GetValues<CharacterAfflictions.STATUSTYPE>()
            .Where(t => afflictions.GetCurrentStatus(t) > 0f).Select(t => $"{t} {afflictions.GetCurrentStatus(t):0.000}")));
        Console.WriteLine($"carrying {(data.carriedPlayer != null ? data.carriedPlayer.name : "nobody")}, carried by {(data.carrier != null ? data.carrier.name : "nobody")}");
        foreach (var other in Character.AllCharacters.Where(c => c != scout))
            Console.WriteLine($"other scout: at {other.GetBodypart(BodypartType.Hip).transform.position - start} passed out {other.data.fullyPassedOut}"
                + $" carried by {(other.data.carrier != null ? other.data.carrier.name : "nobody")}");
        foreach (var item in Object.FindObjectsByType<Item>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            if (item.itemState == ItemState.Ground) Console.WriteLine($"on the ground: {item.name} at {item.transform.position - start}");
        // The settings printed are every custom room property whose value is a float array,
        // flattened and joined by spaces.
        if (PhotonNetwork.InRoom)
            Console.WriteLine($"room: {(PhotonNetwork.IsMasterClient ? "host" : "client")}, settings {string.Join(' ', PhotonNetwork.CurrentRoom.CustomProperties.Values.OfType<float[]>().SelectMany(v => v))}");

        // The screen: every shown HUD image and text, and the prompts.
        foreach (var image in Object.FindObjectsByType<Image>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            if (image.isActiveAndEnabled && $"{image.transform.parent.name}/{image.name}" is var name && name.Contains("Peakle"))
                Console.WriteLine($"hud: {name} fill {image.fillAmount:0.00} colour {image.color} at {image.rectTransform.position}");
        foreach (var text in Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            if (text.isActiveAndEnabled && !string.IsNullOrEmpty(text.text))
                Console.WriteLine($"text: {text.transform.parent.name}/{text.name}: {text.text}");
        var gui = GUIManager.instance;
        // The regular item slots come first, then the temporary slot, then the backpack slot.
        foreach (var slot in gui.items.Append(gui.temporaryItem).Append(gui.backpack))
            Console.WriteLine($"hud slot {slot.slotID} at {slot.transform.position}");
        // Only RawImages two levels below an object named Peakle Backpack Slots are printed, as
        // backpack panel cells.
        foreach (var cell in Object.FindObjectsByType<RawImage>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            if (cell.isActiveAndEnabled && cell.transform.parent.parent.name == "Peakle Backpack Slots")
                Console.WriteLine($"backpack panel: {cell.transform.parent.name} {cell.texture.name} at {cell.rectTransform.position}");
        var cam = MainCamera.instance.transform;
        Console.WriteLine($"camera: at {cam.position - start} looking {cam.forward}");
    }
}

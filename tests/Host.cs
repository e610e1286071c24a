using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using Peakle;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

// The plug-in is loaded once for the run, as the loader does; every test builds its own level.
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<Host> { }

public class Host
{
    public readonly Plugin Plugin;
    public readonly string ConfigFile;
    public readonly List<string> Log = new();
    public readonly float LoadedScale;

    public Host()
    {
        Engine.rethrowExceptions = true;
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "peakle-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        ConfigFile = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
        // A value out of range, and a malformed binding, before the plug-in loads.
        File.WriteAllText(ConfigFile, "[Feel]\nWorld Scale = 9\n[Controls - Gamepad]\nSwap Hands = <Gamepad/nothing\n");
        ManualLogSource.Logged += (level, _, text) => { lock (Log) Log.Add($"{level}: {text}"); };
        var loader = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(loader);
        Plugin = loader.AddComponent<Plugin>();
        SceneManager.Register("Test", null);
        // The clamped value is kept for the load test; the rest run at the default.
        LoadedScale = Plugin.WkScale.Entry.Value;
        Plugin.WkScale.Entry.Value = (float)Plugin.WkScale.Entry.DefaultValue;
    }
}

/// <summary>A fresh level for one test: ground, the HUD and camera, and the local scout.</summary>
public sealed class World : IDisposable
{
    public readonly Character Scout;
    public PeakleHands Hands => HandsOf.Get(Scout);
    private readonly HashSet<string> pressed = new();

    public World(Vector3? scoutAt = null, bool wall = true)
    {
        SceneManager.LoadScene("Test");
        Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
        if (wall) Box("Wall", new Vector3(0f, 5f, 4f), new Vector3(8f, 10f, 1f));
        GUIManager.Create();
        MainCamera.Create();
        Scout = Character.Spawn(scoutAt ?? new Vector3(0f, 0f, 2.5f));
        Scout.refs.afflictions.hungerPerSecond = 0f;
        // A key touched so the prompts start on the keyboard.
        InputSystem.Press("<Keyboard>/escape");
        InputSystem.Release("<Keyboard>/escape");
        Run(0.3f);
    }

    public static GameObject Box(string name, Vector3 centre, Vector3 size)
    {
        var box = new GameObject(name) { layer = LayerMask.NameToLayer("Terrain") };
        box.transform.position = centre;
        box.AddComponent<BoxCollider>().size = size;
        return box;
    }

    public void Run(float seconds) => Engine.Run(seconds);

    public void Look(float yaw, float pitch) => Scout.data.lookValues = new Vector2(yaw, pitch);

    public void Press(string path) { pressed.Add(path); InputSystem.Press(path); }

    public void Release(string path) { pressed.Remove(path); InputSystem.Release(path); }

    public void Tap(string path) { Press(path); Run(0.05f); Release(path); Run(0.05f); }

    public void Move(float x, float y) => InputSystem.SetValue("<Gamepad>/leftStick", new Vector2(x, y));

    public Item Spawn(string name, Vector3 at) => ItemDatabase.Spawn(name, at);

    public void Dispose()
    {
        foreach (var path in pressed) InputSystem.Release(path);
        Move(0f, 0f);
        if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
        Engine.Run(0.05f);
    }
}

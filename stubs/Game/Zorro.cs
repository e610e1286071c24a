// Stand-in for the game's Zorro library (Optionable, SingletonAsset, IBinarySerializable, InputHandler) and GameHandler settings, written for this project's build.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Zorro.Core
{
    // A value that may be absent (the game uses it for slot ids).
    public struct Optionable<T>
    {
        private readonly T value;
        private readonly bool some;

        private Optionable(T value) { this.value = value; some = true; }

        public bool IsSome => some;
        public bool IsNone => !some;
        public T Value => some ? value : throw new InvalidOperationException("Optionable has no value");

        public static Optionable<T> Some(T value) => new(value);
        public static Optionable<T> None => default;

        public override string ToString() => some ? $"Some({value})" : "None";
    }

    // One shared instance per type, made on first access (the game loads it from its assets).
    public class SingletonAsset<T> where T : class, new()
    {
        private static T instance;
        public static T Instance => instance ??= new T();
    }
}

namespace Zorro.Core.Serizalization
{
    // Types that write themselves to bytes; the statics turn one into a byte[] and back.
    public interface IBinarySerializable
    {
        void Serialize(BinaryWriter writer);
        void Deserialize(BinaryReader reader);

        static byte[] ToManagedArray<T>(T value) where T : IBinarySerializable
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream)) value.Serialize(writer);
            return stream.ToArray();
        }

        static T FromManagedArray<T>(byte[] data) where T : IBinarySerializable, new()
        {
            var value = new T();
            using var reader = new BinaryReader(new MemoryStream(data));
            value.Deserialize(reader);
            return value;
        }
    }
}

namespace Zorro.ControllerSupport
{
    public enum InputScheme { KeyboardMouse, Gamepad }

    public enum GamepadType { Xbox, PS4, PS5, Switch }

    public static class InputHandler
    {
        // stand-in: which pad is plugged in (the game reads it from the device).
        public static GamepadType gamepadType = GamepadType.Xbox;

        // The scheme of the device that last pressed something.
        public static InputScheme GetCurrentUsedInputScheme()
            => UnityEngine.InputSystem.InputSystem.lastDevice is UnityEngine.InputSystem.Gamepad ? InputScheme.Gamepad : InputScheme.KeyboardMouse;

        public static GamepadType GetGamepadType() => gamepadType;
    }
}

// The game's root object; holds the settings.
public class GameHandler : MonoBehaviour
{
    public static GameHandler Instance { get; private set; }
    public SettingsHandler SettingsHandler = new();

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

// One instance per setting type, made on first request.
public class SettingsHandler
{
    private readonly Dictionary<Type, object> settings = new();

    public T GetSetting<T>() where T : class, new()
    {
        if (settings.TryGetValue(typeof(T), out var found)) return (T)found;
        var made = new T();
        settings[typeof(T)] = made;
        return made;
    }
}

// Which controller icons the prompts show.
public class ControllerIconSetting
{
    public enum IconMode { Auto, ForceKeyboard, ForcePS5, ForceXbox }
    public IconMode Value = IconMode.Auto;
}

// Stand-in for part of Unity (UnityEngine object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Time, Debug), written for this project's build.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum FindObjectsInactive { Exclude, Include }
public enum FindObjectsSortMode { None }

[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder(int order) : Attribute { public int order = order; }
/// <summary>
/// Takes one type here, whereas Unity's RequireComponent also has constructors for two and three
/// types.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent(Type requiredComponent) : Attribute { public Type m_Type0 = requiredComponent; }

public class Object
{
    internal static int nextId;
    internal int id = ++nextId;
    internal bool destroyed;
    string objName = "";

    public virtual string name { get => objName; set => objName = value ?? ""; }
    public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";
    public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
    public override int GetHashCode() => id;

    // Destroyed objects act as null.
    static bool IsNull(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (IsNull(a) && IsNull(b));
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !IsNull(o);

    // Assets (textures, sprites...) are cloned shallowly.
    internal Object CloneAsset() { var c = (Object)MemberwiseClone(); c.id = ++nextId; c.name = name + "(Clone)"; return c; }

    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, position, rotation);

    public static void Destroy(Object obj) { if (!IsNull(obj)) Engine.pendingDestroy.Add(obj); }
    public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
    public static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?.gameObject;
        if (go != null) go.transform.root.gameObject.dontDestroy = true;
    }

    public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive = FindObjectsInactive.Exclude) where T : Object =>
        FindObjectsByType<T>(findObjectsInactive, default).FirstOrDefault();
    public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
        Engine.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include).OfType<T>().ToArray();

    // stand-in: marks a prefab template: Find skips it and scene loads keep it.
    public static void MarkAsPrefab(GameObject go) { if (go != null) go.isAsset = true; }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> comps = new();
    internal Transform tr;
    internal bool selfActive = true, dontDestroy, isAsset;
    /// <summary>
    /// A plain field with no check here, while Unity's layer setter rejects values outside 0 to 31
    /// with an error.
    /// </summary>
    public int layer;
    /// <summary>
    /// Any string is accepted here, unlike Unity, which throws when a tag that is not defined in
    /// the project is assigned.
    /// </summary>
    public string tag = "Untagged";

    public GameObject(string name) : this(name, false) { }
    public GameObject(string name, params Type[] components) : this(name, components.Any(t => t == typeof(RectTransform)))
    {
        foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
    }
    internal GameObject(string name, bool rect)
    {
        this.name = name;
        tr = (Transform)Engine.Create(rect ? typeof(RectTransform) : typeof(Transform), this);
        comps.Add(tr);
        Engine.objects.Add(this);
    }

    public Transform transform => tr;
    public bool activeSelf => selfActive;
    public bool activeInHierarchy => !destroyed && selfActive && (tr.parentT == null || tr.parentT.go.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (destroyed || selfActive == value) return;
        var was = activeInHierarchy;
        selfActive = value;
        if (was == activeInHierarchy) return;
        if (value) Engine.Activate(this); else Engine.Deactivate(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    // Awake runs inside AddComponent when the object is active, then OnEnable.
    public Component AddComponent(Type componentType)
    {
        if (destroyed) return null;
        if (typeof(Transform).IsAssignableFrom(componentType))
        {
            if (componentType == typeof(RectTransform) && tr is not RectTransform) Engine.MakeRect(this);
            return tr;
        }
        foreach (RequireComponent rq in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            if (GetComponent(rq.m_Type0) == null) AddComponent(rq.m_Type0);
        var c = Engine.Create(componentType, this);
        comps.Add(c);
        Engine.Attached(c);
        if (c is MonoBehaviour mb && activeInHierarchy) Engine.Wake(mb);
        return c;
    }

    public T GetComponent<T>() { foreach (var c in comps) if (c is T t && !c.destroyed) return t; return default; }
    public Component GetComponent(Type type) => comps.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
    public T[] GetComponents<T>() => comps.Where(c => !c.destroyed).OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Engine.Subtree(this, includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
    public T GetComponentInParent<T>(bool includeInactive = false) => Engine.Parents(this, includeInactive).Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null);
}

public class Component : Object
{
    internal GameObject go;
    // The owner is set while the constructor runs.
    protected Component() { go = Engine.constructing; }
    public GameObject gameObject => go;
    public Transform transform => go?.tr;
    public override string name { get => go?.name; set { if (go != null) go.name = value; } }
    public T GetComponent<T>() => go.GetComponent<T>();
    public Component GetComponent(Type type) => go.GetComponent(type);
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    internal bool en = true;
    public bool enabled
    {
        get => en;
        set
        {
            if (en == value) return;
            en = value;
            if (this is MonoBehaviour mb && mb.mbAwoken && go.activeInHierarchy) Engine.Toggle(mb, value);
        }
    }
    public bool isActiveAndEnabled => en && !destroyed && go != null && go.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool mbAwoken, mbOn, mbStarted;
    internal int execOrder;
}

public static class Time
{
    internal static float timeV, frameDt, fixedTimeV;
    internal static bool inFixed;
    // Inside FixedUpdate, time and deltaTime report the fixed step.
    public static float time => inFixed ? fixedTimeV : timeV;
    public static float deltaTime => inFixed ? fixedDeltaTime : frameDt;
    public static float fixedTime => fixedTimeV;
    public static float unscaledDeltaTime { get; internal set; }
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float timeScale { get; set; } = 1f;
    public static int frameCount { get; internal set; }
}

public static class Screen
{
    /// <summary>
    /// Fixed at 1920 by 1080 and writable here. Unity's Screen.width and Screen.height are
    /// read-only and report the current window or display size.
    /// </summary>
    public static int width = 1920, height = 1080;
}

public static class Debug
{
    /// <summary>
    /// Writes to standard error, whereas Unity's Debug sends messages to its console and log file.
    /// </summary>
    public static void LogError(object message) => Console.Error.WriteLine($"Error: {message}");
    public static void LogException(Exception exception) => Console.Error.WriteLine($"Exception: {exception}");
}

// Stand-in for part of Unity (the player loop: lifecycle messages, frame order, cloning, destruction), written for this project's build.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.Rendering;

namespace UnityEngine;

// stand-in: the host's frame loop.
public static class Engine
{
    internal static readonly List<GameObject> objects = new();
    internal static readonly List<MonoBehaviour> behaviours = new(), pendingStart = new();
    internal static readonly List<Object> pendingDestroy = new();
    [ThreadStatic] internal static GameObject constructing;
    static bool sortDirty;
    static float accumulator;

    // stand-in: when true, exceptions thrown by messages propagate instead of being logged.
    public static bool rethrowExceptions;

    const int Awake = 0, OnEnable = 1, Start = 2, FixedUpdate = 3, Update = 4, LateUpdate = 5, OnDisable = 6, OnDestroy = 7;
    static readonly string[] messageNames = { "Awake", "OnEnable", "Start", "FixedUpdate", "Update", "LateUpdate", "OnDisable", "OnDestroy" };
    static readonly Dictionary<Type, MethodInfo[]> messageCache = new();

    // stand-in: runs one frame.
    public static void Frame(float dt = 1f / 60f)
    {
        Time.frameCount++;
        Time.unscaledDeltaTime = dt;
        Time.frameDt = dt * Time.timeScale;
        Time.timeV += Time.frameDt;
        RunStarts();
        accumulator += Time.frameDt;
        // Fixed steps are not capped here: at time scale 1, a dt of 2 s with a fixed step of 0.02
        // s runs about 100 FixedUpdate and physics steps in one frame. Unity first limits the
        // frame's time by Time.maximumDeltaTime.
        while (Time.fixedDeltaTime > 0f && accumulator >= Time.fixedDeltaTime - 1e-5f)
        {
            accumulator -= Time.fixedDeltaTime;
            Time.fixedTimeV += Time.fixedDeltaTime;
            Time.inFixed = true;
            try { Run(FixedUpdate); Physics.Step(Time.fixedDeltaTime); }
            finally { Time.inFixed = false; }
        }
        RunStarts();
        Run(Update);
        Run(LateUpdate);
        Canvas.RaiseWillRender();
        RenderPipelineManager.Raise(new ScriptableRenderContext(), Camera.allCameras.ToList());
        var due = pendingDestroy.ToList();
        pendingDestroy.Clear();
        foreach (var o in due) DestroyNow(o);
        InputSystem.InputSystem.EndFrame();
    }

    // stand-in: runs frames of 1/60 s for the given time.
    public static void Run(float seconds)
    {
        for (var i = Math.Max(1, (int)MathF.Round(seconds * 60f)); i > 0; i--) Frame();
    }

    internal static Component Create(Type t, GameObject go)
    {
        var prev = constructing;
        constructing = go;
        try { var c = (Component)Activator.CreateInstance(t, true); c.go = go; return c; }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        finally { constructing = prev; }
    }

    internal static void Attached(Component c)
    {
        if (c is not MonoBehaviour mb) return;
        mb.execOrder = mb.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
        behaviours.Add(mb);
        pendingStart.Add(mb);
        sortDirty = true;
    }

    // Replaces a plain Transform with a RectTransform.
    internal static void MakeRect(GameObject go)
    {
        var old = go.tr;
        var r = (RectTransform)Create(typeof(RectTransform), go);
        r.parentT = old.parentT;
        if (r.parentT != null) r.parentT.kids[r.parentT.kids.IndexOf(old)] = r;
        r.kids.AddRange(old.kids);
        foreach (var k in r.kids) k.parentT = r;
        go.tr = r;
        go.comps[go.comps.IndexOf(old)] = r;
        r.lr = old.lr; r.ls = old.ls;
        r.localPosition = old.lp;
        old.destroyed = true;
    }

    // Instance methods, public or not, of a behaviour type and its bases, most derived first.
    internal static IEnumerable<MethodInfo> Methods(Type type)
    {
        for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) yield return m;
    }

    static void Call(MonoBehaviour mb, int message)
    {
        var type = mb.GetType();
        if (!messageCache.TryGetValue(type, out var ms))
            messageCache[type] = ms = messageNames.Select(n => Methods(type).FirstOrDefault(m => m.Name == n && m.GetParameters().Length == 0)).ToArray();
        if (ms[message] == null) return;
        // The return value is dropped, so a Start written as an IEnumerator coroutine never runs
        // its body. Unity starts such a Start as a coroutine.
        try { ms[message].Invoke(mb, null); }
        catch (TargetInvocationException e)
        {
            if (rethrowExceptions) ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            Debug.LogException(e.InnerException);
        }
    }

    // Awake (once) then OnEnable, for a behaviour whose object is active.
    internal static void Wake(MonoBehaviour mb)
    {
        if (!mb.mbAwoken) { mb.mbAwoken = true; Call(mb, Awake); }
        if (mb.en && !mb.mbOn && !mb.destroyed && mb.go.activeInHierarchy) Toggle(mb, true);
    }

    internal static void Toggle(MonoBehaviour mb, bool on)
    {
        if (on == mb.mbOn) return;
        mb.mbOn = on;
        Call(mb, on ? OnEnable : OnDisable);
    }

    internal static void Activate(GameObject go)
    {
        foreach (var c in go.comps.ToArray())
            if (c is MonoBehaviour mb && !mb.destroyed && go.activeInHierarchy) Wake(mb);
        foreach (var k in go.tr.kids.ToArray())
            if (k.go.activeInHierarchy) Activate(k.go);
    }

    internal static void Deactivate(GameObject go)
    {
        foreach (var c in go.comps.ToArray())
            if (c is MonoBehaviour mb) Toggle(mb, false);
        foreach (var k in go.tr.kids.ToArray())
            if (k.go.selfActive) Deactivate(k.go);
    }

    // Behaviours in [DefaultExecutionOrder] order, ties by creation order.
    static List<MonoBehaviour> Sorted(IEnumerable<MonoBehaviour> list) => list.OrderBy(b => b.execOrder).ThenBy(b => b.id).ToList();

    static void Run(int message)
    {
        if (sortDirty)
        {
            var sorted = Sorted(behaviours.Where(b => !b.destroyed));
            behaviours.Clear();
            behaviours.AddRange(sorted);
            sortDirty = false;
        }
        foreach (var mb in behaviours.ToArray())
            if (mb.mbStarted && mb.mbOn && mb.isActiveAndEnabled) Call(mb, message);
    }

    // Start runs before a behaviour's first update, once it is active and enabled.
    static void RunStarts()
    {
        pendingStart.RemoveAll(b => b.destroyed);
        for (var pass = 0; pass < 10; pass++)
        {
            var ready = Sorted(pendingStart.Where(b => b.mbAwoken && b.isActiveAndEnabled));
            if (ready.Count == 0) return;
            foreach (var mb in ready)
            {
                if (!mb.isActiveAndEnabled) continue;
                pendingStart.Remove(mb);
                mb.mbStarted = true;
                Call(mb, Start);
            }
        }
    }

    internal static void DestroyNow(Object obj)
    {
        if (obj is null || obj.destroyed) return;
        switch (obj)
        {
            case GameObject g:
                var all = Subtree(g, true);
                var mbs = all.SelectMany(x => x.comps.OfType<MonoBehaviour>()).ToList();
                foreach (var mb in mbs) Toggle(mb, false);
                foreach (var mb in mbs) if (mb.mbAwoken) { mb.mbAwoken = false; Call(mb, OnDestroy); }
                g.tr.parentT?.kids.Remove(g.tr);
                g.tr.parentT = null;
                foreach (var x in all)
                {
                    x.destroyed = true;
                    foreach (var c in x.comps) c.destroyed = true;
                    objects.Remove(x);
                }
                break;
            case Transform:
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            case Component c:
                if (c is MonoBehaviour m)
                {
                    Toggle(m, false);
                    if (m.mbAwoken) { m.mbAwoken = false; Call(m, OnDestroy); }
                }
                c.go?.comps.Remove(c);
                c.destroyed = true;
                break;
            default:
                obj.destroyed = true;
                break;
        }
        sortDirty = true;
    }

    // Pre-order walk; without includeInactive, inactive branches are skipped.
    internal static List<GameObject> Subtree(GameObject root, bool includeInactive)
    {
        var list = new List<GameObject>();
        void Walk(GameObject g)
        {
            if (g.destroyed || (!includeInactive && !g.activeInHierarchy)) return;
            list.Add(g);
            foreach (var k in g.tr.kids) Walk(k.go);
        }
        Walk(root);
        return list;
    }

    internal static IEnumerable<GameObject> Parents(GameObject go, bool includeInactive)
    {
        for (var t = go.tr; t != null; t = t.parentT)
            if (includeInactive || t.go.activeInHierarchy) yield return t.go;
    }

    static bool IsAsset(GameObject g) => Parents(g, true).Any(p => p.isAsset);

    internal static IEnumerable<Object> Find(Type type, bool includeInactive)
    {
        foreach (var g in objects.ToArray())
        {
            if (g.destroyed || (!includeInactive && !g.activeInHierarchy) || IsAsset(g)) continue;
            if (type.IsInstanceOfType(g)) yield return g;
            foreach (var c in g.comps.ToArray())
                if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
        }
    }

    // Deep copy of a hierarchy: references into it point at the copies; Awake runs before returning.
    internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
    {
        if (original is null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
        var src = original as GameObject ?? (original as Component)?.go;
        if (src == null) return original.CloneAsset();
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        var root = CloneTree(src, map);
        root.selfActive = false;
        foreach (var (from, to) in map.ToList())
        {
            if (from is Transform ft) ((Transform)to).CopyFrom(ft);
            else if (from is Component fc) CopyFields(fc, (Component)to, map);
        }
        root.name = src.name + "(Clone)";
        if (parent != null) root.tr.SetParent(parent, false);
        if (position.HasValue) root.tr.SetPositionAndRotation(position.Value, rotation.Value);
        root.selfActive = src.selfActive;
        if (root.activeInHierarchy) Activate(root);
        return (Object)map[original];
    }

    static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
    {
        var g = new GameObject(src.name, src.tr is RectTransform) { layer = src.layer, tag = src.tag, selfActive = src.selfActive };
        map[src] = g;
        map[src.tr] = g.tr;
        foreach (var c in src.comps.Where(c => c is not Transform && !c.destroyed))
        {
            var copy = Create(c.GetType(), g);
            if (c is Behaviour b) ((Behaviour)copy).en = b.en;
            g.comps.Add(copy);
            Attached(copy);
            map[c] = copy;
        }
        foreach (var k in src.tr.kids.Where(k => !k.destroyed))
        {
            var kg = CloneTree(k.go, map);
            kg.tr.parentT = g.tr;
            g.tr.kids.Add(kg.tr);
        }
        return g;
    }

    static void CopyFields(Component from, Component to, Dictionary<object, object> map)
    {
        // Every instance field below the Unity base classes is copied, private and [NonSerialized]
        // ones included. Instances of other classes stay shared. Unity instead copies only
        // serialised fields, and gives serialisable class fields their own copies.
        for (var t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                // Delegates are not serialised; the copy keeps its own.
                if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) f.SetValue(to, Remap(f.GetValue(from), map));
    }

    // Arrays, lists and dictionaries become remapped copies; other references are shared.
    static object Remap(object v, Dictionary<object, object> map)
    {
        var type = v?.GetType();
        var generic = type != null && type.IsGenericType ? type.GetGenericTypeDefinition() : null;
        switch (v)
        {
            case Object o: return map.TryGetValue(o, out var r) ? r : o;
            case Array a when a.Rank == 1:
                var arr = Array.CreateInstance(type.GetElementType(), a.Length);
                for (var i = 0; i < a.Length; i++) arr.SetValue(Remap(a.GetValue(i), map), i);
                return arr;
            case IList l when generic == typeof(List<>):
                var list = (IList)Activator.CreateInstance(type);
                foreach (var e in l) list.Add(Remap(e, map));
                return list;
            case IDictionary d when generic == typeof(Dictionary<,>):
                var dict = (IDictionary)Activator.CreateInstance(type);
                foreach (DictionaryEntry e in d) dict[Remap(e.Key, map)] = Remap(e.Value, map);
                return dict;
            default: return v;
        }
    }
}

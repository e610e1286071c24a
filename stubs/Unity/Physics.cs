// Stand-in for part of Unity (UnityEngine physics: colliders, rigidbodies, queries, a simple step), written for this project's build.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

/// <summary>
/// The stub has no UseGlobal, so a defaulted queryTriggerInteraction here is Ignore and queries
/// skip triggers. In Unity the default is UseGlobal, which follows Physics.queriesHitTriggers and
/// hits triggers unless that setting is changed.
/// </summary>
public enum QueryTriggerInteraction { Ignore, Collide }
public enum RigidbodyInterpolation { None }

public struct LayerMask
{
    // The project's layers, as in Unity's tag manager.
    static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "Terrain", "Map", "Character", "Item", "Rope" };
    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);
}

public struct RaycastHit
{
    internal Collider col;
    public Vector3 point, normal;
    public float distance;
    public Collider collider => col;
    public Rigidbody rigidbody => col != null ? col.attachedRigidbody : null;
    // The body's transform when there is one.
    public Transform transform => rigidbody != null ? rigidbody.transform : col != null ? col.transform : null;
}

// World-space shape of a collider: an oriented box, or a segment a-b with a radius (sphere: a == b).
internal struct Shape
{
    public bool box;
    public Vector3 c, h, a, b;
    public Quaternion r;
    public float rad;
    public float CoreRadius => box ? 0f : rad;
    Vector3 Axis(int i) => r * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);

    // Closest point on the shape; the point itself when inside.
    public Vector3 Closest(Vector3 p)
    {
        if (box)
        {
            var l = Quaternion.Inverse(r) * (p - c);
            return c + r * new Vector3(Math.Clamp(l.x, -h.x, h.x), Math.Clamp(l.y, -h.y, h.y), Math.Clamp(l.z, -h.z, h.z));
        }
        var q = Geo.OnSegment(a, b, p);
        var d = p - q;
        return d.magnitude <= rad ? p : q + d.normalized * rad;
    }

    public Bounds Bounds()
    {
        var bb = new Bounds(box ? c : a, Vector3.zero);
        if (!box) { bb.Encapsulate(b); bb.Expand(rad * 2f); return bb; }
        var e = Vector3.zero;
        for (var i = 0; i < 3; i++) e += Collider.Abs(Axis(i) * h[i]);
        bb.extents = e;
        return bb;
    }

    // First entry of a ray (unit d) that starts outside.
    public bool Ray(Vector3 o, Vector3 d, out float t, out Vector3 n)
    {
        t = 0f; n = Vector3.zero;
        if (box)
        {
            var inv = Quaternion.Inverse(r);
            var (lo, ld) = (inv * (o - c), inv * d);
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            var ln = Vector3.zero;
            for (var i = 0; i < 3; i++)
            {
                if (MathF.Abs(ld[i]) < 1e-9f) { if (MathF.Abs(lo[i]) > h[i]) return false; continue; }
                var (t1, t2) = ((-h[i] - lo[i]) / ld[i], (h[i] - lo[i]) / ld[i]);
                if (MathF.Min(t1, t2) > tmin) { tmin = MathF.Min(t1, t2); ln = Vector3.zero; ln[i] = t1 < t2 ? -1f : 1f; }
                tmax = MathF.Min(tmax, MathF.Max(t1, t2));
                if (tmin > tmax) return false;
            }
            if (tmin < 0f || ln == Vector3.zero) return false; // starts inside, or behind
            (t, n) = (tmin, r * ln);
            return true;
        }
        t = float.PositiveInfinity;
        if (Geo.RaySphere(o, d, a, rad, out var ts)) t = ts;
        if (Geo.RaySphere(o, d, b, rad, out ts)) t = MathF.Min(t, ts);
        if (Geo.RayCylinder(o, d, a, b, rad, out ts)) t = MathF.Min(t, ts);
        if (float.IsPositiveInfinity(t)) return false;
        var p = o + d * t;
        n = (p - Geo.OnSegment(a, b, p)).normalized;
        return true;
    }

    // Closest points between segment p1-p2 and the core (box or axis segment).
    public void SegmentToCore(Vector3 p1, Vector3 p2, out Vector3 onSeg, out Vector3 onCore)
    {
        if (!box) { Geo.SegSeg(p1, p2, a, b, out onSeg, out onCore); return; }
        var self = this;
        float D(float u) { var q = p1 + (p2 - p1) * u; return (q - self.Closest(q)).sqrMagnitude; }
        var s = 0f;
        if ((p2 - p1).sqrMagnitude > 1e-12f)
        {
            // Distance to a convex set is convex along a line: golden-section search.
            float lo = 0f, hi = 1f;
            for (var i = 0; i < 40; i++)
            {
                var (x1, x2) = (hi - 0.618034f * (hi - lo), lo + 0.618034f * (hi - lo));
                if (D(x1) <= D(x2)) hi = x2; else lo = x1;
            }
            s = (lo + hi) / 2f;
            if (D(0f) <= D(s)) s = 0f;
            if (D(1f) < D(s)) s = 1f;
        }
        onSeg = p1 + (p2 - p1) * s;
        onCore = Closest(onSeg);
    }

    // Extent of the shape along a unit axis.
    public (float, float) Project(Vector3 n)
    {
        if (!box) { var (pa, pb) = (Vector3.Dot(a, n), Vector3.Dot(b, n)); return (MathF.Min(pa, pb) - rad, MathF.Max(pa, pb) + rad); }
        var e = 0f;
        for (var i = 0; i < 3; i++) e += MathF.Abs(Vector3.Dot(Axis(i), n)) * h[i];
        var m = Vector3.Dot(c, n);
        return (m - e, m + e);
    }
    public Vector3 Centre => box ? c : (a + b) * 0.5f;
    public IEnumerable<Vector3> Axes => box ? new[] { Axis(0), Axis(1), Axis(2) } : new[] { b - a };
}

internal static class Geo
{
    public static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
    {
        var ab = b - a; var l = Vector3.Dot(ab, ab);
        return l < 1e-12f ? a : a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / l, 0f, 1f);
    }

    public static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
    {
        var oc = o - c;
        var b = Vector3.Dot(oc, d);
        var h = b * b - Vector3.Dot(oc, oc) + r * r;
        t = h < 0 ? 0f : -b - MathF.Sqrt(h);
        return h >= 0 && t >= 0f;
    }

    // Ray against the side of the finite cylinder between a and b.
    public static bool RayCylinder(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
    {
        t = 0f;
        var (ba, oa) = (b - a, o - a);
        var (baba, bard, baoa) = (Vector3.Dot(ba, ba), Vector3.Dot(ba, d), Vector3.Dot(ba, oa));
        var qa = baba - bard * bard;
        if (baba < 1e-12f || qa < 1e-9f) return false;
        var qb = baba * Vector3.Dot(d, oa) - baoa * bard;
        var qc = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
        var h = qb * qb - qa * qc;
        if (h < 0) return false;
        t = (-qb - MathF.Sqrt(h)) / qa;
        var y = baoa + t * bard;
        return t >= 0f && y >= 0f && y <= baba;
    }

    // Closest points of two segments.
    public static void SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
    {
        var (d1, d2, r) = (q1 - p1, q2 - p2, p1 - p2);
        float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s = 0f, t = 0f;
        if (a <= 1e-12f) t = e <= 1e-12f ? 0f : Math.Clamp(f / e, 0f, 1f);
        else
        {
            var c = Vector3.Dot(d1, r);
            if (e <= 1e-12f) s = Math.Clamp(-c / a, 0f, 1f);
            else
            {
                var b = Vector3.Dot(d1, d2); var den = a * e - b * b;
                s = den > 1e-12f ? Math.Clamp((b * f - c * e) / den, 0f, 1f) : 0f;
                t = (b * s + f) / e;
                if (t < 0f) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
                else if (t > 1f) { t = 1f; s = Math.Clamp((b - c) / a, 0f, 1f); }
            }
        }
        c1 = p1 + d1 * s; c2 = p2 + d2 * t;
    }

    // Sweeps segment p1-p2 with radius R along unit d by conservative advancement.
    public static bool Sweep(in Shape s, Vector3 p1, Vector3 p2, float R, Vector3 d, float max, out float t, out Vector3 point, out Vector3 normal, out bool initial)
    {
        t = 0f; point = Vector3.zero; normal = -d;
        s.SegmentToCore(p1, p2, out var q, out var k);
        var gap = (q - k).magnitude - s.CoreRadius - R;
        if (initial = gap <= 0f) return true;
        for (var i = 0; i < 400 && t <= max; i++)
        {
            if (gap < 1e-4f)
            {
                normal = (q - k).normalized;
                point = k + normal * s.CoreRadius;
                return true;
            }
            t += gap;
            s.SegmentToCore(p1 + d * t, p2 + d * t, out q, out k);
            gap = (q - k).magnitude - s.CoreRadius - R;
        }
        return false;
    }

    // Minimal translation separating A from B (dir moves A); depth 0 and false when apart.
    public static bool Penetration(in Shape A, in Shape B, out Vector3 dir, out float depth)
    {
        dir = Vector3.zero; depth = 0f;
        if (A.box && !B.box)
        {
            var hit = Penetration(B, A, out dir, out depth);
            dir = -dir;
            return hit;
        }
        if (!A.box)
        {
            B.SegmentToCore(A.a, A.b, out var qa, out var qb);
            var (v, sum) = (qa - qb, A.rad + B.CoreRadius);
            if (v.magnitude > 1e-6f)
            {
                if (v.magnitude >= sum) return false;
                (dir, depth) = (v.normalized, sum - v.magnitude);
                return true;
            }
        }
        // Separating-axis test over face axes and their cross products.
        var axes = A.Axes.Concat(B.Axes).ToList();
        foreach (var x in A.Axes) foreach (var y in B.Axes) axes.Add(Vector3.Cross(x, y));
        axes.AddRange(new[] { Vector3.up, Vector3.right, Vector3.forward });
        depth = float.PositiveInfinity;
        foreach (var raw in axes.Where(x => x.sqrMagnitude > 1e-10f))
        {
            var n = raw.normalized;
            var ((a0, a1), (b0, b1)) = (A.Project(n), B.Project(n));
            var o = MathF.Min(a1 - b0, b1 - a0);
            if (o <= 0f) { depth = 0f; dir = Vector3.zero; return false; }
            if (o < depth) (depth, dir) = (o, Vector3.Dot(A.Centre - B.Centre, n) < 0 ? -n : n);
        }
        return true;
    }
}

public class Collider : Component
{
    internal static readonly List<Collider> all = new();
    public bool enabled = true, isTrigger;
    protected Collider() { all.Add(this); }
    public Rigidbody attachedRigidbody => Engine.Parents(go, true).Select(g => g.GetComponent<Rigidbody>()).FirstOrDefault(r => r != null);
    internal bool Live => !destroyed && enabled && go != null && go.activeInHierarchy;
    internal Shape Shape() => Make(transform.position, transform.rotation, transform.lossyScale);
    internal virtual Shape Make(Vector3 pos, Quaternion rot, Vector3 scale) => new() { a = pos, b = pos, c = pos, r = rot };
    internal static Vector3 Abs(Vector3 v) => new(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));
    public Bounds bounds => Shape().Bounds();
    public Vector3 ClosestPoint(Vector3 position) => Shape().Closest(position);
}

public class BoxCollider : Collider
{
    public Vector3 center, size = Vector3.one;
    internal override Shape Make(Vector3 pos, Quaternion rot, Vector3 scale) =>
        new() { box = true, c = pos + rot * Vector3.Scale(scale, center), r = rot, h = Abs(Vector3.Scale(scale, size)) * 0.5f };
}

public class SphereCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
    internal override Shape Make(Vector3 pos, Quaternion rot, Vector3 scale)
    {
        var (c, s) = (pos + rot * Vector3.Scale(scale, center), Abs(scale));
        return new() { c = c, a = c, b = c, r = rot, rad = radius * MathF.Max(s.x, MathF.Max(s.y, s.z)) };
    }
}

public class CapsuleCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f, height = 2f;
    public int direction = 1; // 0 X, 1 Y, 2 Z
    internal override Shape Make(Vector3 pos, Quaternion rot, Vector3 scale)
    {
        var (c, s, axis) = (pos + rot * Vector3.Scale(scale, center), Abs(scale), Vector3.zero);
        axis[direction] = 1f;
        var rad = radius * MathF.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]);
        var half = rot * axis * MathF.Max(0f, height * s[direction] * 0.5f - rad);
        return new() { c = c, a = c - half, b = c + half, r = rot, rad = rad };
    }
}

public class Rigidbody : Component
{
    internal static readonly List<Rigidbody> all = new();
    /// <summary>
    /// centerOfMass starts at zero and is never worked out from the colliders, as Unity does. mass
    /// is stored but no step reads it.
    /// </summary>
    public Vector3 linearVelocity, angularVelocity, centerOfMass;
    public float mass = 1f;
    public bool isKinematic, useGravity = true, detectCollisions = true;
    public RigidbodyInterpolation interpolation;
    public Rigidbody() { all.Add(this); }

    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
    /// <summary>
    /// Both moves write the transform at once, where Unity applies them to the body in the next
    /// physics step.
    /// </summary>
    public void MovePosition(Vector3 position) => transform.position = position;
    public void MoveRotation(Quaternion rot) => transform.rotation = rot;
}

public static class Physics
{
    public const int DefaultRaycastLayers = -5, AllLayers = -1;
    public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
    static readonly bool[,] ignoreLayers = new bool[32, 32];
    public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) => ignoreLayers[layer1, layer2] = ignoreLayers[layer2, layer1] = ignore;

    // Live colliders in the mask; triggers only with Collide.
    static List<Collider> Candidates(int mask, QueryTriggerInteraction q)
    {
        Collider.all.RemoveAll(c => c.destroyed);
        return Collider.all.Where(c => c.Live && (mask & 1 << c.go.layer) != 0 && (!c.isTrigger || q == QueryTriggerInteraction.Collide)).ToList();
    }

    static List<RaycastHit> RayHits(Vector3 o, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
    {
        var d = dir.normalized;
        var hits = new List<RaycastHit>();
        if (d == Vector3.zero) return hits;
        foreach (var c in Candidates(mask, q))
            if (c.Shape().Ray(o, d, out var t, out var n) && t <= max) hits.Add(new RaycastHit { col = c, point = o + d * t, normal = n, distance = t });
        return hits;
    }

    // Sphere (p1 == p2) and capsule sweeps; an overlap at the start gives distance 0, point zero.
    static List<RaycastHit> SweepHits(Vector3 p1, Vector3 p2, float radius, Vector3 dir, float max, int mask, QueryTriggerInteraction q, bool keepInitial)
    {
        var d = dir.normalized;
        if (radius <= 1e-6f && p1 == p2) return RayHits(p1, d, max, mask, q);
        var hits = new List<RaycastHit>();
        if (d == Vector3.zero) return hits;
        var reach = d * MathF.Min(max, 1e5f);
        var swept = new Bounds(p1, Vector3.zero);
        foreach (var p in new[] { p2, p1 + reach, p2 + reach }) swept.Encapsulate(p);
        swept.Expand(radius * 2f + 1e-3f);
        foreach (var c in Candidates(mask, q))
        {
            var s = c.Shape();
            if (swept.Intersects(s.Bounds()) && Geo.Sweep(s, p1, p2, radius, d, max, out var t, out var point, out var normal, out var initial) && (keepInitial || !initial))
                hits.Add(new RaycastHit { col = c, point = point, normal = normal, distance = t });
        }
        return hits;
    }

    static bool First(List<RaycastHit> hits, out RaycastHit hit)
    {
        hit = hits.OrderBy(h => h.distance).FirstOrDefault();
        return hits.Count > 0;
    }
    static int Fill(List<RaycastHit> hits, RaycastHit[] results)
    {
        var n = Math.Min(hits.Count, results.Length);
        hits.CopyTo(0, results, 0, n);
        return n;
    }
    const float Inf = float.PositiveInfinity;

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default) =>
        First(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default) =>
        Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default) =>
        First(SweepHits(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default) =>
        Fill(SweepHits(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);
    public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = default) =>
        First(SweepHits(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

    public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = default) =>
        Candidates(layerMask, queryTriggerInteraction).Where(c =>
        {
            c.Shape().SegmentToCore(point0, point1, out var q, out var k);
            return (q - k).magnitude <= radius + c.Shape().CoreRadius;
        }).ToArray();

    // One fixed step: gravity, moving, then push-out from other objects' static colliders.
    internal static void Step(float dt)
    {
        Rigidbody.all.RemoveAll(r => r.destroyed);
        Collider.all.RemoveAll(c => c.destroyed);
        var statics = Collider.all.Where(c => c.Live && !c.isTrigger && (c.attachedRigidbody == null || c.attachedRigidbody.isKinematic)).ToList();
        foreach (var rb in Rigidbody.all.ToArray())
        {
            if (rb.destroyed || rb.isKinematic || !rb.go.activeInHierarchy) continue;
            if (rb.useGravity) rb.linearVelocity += gravity * dt;
            var t = rb.transform;
            t.position += rb.linearVelocity * dt;
            var w = rb.angularVelocity;
            if (w != Vector3.zero)
                t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * t.rotation;
            if (rb.detectCollisions) PushOut(rb, statics);
        }
    }

    static void PushOut(Rigidbody rb, List<Collider> statics)
    {
        var root = rb.transform.root;
        var own = rb.GetComponentsInChildren<Collider>().Where(x => !x.isTrigger && x.attachedRigidbody == rb).ToList();
        for (var iter = 0; iter < 4; iter++)
        {
            var moved = false;
            foreach (var mine in own)
                foreach (var other in statics)
                {
                    if (other.transform.root == root || ignoreLayers[mine.go.layer, other.go.layer]) continue;
                    var (a, b) = (mine.Shape(), other.Shape());
                    if (!a.Bounds().Intersects(b.Bounds()) || !Geo.Penetration(a, b, out var n, out var depth) || depth < 1e-5f) continue;
                    rb.transform.position += n * depth;
                    var vn = Vector3.Dot(rb.linearVelocity, n);
                    if (vn < 0f) rb.linearVelocity -= n * vn; // loses the velocity into the contact
                    moved = true;
                }
            if (!moved) return;
        }
    }
}

// Stand-in for part of Unity (UnityEngine.Transform and RectTransform hierarchy), written for this project's build.
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component
{
    internal Transform parentT;
    internal readonly List<Transform> kids = new();
    internal Vector3 lp;
    internal Quaternion lr = Quaternion.identity;
    internal Vector3 ls = Vector3.one;

    public virtual Vector3 localPosition { get => lp; set => lp = value; }
    public Quaternion localRotation { get => lr; set => lr = Quaternion.Normalize(value); }
    public Vector3 localScale { get => ls; set => ls = value; }
    public Transform parent { get => parentT; set => SetParent(value, true); }
    public Transform root => parentT == null ? this : parentT.root;
    public int childCount => kids.Count;
    public Transform GetChild(int index) => kids[index];

    public Vector3 position
    {
        get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
        set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => parentT == null ? lr : parentT.rotation * lr;
        set => lr = Quaternion.Normalize(parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value);
    }
    // Rotation between levels is ignored, as in Unity.
    public Vector3 lossyScale => parentT == null ? ls : Vector3.Scale(parentT.lossyScale, ls);
    public Vector3 forward => rotation * Vector3.forward;

    static Vector3 Div(Vector3 a, Vector3 s) => new(s.x == 0 ? 0 : a.x / s.x, s.y == 0 ? 0 : a.y / s.y, s.z == 0 ? 0 : a.z / s.z);
    public Vector3 TransformPoint(Vector3 position)
    {
        var v = localPosition + lr * Vector3.Scale(ls, position);
        return parentT == null ? v : parentT.TransformPoint(v);
    }
    public Vector3 InverseTransformPoint(Vector3 position)
    {
        var v = parentT == null ? position : parentT.InverseTransformPoint(position);
        return Div(Quaternion.Inverse(lr) * (v - localPosition), ls);
    }
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        var p = parent;
        if (p is not null && p.destroyed) p = null;
        if (p != null && p.IsChildOf(this)) { Debug.LogError("A transform can't be the child of itself or of its children."); return; }
        if (ReferenceEquals(p, parentT)) return;
        var wasActive = go.activeInHierarchy;
        var (wp, wr, ws) = (position, rotation, lossyScale);
        parentT?.kids.Remove(this);
        parentT = p;
        p?.kids.Add(this);
        if (worldPositionStays)
        {
            rotation = wr;
            ls = p == null ? ws : Div(ws, p.lossyScale);
            position = wp;
        }
        if (wasActive == go.activeInHierarchy) return;
        if (wasActive) Engine.Deactivate(go); else Engine.Activate(go);
    }

    /// <summary>
    /// Only direct children are matched by whole name. Unity treats a name with '/' as a path into
    /// descendants.
    /// </summary>
    public Transform Find(string n) => kids.Find(k => k.go.name == n);
    public bool IsChildOf(Transform parent) => ReferenceEquals(this, parent) || (parentT != null && parentT.IsChildOf(parent));
    /// <summary>
    /// A root gives 0 here, where Unity gives its index among the scene's roots.
    /// </summary>
    public int GetSiblingIndex() => parentT?.kids.IndexOf(this) ?? 0;
    public void SetSiblingIndex(int index)
    {
        // Roots are left unmoved, where Unity reorders them within the scene.
        if (parentT == null) return;
        parentT.kids.Remove(this);
        parentT.kids.Insert(System.Math.Clamp(index, 0, parentT.kids.Count), this);
    }
    public void SetAsFirstSibling() => SetSiblingIndex(0);
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

    internal virtual void CopyFrom(Transform src) { lp = src.lp; lr = src.lr; ls = src.ls; }
}

public sealed class RectTransform : Transform
{
    internal Vector2 amin = new(0.5f, 0.5f), amax = new(0.5f, 0.5f), piv = new(0.5f, 0.5f), sd = new(100f, 100f), ap;

    // A root screen-space canvas sits at the screen centre, sized to the screen: UI world units are pixels.
    Canvas Driver()
    {
        var c = go?.GetComponent<Canvas>();
        return c != null && c.renderMode != RenderMode.WorldSpace && c.isRootCanvas ? c : null;
    }

    public Vector2 anchorMin { get => amin; set => amin = value; }
    public Vector2 anchorMax { get => amax; set => amax = value; }
    public Vector2 pivot { get => piv; set => piv = value; }
    public Vector2 anchoredPosition { get => ap; set => ap = value; }
    public Vector2 sizeDelta
    {
        get { var c = Driver(); return c != null ? new Vector2(Screen.width, Screen.height) / c.scaleFactor : sd; }
        set => sd = value;
    }

    Rect ParentRect => parentT is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
    // Size = parent size × anchor span + sizeDelta; the rect is relative to the pivot.
    public Rect rect
    {
        get
        {
            var pr = ParentRect;
            var s = sizeDelta;
            if (Driver() == null) s += new Vector2(pr.width * (amax.x - amin.x), pr.height * (amax.y - amin.y));
            return new Rect(-piv.x * s.x, -piv.y * s.y, s.x, s.y);
        }
    }

    // anchoredPosition is measured from the pivot's place within the anchors.
    Vector2 AnchorReference()
    {
        var pr = ParentRect;
        return new(pr.x + pr.width * (amin.x + (amax.x - amin.x) * piv.x), pr.y + pr.height * (amin.y + (amax.y - amin.y) * piv.y));
    }
    public override Vector3 localPosition
    {
        get
        {
            if (Driver() != null)
            {
                var centre = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                return parentT == null ? centre : parentT.InverseTransformPoint(centre);
            }
            var r = AnchorReference();
            return new(ap.x + r.x, ap.y + r.y, lp.z);
        }
        set
        {
            var r = AnchorReference();
            ap = new(value.x - r.x, value.y - r.y);
            lp.z = value.z;
        }
    }

    internal override void CopyFrom(Transform src)
    {
        base.CopyFrom(src);
        if (src is RectTransform r) (amin, amax, piv, sd, ap) = (r.amin, r.amax, r.piv, r.sd, r.ap);
    }
}

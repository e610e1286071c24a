// Stand-in for part of Unity UI (UnityEngine Canvas, RectTransformUtility; UnityEngine.UI graphics) and TextMeshPro (TMPro), written for this project's build.
namespace UnityEngine
{
    /// <summary>
    /// Image.Type below has no member for 0, so a new Image's type is an unnamed value here,
    /// whereas Unity names 0 Simple and also has Tiled as 2.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        /// <summary>
        /// Listeners run only when this method is called, whereas Unity raises willRenderCanvases
        /// itself before canvases render each frame.
        /// </summary>
        internal static void RaiseWillRender() => willRenderCanvases?.Invoke();

        float scale = 1f;
        public RenderMode renderMode;
        public Camera worldCamera;
        // Scales a root screen-space canvas.
        public float scaleFactor
        {
            get => scale;
            set { scale = value; if (renderMode != RenderMode.WorldSpace && isRootCanvas) transform.localScale = Vector3.one * value; }
        }
        public bool isRootCanvas => transform.parentT == null || transform.parentT.GetComponentInParent<Canvas>(true) == null;
        public Canvas rootCanvas => isRootCanvas ? this : transform.parentT.GetComponentInParent<Canvas>(true).rootCanvas;
    }

    public static class RectTransformUtility
    {
        // Overlay (cam null): seen straight on; else the camera's ray onto the rect's plane.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            var ray = cam == null ? new Ray(new Vector3(screenPoint.x, screenPoint.y, rect.position.z - 1000f), Vector3.forward) : cam.ScreenPointToRay(screenPoint);
            if (!new Plane(rect.rotation * Vector3.back, rect.position).Raycast(ray, out var d)) return false;
            localPoint = rect.InverseTransformPoint(ray.GetPoint(d));
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Sliced = 1, Filled = 3 }
        public enum FillMethod { Radial360 }
        public enum Origin360 { Bottom, Top = 2 }
        float fill = 1f;
        public Sprite sprite;
        public Type type;
        public FillMethod fillMethod = FillMethod.Radial360;
        public int fillOrigin;
        public bool fillClockwise = true, fillCenter = true;
        public float pixelsPerUnitMultiplier = 1f;
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : ScriptableObject { }
    public class TMP_SpriteAsset : ScriptableObject { }

    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        string t = "";
        public virtual string text { get => t; set => t = value ?? ""; }
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public Material fontSharedMaterial;
        public TMP_SpriteAsset spriteAsset;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
    }

    public class TextMeshProUGUI : TMP_Text { }
}

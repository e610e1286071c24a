// Stand-in for part of Unity (UnityEngine cameras, renderers, animator, assets; UnityEngine.Rendering; UnityEngine.SceneManagement), written for this project's build.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.Events;

namespace UnityEngine
{
    public class ScriptableObject : Object { }

    public class Camera : Behaviour
    {
        static readonly List<Camera> list = new();
        /// <summary>
        /// Unity's default field of view is 60, not 70.
        /// </summary>
        public float fieldOfView = 70f, nearClipPlane = 0.3f;
        public Camera() { list.Add(this); }
        public float aspect => (float)Screen.width / Screen.height;
        float HalfHeight => MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); // at distance 1
        static IEnumerable<Camera> Live() { list.RemoveAll(c => c.destroyed); return list.Where(c => c.isActiveAndEnabled); }
        /// <summary>
        /// Falls back to the first live camera when none is tagged MainCamera, where Unity returns
        /// null.
        /// </summary>
        public static Camera main => Live().FirstOrDefault(c => c.gameObject.tag == "MainCamera") ?? Live().FirstOrDefault();
        public static Camera[] allCameras => Live().ToArray();

        // z is the distance along the camera's forward.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var (l, hy) = (Quaternion.Inverse(transform.rotation) * (position - transform.position), HalfHeight);
            var z = MathF.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            return new((l.x / (z * hy * aspect) + 1f) * 0.5f * Screen.width, (l.y / (z * hy) + 1f) * 0.5f * Screen.height, l.z);
        }
        // The ray starts on the near plane, like Unity's.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            var hy = HalfHeight;
            var local = new Vector3((pos.x / Screen.width * 2f - 1f) * hy * aspect, (pos.y / Screen.height * 2f - 1f) * hy, 1f);
            var dir = transform.rotation * local;
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Bounds localBounds = new(Vector3.zero, Vector3.one);
        // World AABB of the local bounds' corners.
        public Bounds bounds
        {
            get
            {
                var (c, e) = (localBounds.center, localBounds.extents);
                var b = new Bounds(transform.TransformPoint(c - e), Vector3.zero);
                for (var i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return b;
            }
        }
    }
    public class MeshRenderer : Renderer { }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> floats = new();
        // FNV-1a hash of the name: stable across runs.
        public static int StringToHash(string name) => unchecked(Encoding.UTF8.GetBytes(name ?? "").Aggregate((int)2166136261, (h, b) => (h ^ b) * 16777619));
        public void SetFloat(int id, float value) => floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.GetValueOrDefault(id);
    }

    public class Material : Object { }

    public class Texture : Object
    {
        internal int w, h;
        public int width => w;
        public int height => h;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { w = width; h = height; }
    }

    public static class ImageConversion
    {
        // Reads the size from a PNG's IHDR chunk.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Only the PNG header size is read. Unity also accepts JPG and decodes the pixels.
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature) || Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            static int BigEndian(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
            (tex.w, tex.h) = (BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// rect and pivot are ignored, unlike Unity.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        internal static void Raise(ScriptableRenderContext context, List<Camera> cameras) => endContextRendering?.Invoke(context, cameras);
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene { }

    public static class SceneManager
    {
        static readonly Dictionary<string, Action> builders = new();
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        // stand-in: the builder of a scene's objects.
        public static void Register(string name, Action build) => builders[name] = build;
        // Destroys the root objects not kept, then builds the scene.
        public static void LoadScene(string sceneName)
        {
            // The old scene is destroyed and the new one built at once. Unity finishes LoadScene
            // in the next frame.
            if (!builders.TryGetValue(sceneName, out var build))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            foreach (var g in Engine.objects.ToList())
                if (!g.destroyed && g.tr.parentT == null && !g.dontDestroy && !g.isAsset) Engine.DestroyNow(g);
            build?.Invoke();
            sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single);
        }
    }
}

// Stand-in for the Unity engine and its UI module: only the members that src/, example/ and the
// tests call. Nothing is rendered; objects keep what the code sets, and transforms, rects and
// rotations compute what follows from it.
namespace UnityEngine
{
    public enum KeyCode { None, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Minus = 45, Equals = 61, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    /// <summary>A unit quaternion; Euler applies Z, then X, then Y, as the engine does.</summary>
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0f, 0f, 0f, 1f);
        public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);
        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0; float s = (float)Math.Sin(half);
            return new(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }
        public Vector3 eulerAngles
        {
            get
            {
                double sinX = Math.Clamp(2.0 * (w * x - y * z), -1.0, 1.0);
                double ex = Math.Asin(sinX), ey = Math.Atan2(2.0 * (w * y + x * z), 1.0 - 2.0 * (x * x + y * y));
                double ez = Math.Atan2(2.0 * (w * z + x * y), 1.0 - 2.0 * (x * x + z * z));
                static float Degrees(double radians) { double d = radians * 180.0 / Math.PI % 360.0; return (float)(d < 0 ? d + 360.0 : d); }
                return new(Degrees(ex), Degrees(ey), Degrees(ez));
            }
        }
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new(r.x, r.y, r.z);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new(x + width / 2f, y + height / 2f);
        public bool Overlaps(Rect other) => other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f, 1f);
        public static Color clear => new(0f, 0f, 0f, 0f);
        public override string ToString() => $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})";
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }

    /// <summary>The host sets both clocks; the mod only reads them.</summary>
    public static class Time
    {
        /// <summary>
        /// This stub makes the property settable so the host can drive it; in Unity,
        /// Time.unscaledTime is read-only.
        /// </summary>
        public static float unscaledTime { get; set; }
        public static float timeScale { get; set; } = 1f;
    }

    /// <summary>The host adds the keys that go down this frame and clears them after it.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> KeysDown = new();
        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }

    public class Object
    {
        private static int nextId;
        private readonly int id = --nextId;
        internal bool destroyed;
        public string name { get; set; } = "";
        public int GetInstanceID() => id;
        /// <summary>Takes the object out at once; a GameObject takes its children and components with it.</summary>
        public static void Destroy(Object? obj)
        {
            // This stub destroys at once, while Unity delays destruction until after the current
            // frame's update. A destroyed component is only flagged here: GetComponent still
            // returns it, though it compares equal to null. Unity removes the component from its
            // GameObject.
            if (obj is null || obj.destroyed) return;
            obj.destroyed = true;
            if (obj is GameObject gameObject) gameObject.DestroyTree();
        }
        private static bool Alive(Object? obj) => obj is not null && !obj.destroyed;
        public static implicit operator bool(Object? obj) => Alive(obj);
        public static bool operator ==(Object? a, Object? b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;
    }

    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> all = new();
        private readonly List<Component> components = new();
        public GameObject(string name)
        {
            this.name = name; all.Add(this);
            AddComponent<Transform>();
        }
        public Transform transform { get; private set; } = null!;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component, new()
        {
            // The component copies the GameObject's name when it is added, so a later rename does
            // not reach it. In Unity, a component's name is always its GameObject's name.
            T component = new() { gameObject = this, name = name };
            // A RectTransform takes the place of the plain Transform, keeping parent and children.
            if (component is Transform added)
            {
                if (transform is not null) { added.Adopt(transform); components.Remove(transform); }
                transform = added;
            }
            components.Add(component);
            return component;
        }
        public T? GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        public T? GetComponentInChildren<T>(bool includeInactive = false) where T : class
        {
            if (!includeInactive && !activeInHierarchy) return null;
            return GetComponent<T>() ?? transform.children.Select(c => c.gameObject.GetComponentInChildren<T>(includeInactive)).FirstOrDefault(c => c is not null);
        }
        internal void DestroyTree()
        {
            destroyed = true; all.Remove(this);
            foreach (Component component in components) component.destroyed = true;
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyTree();
            transform.parent?.children.Remove(transform);
        }
        internal static IEnumerable<GameObject> Roots => all.Where(g => g.transform.parent is null).ToList();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public T? GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T? GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public T? GetComponentInParent<T>() where T : class
        {
            for (Transform? t = transform; t is not null; t = t.parent) if (t.GetComponent<T>() is T found) return found;
            return null;
        }
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }
    public sealed class Camera : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform? parent { get; private set; }
        public virtual Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// This stub matches only direct children by exact name; Unity's Find also follows paths
        /// written with '/'.
        /// </summary>
        public Transform? Find(string childName) => children.FirstOrDefault(c => c.name == childName);
        public int GetSiblingIndex() => parent?.children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            // For a root object this stub does nothing, while Unity reorders the roots of the
            // scene.
            if (parent is null) return;
            parent.children.Remove(this); parent.children.Insert(Math.Clamp(index, 0, parent.children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        /// <summary>
        /// This stub keeps the world position and rotation but not the world scale; Unity also
        /// adjusts the local scale when worldPositionStays is true.
        /// </summary>
        public void SetParent(Transform? newParent, bool worldPositionStays)
        {
            Vector3 world = position; Quaternion worldRotation = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) { position = world; rotation = worldRotation; }
        }
        internal void Adopt(Transform old)
        {
            parent = old.parent; children.AddRange(old.children);
            foreach (Transform child in children) child.parent = this;
            if (parent is not null) parent.children[parent.children.IndexOf(old)] = this;
            localRotation = old.localRotation; localScale = old.localScale;
        }
        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 position
        {
            get => parent is null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 scaled = new(point.x * localScale.x, point.y * localScale.y, point.z * localScale.z);
            Vector3 inParent = localPosition + localRotation * scaled;
            return parent is null ? inParent : parent.TransformPoint(inParent);
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parent is null ? point : parent.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }
    }

    /// <summary>
    /// The local position follows from the anchors, the pivot and the anchored position inside the
    /// parent's rect; stretched anchors take the parent's size.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        private float z;
        private Rect ParentRect => parent is RectTransform rect ? rect.rect : default;
        public Rect rect
        {
            get
            {
                Rect p = ParentRect;
                float width = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, height = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new(-pivot.x * width, -pivot.y * height, width, height);
            }
        }
        private Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                return new(p.x + p.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x), p.y + p.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }
        public override Vector3 localPosition
        {
            get { Vector2 at = AnchorReference + anchoredPosition; return new(at.x, at.y, z); }
            set { anchoredPosition = new Vector2(value.x, value.y) - AnchorReference; z = value.z; }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set { Vector2 change = value - offsetMin; sizeDelta -= change; anchoredPosition += new Vector2(change.x * (1f - pivot.x), change.y * (1f - pivot.y)); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(sizeDelta.x * (1f - pivot.x), sizeDelta.y * (1f - pivot.y));
            set { Vector2 change = value - offsetMax; sizeDelta += change; anchoredPosition += new Vector2(change.x * pivot.x, change.y * pivot.y); }
        }
    }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        /// <summary>
        /// This stub stores no pixels and Apply does nothing, whereas Unity keeps the pixels and
        /// uploads them to the texture.
        /// </summary>
        public void SetPixels(Color[] colors) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; } = null!;
        public Rect rect { get; private set; }
        /// <summary>
        /// This stub drops the pivot and pixelsPerUnit and leaves the name empty; Unity's Sprite
        /// keeps both values as properties.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture, rect = rect };
    }

    public sealed class Font : Object { }

    public static class Resources
    {
        /// <summary>
        /// Every call returns a new object named after the path, whatever the path; Unity looks up
        /// an existing built-in asset.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new() { name = path };
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public GameObject[] GetRootGameObjects() => GameObject.Roots.ToArray();
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => default;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite? sprite { get; set; }
        public Sprite? overrideSprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public sealed class Text : Graphic
    {
        public Font? font { get; set; }
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        /// <summary>No glyphs are measured: each character counts as 0.55 of the font size.</summary>
        public float preferredWidth => text.Length * fontSize * 0.55f;
    }

    public sealed class Mask : MonoBehaviour { public bool showMaskGraphic { get; set; } = true; }

    public sealed class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
        public bool useGraphicAlpha { get; set; }
    }

    public sealed class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }
}

// Stand-in for the Unity engine's core (UnityEngine): named objects with Unity's destroyed-equals-null
// rule, GameObjects with components and children, Transform/RectTransform as plain layout fields (no
// layout engine, no rendering), Instantiate as a deep copy, a frame loop that the host steps, and the
// keyboard state that the host sets. Only what the plug-in and the example host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) =>
            Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// Unlike Unity, which delays destruction until after the current frame's updates, this
        /// runs OnDestroy and marks the object destroyed at once. Code after the call therefore
        /// already sees the object as null.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb) mb.Call("OnDestroy");
                c.gameObject.RemoveComponent(c);
            }
            else obj.destroyed = true;
        }
        public static void DestroyImmediate(Object obj) => Destroy(obj);

        /// <summary>The components of the type on active objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.all.Where(g => g && g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        /// <summary>
        /// The rotation argument is ignored, because the Transform here keeps no rotation. Only the
        /// position is set on the copy.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null);
            ((copy as GameObject)?.transform ?? (copy as Component)?.transform).position = position;
            return copy;
        }
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject clone = source.CloneTree(map);
            clone.name = source.name + "(Clone)";
            if (parent) clone.transform.SetParent(parent, false);
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
                if (pair.Value is Component comp) comp.Remap(map);
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
                if (pair.Value is MonoBehaviour mb && mb.gameObject.activeInHierarchy) mb.CallAwake();
            return (T)map[original];
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        bool active = true;
        public Transform transform { get; private set; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)Attach(transformType);
            all.Add(this);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        /// <summary>The live objects with no parent, in creation order.</summary>
        public static IEnumerable<GameObject> Roots => all.Where(g => g && g.transform.parent == null).ToList();

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This only flips the flag. Unity runs Awake and OnEnable when an object becomes active
        /// and OnDisable when it goes inactive. Here, a behaviour that was inactive at creation
        /// gets Awake only from the next Frames.Step, just before its Start.
        /// </summary>
        public void SetActive(bool value) => active = value;

        Component Attach(Type type)
        {
            var comp = (Component)Activator.CreateInstance(type, true);
            comp.owner = this;
            components.Add(comp);
            return comp;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component comp = Attach(type);
            if (comp is MonoBehaviour mb && activeInHierarchy) mb.CallAwake();
            return comp;
        }
        internal void RemoveComponent(Component c) { c.destroyed = true; components.Remove(c); }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && c);
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() =>
            transform.Walk().Where(t => t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyTree();
            foreach (Component c in components.ToList())
            {
                if (c is MonoBehaviour mb) mb.Call("OnDestroy");
                c.destroyed = true;
            }
            transform.parent?.children.Remove(transform);
            destroyed = true;
            all.Remove(this);
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = (GameObject)MemberwiseClone();
            copy.components = new List<Component>();
            map[this] = copy;
            all.Add(copy);
            foreach (Component c in components)
            {
                Component cc = c.CloneFor(copy);
                copy.components.Add(cc);
                map[c] = cc;
                if (c == transform) copy.transform = (Transform)cc;
            }
            foreach (Transform child in transform.children)
            {
                GameObject childCopy = child.gameObject.CloneTree(map);
                childCopy.transform.SetParent(copy.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        internal virtual Component CloneFor(GameObject newOwner)
        {
            var copy = (Component)MemberwiseClone();
            copy.owner = newOwner;
            return copy;
        }

        /// <summary>Points references into the copied tree at the copies, as Unity's Instantiate does;
        /// listeners added from code are not copied.</summary>
        internal void Remap(Dictionary<Object, Object> map)
        {
            for (Type t = GetType(); t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == nameof(owner)) continue;
                    object value = f.GetValue(this);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(this, mapped);
                    else if (value is Events.UnityEventBase) f.SetValue(this, Activator.CreateInstance(value.GetType()));
                }
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        /// <summary>
        /// No OnEnable or OnDisable message is ever sent. Awake, Start, Update, LateUpdate and
        /// OnDestroy are the only messages, each found by name through reflection.
        /// </summary>
        internal void CallAwake() { if (awoken) return; awoken = true; Call("Awake"); }
        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        internal override Component CloneFor(GameObject newOwner)
        {
            var copy = (MonoBehaviour)base.CloneFor(newOwner);
            copy.awoken = copy.started = false;
            return copy;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parent_;
        internal List<Transform> children = new List<Transform>();
        /// <summary>
        /// There is a single stored position and no local position. Unlike Unity, moving a parent
        /// leaves its children's positions unchanged.
        /// </summary>
        public Vector3 position { get; set; }
        /// <summary>
        /// This is fixed at one, whatever the parents hold. Unity multiplies the scales along the
        /// hierarchy.
        /// </summary>
        public Vector3 lossyScale => Vector3.one;
        public Transform parent { get => parent_; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// worldPositionStays is ignored, and position is left as it was. Unity keeps the world
        /// position when it is true and keeps the local values when it is false.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent_?.children.Remove(this);
            parent_ = p;
            p?.children.Add(this);
        }
        /// <summary>A child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.children.FirstOrDefault(c => c.name == part);
                if (at == null) return null;
            }
            return at;
        }
        public void SetSiblingIndex(int index)
        {
            if (parent_ == null) return;
            parent_.children.Remove(this);
            parent_.children.Insert(Math.Min(index, parent_.children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent_) if (t == other) return true;
            return false;
        }
        internal IEnumerable<Transform> Walk()
        {
            yield return this;
            foreach (Transform child in children.ToList())
                foreach (Transform t in child.Walk()) yield return t;
        }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        internal override Component CloneFor(GameObject newOwner)
        {
            var copy = (Transform)base.CloneFor(newOwner);
            copy.children = new List<Transform>();
            copy.parent_ = null;
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        /// <summary>
        /// offsetMin and offsetMax are plain stored values, not linked to sizeDelta,
        /// anchoredPosition or the anchors as they are in Unity. Setting them changes neither rect
        /// nor the corners.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// The rect is built from sizeDelta and pivot alone, so anchors that span an area add
        /// nothing, unlike Unity. For example, sizeDelta (200, 50) with pivot (0.5, 0.5) gives x
        /// -100, y -25, width 200, height 50.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
        public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        /// <summary>Bottom-left, top-left, top-right, bottom-right around the position.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            // The corners come from position plus rect only. anchoredPosition, scale and rotation
            // play no part, unlike Unity's world corners.
            Rect r = rect;
            corners[0] = position + new Vector3(r.x, r.y, 0f);
            corners[1] = position + new Vector3(r.x, r.y + r.height, 0f);
            corners[2] = position + new Vector3(r.x + r.width, r.y + r.height, 0f);
            corners[3] = position + new Vector3(r.x + r.width, r.y, 0f);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera argument is ignored, and the point is tested directly against the world
        /// corners. Unity uses the camera to map the rectangle onto the screen for camera-space
        /// canvases.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return screenPoint.x >= corners[0].x && screenPoint.x <= corners[2].x && screenPoint.y >= corners[0].y && screenPoint.y <= corners[2].y;
        }
    }

    public class Camera : Behaviour { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) =>
            string.Format("{0:X2}{1:X2}{2:X2}", (int)Math.Round(Mathf.Clamp01(c.r) * 255), (int)Math.Round(Mathf.Clamp01(c.g) * 255), (int)Math.Round(Mathf.Clamp01(c.b) * 255));
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextureFormat { RGBA32 }
    public class Texture2D : Object
    {
        readonly Color[] pixels;
        public int width { get; }
        public int height { get; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// The body is empty. In Unity, Apply uploads the set pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// The texture, rect and pivot are ignored and an empty Sprite is returned, so no image
        /// data reaches it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    public static class Mathf
    {
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>The frame loop that the host steps, as Unity's player loop does.</summary>
    public static class Frames
    {
        /// <summary>Advances the clock, runs Start once, then Update and LateUpdate of every active,
        /// enabled behaviour (by execution order), and ends the frame's key presses.</summary>
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            List<MonoBehaviour> live = GameObject.Roots
                .SelectMany(g => g.transform.Walk())
                .Where(t => t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components.OfType<MonoBehaviour>())
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0)
                .ToList();
            foreach (MonoBehaviour b in live.Where(b => b && b.enabled && !b.started))
            {
                b.CallAwake();
                b.started = true;
                b.Call("Start");
            }
            foreach (MonoBehaviour b in live.Where(b => b && b.isActiveAndEnabled)) b.Call("Update");
            foreach (MonoBehaviour b in live.Where(b => b && b.isActiveAndEnabled)) b.Call("LateUpdate");
            Input.EndFrame();
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    /// <summary>Keys held, and keys pressed this frame, as the host sets them.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => held.Contains(key) || down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static void Hold(KeyCode key) => held.Add(key);
        public static void Press(KeyCode key) => down.Add(key);
        public static void ReleaseAll() { held.Clear(); down.Clear(); }
        internal static void EndFrame() => down.Clear();
    }

    public sealed class GUILayoutOption { }
    public static class GUILayout
    {
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        /// <summary>
        /// This draws nothing and returns the text it was given, so no edit ever comes back, unlike
        /// Unity's text area.
        /// </summary>
        public static string TextArea(string text, params GUILayoutOption[] options) => text;
    }
}

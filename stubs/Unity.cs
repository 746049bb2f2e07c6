// Stand-in for the Unity engine (UnityEngine): a plain, rendering-free replacement of the engine parts that
// Controller Forge and the game stand-in call. It is not Unity. Engine is the stand-in's own frame loop and
// input device, used by the example host and the tests. UnityEngine.SceneManagement holds only an empty SceneManager,
// for the namespace that src/ names.
namespace UnityEngine
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    public class Object
    {
        private static int nextId;
        internal bool m_destroyed;
        internal string m_objectName = "";
        internal int m_id = ++nextId;

        public string name
        {
            get { return this is Component component && !ReferenceEquals(component.m_gameObject, null) ? component.m_gameObject.m_objectName : m_objectName; }
            set { if (this is Component component && !ReferenceEquals(component.m_gameObject, null)) component.m_gameObject.m_objectName = value; else m_objectName = value; }
        }

        private static bool Dead(Object value) { return ReferenceEquals(value, null) || value.m_destroyed; }
        public static implicit operator bool(Object value) { return !Dead(value); }
        public static bool operator ==(Object a, Object b) { return Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return m_id; }

        // Destroys a GameObject and its children; other objects (sprites, textures) stay, as nothing reads them after.
        public static void Destroy(Object value)
        {
            // Destruction takes effect at once here, while Unity defers it until after the current
            // frame's update loop. A Component passed in is left on its GameObject, where Unity
            // would remove it.
            if (value is GameObject gameObject && !Dead(value)) gameObject.DestroyTree();
        }

        /// <summary>
        /// Copies get no Awake or OnEnable call in this stub, unlike Unity, which runs Awake on the
        /// behaviours of an active copy during Instantiate.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object { return (T)Copy(original, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Copy(original, parent); }
        /// <summary>
        /// worldPositionStays is ignored here, and the copy is always placed relative to its new
        /// parent. Unity does that only when this argument is false and keeps the world position
        /// when it is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Copy(original, parent);
        }

        // Copies a GameObject with its components and children (or a single other object); lists and arrays are
        // copied, and references that point inside the original point at the copy.
        private static Object Copy(Object original, Transform parent)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>();
            GameObject root = original as GameObject ?? (original as Component)?.m_gameObject;
            if (root == null)
            {
                map[original] = Blank(original.GetType());
                CopyFields(original, map[original], map);
                ((Object)map[original]).m_id = ++nextId;
                return (Object)map[original];
            }
            var objects = new List<Object>();
            Collect(root, objects);
            foreach (Object item in objects) map[item] = Blank(item.GetType());
            foreach (Object item in objects) CopyFields(item, map[item], map);
            foreach (Object item in objects)
            {
                ((Object)map[item]).m_id = ++nextId;
                if (map[item] is GameObject copy) GameObject.all.Add(copy);
            }
            GameObject copyRoot = (GameObject)map[root];
            copyRoot.m_objectName = root.m_objectName + "(Clone)";
            copyRoot.m_transform.m_parent = null;
            if (parent) copyRoot.m_transform.SetParent(parent, false);
            return (Object)map[original];
        }

        private static void Collect(GameObject gameObject, List<Object> objects)
        {
            objects.Add(gameObject);
            objects.AddRange(gameObject.m_components);
            foreach (Transform child in gameObject.m_transform.m_children) Collect(child.m_gameObject, objects);
        }

        private static object Blank(Type type)
        {
            return type == typeof(GameObject) ? new GameObject(false) : Activator.CreateInstance(type, true);
        }

        private static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            for (Type type = source.GetType(); type != null && type != typeof(object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(target, Remap(field.GetValue(source), map));
        }

        private static object Remap(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (map.TryGetValue(value, out object mapped)) return mapped;
            if (value is Events.UnityEventBase unityEvent) return unityEvent.CopyPersistent();
            if (value is IList list && value.GetType().IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_active = true;

        internal GameObject(bool register) { }
        public GameObject(string name, params Type[] components)
        {
            m_objectName = name;
            m_transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            all.Add(this);
            foreach (Type type in components)
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        public Transform transform { get { return m_transform; } }
        public bool activeSelf { get { return m_active; } }
        public bool activeInHierarchy
        {
            get { return m_active && (m_transform.m_parent == null || m_transform.m_parent.m_gameObject.activeInHierarchy); }
        }
        /// <summary>
        /// In this stub only the flag changes, whereas Unity also calls OnEnable or OnDisable on
        /// the object's behaviours.
        /// </summary>
        public void SetActive(bool value) { m_active = value; }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            // Awake runs here at once, even when the GameObject is inactive, and OnEnable and
            // Start are never called. Unity waits for activation before calling Awake, then calls
            // OnEnable, and calls Start before the first Update.
            if (component is MonoBehaviour behaviour) Engine.Call(behaviour, "Awake");
            return component;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component GetComponent(Type type) { return m_components.FirstOrDefault(type.IsInstanceOfType); }
        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public T GetComponentInParent<T>() { return (T)(object)m_transform.InParents(typeof(T)); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return m_transform.InChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        }

        internal void DestroyTree()
        {
            foreach (Transform child in m_transform.m_children.ToArray()) child.m_gameObject.DestroyTree();
            if (m_transform.m_parent != null) m_transform.m_parent.m_children.Remove(m_transform);
            foreach (Component component in m_components.ToArray())
            {
                // Behaviours get only OnDestroy here, while Unity first calls OnDisable on the
                // enabled behaviours of an active object.
                if (component is MonoBehaviour behaviour) Engine.Call(behaviour, "OnDestroy");
                component.m_destroyed = true;
            }
            m_destroyed = true;
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.m_transform; } }
        public Component GetComponent(Type type) { return m_gameObject.GetComponent(type); }
        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            return transform.InChildren(type, includeInactive).ToArray();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this calls no OnEnable or OnDisable in this stub, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is called on the new instance here, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)Activator.CreateInstance(typeof(T), true); }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent { get { return m_parent; } set { SetParent(value, true); } }
        public int childCount { get { return m_children.Count; } }
        public Transform GetChild(int index) { return m_children[index]; }
        public IEnumerator GetEnumerator() { return m_children.ToArray().GetEnumerator(); }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = parent;
            if (parent != null) parent.m_children.Add(this);
            if (worldPositionStays) position = world;
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.m_children.FirstOrDefault(child => child.m_gameObject.m_objectName == part);
                if (current == null) return null;
            }
            return current;
        }

        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        public void SetAsLastSibling() { if (m_parent != null) SetSiblingIndex(m_parent.m_children.Count - 1); }
        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Math.Max(0, Math.Min(index, m_parent.m_children.Count)), this);
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform current = this; current != null; current = current.m_parent)
                if (ReferenceEquals(current, parent)) return true;
            return false;
        }

        public virtual Vector3 localPosition { get { return m_localPosition; } set { m_localPosition = value; } }
        public Vector3 position
        {
            get { return m_parent == null ? localPosition : m_parent.TransformPoint(localPosition); }
            set { localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }
        public Vector3 lossyScale { get { return m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale); } }
        /// <summary>
        /// Rotation plays no part in this stub, so points are only scaled and offset and
        /// localRotation is never read. Unity's TransformPoint also applies the accumulated
        /// rotation.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) { return position + Vector3.Scale(lossyScale, point); }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 scale = lossyScale, offset = point - position;
            return new Vector3(scale.x == 0 ? 0 : offset.x / scale.x, scale.y == 0 ? 0 : offset.y / scale.y, scale.z == 0 ? 0 : offset.z / scale.z);
        }

        internal Component InParents(Type type)
        {
            for (Transform current = this; current != null; current = current.m_parent)
            {
                Component found = current.m_gameObject.GetComponent(type);
                if (found) return found;
            }
            return null;
        }

        internal IEnumerable<Component> InChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !m_gameObject.activeInHierarchy) yield break;
            foreach (Component component in m_gameObject.m_components.ToArray())
                if (type.IsInstanceOfType(component)) yield return component;
            foreach (Transform child in m_children.ToArray())
                if (includeInactive || child.m_gameObject.m_active)
                    foreach (Component component in child.InChildren(type, includeInactive)) yield return component;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        private float z;

        private Vector2 ParentSize { get { return m_parent is RectTransform parent ? parent.rect.size : Vector2.zero; } }

        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta + Vector2.Scale(ParentSize, anchorMax - anchorMin);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 AnchorPoint
        {
            get
            {
                if (!(m_parent is RectTransform parent)) return Vector2.zero;
                Rect area = parent.rect;
                return area.min + Vector2.Scale(area.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
            }
        }

        public override Vector3 localPosition
        {
            get { Vector2 point = AnchorPoint + anchoredPosition; return new Vector3(point.x, point.y, z); }
            set { anchoredPosition = (Vector2)value - AnchorPoint; z = value.z; }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int index = (int)axis;
            Vector2 delta = sizeDelta;
            delta[index] = size - ParentSize[index] * (anchorMax[index] - anchorMin[index]);
            sizeDelta = delta;
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect area = rect;
            corners[0] = TransformPoint(new Vector3(area.xMin, area.yMin, 0));
            corners[1] = TransformPoint(new Vector3(area.xMin, area.yMax, 0));
            corners[2] = TransformPoint(new Vector3(area.xMax, area.yMax, 0));
            corners[3] = TransformPoint(new Vector3(area.xMax, area.yMin, 0));
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin { get { return x; } }
        public float yMin { get { return y; } }
        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
        public Vector2 min { get { return new Vector2(x, y); } }
        public Vector2 size { get { return new Vector2(width, height); } }
        public Vector2 center { get { return new Vector2(x + width / 2f, y + height / 2f); } }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0, 0); } }
        public static Vector2 one { get { return new Vector2(1, 1); } }
        public float this[int index]
        {
            get { return index == 0 ? x : y; }
            set { if (index == 0) x = value; else y = value; }
        }
        public float sqrMagnitude { get { return x * x + y * y; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }
        public Vector2 normalized { get { float length = magnitude; return length > 1e-5f ? this / length : zero; } }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator -(Vector2 a) { return new Vector2(-a.x, -a.y); }
        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
        public static Vector2 operator /(Vector2 a, float d) { return new Vector2(a.x / d, a.y / d); }
        public static bool operator ==(Vector2 a, Vector2 b) { return (a - b).sqrMagnitude < 1e-10f; }
        public static bool operator !=(Vector2 a, Vector2 b) { return !(a == b); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
        public static Vector2 Scale(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }
        public static float Distance(Vector2 a, Vector2 b) { return (a - b).magnitude; }
        public static Vector2 Min(Vector2 a, Vector2 b) { return new Vector2(Math.Min(a.x, b.x), Math.Min(a.y, b.y)); }
        public static Vector2 Max(Vector2 a, Vector2 b) { return new Vector2(Math.Max(a.x, b.x), Math.Max(a.y, b.y)); }
        public override bool Equals(object other) { return other is Vector2 v && this == v; }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() << 2; }
        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static bool operator ==(Vector3 a, Vector3 b) { return Math.Abs(a.x - b.x) + Math.Abs(a.y - b.y) + Math.Abs(a.z - b.z) < 1e-5f; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public override bool Equals(object other) { return other is Vector3 v && this == v; }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2; }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public static Quaternion identity { get { return new Quaternion(); } }
        /// <summary>
        /// The angles are ignored here and the result equals identity, so unlike Unity no rotation
        /// is ever represented.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) { return new Quaternion(); }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black { get { return new Color(0, 0, 0, 1); } }
        public static Color white { get { return new Color(1, 1, 1, 1); } }
        public static Color clear { get { return new Color(0, 0, 0, 0); } }
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color32(Color c)
        {
            return new Color32((byte)(Mathf.Clamp01(c.r) * 255), (byte)(Mathf.Clamp01(c.g) * 255), (byte)(Mathf.Clamp01(c.b) * 255), (byte)(Mathf.Clamp01(c.a) * 255));
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);
        public static float Abs(float value) { return Math.Abs(value); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static int Min(int a, int b) { return Math.Min(a, b); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static int CeilToInt(float value) { return (int)Math.Ceiling(value); }
        public static int RoundToInt(float value) { return (int)Math.Round(value, MidpointRounding.ToEven); }
        public static float Sqrt(float value) { return (float)Math.Sqrt(value); }
        public static float Sin(float value) { return (float)Math.Sin(value); }
        public static float Cos(float value) { return (float)Math.Cos(value); }
        public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float Repeat(float t, float length) { return Clamp(t - (float)Math.Floor(t / length) * length, 0f, length); }
        public static float DeltaAngle(float current, float target)
        {
            float delta = Repeat(target - current, 360f);
            return delta > 180f ? delta - 360f : delta;
        }
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }
        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            pixels = new Color32[newWidth * newHeight];
        }
        public void SetPixels(Color[] colors) { for (int index = 0; index < pixels.Length; index++) pixels[index] = colors[index]; }
        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default(Vector4))
        {
            return new Sprite { texture = texture, rect = rect, border = border };
        }
    }

    public static class ImageConversion
    {
        // Takes the PNG's size from its header; the stand-in keeps blank pixels of that size.
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Only PNG data is accepted in this stub, and markNonReadable is ignored. Unity's
            // LoadImage also decodes JPG, which returns false here.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            int Read(int at) { return data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3]; }
            texture.Resize(Read(16), Read(20));
            return true;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases preWillRenderCanvases;
        internal static void Render() { preWillRenderCanvases?.Invoke(); }
        internal static void Clear() { preWillRenderCanvases = null; }
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        /// <summary>
        /// This is always 1920 by 1080 here, whatever the render mode or display, while Unity
        /// reports the canvas's actual pixel area.
        /// </summary>
        public Rect pixelRect { get { return new Rect(0, 0, 1920, 1080); } }
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform current = transform.parent; current != null; current = current.parent)
                    if (current.GetComponent<Canvas>() is Canvas canvas && canvas) root = canvas;
                return root;
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        public bool GetBool(string name) { return bools.TryGetValue(name, out bool value) && value; }
        public void SetBool(string name, bool value) { bools[name] = value; }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored here and the world x and y are returned unchanged. Unity does that
        /// only for a null camera and otherwise projects the point through the camera.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 world) { return new Vector2(world.x, world.y); }
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screen, Camera camera, out Vector3 world)
        {
            // This always succeeds and ignores the camera, using the screen point directly with
            // the rectangle's z. Unity casts a ray from the camera onto the rectangle's plane and
            // returns false when the ray misses it.
            world = new Vector3(screen.x, screen.y, rect.position.z);
            return true;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // Only components of GameObjects in GameObject.all are found here, so a query for
            // GameObject, ScriptableObject or textures gives an empty array. Unity also returns
            // those objects, loaded assets included.
            return GameObject.all.ToArray().SelectMany(gameObject => gameObject.m_components).OfType<T>().ToArray();
        }
    }

    // Stand-in only: the engine's frame loop and the physical inputs (gamepad buttons by name, keyboard keys
    // by Unity name) that the host holds during a frame. ZInput and UnityInput read them.
    public static class Engine
    {
        public const float Step = 0.02f;
        private static readonly string[] GamepadInputs = { "A", "B", "X", "Y", "LB", "RB", "View", "Start", "LS", "RS",
            "LT", "RT", "DPadUp", "DPadDown", "DPadLeft", "DPadRight", "LStickUp", "LStickDown", "LStickLeft", "LStickRight" };
        private static HashSet<string> held = new HashSet<string>(), previous = new HashSet<string>();
        private static readonly Dictionary<string, float> pressedAt = new Dictionary<string, float>();
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> methods =
            new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        public static bool GamepadUsedLast { get; private set; } = true;
        public static bool Held(string input) { return held.Contains(input); }
        public static bool Down(string input) { return held.Contains(input) && !previous.Contains(input); }
        public static bool Up(string input) { return !held.Contains(input) && previous.Contains(input); }
        public static float SincePressed(string input) { return pressedAt.TryGetValue(input, out float at) ? Time.time - at : 999f; }

        // A new scene: every object of the old one is destroyed and no input is held.
        internal static void UnloadScene()
        {
            foreach (GameObject gameObject in GameObject.all.ToArray())
                if (gameObject && (gameObject.m_transform.m_parent == null)) Object.Destroy(gameObject);
            Canvas.Clear();
            held = new HashSet<string>();
            previous = new HashSet<string>();
        }

        // Runs one frame with these inputs held.
        public static void Frame(params string[] inputs)
        {
            previous = held;
            held = new HashSet<string>(inputs);
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = Step;
            Time.time += Step;
            Time.unscaledTime = Time.time;
            foreach (string input in held)
                if (!previous.Contains(input))
                {
                    pressedAt[input] = Time.time;
                    GamepadUsedLast = Array.IndexOf(GamepadInputs, input) >= 0;
                }
            foreach (string method in new[] { "Update", "FixedUpdate", "LateUpdate" })
                foreach (MonoBehaviour behaviour in GameObject.all.ToArray().SelectMany(item => item.m_components.ToArray()).OfType<MonoBehaviour>())
                    if (behaviour && behaviour.isActiveAndEnabled) Call(behaviour, method);
            Canvas.Render();
        }

        internal static void Call(MonoBehaviour behaviour, string name)
        {
            var key = new KeyValuePair<Type, string>(behaviour.GetType(), name);
            if (!methods.TryGetValue(key, out MethodInfo method))
            {
                for (Type type = key.Key; method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = method;
            }
            if (method == null) return;
            method.Invoke(behaviour, null);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}

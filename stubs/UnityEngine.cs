// Stand-in for UnityEngine's scene: objects, transforms, components and their life cycle, renderers, box colliders, physics queries, input and time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only None and the letters exist here, numbered from 0. Unity has many more keys, and its A
    /// is 97.
    /// </summary>
    public enum KeyCode { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public static class Time
    {
        /// <summary>
        /// A plain field that World.Frame sets, where Unity's Time.deltaTime is read-only.
        /// </summary>
        public static float deltaTime;
    }

    public static class Input
    {
        /// <summary>Keys that went down this frame; the frame loop clears them.</summary>
        public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) { return Pressed.Contains(key); }
    }

    public class Object
    {
        public virtual string name { get; set; }
        internal bool destroyed;

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return ReferenceEquals(this, o); }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>
        /// Components are copied member by member, so a reference field pointing outside the copied
        /// hierarchy, such as a list, stays shared with the original. Unity instead copies
        /// serialized fields by value and leaves unserialized ones at their defaults.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<object, object>();
            GameObject copy = Clone(original, null, map);
            foreach (Component c in copy.GetComponentsInChildren<Component>()) {
                // References into the copied hierarchy point at the copies.
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                        if (f.FieldType.IsValueType) continue;
                        object v = f.GetValue(c);
                        if (v is Transform[] arr) f.SetValue(c, arr.Select(x => x != null && map.TryGetValue(x, out object n) ? (Transform)n : x).ToArray());
                        else if (v != null && map.TryGetValue(v, out object n)) f.SetValue(c, n);
                    }
            }
            copy.transform.SetPositionAndRotation(position, rotation);
            foreach (MonoBehaviour b in copy.GetComponentsInChildren<MonoBehaviour>()) World.Send(b, "Awake");
            return copy;
        }

        private static GameObject Clone(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            var go = new GameObject(parent == null ? src.name + "(Clone)" : src.name) { layer = src.layer };
            map[src] = go; map[src.transform] = go.transform;
            Transform t = go.transform, s = src.transform;
            t.SetParent(parent, false);
            t.localPosition = s.localPosition; t.localRotation = s.localRotation; t.localScale = s.localScale;
            foreach (Component c in src.components) {
                if (c is Transform) continue;
                var n = (Component)c.MemberwiseClone();
                n.gameObject = go; map[c] = n;
                go.components.Add(n);
            }
            foreach (Transform child in s.children.ToArray()) Clone(child.gameObject, t, map);
            return go;
        }

        /// <summary>Destroys an object: a game object with its children and components.</summary>
        public static void Destroy(Object obj)
        {
            // Takes effect before Destroy returns: children, then components with OnDisable and
            // OnDestroy, are removed at once. Unity waits until after the current frame's Update
            // loop.
            if (obj == null) return;
            if (obj is GameObject go) {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToArray()) Destroy(c);
                go.transform.SetParent(null, false);
                World.Objects.Remove(go);
            } else if (obj is Component c) {
                if (c is Behaviour b && b.enabled) World.Send(b, "OnDisable");
                if (c is MonoBehaviour) World.Send(c, "OnDestroy");
                if (!(c is Transform)) c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        public int layer;
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            World.Objects.Add(this);
        }

        /// <summary>Adds a component; a behaviour gets Awake and OnEnable at once.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            World.Send(c, "Awake");
            World.Send(c, "OnEnable");
            return c;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        /// <summary>
        /// includeInactive is not used, since nothing here can be inactive. Unity skips inactive
        /// objects unless it is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return transform.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Component : Object
    {
        private GameObject _go;
        public GameObject gameObject { get { return _go; } internal set { _go = value; } }
        public override string name { get { return _go.name; } set { _go.name = value; } }
        public Transform transform { get { return _go.transform; } }

        public T GetComponent<T>() { return _go.GetComponent<T>(); }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent) {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        /// <summary>This object first, then its children depth first, in order.</summary>
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            var stack = new Stack<Transform>();
            stack.Push(transform);
            while (stack.Count > 0) {
                Transform t = stack.Pop();
                result.AddRange(t.gameObject.components.OfType<T>());
                for (int i = t.children.Count - 1; i >= 0; i--) stack.Push(t.children[i]);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>Position, rotation and scale relative to the parent, with the world values worked out through the parents.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return _parent; } set { SetParent(value, true); } }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            if (_parent != null) _parent.children.Remove(this);
            _parent = p;
            if (p != null) p.children.Add(this);
            if (!worldPositionStays) return;
            position = pos; rotation = rot;
            Vector3 ps = p != null ? p.lossyScale : Vector3.one;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        private Vector3 ToParent(Vector3 p) { return localPosition + localRotation * Vector3.Scale(localScale, p); }
        private Vector3 FromParent(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }

        public Vector3 TransformPoint(Vector3 p) { p = ToParent(p); return _parent != null ? _parent.TransformPoint(p) : p; }
        public Vector3 InverseTransformPoint(Vector3 p) { return FromParent(_parent != null ? _parent.InverseTransformPoint(p) : p); }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 TransformDirection(float x, float y, float z) { return rotation * new Vector3(x, y, z); }

        public Vector3 position
        {
            get { return _parent != null ? _parent.TransformPoint(localPosition) : localPosition; }
            set { localPosition = _parent != null ? _parent.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { return _parent != null ? _parent.rotation * localRotation : localRotation; }
            set { localRotation = _parent != null ? Quaternion.Inverse(_parent.rotation) * value : value; }
        }

        /// <summary>World scale, as the product of the scales up the parents.</summary>
        public Vector3 lossyScale { get { return _parent != null ? Vector3.Scale(_parent.lossyScale, localScale) : localScale; } }

        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { position = pos; rotation = rot; }

        public bool IsChildOf(Transform t)
        {
            for (Transform x = this; x != null; x = x._parent) if (x == t) return true;
            return false;
        }
    }

    /// <summary>Draws a box given in its object's space; bounds are the world box around it.</summary>
    public class Renderer : Component
    {
        public bool enabled = true;
        /// <summary>
        /// A renderer here draws a 0.3 m box unless localBounds is set. Unity's local bounds come
        /// from what the renderer draws.
        /// </summary>
        public Bounds localBounds = new Bounds(Vector3.zero, Vector3.one * 0.3f);

        public Bounds bounds
        {
            get
            {
                Vector3 lo = localBounds.min, hi = localBounds.max;
                var b = new Bounds(transform.TransformPoint(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
                return b;
            }
        }
    }

    public class Mesh
    {
        public Matrix4x4[] bindposes;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones;
        public Transform rootBone;
        public bool updateWhenOffscreen;
    }

    public class ParticleSystemRenderer : Renderer { }

    public class Cloth : Component { }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public abstract Bounds bounds { get; }
        public abstract Vector3 ClosestPoint(Vector3 p);
        public abstract bool Raycast(Ray ray, out RaycastHit hit, float maxDistance);
    }

    /// <summary>A box of the given size around center, in its object's space.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        private Vector3 Lo { get { return center - size * 0.5f; } }
        private Vector3 Hi { get { return center + size * 0.5f; } }

        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(Lo), Vector3.zero);
                Vector3 lo = Lo, hi = Hi;
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
                return b;
            }
        }

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p), lo = Lo, hi = Hi;
            return transform.TransformPoint(new Vector3(Mathf.Clamp(l.x, lo.x, hi.x), Mathf.Clamp(l.y, lo.y, hi.y), Mathf.Clamp(l.z, lo.z, hi.z)));
        }

        // Slab test in the box's own space; a ray starting inside does not hit.
        public override bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default(RaycastHit);
            Vector3 o = transform.InverseTransformPoint(ray.origin);
            Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - o;
            float[] oa = { o.x, o.y, o.z }, da = { d.x, d.y, d.z }, la = { Lo.x, Lo.y, Lo.z }, ha = { Hi.x, Hi.y, Hi.z };
            float tin = float.NegativeInfinity, tout = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++) {
                if (Math.Abs(da[i]) < 1e-9f) { if (oa[i] < la[i] || oa[i] > ha[i]) return false; continue; }
                float t1 = (la[i] - oa[i]) / da[i], t2 = (ha[i] - oa[i]) / da[i];
                float s = -1f;
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; s = 1f; }
                if (t1 > tin) { tin = t1; axis = i; sign = s; }
                tout = Math.Min(tout, t2);
            }
            if (axis < 0 || tin > tout || tin < 0f) return false;
            Vector3 point = transform.TransformPoint(o + d * tin);
            float dist = Vector3.Distance(ray.origin, point);
            if (dist > maxDistance) return false;
            Vector3 n = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            hit.point = point; hit.distance = dist; hit.normal = transform.TransformDirection(n).normalized;
            return true;
        }
    }

    public static class LayerMask
    {
        /// <summary>
        /// Layers are just these five, numbered by their place in the list. In Unity, layer 1 is
        /// TransparentFX, and a project's own layers have the numbers the project gives them.
        /// </summary>
        private static readonly List<string> Names = new List<string> { "Default", "character", "piece", "piece_nonsolid", "terrain" };
        public static int NameToLayer(string n) { return Names.IndexOf(n); }
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names) if (NameToLayer(n) >= 0) mask |= 1 << NameToLayer(n);
            return mask;
        }
    }

    public static class Physics
    {
        /// <summary>Enabled colliders on the masked layers that reach within radius of the point.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            return World.Objects.Where(go => (layerMask & (1 << go.layer)) != 0)
                .SelectMany(go => go.components.OfType<Collider>())
                .Where(c => c.enabled && (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        }
    }

    /// <summary>The engine's frame loop: Update on every enabled behaviour, then LateUpdate, in execution order.</summary>
    public static class World
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Component c, string message)
        {
            if (!(c is MonoBehaviour)) return;
            Type type = c.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo m)) {
                for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            if (m != null) m.Invoke(c, null);
        }

        private static int Order(MonoBehaviour b)
        {
            var a = b.GetType().GetCustomAttribute<DefaultExecutionOrder>();
            return a != null ? a.order : 0;
        }

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            var all = Objects.SelectMany(go => go.components.OfType<MonoBehaviour>()).OrderBy(Order).ToList();
            foreach (MonoBehaviour b in all) if (!b.destroyed && b.enabled) Send(b, "Update");
            foreach (MonoBehaviour b in all) if (!b.destroyed && b.enabled) Send(b, "LateUpdate");
            Input.Pressed.Clear();
        }

        /// <summary>Ends the scene: every object is destroyed.</summary>
        public static void Clear()
        {
            foreach (GameObject go in Objects.ToArray()) if (go.transform.parent == null) Object.Destroy(go);
            Objects.Clear();
        }
    }
}

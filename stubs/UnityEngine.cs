// Stand-in for the Unity engine, not the engine itself: a plain host for game objects, their
// components and children, frames, sphere raycasts and render settings, with only the members that
// SpawnWard, the example and the tests call.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool _destroyed;

        public string name { get; set; }

        /// <summary>Copies the object, its children and their components with their field values;
        /// a field that points into the copied tree points to the copy.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent = null)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (!(pair.Key is Component) || pair.Key is Transform) continue;
                for (System.Type t = pair.Key.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object value = f.GetValue(pair.Key);
                        // Every field, private or not, is copied by reference unless it points
                        // into the copied tree, so a list such as a piece table's is shared by
                        // original and copy; Unity copies only serialized fields and gives the
                        // copy its own lists.
                        f.SetValue(pair.Value, value is Object o && map.TryGetValue(o, out Object mapped) ? mapped : value);
                    }
            }
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            copy.AwakeTree();
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer };
            go._active = source._active;
            go.transform.localPosition = source.transform.localPosition;
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (Component c in source._components)
                if (!(c is Transform))
                    map[c] = go.Attach((Component)System.Activator.CreateInstance(c.GetType(), true));
            foreach (Transform child in source.transform._children)
                CopyTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        /// <summary>
        /// Destroy acts at once in this stub; Unity waits until the end of the frame.
        /// </summary>
        public static void Destroy(Object obj) { DestroyImmediate(obj); }

        /// <summary>Removes an object with its children, or a component from its object, running OnDestroy.</summary>
        public static void DestroyImmediate(Object obj)
        {
            // This is a reference comparison, since Object has no == overload here, so a destroyed
            // object is not null, unlike in Unity.
            if (obj == null || obj._destroyed) return;
            obj._destroyed = true;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform._children.ToArray()) DestroyImmediate(child.gameObject);
                foreach (Component c in go._components.ToArray()) DestroyImmediate(c);
                go.transform.SetParent(null);
                GameObject.Live.Remove(go);
            }
            else if (obj is Component component)
            {
                component.gameObject._components.Remove(component);
                if (component._awoken) component.Call("OnDestroy");
            }
        }

        /// <summary>The components of type T on the objects that are active in their hierarchy.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g._components.OfType<T>()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        internal bool _active = true;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
            Live.Add(this);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            _active = value;
            // Only Awake is run; OnEnable and OnDisable, which Unity calls when activation
            // changes, never are.
            AwakeTree();
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            _components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Adds a component; its Awake runs when the object is active in its hierarchy.</summary>
        public Component AddComponent(System.Type type)
        {
            Component c = Attach((Component)System.Activator.CreateInstance(type, true));
            // Start and OnEnable are never called in this stub.
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() { return _components.OfType<T>().FirstOrDefault(); }

        /// <summary>Runs Awake on the components not yet awoken, here and in the children, while active.</summary>
        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in _components.ToArray()) c.Wake();
            foreach (Transform child in transform._children.ToArray()) child.gameObject.AwakeTree();
        }
    }

    public class Component : Object
    {
        internal bool _awoken;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void Wake()
        {
            if (_awoken) return;
            _awoken = true;
            Call("Awake");
        }

        internal void Call(string method)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    /// <summary>Parent, children and position: world position is the parents' positions plus localPosition.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> _children = new List<Transform>();
        public Vector3 localPosition;
        /// <summary>
        /// A plain field, not tied to any rotation: setting it turns nothing, unlike Unity, where
        /// forward follows the rotation.
        /// </summary>
        public Vector3 forward = new Vector3(0f, 0f, 1f);

        public Transform parent { get; private set; }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
            if (worldPositionStays) position = world;
        }

        /// <summary>
        /// Only direct children by exact name; Unity also takes a path such as a/b.
        /// </summary>
        public Transform Find(string childName) { return _children.FirstOrDefault(c => c.gameObject.name == childName); }
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material;
    }

    /// <summary>Keeps its points; nothing is drawn.</summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] _points = new Vector3[0];
        public bool useWorldSpace;
        public bool loop;
        public float startWidth;
        public float endWidth;
        public Color startColor;
        public Color endColor;

        public int positionCount
        {
            get => _points.Length;
            set => System.Array.Resize(ref _points, value);
        }

        public void SetPosition(int index, Vector3 position) { _points[index] = position; }
        public Vector3 GetPosition(int index) { return _points[index]; }
    }

    /// <summary>Every shader name is found.</summary>
    public class Shader : Object
    {
        /// <summary>
        /// Unity returns null for a name it does not know.
        /// </summary>
        public static Shader Find(string shaderName) { return new Shader { name = shaderName }; }
    }

    public class Material : Object
    {
        public Material(Shader shader) { }
    }

    public struct RaycastHit
    {
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>The nearest active SphereCollider on the masked layers that the ray meets within the distance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float best = maxDistance;
            foreach (SphereCollider sphere in Object.FindObjectsOfType<SphereCollider>())
            {
                if ((layerMask & (1 << sphere.gameObject.layer)) == 0) continue;
                Vector3 toCentre = sphere.transform.position - origin;
                float along = Vector3.Dot(toCentre, dir);
                float missSq = Vector3.Dot(toCentre, toCentre) - along * along;
                float rSq = sphere.radius * sphere.radius;
                if (missSq > rSq) continue;
                float distance = along - Mathf.Sqrt(rSq - missSq);
                if (distance < 0f || distance > best) continue;
                best = distance;
                hitInfo.collider = sphere;
            }
            return hitInfo.collider != null;
        }
    }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "piece", "vehicle", "character_trigger" };

        public static int NameToLayer(string layerName) { return System.Array.IndexOf(Names, layerName); }

        public static int GetMask(params string[] layerNames) { return layerNames.Sum(n => 1 << NameToLayer(n)); }
    }

    public static class RenderSettings
    {
        public static float fogDensity;
    }

    public static class Time
    {
        public static float time { get; private set; }

        /// <summary>One frame: the clock moves on and every active behaviour's Update runs.</summary>
        public static void RunFrame(float seconds)
        {
            time += seconds;
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                if (!behaviour._destroyed && behaviour._awoken) behaviour.Call("Update");
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public Vector3 normalized
        {
            get
            {
                float length = Mathf.Sqrt(Dot(this, this));
                // Only an exact zero length gives zero; Unity also returns zero for very short
                // vectors, below about 1e-5.
                return length > 0f ? this * (1f / length) : zero;
            }
        }

        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        /// <summary>
        /// Exact comparison, where Unity's == counts vectors within a tiny distance as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
    }

    public struct Color
    {
        /// <summary>
        /// The channels are discarded; Unity keeps r, g, b and a.
        /// </summary>
        public Color(float r, float g, float b, float a) { }
    }

    public static class Mathf
    {
        public const float PI = (float)System.Math.PI;

        public static float Abs(float f) { return System.Math.Abs(f); }
        public static float Min(float a, float b) { return System.Math.Min(a, b); }
        public static float Sin(float f) { return (float)System.Math.Sin(f); }
        public static float Cos(float f) { return (float)System.Math.Cos(f); }
        public static float Sqrt(float f) { return (float)System.Math.Sqrt(f); }
        public static int RoundToInt(float f) { return (int)System.Math.Round(f); }
    }
}

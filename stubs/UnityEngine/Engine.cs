// Stand-in for the Unity engine as an Il2Cpp game hands it to a mod: a scene of live objects that
// the host builds and runs a frame at a time. It holds only the members that YujiMod and its host
// call. There is no physics step and no renderer: forces change velocities, overlaps test bounding
// boxes, and materials, lines and lights only keep what is set on them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>
    /// Base of every game object that a mod sees through Il2Cpp.
    /// </summary>
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase { return this as T; }
    }
}

namespace UnityEngine
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        private static int lastId;
        private static readonly List<Object> live = new List<Object>();
        private static readonly List<(Object obj, float time)> doomed = new List<(Object, float)>();
        private readonly int id = ++lastId;
        private bool destroyed;

        public Object() { live.Add(this); }
        public virtual string name { get; set; } = "";
        public int GetInstanceID() { return id; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
        public override bool Equals(object o) { return o is Object other && this == other; }
        public override int GetHashCode() { return id; }

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed, bGone = b is null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        /// <summary>
        /// The object goes at the end of the frame in which its time comes.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f) { doomed.Add((obj, Time.time + t)); }

        // No scene is ever unloaded here, so there is nothing to keep an object from.
        public static void DontDestroyOnLoad(Object obj) { }

        // Unity promises no order; here the newest come first.
        public static T[] FindObjectsOfType<T>() where T : Object { return live.OfType<T>().Reverse().ToArray(); }

        /// <summary>
        /// Host: ends a frame by destroying the objects whose time has come.
        /// </summary>
        public static void DestroyDue()
        {
            List<(Object obj, float time)> due = doomed.FindAll(d => d.time <= Time.time);
            doomed.RemoveAll(d => d.time <= Time.time);
            foreach ((Object obj, float _) in due) obj.Kill();
        }

        internal virtual void Kill()
        {
            destroyed = true;
            live.Remove(this);
        }
    }

    public enum PrimitiveType { Sphere }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform { get { return (Transform)components[0]; } }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component { return components.OfType<T>().FirstOrDefault(); }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<Collider>();
            go.AddComponent<Renderer>();
            return go;
        }

        internal override void Kill()
        {
            base.Kill();
            foreach (Component c in components.ToArray()) c.Kill();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T[] GetComponents<T>() where T : Component { return gameObject.components.OfType<T>().ToArray(); }

        // Nothing is ever inactive here, so includeInactive changes nothing.
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            return transform.Tree().SelectMany(t => t.GetComponents<T>()).ToArray();
        }

        internal override void Kill()
        {
            base.Kill();
            gameObject.components.Remove(this);
        }
    }

    /// <summary>
    /// Position and rotation are kept relative to the parent, so children move with it. Scale is
    /// the object's own and is not passed on.
    /// </summary>
    public class Transform : Component
    {
        private Transform up;
        private readonly List<Transform> children = new List<Transform>();
        private Vector3 localPosition;
        private Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform root { get { return up == null ? this : up.root; } }

        // Like Unity's setter, a new parent keeps the object where it is in the world.
        public Transform parent
        {
            get { return up; }
            set
            {
                Vector3 p = position;
                Quaternion r = rotation;
                up?.children.Remove(this);
                up = value;
                up?.children.Add(this);
                position = p;
                rotation = r;
            }
        }

        public Vector3 position
        {
            get { return up == null ? localPosition : up.position + up.rotation * localPosition; }
            set { localPosition = up == null ? value : Quaternion.Inverse(up.rotation) * (value - up.position); }
        }

        public Quaternion rotation
        {
            get { return up == null ? localRotation : up.rotation * localRotation; }
            set { localRotation = up == null ? value : Quaternion.Inverse(up.rotation) * value; }
        }

        internal IEnumerable<Transform> Tree()
        {
            return children.SelectMany(c => c.Tree()).Prepend(this);
        }

        internal override void Kill()
        {
            base.Kill();
            foreach (Transform c in children.ToArray()) c.gameObject.Kill();
            up?.children.Remove(this);
        }
    }

    public class Camera : Component
    {
        public static Camera main
        {
            get { return FindObjectsOfType<Camera>().FirstOrDefault(c => c.gameObject.tag == "MainCamera"); }
        }
    }

    public enum ForceMode { VelocityChange = 2 }

    /// <summary>
    /// A velocity change adds to the velocity whatever the mass; nothing moves the body by it.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 worldCenterOfMass { get { return transform.position; } }
        public void AddForce(Vector3 force, ForceMode mode) { velocity += force; }

        // The spin that an off-centre push gives is not modelled.
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode) { velocity += force; }
    }

    /// <summary>
    /// A box of the given size around its object, scaled by the object's localScale.
    /// </summary>
    public class Collider : Component
    {
        public Vector3 size = Vector3.one;

        public Bounds bounds { get { return new Bounds(transform.position, Vector3.Scale(size, transform.localScale)); } }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }
    }

    public class Joint : Component { }
    public class CharacterJoint : Joint { }
    public class ConfigurableJoint : Joint { }

    public static class Physics
    {
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            return Object.FindObjectsOfType<Collider>()
                .Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        }

        // The box is taken as world-aligned; its orientation is not modelled.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            Bounds box = new Bounds(center, halfExtents * 2f);
            return Object.FindObjectsOfType<Collider>().Where(c => c.bounds.Intersects(box)).ToArray();
        }
    }

    /// <summary>
    /// Each renderer holds its own material instances.
    /// </summary>
    public class Renderer : Component
    {
        public Material[] materials { get; private set; } = new Material[0];
        public Material material { get { return materials.FirstOrDefault(); } set { materials = new[] { value }; } }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];
        public float startWidth, endWidth;
        public int positionCount { get { return points.Length; } set { Array.Resize(ref points, value); } }
        public void SetPosition(int index, Vector3 position) { points[index] = position; }
    }

    public class Light : Component
    {
        public bool enabled = true;
        public Color color;
        public float intensity = 1f, range = 10f;
    }

    public class Shader : Object
    {
        internal readonly string[] properties;

        /// <summary>
        /// Host: a shader that the game has, with the colour properties of its materials.
        /// </summary>
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = properties;
        }

        public static Shader Find(string name) { return FindObjectsOfType<Shader>().FirstOrDefault(s => s.name == name); }
    }

    /// <summary>
    /// A material has the colour properties of its shader, and color is its main one.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            foreach (string p in shader.properties) colors[p] = new Color(0f, 0f, 0f);
        }

        public Color color
        {
            get { return GetColor(MainColor); }
            set { SetColor(MainColor, value); }
        }

        private string MainColor { get { return HasProperty("_BaseColor") ? "_BaseColor" : "_Color"; } }
        public bool HasProperty(string name) { return colors.ContainsKey(name); }
        public Color GetColor(string name) { return colors.GetValueOrDefault(name); }

        // Like Unity, a property the shader lacks is not added.
        public void SetColor(string name, Color value) { if (HasProperty(name)) colors[name] = value; }

        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
    }
}

// Stand-in for the Unity engine's object model (Object, GameObject, Transform, components),
// written for this project's host example and tests. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteAlways : Attribute { }

    public abstract class PropertyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : PropertyAttribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    public class Object
    {
        // Every object not yet destroyed, in creation order.
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        string objectName = "";

        public Object() { Live.Add(this); }

        public virtual string name { get { return objectName; } set { objectName = value ?? ""; } }
        public HideFlags hideFlags { get; set; }

        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object x, Object y)
        {
            if (IsNull(x)) return IsNull(y);
            return !IsNull(y) && ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public static implicit operator bool(Object exists) { return !IsNull(exists); }
        /// <summary>
        /// Compares references only, so a destroyed object is not Equals(null) here, whereas
        /// Unity's Equals treats a destroyed object as equal to null, as == does.
        /// </summary>
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>Destroyed at the end of the current frame.</summary>
        public static void Destroy(Object obj) { if (!IsNull(obj)) Engine.pendingDestroy.Add(obj); }

        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (Object o in Live.ToArray())
                if (!o.destroyed && type.IsInstanceOfType(o) && ActiveForFind(o)) found.Add(o);
            return found.ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Array.ConvertAll(FindObjectsOfType(typeof(T)), o => (T)o);
        }

        static bool ActiveForFind(Object o)
        {
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.gameObject.activeInHierarchy;
            return true;
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner.transform; } }
        public override string name { get { return owner.name; } set { owner.name = value; } }

        public Component GetComponent(Type type) { return owner.GetComponent(type); }
        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            Engine.Disable(this);
            if (!(this is Behaviour b) || b.awoken) Engine.Send(this, "OnDestroy");
            owner.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (!awoken) return;
                if (value) Engine.Enable(this); else Engine.Disable(this);
            }
        }
        internal bool awoken, started, enableSent;
        internal bool Running { get { return isEnabled && !destroyed && owner.activeInHierarchy; } }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator routine;
        internal readonly MonoBehaviour host;
        internal bool done;
        internal Coroutine(MonoBehaviour host, IEnumerator routine) { this.host = host; this.routine = routine; }
    }

    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Starts out true, so an operation reports done as soon as it is made, whereas Unity's
        /// operations report false until their work finishes.
        /// </summary>
        public bool isDone { get; internal set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            Engine.Step(c);
            if (!c.done) Engine.coroutines.Add(c);
            return c;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy
        {
            get { return active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }
        public Scene scene { get { return new Scene(!destroyed); } }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Engine.ActivationChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            if (c is Behaviour b && activeInHierarchy) Engine.Awaken(b);
            return c;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>()
        {
            object c = GetComponent(typeof(T));
            return c == null ? default(T) : (T)c;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components) if (c is T t) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>()
        {
            if (!activeInHierarchy) return default(T);
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Every primitive type gets the same radius-0.5 sphere mesh and a SphereCollider, and
            // only the name follows the type; Unity builds the mesh and collider that fit each
            // type, such as a cube mesh with a BoxCollider, and assigns a default material, which
            // this stub leaves unset.
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.UnitSphere();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<SphereCollider>();
            return go;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            if (activeInHierarchy)
                foreach (Component c in components.ToArray()) Engine.Disable(c);
            for (int i = components.Count - 1; i >= 1; i--) components[i].DestroyNow();
            transform.SetParent(null, true);
            Component t = components[0];
            base.DestroyNow();
            t.destroyed = true;
            Live.Remove(t);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get { return parentT; } set { SetParent(value, true); } }
        public Transform root { get { return parentT == null ? this : parentT.root; } }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentT == null ? local : parentT.localToWorldMatrix * local;
            }
        }

        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.localToWorldMatrix.MultiplyPoint3x4(localPosition); }
            set { localPosition = parentT == null ? value : parentT.localToWorldMatrix.inverse.MultiplyPoint3x4(value); }
        }
        public Quaternion rotation
        {
            get { return parentT == null ? localRotation : parentT.rotation * localRotation; }
            set { localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        }
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScale;
                if (parentT == null) return s;
                Vector3 p = parentT.lossyScale;
                return new Vector3(s.x * p.x, s.y * p.y, s.z * p.z);
            }
        }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            if (parentT != null) parentT.children.Remove(this);
            parentT = newParent;
            if (newParent != null) newParent.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }

        static float Div(float a, float b) { return b == 0f ? 0f : a / b; }

        /// <summary>A direct child by name, or null.</summary>
        public Transform Find(string n)
        {
            // Matches only the exact name of a direct child; Unity's Transform.Find also takes a
            // slash-separated path such as "a/b" to reach deeper children, which here gives null
            // unless a direct child has that literal name.
            foreach (Transform c in children) if (c.name == n) return c;
            return null;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        public bool IsValid() { return valid; }
    }
}

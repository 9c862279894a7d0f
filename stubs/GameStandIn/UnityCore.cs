// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour, ScriptableObject, AudioClip, Resources, Time) and UnityEngine.SceneManagement: a plain stand-in written from
// the mod's calls. Unity's rules are kept: a destroyed object compares == null, Destroy takes effect at the end of
// the frame, the Transform hierarchy keeps local and world poses, and inactive parents hide their children.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32 }

    public enum FindObjectsSortMode { None, InstanceID }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object : Il2CppSystem.Object
    {
        // every live object, in creation order: what Resources and FindObjectsByType search
        private static readonly List<Object> Live = new List<Object>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private bool _destroyed;

        public Object() { Live.Add(this); }
        public Object(IntPtr pointer) : base(pointer) { Live.Add(this); }

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => (int)Pointer;

        internal bool IsAlive => !_destroyed;
        private static bool Dead(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = Dead(a), bn = Dead(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o is Object other && this == other);
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => name + " (" + GetType().Name + ")";

        // Unity destroys at the end of the frame; the host calls FlushDestroyed then.
        public static void Destroy(Object o)
        {
            if (!Dead(o) && !PendingDestroy.Contains(o)) PendingDestroy.Add(o);
        }

        public static void DestroyImmediate(Object o)
        {
            if (Dead(o)) return;
            o.OnDestroying();
            o._destroyed = true;
            Live.Remove(o);
        }

        public static void FlushDestroyed()
        {
            while (PendingDestroy.Count > 0)
            {
                var batch = PendingDestroy.ToList();
                PendingDestroy.Clear();
                foreach (var o in batch) DestroyImmediate(o);
            }
        }

        // A GameObject takes its components and children with it; a component leaves its GameObject.
        internal virtual void OnDestroying() { }

        /// <summary>
        /// This applies to the whole root of a child object; Unity accepts only root GameObjects,
        /// or components on root GameObjects, and logs a warning for any other object.
        /// </summary>
        public static void DontDestroyOnLoad(Object o)
        {
            if (o is GameObject g) g.transform.root.gameObject.Scene = SceneManager.DontDestroyOnLoadScene;
            else if (o is Component c) c.transform.root.gameObject.Scene = SceneManager.DontDestroyOnLoadScene;
        }

        // A copy of an asset (a ScriptableObject): every public property and field that can be written.
        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)Activator.CreateInstance(original.GetType());
            foreach (var p in original.GetType().GetProperties())
                if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.DeclaringType != typeof(Il2CppSystem.Object))
                    p.SetValue(copy, p.GetValue(original));
            foreach (var f in original.GetType().GetFields()) f.SetValue(copy, f.GetValue(original));
            copy.name = original.name + "(Clone)";
            return copy;
        }

        internal static IEnumerable<T> AllLive<T>() where T : Object => Live.OfType<T>().Where(o => !o._destroyed).ToList();

        // Active objects only: components whose GameObject is active in the hierarchy, and active GameObjects.
        public static Il2CppReferenceArray<T> FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            new Il2CppReferenceArray<T>(AllLive<T>().Where(o => o is Component c ? c.gameObject.activeInHierarchy
                : o is not GameObject g || g.activeInHierarchy).ToArray());
    }

    public class AudioClip : Object
    {
    }

    public static class Resources
    {
        // Every live object of the type, inactive ones and assets included.
        public static Il2CppReferenceArray<T> FindObjectsOfTypeAll<T>() where T : Object =>
            new Il2CppReferenceArray<T>(Object.AllLive<T>().ToArray());
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            Scene = SceneManager.GetActiveScene();
            var t = new Transform();
            t.Attach(this);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted as a tag here, while Unity throws when a tag that is not defined
        /// in the project is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is stored, while Unity logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal Scene Scene;
        public Scene scene => transform.root.gameObject.Scene;

        /// <summary>
        /// Only the flag changes here; Unity also runs OnEnable or OnDisable on the object's
        /// components and on those of its descendants.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// RequireComponent and DisallowMultipleComponent are not honoured here: no required
        /// component is added, and nothing stops a second copy, unlike Unity.
        /// </summary>
        public Component AddComponent(Type type)
        {
            // an injected behaviour has only the (IntPtr) constructor that Il2CppInterop calls
            var ctor = type.GetConstructor(Type.EmptyTypes);
            var c = ctor != null ? (Component)ctor.Invoke(null)
                : (Component)Activator.CreateInstance(type, IntPtr.Zero);
            c.Attach(this);
            return c;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault(c => c.IsAlive);
        public Il2CppReferenceArray<T> GetComponents<T>() where T : Component =>
            new Il2CppReferenceArray<T>(Components.OfType<T>().Where(c => c.IsAlive).ToArray());

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component =>
            Walk(includeInactive).SelectMany(g => g.Components.OfType<T>()).FirstOrDefault(c => c.IsAlive);

        public Il2CppReferenceArray<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component =>
            new Il2CppReferenceArray<T>(Walk(includeInactive).SelectMany(g => g.Components.OfType<T>()).Where(c => c.IsAlive).ToArray());

        /// <summary>
        /// Inactive objects on the way up are searched too, whereas Unity's GetComponentInParent
        /// skips inactive GameObjects unless includeInactive is passed as true.
        /// </summary>
        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        // this object and its descendants, depth first; inactive ones are skipped with their children unless asked for
        private IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.Children.ToList())
                if (child.IsAlive)
                    foreach (var g in child.gameObject.Walk(includeInactive)) yield return g;
        }

        /// <summary>
        /// Each mesh here is an empty Mesh named after the type, and every type other than Sphere
        /// and Capsule gets a BoxCollider. Unity gives real meshes and a default material, a
        /// CapsuleCollider for Cylinder, and a MeshCollider for Plane and Quad.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            g.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) g.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) g.AddComponent<CapsuleCollider>();
            else g.AddComponent<BoxCollider>().size = type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f) : Vector3.one;
            return g;
        }

        internal override void OnDestroying()
        {
            foreach (var child in transform.Children.ToList()) DestroyImmediate(child.gameObject);
            foreach (var c in Components.ToList()) if (c.IsAlive) DestroyImmediate(c);
            transform.parent?.Children.Remove(transform);
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        internal void Attach(GameObject g)
        {
            gameObject = g;
            g.Components.Add(this);
            OnAttached();
        }

        internal virtual void OnAttached() { }

        internal override void OnDestroying()
        {
            if (this is Transform) return;
            gameObject.Components.Remove(this);
        }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public Il2CppReferenceArray<T> GetComponents<T>() where T : Component => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentInChildren<T>(includeInactive);
        public Il2CppReferenceArray<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        /// <summary>
        /// Only the flag changes here; Unity also runs OnEnable or OnDisable when it is toggled.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : Quaternion.Normalize(_parent.rotation * localRotation);
            set => localRotation = _parent == null ? value : Quaternion.Normalize(Quaternion.Inverse(_parent.rotation) * value);
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = _parent == null ? p : _parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void LookAt(Vector3 worldPosition, Vector3 worldUp) =>
            rotation = Quaternion.LookRotation(worldPosition - position, worldUp);

        public void SetParent(Transform p) => SetParent(p, true);

        /// <summary>
        /// World position and rotation are kept, but world scale is not; Unity's SetParent with
        /// worldPositionStays also adjusts localScale to keep it.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public bool IsChildOf(Transform t)
        {
            for (var x = this; x != null; x = x._parent) if (x == t) return true;
            return false;
        }

        // "A/B": each name a direct child of the one before
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.IsAlive && c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Unity's default fixed step is 0.02 s; here it starts at 1/90 s, about 0.0111 s, and time
        /// only moves when the host calls Advance.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 1f / 90f;
        public static int frameCount { get; private set; }

        // the host's clock: one frame of game time has passed
        public static void Advance(float dt)
        {
            time += dt; unscaledDeltaTime = dt; frameCount++;
        }

        public static void Reset() { time = 0f; unscaledDeltaTime = 0f; frameCount = 0; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int Handle;
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool IsValid() => Handle != 0;
    }

    public static class SceneManager
    {
        private static int _handles;
        // The build's scene paths; the stand-in game fills them in.
        public static readonly List<string> BuildScenes = new List<string>();
        internal static Scene DontDestroyOnLoadScene = new Scene { Handle = -1, name = "DontDestroyOnLoad", buildIndex = -1 };
        private static Scene _active;

        // a load asked for this frame; the host carries it out at the end of the frame, as Unity does
        public static string PendingLoad { get; private set; }

        public static int sceneCountInBuildSettings => BuildScenes.Count;
        /// <summary>
        /// Until the first BeginLoad this returns a default Scene with handle 0, for which IsValid
        /// is false; in Unity a valid active scene always exists.
        /// </summary>
        public static Scene GetActiveScene() => _active;
        /// <summary>
        /// A second call in the same frame replaces the first. A name not in BuildScenes is not
        /// refused here, and BeginLoad then gives it build index -1, whereas Unity reports an error
        /// for a scene that is not in the build.
        /// </summary>
        public static void LoadScene(string sceneName) => PendingLoad = sceneName;

        // The host's part of a load: the old scene's objects go, a new active scene is made.
        public static Scene BeginLoad(string sceneName)
        {
            PendingLoad = null;
            foreach (var g in Object.AllLive<GameObject>())
                if (g.transform.parent == null && g.Scene.Handle != DontDestroyOnLoadScene.Handle) Object.DestroyImmediate(g);
            int index = BuildScenes.FindIndex(p => System.IO.Path.GetFileNameWithoutExtension(p) == sceneName || p == sceneName);
            _active = new Scene { Handle = ++_handles, name = sceneName, buildIndex = index };
            return _active;
        }
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex) =>
            buildIndex >= 0 && buildIndex < SceneManager.BuildScenes.Count ? SceneManager.BuildScenes[buildIndex] : "";
    }
}

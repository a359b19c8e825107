/*
 * Stand-in for the Unity engine's object model (UnityEngine): objects, game objects holding their
 * components, transforms with parents and children, vectors and rotations. Nothing is rendered; a
 * destroyed object compares equal to null, as in Unity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> All = new List<Object>();
        internal bool Destroyed;

        public string name { get; set; } = "";
        /// <summary>
        /// The runtime's identity hash can repeat across live objects, unlike Unity's unique
        /// instance IDs.
        /// </summary>
        public int GetInstanceID() => RuntimeHelpers.GetHashCode(this);

        protected Object() { All.Add(this); }

        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, null) || a.Destroyed ? ReferenceEquals(b, null) || b.Destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroys at once, ignoring any delay, unlike Unity, which waits for the frame's end or
        /// the delay.
        /// </summary>
        public static void Destroy(Object target) => DestroyImmediate(target);
        public static void Destroy(Object target, float delay) => DestroyImmediate(target);
        public static void DestroyImmediate(Object target)
        {
            if (target == null) return;
            if (target is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToArray()) DestroyImmediate(child.gameObject);
                Ending(go.GetComponents<MonoBehaviour>());
                go.transform.SetParent(null);
                foreach (Component c in go.Components) { c.Destroyed = true; All.Remove(c); }
            }
            else if (target is Component component)
            {
                if (component is MonoBehaviour behaviour) Ending(new[] { behaviour });
                component.gameObject.Components.Remove(component);
            }
            target.Destroyed = true;
            All.Remove(target);
        }

        /// <summary>As in Unity: OnDisable on those that were active and enabled, then OnDestroy on each.</summary>
        private static void Ending(MonoBehaviour[] behaviours)
        {
            foreach (MonoBehaviour b in behaviours) if (b.enabled && b.gameObject.activeInHierarchy) b.Call("OnDisable");
            foreach (MonoBehaviour b in behaviours) b.Call("OnDestroy");
        }

        /// <summary>
        /// A component passed here is ignored, unlike Unity, which keeps the component's game
        /// object across loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { if (target is GameObject go) go.SceneName = "DontDestroyOnLoad"; }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Clone(original, null, original.name + "(Clone)");
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }

        /// <summary>
        /// worldPositionStays is ignored and the local pose is always kept, unlike Unity, which
        /// keeps the world pose when it is true.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            return Clone(original, parent, original.name + "(Clone)");
        }

        /// <summary>Only the copied root is renamed; children keep their names and local pose.</summary>
        private static GameObject Clone(GameObject original, Transform parent, string name)
        {
            var copy = new GameObject(name) { SceneName = parent == null ? SceneManagement.SceneManager.ActiveName : parent.gameObject.SceneName };
            copy.SetActive(original.activeSelf);
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            // Components are created fresh by type, so field values are not copied, unlike Unity,
            // which copies serialized fields into the clone.
            foreach (Component c in original.Components)
                if (!(c is Transform)) copy.AddComponent(c.GetType());
            foreach (Transform child in original.transform.Children) Clone(child.gameObject, copy.transform, child.name);
            return copy;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
        /// <summary>
        /// Always null, unlike Unity, which returns the built-in asset at that path.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => null;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal string SceneName = SceneManagement.SceneManager.ActiveName;
        private bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; AddComponent(typeof(Transform)); }

        public Transform transform => (Transform)Components[0];
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => new SceneManagement.Scene(SceneName);

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            // Only a deactivation needs the behaviours that were live before the change.
            MonoBehaviour[] leaving = was && !value ? GetComponentsInChildren<MonoBehaviour>() : null;
            _active = value;
            // OnEnable also reaches behaviours with enabled off, unlike Unity.
            if (!was && activeInHierarchy)
                foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>()) behaviour.Call("OnEnable");
            if (leaving != null)
                foreach (MonoBehaviour behaviour in leaving) if (behaviour.enabled) behaviour.Call("OnDisable");
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            Components.Add(component);
            (component as MonoBehaviour)?.Awaken();
            // Awake has already run even when the object is inactive, unlike Unity, which waits
            // until it first becomes active.
            if (activeInHierarchy) (component as MonoBehaviour)?.Call("OnEnable");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.GetComponents<T>());
                foreach (Transform child in t.Children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                if (t.gameObject.GetComponent<T>() is T found && found != null) return found;
            return default;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this calls neither OnEnable nor OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    /// <summary>The frame loop calls Start once, then Update, LateUpdate and a step of each coroutine on active, enabled behaviours.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
        internal readonly List<System.Collections.IEnumerator> Routines = new List<System.Collections.IEnumerator>();

        /// <summary>
        /// The routine is only queued for the frame loop, unlike Unity, which runs it to its first
        /// yield at once.
        /// </summary>
        public void StartCoroutine(System.Collections.IEnumerator routine) => Routines.Add(routine);

        internal void Awaken() => Call("Awake");
        internal void Call(string method) =>
            GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public sealed class Transform : Component, System.Collections.IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        /// <summary>
        /// Local and world rotation are the same value here, as parent rotation is not applied,
        /// unlike Unity.
        /// </summary>
        public Quaternion localRotation { get => rotation; set => rotation = value; }
        public Vector3 localEulerAngles { get => eulerAngles; set => eulerAngles = value; }

        public void Rotate(float xAngle, float yAngle, float zAngle) => eulerAngles += new Vector3(xAngle, yAngle, zAngle);
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Vector3 TransformPoint(Vector3 point) => position + Vector3.Scale(point, lossyScale);
        public bool IsChildOf(Transform parent) => this == parent || (_parent != null && _parent.IsChildOf(parent));
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);
        public System.Collections.IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public Vector3 position
        {
            // Parent rotation and scale are not applied; world position is the plain sum of local
            // positions up the chain, unlike Unity.
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = _parent == null ? new Vector3(1, 1, 1) : _parent.lossyScale;
                return new Vector3(s.x * localScale.x, s.y * localScale.y, s.z * localScale.z);
            }
        }

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            if (worldPositionStays) position = world;
        }

        public Transform GetChild(int index) => Children[index];
        /// <summary>
        /// Only direct children with the exact name match; a path with slashes finds nothing,
        /// unlike Unity.
        /// </summary>
        public Transform Find(string name) => Children.FirstOrDefault(c => c.name == name);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 up => new Vector2(0, 1);
        public static Vector2 down => new Vector2(0, -1);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        /// <summary>
        /// Exact comparison, unlike Unity, which treats nearly equal vectors as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && v == this;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    /// <summary>Rotations are kept as Euler angles in degrees; only the z turn is used in 2D.</summary>
    public struct Quaternion
    {
        public Vector3 eulerAngles;
        public static Quaternion identity => default;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
        /// <summary>
        /// Adding Euler angles composes rotations only about one axis, unlike Unity's quaternion
        /// product.
        /// </summary>
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion { eulerAngles = a.eulerAngles + b.eulerAngles };
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public Scene(string name) { this.name = name; }
        public string name { get; }
        public bool isLoaded => SceneManager.Loaded.Contains(name);
        public bool IsValid() => !string.IsNullOrEmpty(name);
        public GameObject[] GetRootGameObjects()
        {
            string scene = name;
            return Object.All.OfType<GameObject>().Where(go => go.SceneName == scene && go.transform.parent == null).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.name == b.name;
        public static bool operator !=(Scene a, Scene b) => a.name != b.name;
        public override bool Equals(object other) => other is Scene scene && scene == this;
        public override int GetHashCode() => (name ?? "").GetHashCode();
    }

    /// <summary>The host loads one scene at a time: the new one loads and becomes active, then the old one unloads with its objects.</summary>
    public static class SceneManager
    {
        internal static string ActiveName = "";
        internal static readonly List<string> Loaded = new List<string>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCount => Loaded.Count;
        public static Scene GetSceneAt(int index) => new Scene(Loaded[index]);
        public static Scene GetActiveScene() => new Scene(ActiveName);
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.SceneName = scene.name;

        internal static void Load(string name)
        {
            Scene old = GetActiveScene();
            ActiveName = name;
            Loaded.Add(name);
            activeSceneChanged?.Invoke(old, GetActiveScene());
            sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
            if (Loaded.Remove(old.name))
            {
                foreach (GameObject go in old.GetRootGameObjects()) Object.DestroyImmediate(go);
                sceneUnloaded?.Invoke(old);
            }
        }
    }
}

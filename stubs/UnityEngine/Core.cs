// Stand-in for the Unity engine (UnityEngine), not the real engine: a plain object model (objects,
// components, transforms) and the player loop of shared/DESIGN.md, so the game's own scripts run
// outside Unity. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // A destroyed object compares equal to null and is false as a bool, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o == null);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;

        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Rotation is ignored and the original must be a GameObject here; Unity also takes a
            // component, cloning its object and returning the copied component, and applies the
            // rotation.
            return (T)(Object)Engine.Clone((GameObject)(Object)original, position);
        }

        public static void Destroy(Object obj) => Engine.Destroy(obj);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        internal bool inScene;

        public int layer;

        public Transform transform { get; }

        public bool activeSelf => active;

        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("New Game Object") { }

        // Like Unity, typeof(RectTransform) among the types gives the object a RectTransform.
        public GameObject(string name, params Type[] types) : this(name, types.Contains(typeof(RectTransform)), !Engine.makingAsset)
        {
            foreach (Type type in types.Where(t => t != typeof(RectTransform)))
            {
                AddComponent(type);
            }
        }

        internal GameObject(string name, bool rect, bool inScene)
        {
            this.name = name;
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            if (inScene)
            {
                Engine.AddToScene(this);
            }
        }

        public static GameObject Find(string name)
        {
            return Engine.objects.FirstOrDefault(o => !o.destroyed && o.name == name && o.activeInHierarchy);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default(T);
        }

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            if (inScene)
            {
                Engine.Register(c);
                if (activeInHierarchy)
                {
                    Engine.Awake(c);
                }
            }
            return c;
        }

        public void SetActive(bool value)
        {
            // Nothing is sent on activation or deactivation here; Unity sends OnEnable and
            // OnDisable.
            active = value;
            if (value && inScene && activeInHierarchy)
            {
                Engine.AwakeTree(this);
            }
        }
    }

    public class Component : Object
    {
        internal bool awoken;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        // Engine state of a clone: a field copy, with what must not be shared made anew.
        internal virtual Component CloneFor(GameObject owner)
        {
            Component c = (Component)MemberwiseClone();
            c.gameObject = owner;
            c.destroyed = false;
            c.awoken = false;
            return c;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        // A script's clone is a new instance with the public (serialized) fields copied.
        internal override Component CloneFor(GameObject owner)
        {
            Component c = (Component)Activator.CreateInstance(GetType());
            c.gameObject = owner;
            return c;
        }
    }

    /// <summary>
    /// Has no rotation in this stub; in Unity, world positions also turn with the parent's
    /// rotation.
    /// </summary>
    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }

        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.position + Vector3.Scale(parentTransform.lossyScale, localPosition);
            set
            {
                if (parentTransform == null)
                {
                    localPosition = value;
                    return;
                }
                localPosition = Divide(value - parentTransform.position, parentTransform.lossyScale);
            }
        }

        // Setting the parent keeps the world position and scale, as in Unity.
        public Transform parent
        {
            get => parentTransform;
            set
            {
                Vector3 world = position, scale = lossyScale;
                SetParentKeepLocal(value);
                position = world;
                localScale = value == null ? scale : Divide(scale, value.lossyScale);
            }
        }

        // A parent shrunk to nothing (a hero warping) is taken as unscaled.
        private static Vector3 Divide(Vector3 v, Vector3 s) => new Vector3(s.x == 0 ? v.x : v.x / s.x, s.y == 0 ? v.y : v.y / s.y, s.z == 0 ? v.z : v.z / s.z);

        internal void SetParentKeepLocal(Transform value)
        {
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
        }

        internal override Component CloneFor(GameObject owner) => throw new InvalidOperationException();
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
    }

    /// <summary>
    /// The host side of the engine stand-in: scenes, the player loop and service callbacks. The
    /// example program drives it; the game's scripts never call it.
    /// </summary>
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;

        private static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<Object> toDestroy = new List<Object>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Rigidbody2D> bodies = new List<Rigidbody2D>();
        private static readonly List<Collider2D> colliders = new List<Collider2D>();
        private static readonly List<Animator> animators = new List<Animator>();
        private static HashSet<(Collider2D, Collider2D)> contacts = new HashSet<(Collider2D, Collider2D)>();
        private static List<(int frame, Action action)> later = new List<(int, Action)>();
        private static double fixedTimeDue;
        private static string sceneToLoad;
        private static int frameCount;

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static string sceneName = "";
        internal static bool makingAsset;
        internal static Camera mainCamera;


        public static void RegisterScene(string name, Action build) => builders[name] = build;

        /// <summary>Loads a scene at once, as the player does with the first scene.</summary>
        public static void Boot(string scene)
        {
            sceneToLoad = scene;
            LoadPendingScene();
        }

        /// <summary>A prefab: an object kept out of the scene that only serves Instantiate.</summary>
        public static GameObject Prefab(string name, params Type[] types)
        {
            makingAsset = true;
            try
            {
                return new GameObject(name, types);
            }
            finally
            {
                makingAsset = false;
            }
        }

        /// <summary>The live, active objects of the loaded scene.</summary>
        public static IEnumerable<GameObject> Objects => objects.Where(o => !o.destroyed && o.activeInHierarchy).ToList();

        /// <summary>Runs an action at the start of a later frame, the next by default (how services call back).</summary>
        public static void Later(Action action, int frames = 1) => later.Add((frameCount + frames, action));

        public static void Pause(bool paused) => Send("OnApplicationPause", false, paused);

        public static void Tap(float x, float y) => Input.Tap(new Vector3(x, y, 0));

        public static void Frame()
        {
            frameCount++;
            Input.BeginFrame();
            List<(int frame, Action action)> due = later.Where(l => l.frame <= frameCount).ToList();
            later = later.Where(l => l.frame > frameCount).ToList();
            due.ForEach(l => Guard(l.action));
            Time.deltaTime = FrameTime;
            fixedTimeDue += FrameTime;
            while (fixedTimeDue >= Time.fixedDeltaTime - 1e-6)
            {
                fixedTimeDue -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                RunStarts();
                Send("FixedUpdate", true);
                Physics.Step(bodies, colliders, ref contacts);
                Time.deltaTime = FrameTime;
            }
            RunStarts();
            Send("Update", true);
            foreach (Animator animator in animators.Where(Live))
            {
                animator.stateTime += Time.deltaTime;
            }
            Send("LateUpdate", true);
            Input.EndFrame();
            DestroyPending();
            LoadPendingScene();
        }

        internal static void AddToScene(GameObject go)
        {
            go.inScene = true;
            objects.Add(go);
        }

        internal static void Register(Component c)
        {
            switch (c)
            {
                case MonoBehaviour b: behaviours.Add(b); break;
                case Rigidbody2D b: bodies.Add(b); break;
                case Collider2D b: colliders.Add(b); break;
                case Animator b: animators.Add(b); break;
                // The first camera made becomes Camera.main whatever its tag; Unity picks an
                // enabled camera tagged MainCamera.
                case Camera b: mainCamera = mainCamera ?? b; break;
            }
        }

        internal static void Awake(Component c)
        {
            if (c is MonoBehaviour b && !b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
            }
        }

        internal static void AwakeTree(GameObject go)
        {
            if (!go.active)
            {
                return;
            }
            foreach (Component c in go.components.ToList())
            {
                Awake(c);
            }
            foreach (Transform child in go.transform.children.ToList())
            {
                AwakeTree(child.gameObject);
            }
        }

        internal static GameObject Clone(GameObject original, Vector3 position)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(original, null, map, original.name + "(Clone)");
            root.transform.localPosition = position;
            foreach (KeyValuePair<Object, Object> pair in map.Where(p => p.Value is MonoBehaviour).ToList())
            {
                // Only public fields are copied; Unity also copies private fields marked
                // SerializeField.
                foreach (FieldInfo field in pair.Key.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    object value = field.GetValue(pair.Key);
                    if (value is Object o && map.TryGetValue(o, out Object inClone))
                    {
                        value = inClone;
                    }
                    field.SetValue(pair.Value, value);
                }
            }
            foreach (GameObject go in map.Values.OfType<GameObject>())
            {
                AddToScene(go);
                go.components.ForEach(Register);
            }
            if (root.activeInHierarchy)
            {
                AwakeTree(root);
            }
            return root;
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map, string name)
        {
            var go = new GameObject(name, source.transform is RectTransform, false);
            map[source] = go;
            map[source.transform] = go.transform;
            go.active = source.active;
            go.layer = source.layer;
            go.transform.SetParentKeepLocal(parent);
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localScale = source.transform.localScale;
            if (source.transform is RectTransform rect)
            {
                ((RectTransform)go.transform).sizeDelta = rect.sizeDelta;
            }
            foreach (Component c in source.components.Where(c => !(c is Transform)))
            {
                Component copy = c.CloneFor(go);
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.children)
            {
                CloneTree(child.gameObject, go.transform, map, child.gameObject.name);
            }
            return go;
        }

        internal static void Destroy(Object obj)
        {
            if (!ReferenceEquals(obj, null))
            {
                toDestroy.Add(obj);
            }
        }

        internal static bool Live(Component c) => !c.destroyed && c.gameObject.inScene && c.gameObject.activeInHierarchy;

        internal static void SendCollision(GameObject go, string message, Collision2D collision)
        {
            foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToList())
            {
                if (Live(b) && b.enabled)
                {
                    Call(b, message, collision);
                }
            }
        }

        private static void RunStarts()
        {
            // New behaviours made by a Start are started in the same pass.
            for (int i = 0; i < behaviours.Count; i++)
            {
                MonoBehaviour b = behaviours[i];
                if (!b.started && b.awoken && b.enabled && Live(b))
                {
                    b.started = true;
                    Call(b, "Start");
                }
            }
        }

        private static void Send(string message, bool startedOnly, params object[] args)
        {
            int count = behaviours.Count;
            for (int i = 0; i < count; i++)
            {
                MonoBehaviour b = behaviours[i];
                if ((b.started || !startedOnly) && b.enabled && Live(b))
                {
                    Call(b, message, args);
                }
            }
        }

        private static void Call(MonoBehaviour b, string message, params object[] args)
        {
            if (!messages.TryGetValue((b.GetType(), message), out MethodInfo method))
            {
                method = b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                messages[(b.GetType(), message)] = method;
            }
            if (method != null)
            {
                Guard(() => method.Invoke(b, method.GetParameters().Length == 0 ? null : args));
            }
        }

        // Like Unity's console, an exception in a script is reported and the loop goes on.
        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Console.WriteLine("error: " + inner.GetType().Name + ": " + inner.Message + " " + inner.StackTrace?.Split('\n')[0].Trim());
            }
        }

        private static void DestroyPending()
        {
            if (toDestroy.Count == 0)
            {
                return;
            }
            foreach (Object obj in toDestroy.ToList())
            {
                if (obj is GameObject go)
                {
                    go.transform.SetParentKeepLocal(null);
                    MarkDestroyed(go);
                }
                else
                {
                    // A destroyed component stays in its object's list here, so GetComponent can
                    // return it, equal to null, ahead of a live one of the same type; Unity
                    // removes it.
                    obj.destroyed = true;
                }
            }
            toDestroy.Clear();
            Compact();
        }

        private static void MarkDestroyed(GameObject go)
        {
            // No OnDestroy is sent here; Unity calls it on each destroyed script, scene unloads
            // included.
            go.destroyed = true;
            go.components.ForEach(c => c.destroyed = true);
            go.transform.children.ForEach(t => MarkDestroyed(t.gameObject));
        }

        private static void Compact()
        {
            objects.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(c => c.destroyed);
            bodies.RemoveAll(c => c.destroyed);
            colliders.RemoveAll(c => c.destroyed);
            animators.RemoveAll(c => c.destroyed);
            contacts.RemoveWhere(p => p.Item1.destroyed || p.Item2.destroyed);
        }

        private static void LoadPendingScene()
        {
            if (sceneToLoad == null)
            {
                return;
            }
            string name = sceneToLoad;
            sceneToLoad = null;
            objects.ForEach(MarkDestroyed);
            toDestroy.Clear();
            Compact();
            mainCamera = null;
            sceneName = name;
            Console.WriteLine("scene: " + name);
            builders[name]();
        }

        internal static void LoadScene(string name) => sceneToLoad = name;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static void LoadScene(string sceneName) => Engine.LoadScene(sceneName);

        public static Scene GetActiveScene() => new Scene { name = Engine.sceneName };
    }
}

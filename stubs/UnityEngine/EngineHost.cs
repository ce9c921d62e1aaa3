// Stand-in for the Unity engine: the frame loop, scene loading, time, input and the log.
// EngineHost is the small driver that the start (example/) and the tests share.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineHost
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly Dictionary<string, Action> sceneBuilders = new Dictionary<string, Action>();
        private static string pendingScene;
        internal static int frameCount;
        internal static int requestsInFlight;
        private static bool building;

        /// <summary>The name of the scene that was built last.</summary>
        public static string ActiveScene { get; private set; }

        /// <summary>Web requests sent and not yet answered.</summary>
        public static int RequestsInFlight => Volatile.Read(ref requestsInFlight);

        public static event Action<string> SceneLoaded;
        public static event Action<LogType, string> LogMessage;
        public static event Action<Object, string> TextChanged;
        public static event Action<GameObject, bool> ActiveChanged;
        public static event Action<GameObject> SelectionChanged;

        public static void RegisterScene(string name, Action build) => sceneBuilders[name] = build;

        /// <summary>Builds the first scene at once, as the player does at launch.</summary>
        public static void LoadFirstScene(string name)
        {
            pendingScene = name;
            LoadPendingScene();
        }

        /// <summary>Runs one frame: Start, Update, coroutines, then destruction and scene loading.</summary>
        public static void RunFrame(float deltaTime)
        {
            frameCount++;
            Input.BeginFrame();
            // deltaTime is the scaled real gap with no cap, whereas Unity limits it to
            // Time.maximumDeltaTime, a third of a second by default.
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;

            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.destroyed || mb.started || !mb.isActiveAndEnabled) continue;
                mb.started = true;
                object result = Invoke(mb, "Start");
                if (result is System.Collections.IEnumerator routine) mb.StartCoroutine(routine);
            }
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.destroyed && mb.started && mb.isActiveAndEnabled) Invoke(mb, "Update");

            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.destroyed) continue;
                if (!mb.gameObject.activeInHierarchy)
                {
                    mb.StopAllCoroutines();
                    continue;
                }
                foreach (Coroutine co in mb.coroutines.ToArray())
                    if (!co.done && co.lastStepFrame != frameCount && co.IsReady) co.Step();
            }

            DestroyQueued();
            if (pendingScene != null) LoadPendingScene();
        }

        /// <summary>Presses a key for the next frame.</summary>
        public static void PressKey(KeyCode key) => Input.Press(key);

        /// <summary>Clicks the Button on the active object of that name, when it is interactable.</summary>
        public static bool Click(string objectName)
        {
            var button = objects.Where(o => o.name == objectName && o.activeInHierarchy)
                .Select(o => o.GetComponent<UI.Button>()).FirstOrDefault(b => b != null);
            if (button == null || !button.IsInteractable()) return false;
            button.onClick.Invoke();
            return true;
        }

        public static GameObject Find(string objectName) =>
            objects.FirstOrDefault(o => o.name == objectName && !o.destroyed && o.activeInHierarchy);

        public static IEnumerable<T> FindAll<T>() =>
            objects.Where(o => !o.destroyed).SelectMany(o => o.components).Where(c => !c.destroyed).OfType<T>();

        public static void RegisterResource(string path, Object asset) => Resources.assets[path] = asset;

        /// <summary>Destroys everything and forgets the scenes, input and time: a fresh start.</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray()) DestroyNow(go);
            objects.Clear();
            behaviours.Clear();
            destroyQueue.Clear();
            sceneBuilders.Clear();
            Resources.assets.Clear();
            pendingScene = null;
            ActiveScene = null;
            Time.time = 0f;
            Time.timeScale = 1f;
            Input.BeginFrame();
            Input.BeginFrame();
            SceneLoaded = null;
            LogMessage = null;
            TextChanged = null;
            ActiveChanged = null;
            SelectionChanged = null;
        }

        internal static void RequestLoad(string scene) => pendingScene = scene;

        internal static void Register(GameObject go) => objects.Add(go);
        internal static void Register(MonoBehaviour mb) => behaviours.Add(mb);
        internal static void Unregister(GameObject go) => objects.Remove(go);

        internal static void QueueDestroy(Object obj)
        {
            if (!ReferenceEquals(obj, null) && !obj.destroyed) destroyQueue.Add(obj);
        }

        internal static void Log(LogType type, string message) => LogMessage?.Invoke(type, message);
        internal static void OnTextChanged(Object source, string text) => TextChanged?.Invoke(source, text);
        internal static void OnActiveChanged(GameObject go, bool active)
        {
            if (!building) ActiveChanged?.Invoke(go, active);
        }
        internal static void OnSelectionChanged(GameObject go) => SelectionChanged?.Invoke(go);

        internal static object Invoke(MonoBehaviour mb, string method)
        {
            MethodInfo info = FindMethod(mb.GetType(), method);
            if (info == null) return null;
            try
            {
                return info.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        private static MethodInfo FindMethod(Type type, string method)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info != null) return info;
            }
            return null;
        }

        private static void DestroyQueued()
        {
            while (destroyQueue.Count > 0)
            {
                Object[] queued = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object obj in queued) DestroyNow(obj);
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) DestroyNow(c);
                go.transform.SetParent(null);
                go.destroyed = true;
                objects.Remove(go);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb)
                {
                    if (mb.awoken) Invoke(mb, "OnDestroy");
                    mb.StopAllCoroutines();
                    behaviours.Remove(mb);
                }
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void LoadPendingScene()
        {
            string scene = pendingScene;
            pendingScene = null;
            foreach (GameObject go in objects.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.keptOnLoad) DestroyNow(go);
            if (!sceneBuilders.TryGetValue(scene, out Action build))
            {
                Debug.LogError($"Scene '{scene}' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            ActiveScene = scene;
            SceneLoaded?.Invoke(scene);
            building = true;
            try { build(); }
            finally { building = false; }
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => EngineHost.Log(LogType.Log, message?.ToString());
        public static void LogWarning(object message) => EngineHost.Log(LogType.Warning, message?.ToString());
        public static void LogError(object message) => EngineHost.Log(LogType.Error, message?.ToString());
        public static void LogException(Exception exception) => EngineHost.Log(LogType.Exception, exception.ToString());
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => EngineHost.frameCount;
    }

    /// <summary>
    /// Only these keys exist here. Unity's KeyCode has many more, with these same numbers.
    /// </summary>
    public enum KeyCode { None, Return = 13, Escape = 27, Space = 32, KeypadEnter = 271, UpArrow = 273, DownArrow = 274 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> queued = new HashSet<KeyCode>();
        private static readonly object gate = new object();

        /// <summary>
        /// This is settable here, whereas Unity's Input.mousePosition is read-only and follows the
        /// real pointer.
        /// </summary>
        public static Vector3 mousePosition { get; set; }

        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        /// <summary>
        /// This is always false here, whereas Unity returns true in the frame a mouse button is
        /// released.
        /// </summary>
        public static bool GetMouseButtonUp(int button) => false;

        internal static void Press(KeyCode key)
        {
            lock (gate) queued.Add(key);
        }

        /// <summary>Keys pressed since the last frame are down during this one.</summary>
        internal static void BeginFrame()
        {
            lock (gate)
            {
                pressed.Clear();
                pressed.UnionWith(queued);
                queued.Clear();
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static void LoadScene(string sceneName) => EngineHost.RequestLoad(sceneName);
    }
}

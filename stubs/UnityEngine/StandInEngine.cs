// Stand-in for the Unity engine: the world, the frame loop, coroutines, scenes and the log. The host drives it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>What one frame showed: a label, box, button or texture with its rect (top-left origin).</summary>
    public sealed class ScreenItem
    {
        public string Kind;
        public Rect Rect;
        public string Text;
        public override string ToString() => Kind + " " + Rect + " " + Text;
    }

    /// <summary>The part of Unity's player that runs the game: one static world, stepped a frame at a time.</summary>
    public static class StandInEngine
    {
        public const float FrameTime = 1f / 60f;

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly Dictionary<string, Action> sceneBuilders = new Dictionary<string, Action>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static string pendingScene;
        static float fixedAccumulator;
        internal static List<ScreenItem> drawing = new List<ScreenItem>();

        public static readonly List<string> Log = new List<string>();
        public static event Action<string, bool> LogWritten;
        public static IReadOnlyList<ScreenItem> LastScreen { get; private set; } = new List<ScreenItem>();
        public static bool QuitRequested { get; internal set; }
        public static string ActiveSceneName { get; private set; } = "";
        internal static bool BuildingAsset;
        internal static bool InFixedStep;
        internal static bool InOnGUI;
        internal static IEnumerable<GameObject> SceneObjects => objects.Where(o => !o.destroyed && !o.isAsset);

        /// <summary>Makes a prefab asset: objects built inside stay outside the scene and get no calls.</summary>
        public static GameObject Asset(Func<GameObject> build)
        {
            BuildingAsset = true;
            try { return build(); }
            finally { BuildingAsset = false; }
        }

        public static void RegisterScene(string name, Action builder) => sceneBuilders[name] = builder;

        /// <summary>Clears the world and the clocks, as a fresh start of the player.</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray()) DestroyNow(go);
            objects.Clear(); behaviours.Clear(); coroutines.Clear(); destroyQueue.Clear();
            Log.Clear();
            pendingScene = null; ActiveSceneName = ""; fixedAccumulator = 0f; QuitRequested = false;
            LastScreen = new List<ScreenItem>(); drawing = new List<ScreenItem>();
            Time.Reset(); Input.Reset(); Physics.Reset(); Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            UnityEngine.Rendering.SplashScreen.Reset();
            Random.InitState(12345);
            Object.ResetInstanceIds();
        }

        public static void LoadSceneNow(string name)
        {
            if (!sceneBuilders.TryGetValue(name, out Action builder))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            foreach (GameObject go in objects.ToArray())
                if (!go.destroyed && !go.isAsset && go.transform.parent == null && !go.dontDestroyOnLoad) DestroyNow(go);
            objects.RemoveAll(o => o.destroyed);
            ActiveSceneName = name;
            builder();
        }

        internal static void RequestScene(string name) => pendingScene = name;

        /// <summary>A scene object by name, active ones first, inactive ones too.</summary>
        public static GameObject FindByName(string name) =>
            SceneObjects.Where(o => o.name == name).OrderBy(o => o.activeInHierarchy ? 0 : 1).FirstOrDefault();

        internal static void Register(GameObject go) => objects.Add(go);
        internal static void Track(Behaviour behaviour) => behaviours.Add(behaviour);

        internal static IEnumerable<T> FindAll<T>(bool includeInactive)
        {
            foreach (GameObject go in objects)
            {
                if (go.destroyed || go.isAsset || go.constructing || (!includeInactive && !go.activeInHierarchy)) continue;
                foreach (Component component in go.components)
                    if (!component.destroyed && component is T match) yield return match;
            }
        }

        // ---- the frame ----

        /// <summary>Runs one frame in Unity's order.</summary>
        public static void Frame()
        {
            Time.BeginFrame();
            drawing = new List<ScreenItem>();
            RunStarts();
            fixedAccumulator += Time.deltaTime;
            // The accumulator is drained completely, with no limit like Unity's
            // Time.maximumDeltaTime on how many fixed steps one frame may run.
            while (fixedAccumulator >= Time.fixedDeltaTime - 1E-06f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.BeginFixedStep();
                InFixedStep = true;
                Broadcast("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
                InFixedStep = false;
                RunCoroutines(true);
            }
            Broadcast("Update");
            RunCoroutines(false);
            Broadcast("LateUpdate");
            GUI.RunOnGUI(behaviours.Where(Runs).ToArray());
            FlushDestroyed();
            if (pendingScene != null)
            {
                string scene = pendingScene;
                pendingScene = null;
                LoadSceneNow(scene);
            }
            LastScreen = drawing;
            Input.EndFrame();
        }

        static bool Runs(Behaviour b) => !b.destroyed && b.m_Enabled && b.started && b.gameObject.activeInHierarchy;

        static void RunStarts()
        {
            for (int guard = 0; guard < 8; guard++)
            {
                Behaviour[] pending = behaviours.Where(b => !b.started && !b.destroyed && b.m_Enabled && b.gameObject.activeInHierarchy).ToArray();
                if (pending.Length == 0) return;
                foreach (Behaviour behaviour in pending)
                {
                    if (behaviour.started || behaviour.destroyed || !behaviour.isActiveAndEnabled) continue;
                    behaviour.started = true;
                    object result = Call(behaviour, "Start");
                    if (result is IEnumerator routine && behaviour is MonoBehaviour mono) StartCoroutine(mono, routine);
                }
            }
        }

        static void Broadcast(string message)
        {
            foreach (Behaviour behaviour in behaviours.ToArray())
                if (Runs(behaviour)) Call(behaviour, message);
        }

        /// <summary>The script's own method of that name taking that many arguments, private ones included.</summary>
        internal static MethodInfo FindMessage(Type type, string message, int arguments = 0)
        {
            if (messages.TryGetValue((type, message + arguments), out MethodInfo method)) return method;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == arguments);
            messages[(type, message + arguments)] = method;
            return method;
        }

        /// <summary>Calls a script message; an exception is logged and the loop goes on, as Unity does.</summary>
        internal static object Call(Behaviour target, string message, object argument = null)
        {
            MethodInfo method = FindMessage(target.GetType(), message, argument == null ? 0 : 1);
            if (method == null) return null;
            try
            {
                return method.Invoke(target, argument == null ? null : new[] { argument });
            }
            catch (TargetInvocationException e)
            {
                LogException(e.InnerException ?? e);
                return null;
            }
        }

        /// <summary>
        /// Only the exception's type name and message are logged, with no stack trace, while
        /// Unity's log of an exception also carries its trace.
        /// </summary>
        internal static void LogException(Exception e) => Debug.LogError(e.GetType().Name + ": " + e.Message);

        internal static void Write(string line, bool error)
        {
            Log.Add(line);
            if (LogWritten != null) LogWritten(line, error);
            else if (error) Console.Error.WriteLine(line);
            else Console.WriteLine(line);
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(owner, routine);
            coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void StopCoroutinesOf(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines) if (c.owner == owner) c.stopped = true;
        }

        internal static void StopCoroutinesOf(GameObject go)
        {
            foreach (Coroutine c in coroutines) if (c.owner.gameObject == go) c.stopped = true;
        }

        static void RunCoroutines(bool fixedStep)
        {
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (coroutine.finished) continue;
                if (coroutine.stopped || coroutine.owner.destroyed || !coroutine.owner.gameObject.activeInHierarchy) { coroutine.finished = true; continue; }
                if (coroutine.Ready(fixedStep)) Advance(coroutine);
            }
            coroutines.RemoveAll(c => c.finished);
        }

        static void Advance(Coroutine coroutine)
        {
            while (coroutine.stack.Count > 0)
            {
                if (coroutine.stopped) { coroutine.finished = true; return; }
                IEnumerator top = coroutine.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    LogException(e);
                    coroutine.finished = true;
                    return;
                }
                if (!more) { coroutine.stack.Pop(); continue; }
                object yielded = top.Current;
                if (yielded is IEnumerator nested) { coroutine.stack.Push(nested); continue; }
                coroutine.Wait(yielded);
                return;
            }
            coroutine.finished = true;
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object obj)
        {
            if (!destroyQueue.Contains(obj)) destroyQueue.Add(obj);
        }

        static void FlushDestroyed()
        {
            while (destroyQueue.Count > 0)
            {
                Object[] batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object obj in batch)
                {
                    if (obj.destroyed) continue;
                    if (obj is GameObject go) DestroyNow(go);
                    else if (obj is Component component) DestroyComponent(component);
                    else obj.destroyed = true;
                }
            }
            objects.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
        }

        static void DestroyNow(GameObject go)
        {
            if (go.destroyed) return;
            foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
            foreach (Component component in go.components.ToArray()) DestroyComponent(component);
            go.transform.DetachFromParent();
            go.destroyed = true;
            StopCoroutinesOf(go);
        }

        static void DestroyComponent(Component component)
        {
            if (component.destroyed) return;
            if (component is Behaviour behaviour)
            {
                behaviour.Deactivate();
                if (behaviour.awoken) Call(behaviour, "OnDestroy");
                if (behaviour is MonoBehaviour mono) StopCoroutinesOf(mono);
            }
            component.OnRemoved();
            component.destroyed = true;
            if (!(component is Transform)) component.gameObject.components.Remove(component);
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool stopped, finished;
        object waitingFor;
        int readyFrame;
        float readyTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Wait(object instruction)
        {
            waitingFor = instruction;
            readyFrame = Time.frameCount + 1;
            if (instruction is WaitForSeconds seconds) readyTime = Time.time + seconds.seconds;
        }

        internal bool Ready(bool fixedStep)
        {
            if (waitingFor is WaitForFixedUpdate) return fixedStep;
            if (fixedStep) return false;
            if (waitingFor is WaitForSeconds) return Time.time >= readyTime - 1E-05f;
            if (waitingFor is Coroutine other) return other.finished;
            return Time.frameCount >= readyFrame;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        /// <summary>
        /// Only the name is carried, whereas Unity's Scene also offers members such as buildIndex,
        /// path and isLoaded.
        /// </summary>
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { name = StandInEngine.ActiveSceneName };
        public static void LoadScene(string sceneName) => StandInEngine.RequestScene(sceneName);
    }
}

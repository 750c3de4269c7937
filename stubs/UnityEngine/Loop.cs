// Stand-in for Unity's player loop: Awake/Start/Update/OnDestroy messages, coroutines, Destroy at the end of the
// frame, scene loading (UnityEngine.SceneManagement), Time and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Simulates one frame at a time: Frame advances Time, runs actions posted from other threads,
    /// sends Start and then Update to awoken scripts, steps coroutines and physics, carries out
    /// queued destroys and finally runs any scene load requested during the frame. Components wake
    /// when their object becomes active in hierarchy. While a scene is being built, deferAwake is
    /// above zero, and the whole scene wakes together once the build ends. Messages are found by
    /// reflection and cached per type and name.
    /// </summary>
    internal static class Engine
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        internal static readonly List<Action> mainThreadQueue = new List<Action>();
        internal static int deferAwake;
        internal static string pendingScene;
        private static readonly Dictionary<string, MethodInfo> Messages = new Dictionary<string, MethodInfo>();

        internal static List<GameObject> AllObjects()
        {
            List<GameObject> all = new List<GameObject>();
            roots.ToList().ForEach(root => all.AddRange(Subtree(root)));
            return all;
        }

        internal static List<GameObject> Subtree(GameObject go)
        {
            List<GameObject> list = new List<GameObject> { go };
            go.transform.children.ForEach(child => list.AddRange(Subtree(child.gameObject)));
            return list;
        }

        internal static void AwakeNew(Component c)
        {
            if (deferAwake == 0 && c.owner.activeInHierarchy)
            {
                Awaken(c);
            }
        }

        internal static void AwakeTree(GameObject go, bool reactivated)
        {
            if (deferAwake > 0)
            {
                return;
            }

            foreach (GameObject o in Subtree(go))
            {
                foreach (Component c in o.components.ToArray())
                {
                    if (o.activeInHierarchy && !c.awoken)
                    {
                        Awaken(c);
                    }
                    else if (o.activeInHierarchy && reactivated)
                    {
                        c.OnBecameActive();
                    }
                }
            }
        }

        /// <summary>
        /// Unity sends OnEnable to an enabled behaviour right after Awake, but this stub never
        /// sends an OnEnable or OnDisable message.
        /// </summary>
        private static void Awaken(Component c)
        {
            c.awoken = true;
            c.OnBecameActive();
            Send(c, "Awake", null);
        }

        internal static void ActiveChanged(GameObject go, bool was)
        {
            if (!was && go.activeInHierarchy)
            {
                AwakeTree(go, true);
            }
            else if (was && !go.activeInHierarchy)
            {
                coroutines.ForEach(c => c.done |= c.owner == null || !c.owner.gameObject.activeInHierarchy);
            }
        }

        internal static void Send(Component c, string message, object arg)
        {
            MethodInfo method = c is MonoBehaviour && !c.destroyed ? FindMessage(c.GetType(), message) : null;
            try
            {
                if (method?.Invoke(c, method.GetParameters().Length == 0 ? null : new[] { arg }) is IEnumerator routine)
                {
                    ((MonoBehaviour)c).StartCoroutine(routine);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e);
            }
        }

        internal static void SendToObject(GameObject go, string message, object arg) => go.components.ToArray().ToList().ForEach(c => Send(c, message, arg));

        private static MethodInfo FindMessage(Type type, string message)
        {
            string key = type.FullName + ":" + message;
            if (!Messages.TryGetValue(key, out MethodInfo found))
            {
                for (Type t = type; t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                {
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length <= 1);
                }

                Messages[key] = found;
            }

            return found;
        }

        internal static void Destroy(Object obj)
        {
            if (obj != null && !pendingDestroy.Contains(obj))
            {
                pendingDestroy.Add(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            // Destroying a Transform is silently ignored here, while Unity refuses it with a
            // logged error.
            if (obj == null || obj is Transform)
            {
                return;
            }

            List<Component> parts = obj is Component one ? new List<Component> { one } : new List<Component>();
            List<GameObject> all = obj is GameObject go ? Subtree(go) : new List<GameObject>();
            all.ForEach(o => parts.AddRange(o.components));
            parts.Where(c => c.awoken).ToList().ForEach(c => Send(c, "OnDestroy", null));
            if (obj is GameObject root)
            {
                root.transform.parent?.children.Remove(root.transform);
                roots.Remove(root);
            }
            else if (obj is Component component)
            {
                component.owner.components.Remove(component);
            }

            obj.destroyed = true;
            all.ForEach(o => o.destroyed = true);
            parts.ForEach(c => c.destroyed = true);
        }

        internal static void ProcessDestroys()
        {
            for (int guard = 0; pendingDestroy.Count > 0 && guard < 100; guard++)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                batch.ToList().ForEach(DestroyNow);
            }
        }

        internal static void LoadSceneNow(string name, bool everything)
        {
            ProcessDestroys();
            roots.Where(root => everything || !root.keepOnLoad).ToList().ForEach(DestroyNow);
            ProcessDestroys();
            // The old roots are destroyed before the name is checked, so an unregistered name
            // leaves an empty scene, whereas Unity keeps the current scene when the load fails.
            if (!scenes.TryGetValue(name, out Action build))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been registered.");
                return;
            }

            deferAwake++;
            try
            {
                build();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                deferAwake--;
            }

            roots.ToList().ForEach(root => AwakeTree(root, false));
        }

        /// <summary>Answers from other threads, Start, Update, coroutines, physics, destroys, scene load.</summary>
        internal static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            Action[] queued;
            lock (mainThreadQueue)
            {
                queued = mainThreadQueue.ToArray();
                mainThreadQueue.Clear();
            }

            queued.ToList().ForEach(action => action());
            List<MonoBehaviour> scripts = AllObjects().Where(go => go.activeInHierarchy)
                .SelectMany(go => go.components.OfType<MonoBehaviour>()).Where(b => b.awoken).ToList();
            foreach (string message in new[] { "Start", "Update" })
            {
                foreach (MonoBehaviour b in scripts)
                {
                    if (b.isActiveAndEnabled && b.started != (message == "Start"))
                    {
                        b.started = true;
                        Send(b, message, null);
                    }
                }
            }

            foreach (Coroutine c in coroutines.ToArray())
            {
                c.done |= c.owner == null || !c.owner.gameObject.activeInHierarchy;
                if (!c.done && c.Ready)
                {
                    c.Step();
                }
            }

            coroutines.RemoveAll(c => c.done);
            // Physics steps once per frame with the variable frame time, after Update and the
            // coroutines, unlike Unity, which steps it on a fixed timestep before Update.
            Physics2D.Step(deltaTime);
            ProcessDestroys();
            string scene = pendingScene;
            pendingScene = null;
            if (scene != null)
            {
                LoadSceneNow(scene, false);
            }
        }

        internal static void Reset()
        {
            coroutines.ForEach(c => c.done = true);
            coroutines.Clear();
            pendingScene = null;
            roots.ToList().ForEach(DestroyNow);
            ProcessDestroys();
            Physics2D.Reset();
            Time.Reset();
        }

        internal static void Post(Action action)
        {
            lock (mainThreadQueue)
            {
                mainThreadQueue.Add(action);
            }
        }
    }

    public class YieldInstruction
    {
    }

    /// <summary>A running coroutine; yield it to wait until it has finished.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal bool done;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waiting;
        private int stepFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.stack.Push(routine);
        }

        /// <summary>
        /// Anything yielded other than an unfinished Coroutine or AsyncOperation resumes the
        /// routine on the next frame, so yield instructions that Unity times differently, such as
        /// WaitForSeconds, get no waiting of their own.
        /// </summary>
        internal bool Ready => this.stepFrame != Time.frameCount && !(this.waiting is Coroutine c && !c.done) && !(this.waiting is AsyncOperation op && !op.isDone);

        internal void Step()
        {
            this.stepFrame = Time.frameCount;
            while (!this.done)
            {
                IEnumerator top = this.stack.Peek();
                try
                {
                    if (!top.MoveNext())
                    {
                        this.stack.Pop();
                        this.done = this.stack.Count == 0;
                    }
                    else if (top.Current is IEnumerator nested)
                    {
                        this.stack.Push(nested);
                    }
                    else
                    {
                        this.waiting = top.Current;
                        return;
                    }
                }
                catch (Exception e)
                {
                    this.done = true;
                    Debug.LogException(e);
                }
            }
        }
    }

    /// <summary>A background operation; a coroutine that yields it resumes when it is done.</summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        /// <summary>
        /// Progress jumps from 0 to 1 here, while Unity reports values in between as the operation
        /// runs.
        /// </summary>
        public float progress => this.isDone ? 1f : 0f;
    }

    public static class Time
    {
        /// <summary>Real seconds since the previous frame, capped at 0.1.</summary>
        public static float deltaTime { get; private set; }

        /// <summary>Sum of deltaTime since Host.Start.</summary>
        public static float time { get; private set; }

        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            frameCount++;
        }

        internal static void Reset()
        {
            deltaTime = time = 0f;
            frameCount = 0;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Host.Write(Text(message));
        public static void LogWarning(object message) => Host.Write("Warning: " + Text(message));
        public static void LogError(object message) => Host.Write("Error: " + Text(message));
        public static void LogException(Exception exception) => Host.Write("Exception: " + exception);

        private static string Text(object message) => message == null ? "Null" : message.ToString();
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>At the end of the frame: the scene's roots (not DontDestroyOnLoad ones) go, the scene is built.</summary>
        public static void LoadScene(string sceneName) => Engine.pendingScene = sceneName;
    }
}

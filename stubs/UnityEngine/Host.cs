// The host side of the engine stand-in (no Unity counterpart): what the program that plays Unity's part calls to
// register scenes and prefabs, run frames, deliver pointer input and print the scene.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Host
    {
        internal static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double lastFrame = -1.0;

        /// <summary>Every Debug line (also written to the console).</summary>
        public static event Action<string> Logged;

        /// <summary>SceneManager.LoadScene(name) runs build; Awake is deferred until it returns.</summary>
        public static void RegisterScene(string name, Action build) => Engine.scenes[name] = build;

        /// <summary>Runs build with Awake deferred; the object it returns leaves every scene and is never awoken.</summary>
        public static GameObject MakePrefab(Func<GameObject> build)
        {
            Engine.deferAwake++;
            try
            {
                GameObject prefab = build();
                prefab.transform.SetParent(null, false);
                Engine.roots.Remove(prefab);
                prefab.isAsset = true;
                return prefab;
            }
            finally
            {
                Engine.deferAwake--;
            }
        }

        /// <summary>Resources.Load(path) returns the prefab.</summary>
        public static void RegisterPrefab(string path, GameObject prefab) => prefabs[path] = prefab;

        /// <summary>Destroys everything, stops coroutines, reloads PlayerPrefs, resets Time and loads the first scene now.</summary>
        public static void Start(string firstScene)
        {
            Engine.Reset();
            PlayerPrefs.Load();
            Camera.current = null;
            lastFrame = Clock.Elapsed.TotalSeconds;
            Engine.LoadSceneNow(firstScene, true);
        }

        /// <summary>One frame, paced to about 60 frames a second.</summary>
        public static void RunFrame()
        {
            double wait = lastFrame + 1.0 / 60.0 - Clock.Elapsed.TotalSeconds;
            if (wait > 0.0)
            {
                Thread.Sleep(TimeSpan.FromSeconds(wait));
            }

            double now = Clock.Elapsed.TotalSeconds;
            float delta = lastFrame < 0.0 ? 1f / 60f : (float)Math.Min(now - lastFrame, 0.1);
            lastFrame = now;
            Engine.Frame(delta);
        }

        public static void Run(float seconds) => RunUntil(() => false, seconds);

        /// <summary>Frames until done() (checked before each frame) or the time is out; returns done().</summary>
        public static bool RunUntil(Func<bool> done, float timeoutSeconds)
        {
            double end = Clock.Elapsed.TotalSeconds + timeoutSeconds;
            while (!done())
            {
                if (Clock.Elapsed.TotalSeconds >= end)
                {
                    return false;
                }

                RunFrame();
            }

            return true;
        }

        /// <summary>The nth (1-based) active object with that name in hierarchy order, or null.</summary>
        public static GameObject Find(string name, int nth = 1) => Engine.AllObjects().Where(go => go.name == name && go.activeInHierarchy).Skip(nth - 1).FirstOrDefault();

        /// <summary>Pointer down, up and click, each to the handlers of the object or of the nearest parent that has some.</summary>
        public static void Click(GameObject target)
        {
            Press(target);
            Pointer<IPointerUpHandler>(target, (h, e) => h.OnPointerUp(e));
            Pointer<IPointerClickHandler>(target, (h, e) => h.OnPointerClick(e));
        }

        public static void Press(GameObject target) => Pointer<IPointerDownHandler>(target, (h, e) => h.OnPointerDown(e));

        /// <summary>Pointer down, Slider.value = value (when active and interactable), pointer up.</summary>
        public static void Slide(GameObject target, float value)
        {
            Press(target);
            Slider slider = target.GetComponent<Slider>();
            if (slider != null && slider.IsActive() && slider.interactable)
            {
                Guard(() => slider.value = value);
            }

            Pointer<IPointerUpHandler>(target, (h, e) => h.OnPointerUp(e));
        }

        /// <summary>The active objects indented by depth; under each, its components with their public int, float,
        /// bool and string properties (and the names of the objects that properties of engine object types hold).</summary>
        public static string Show()
        {
            StringBuilder text = new StringBuilder();
            foreach (GameObject go in Engine.AllObjects().Where(go => go.activeInHierarchy))
            {
                string indent = new string(' ', 2 * Depth(go.transform));
                text.Append(indent).AppendLine(go.name + (go.tag == "Untagged" ? "" : " [" + go.tag + "]"));
                foreach (Component c in go.components.Where(c => !(c is Transform)))
                {
                    text.Append(indent).Append("  - ").Append(c.GetType().Name).Append(c is Behaviour b && !b.enabled ? " (disabled)" : "");
                    foreach (PropertyInfo p in c.GetType().GetProperties().Where(Shown))
                    {
                        text.Append(' ').Append(p.Name).Append('=').Append(Value(p, c));
                    }

                    text.AppendLine();
                }
            }

            return text.ToString();
        }

        internal static void Write(string line)
        {
            Console.WriteLine(line);
            Logged?.Invoke(line);
        }

        private static int Depth(Transform t) => t.parent == null ? 0 : 1 + Depth(t.parent);

        private static bool Shown(PropertyInfo p)
        {
            Type t = p.PropertyType;
            bool simple = t == typeof(int) || t == typeof(float) || t == typeof(bool) || t == typeof(string);
            return (simple || (typeof(Object).IsAssignableFrom(t) && !typeof(Component).IsAssignableFrom(t) && t != typeof(GameObject)))
                && p.GetIndexParameters().Length == 0 && p.DeclaringType != typeof(Object) && p.DeclaringType != typeof(Component) && p.DeclaringType != typeof(Behaviour);
        }

        private static string Value(PropertyInfo p, Component c)
        {
            try
            {
                object v = p.GetValue(c, null);
                return v is Object o ? (o == null ? "null" : o.name) : v is string s ? "\"" + s.Replace("\n", "\\n") + "\""
                    : v is float f ? f.ToString("0.###", CultureInfo.InvariantCulture) : v?.ToString() ?? "null";
            }
            catch (Exception e)
            {
                return "<" + (e.InnerException ?? e).GetType().Name + ">";
            }
        }

        private static void Pointer<T>(GameObject target, Action<T, PointerEventData> send)
        {
            for (Transform t = target?.transform; t != null; t = t.parent)
            {
                T[] handlers = t.gameObject.GetComponents<T>();
                PointerEventData data = new PointerEventData(null) { pointerPress = t.gameObject, position = t.position };
                Array.ForEach(handlers, h => Guard(() => send(h, data)));
                if (handlers.Length > 0)
                {
                    return;
                }
            }
        }

        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}

// Stand-in for Unity's assets and media components: Resources, PlayerPrefs, Texture/Texture2D, AudioClip,
// AudioSource, Material/Shader, TextAsset, AssetBundle, Animator and Camera.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    /// <summary>A sound asset (no samples).</summary>
    public sealed class AudioClip : Object
    {
    }

    /// <summary>Plays clips: Play logs "&lt;object name&gt; plays &lt;clip name&gt;".</summary>
    public sealed class AudioSource : Behaviour
    {
        [SerializeField]
        private float m_Volume = 1f;

        public float volume
        {
            get { return this.m_Volume; }
            set { this.m_Volume = Mathf.Clamp01(value); }
        }

        [field: SerializeField]
        public AudioClip clip { get; set; }

        public void Play()
        {
            if (this.clip != null)
            {
                Debug.Log(this.name + " plays " + this.clip.name);
            }
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader carrying that name in this stub, so the result is never
        /// null, unlike Unity, which returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
            this.name = shader?.name ?? "";
        }

        public Shader shader { get; set; }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text ?? "";
        }

        public string text { get; }
    }

    /// <summary>What a bundle download hands back: its name and bytes.</summary>
    public sealed class AssetBundle : Object
    {
        public byte[] bytes { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        public float normalizedTime { get; internal set; }
    }

    /// <summary>Plays one clip: normalizedTime = seconds since the object was last activated / clipLength.</summary>
    public sealed class Animator : Behaviour
    {
        public float clipLength = 1f;

        private float activatedAt;

        /// <summary>
        /// The layerIndex argument is ignored in this stub, so every layer reports the same time,
        /// whereas Unity returns the state of the given layer.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { normalizedTime = (Time.time - this.activatedAt) / (this.clipLength > 0f ? this.clipLength : 1f) };

        internal override void OnBecameActive() => this.activatedAt = Time.time;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera current { get; internal set; }

        /// <summary>The Camera of the first active object tagged MainCamera.</summary>
        public static Camera main => GameObject.FindGameObjectWithTag("MainCamera")?.GetComponent<Camera>();

        public static void SetupCurrent(Camera cur) => current = cur;
    }

    /// <summary>Assets by path: registered prefabs, text files under Resources/, placeholders for missing art.</summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Object> Placeholders = new Dictionary<string, Object>();

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        /// <summary>A registered prefab (or its component of that type), a TextAsset from Resources/&lt;path&gt;.*,
        /// a blank texture or clip named after the path (the same one each time), else null.</summary>
        public static Object Load(string path, Type type)
        {
            if (Host.prefabs.TryGetValue(path, out GameObject prefab) && (type.IsAssignableFrom(typeof(GameObject)) || typeof(Component).IsAssignableFrom(type)))
            {
                return type.IsAssignableFrom(typeof(GameObject)) ? prefab : prefab.GetComponent(type);
            }

            string full = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources"), path);
            string dir = Path.GetDirectoryName(full);
            string file = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(full) + ".*").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault() : null;
            if (type.IsAssignableFrom(typeof(TextAsset)) && file != null)
            {
                return new TextAsset(File.ReadAllText(file)) { name = Path.GetFileName(path) };
            }

            bool texture = type == typeof(Texture) || type == typeof(Texture2D);
            if (!texture && type != typeof(AudioClip))
            {
                return null;
            }

            // Unity returns null for a path with no asset; this stub instead hands back a blank
            // 64x64 texture or an empty clip, cached per type and path, for any texture or clip
            // request.
            if (!Placeholders.TryGetValue(type.Name + ":" + path, out Object asset))
            {
                asset = texture ? new Texture2D(64, 64) { name = path } : (Object)new AudioClip { name = path };
                Placeholders[type.Name + ":" + path] = asset;
            }

            return asset;
        }
    }

    /// <summary>Small persistent settings, kept in the file named by SUKIMA_PLAYERPREFS (written on every change).</summary>
    public static class PlayerPrefs
    {
        private static readonly Regex Entry = new Regex(@"""((?:[^""\\]|\\.)*)""\s*:\s*(?:""((?:[^""\\]|\\.)*)""|([-+.\w]+))");
        private static Dictionary<string, object> values;
        private static string file;

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");

        public static void DeleteKey(string key) => Set(key, null);

        /// <summary>Writes the file: a flat JSON object (ints as integers, floats with a decimal point, strings).</summary>
        public static void Save()
        {
            IEnumerable<string> lines = Values.Select(pair => "  " + Quote(pair.Key) + ": " + (pair.Value is string s ? Quote(s)
                : pair.Value is float f ? f.ToString("0.0######", CultureInfo.InvariantCulture) : pair.Value.ToString()));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            File.WriteAllText(file, "{\n" + string.Join(",\n", lines.ToArray()) + "\n}\n");
        }

        /// <summary>(Re)reads the file that the setting names (default ~/.sukima/playerprefs.json).</summary>
        internal static Dictionary<string, object> Load()
        {
            string home = Environment.GetEnvironmentVariable("HOME") ?? Environment.GetEnvironmentVariable("USERPROFILE") ?? ".";
            file = Environment.GetEnvironmentVariable("SUKIMA_PLAYERPREFS");
            file = string.IsNullOrEmpty(file) ? Path.Combine(Path.Combine(home, ".sukima"), "playerprefs.json") : file;
            values = new Dictionary<string, object>();
            foreach (Match m in Entry.Matches(File.Exists(file) ? File.ReadAllText(file) : ""))
            {
                string number = m.Groups[3].Value;
                values[Regex.Unescape(m.Groups[1].Value)] = m.Groups[2].Success ? Regex.Unescape(m.Groups[2].Value)
                    : number.IndexOfAny(new[] { '.', 'E', 'e' }) >= 0 ? (object)float.Parse(number, CultureInfo.InvariantCulture)
                    : int.Parse(number, CultureInfo.InvariantCulture);
            }

            return values;
        }

        private static Dictionary<string, object> Values => values ?? Load();

        private static void Set(string key, object value)
        {
            Values.Remove(key);
            if (value != null)
            {
                values[key] = value;
            }

            // Unity keeps changes in memory until Save is called or the application quits; this
            // stub rewrites the whole file on every set or delete.
            Save();
        }

        private static string Quote(string s) => "\"" + Regex.Replace(s, @"[""\\\x00-\x1f]", m => m.Value[0] < ' ' ? "\\u" + ((int)m.Value[0]).ToString("x4") : "\\" + m.Value) + "\"";
    }
}

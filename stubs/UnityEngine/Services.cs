// Stand-in for the rest of the Unity engine that the scripts call (UnityEngine): saved preferences, input set by
// the host for a frame, an orthographic camera, and plain state where Unity would draw, play sound or call the
// phone. Nothing is drawn or played; what the phone would do is recorded for the host to print.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.SocialPlatforms;

namespace Stubs
{
    // What the stand-ins did for the phone (URLs, dialogs, leaderboard, haptics ...), for the host to print.
    public static class Recorder
    {
        public static readonly List<string> Lines = new List<string>();
        public static void Record(string line) => Lines.Add(line);

        internal static void Reset()
        {
            Lines.Clear();
            GooglePlayGames.PlayGamesPlatform.Reset();
            FantomLib.YesNoDialogController.Shown = null;
            UnityEngine.Advertisements.Advertisement.Reset();
        }
    }
}

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MultilineAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class RequireComponent : Attribute { public RequireComponent(Type type) { } }

    // Kept in the file that the host names (none: in memory only).
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        static string file;

        public static void Open(string path)
        {
            values.Clear();
            file = path;
            if (path == null || !File.Exists(path)) return;
            foreach (string[] f in File.ReadAllLines(path).Select(l => l.Split('\t')).Where(f => f.Length == 3))
                values[f[1]] = f[0] == "int" ? int.Parse(f[2]) : (object)f[2];
        }

        static void Set(string key, object value)
        {
            values[key] = value;
            // Every set rewrites the whole file at once, where Unity writes its preferences to
            // disk on Save or on quitting.
            if (file != null)
                File.WriteAllLines(file, values.Select(p => (p.Value is int ? "int\t" : "string\t") + p.Key + "\t" + p.Value));
        }

        public static int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value);
        public static bool HasKey(string key) => values.ContainsKey(key);
    }

    public enum KeyCode { Escape = 27 }
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public TouchPhase phase;
        public Vector2 position;
    }

    // The host sets the touch and the keys released for the next frame; they are cleared after it.
    public static class Input
    {
        static readonly List<KeyCode> keysUp = new List<KeyCode>();
        static Touch? touch;

        /// <summary>
        /// Setting this changes nothing here.
        /// </summary>
        public static bool multiTouchEnabled { get; set; }
        /// <summary>
        /// At most one touch exists here, and GetTouch ignores its index; with no touch set,
        /// GetTouch throws from touch.Value.
        /// </summary>
        public static int touchCount => touch.HasValue ? 1 : 0;
        public static Touch GetTouch(int index) => touch.Value;
        public static bool GetKeyUp(KeyCode key) => keysUp.Contains(key);

        public static void SetTouch(TouchPhase phase, Vector2 screenPosition) => touch = new Touch { phase = phase, position = screenPosition };
        public static void SetKeyUp(KeyCode key) => keysUp.Add(key);

        internal static void EndFrame()
        {
            keysUp.Clear();
            touch = null;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed, writable fields instead of Unity's read-only properties that report the
        /// real screen; the camera maths below uses them.
        /// </summary>
        public static int width = 1080, height = 1920;
    }

    // Orthographic, looking along z at its position.
    public sealed class Camera : Behaviour
    {
        public Color backgroundColor;
        public float orthographicSize = 5;

        /// <summary>
        /// Only the object's active state and its tag are checked, not the camera's enabled flag,
        /// which Unity's Camera.main also requires.
        /// </summary>
        public static Camera main => Engine.objects.Where(o => o.activeInHierarchy && o.CompareTag("MainCamera"))
            .Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c);

        float UnitsPerPixel => 2 * orthographicSize / Screen.height;

        public Vector3 ScreenToWorldPoint(Vector3 p) => new Vector3(transform.position.x + (p.x - Screen.width / 2f) * UnitsPerPixel,
            transform.position.y + (p.y - Screen.height / 2f) * UnitsPerPixel, p.z + transform.position.z);

        public Vector3 WorldToScreenPoint(Vector3 p) => new Vector3(Screen.width / 2f + (p.x - transform.position.x) / UnitsPerPixel,
            Screen.height / 2f + (p.y - transform.position.y) / UnitsPerPixel, p.z - transform.position.z);
    }

    public static class Application
    {
        public static int targetFrameRate;
        public static bool hasQuit;

        public static void OpenURL(string url) => Stubs.Recorder.Record("open URL " + url);

        /// <summary>
        /// Nothing stops here: the flag is set and the call recorded, where Unity would close the
        /// application.
        /// </summary>
        public static void Quit()
        {
            hasQuit = true;
            Stubs.Recorder.Record("quit");
        }
    }

    public static class Handheld
    {
        public static void StartActivityIndicator() => Stubs.Recorder.Record("activity indicator");
    }

    public static class SystemInfo
    {
        public static int graphicsShaderLevel = 50;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void Break() { }
    }

    public static class Gizmos
    {
        public static Color color;
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    public sealed class Sprite : Object
    {
        public Sprite(string name) { this.name = name; }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(string name) { this.name = name; }

        public void SetInt(string property, int value) => properties[property] = value;
        public void SetVectorArray(string property, Vector4[] values) => properties[property] = values;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public int GetInt(string property) => properties.TryGetValue(property, out object v) ? (int)v : 0;
    }

    public sealed class SpriteRenderer : Component
    {
        public Color color = Color.white;
        public Sprite sprite;
        public int sortingOrder;
        public Material sharedMaterial;
        public bool enabled = true;
    }

    public sealed class CanvasGroup : Component
    {
        public float alpha = 1;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public sealed class ParticleSystem : Component
    {
        public List<ParticleSystem> subEmitterSystems = new List<ParticleSystem>();
        public Color startColor;
        public float startSize;
        public int emitted;

        public MainModule main => new MainModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);
        public void Emit(int count) => emitted += count;

        public struct MinMaxGradient
        {
            public Color color;
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient { color = c };
        }

        public struct MinMaxCurve
        {
            public float constant;
        }

        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value.color; }
            public MinMaxCurve startSize { get => new MinMaxCurve { constant = system.startSize }; set => system.startSize = value.constant; }
        }

        public struct SubEmittersModule
        {
            readonly ParticleSystem system;
            internal SubEmittersModule(ParticleSystem system) { this.system = system; }
            public ParticleSystem GetSubEmitterSystem(int index) => system.subEmitterSystems[index];
        }
    }

    public sealed class AudioClip : Object
    {
        public AudioClip(string name) { this.name = name; }
    }

    public sealed class AudioSource : Behaviour
    {
        public readonly List<AudioClip> played = new List<AudioClip>();
        /// <summary>
        /// The clip is only recorded, and volumeScale is ignored.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1) => played.Add(clip);
    }

    public static class AudioListener
    {
        public static float volume = 1;
    }

    public sealed class Animator : Behaviour
    {
        public readonly List<int> triggers = new List<int>();
        public void SetTrigger(int id) => triggers.Add(id);
        /// <summary>
        /// This stub uses a hash of its own, so the ids differ from the ones Unity gives for the
        /// same names.
        /// </summary>
        public static int StringToHash(string name) => name.Aggregate(17, (h, c) => h * 31 + c);
    }

    public static class Social
    {
        public static ISocialPlatform Active;
        public static ILocalUser localUser => Active.localUser;
        public static void ReportScore(long score, string board, Action<bool> callback) => Active.ReportScore(score, board, callback);
    }
}

namespace UnityEngine.SocialPlatforms
{
    public interface ILocalUser
    {
        void Authenticate(Action<bool> callback);
    }

    public interface ISocialPlatform
    {
        ILocalUser localUser { get; }
        void ReportScore(long score, string board, Action<bool> callback);
    }
}

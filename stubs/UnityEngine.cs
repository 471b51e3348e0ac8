// Stand-in for the Unity engine (UnityEngine), which can't run here. It keeps the live objects in
// a list and runs the behaviours' Awake, Start, Update, OnGUI and coroutines when EngineLoop.Frame
// is called; it draws nothing, but GUI keeps what was drawn in the last frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }
    public enum KeyCode { None = 0, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
    public enum EventType { Repaint = 7, Layout = 8 }
    public enum TextAnchor { UpperLeft }
    public enum FindObjectsSortMode { None }

    public class Object
    {
        private static readonly List<Object> live = new List<Object>();
        private bool destroyed;
        public string name;
        public HideFlags hideFlags;

        protected Object() => live.Add(this);

        /// <summary>
        /// Destruction here is immediate, so the object equals null and its OnDestroy runs within
        /// this call, whereas Unity waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.destroyed = true;
            live.Remove(obj);
            if (obj is GameObject gameObject)
                foreach (Component component in gameObject.components.ToList()) Destroy(component);
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                (component as MonoBehaviour)?.Send("OnDestroy");
            }
        }

        public static void DontDestroyOnLoad(Object target) =>
            (target as GameObject ?? ((Component)target).gameObject).persistent = true;

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            live.OfType<T>().ToArray();

        /// <summary>A copy with the same components, at the given place.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // Unlike Unity, the copy gets new components of the same types, without the original's
            // field values or children, and each new behaviour's Awake runs at once.
            var copy = new GameObject(original.name + "(Clone)");
            foreach (Component component in original.components.Where(c => !(c is Transform)))
                copy.AddComponent(component.GetType());
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }

        // As in the engine, a destroyed object equals null.
        public static bool operator ==(Object a, Object b) =>
            (a is null || a.destroyed) && (b is null || b.destroyed) || ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        // Objects kept across scene loads live in a scene with build index -1.
        public Scene scene => new Scene(persistent ? -1 : 1);

        public static GameObject Find(string name) =>
            FindObjectsByType<GameObject>(FindObjectsSortMode.None).FirstOrDefault(o => o.name == name);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
        private readonly List<(IEnumerator routine, float resumeAt)> routines = new List<(IEnumerator, float)>();

        /// <summary>Runs the routine up to its first yield, then on in later frames.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (!routine.MoveNext()) return;
            // Only WaitForSecondsRealtime delays a routine in this stub, and any other yielded
            // value resumes it on the next frame.
            float wait = routine.Current is WaitForSecondsRealtime delay ? delay.seconds : 0f;
            routines.Add((routine, Time.unscaledTime + wait));
        }

        internal void ResumeCoroutines()
        {
            foreach (var entry in routines.ToList())
            {
                if (this == null || Time.unscaledTime < entry.resumeAt) continue;
                routines.Remove(entry);
                StartCoroutine(entry.routine);
            }
        }

        // The engine calls these messages by name, whatever their access.
        internal void Send(string message)
        {
            MethodInfo method = GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException error)
            {
                Console.WriteLine("[Error  : Unity] " + error.InnerException);
            }
        }
    }

    public class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) => seconds = time;
    }

    /// <summary>Stand-in only: the engine's main loop, one call a frame.</summary>
    public static class EngineLoop
    {
        public static void Frame(float seconds = 1f / 30f)
        {
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            MonoBehaviour[] behaviours = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
            foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.started))
            {
                behaviour.started = true;
                behaviour.Send("Start");
            }
            foreach (MonoBehaviour behaviour in behaviours) if (behaviour != null) behaviour.Send("Update");
            foreach (MonoBehaviour behaviour in behaviours) behaviour.ResumeCoroutines();
            // OnGUI runs for the layout event, then for repainting.
            GUI.Drawn.Clear();
            foreach (EventType type in new[] { EventType.Layout, EventType.Repaint })
            {
                Event.current = new Event { type = type };
                foreach (MonoBehaviour behaviour in behaviours) if (behaviour != null) behaviour.Send("OnGUI");
            }
            Input.pressed.Clear();
        }

        /// <summary>Frames for this many seconds.</summary>
        public static void Run(float seconds)
        {
            for (float passed = 0f; passed < seconds; passed += 1f / 30f) Frame();
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        /// <summary>Stand-in only: the key goes down in the next frame.</summary>
        public static void Press(KeyCode key) => pressed.Add(key);
    }

    public class Event
    {
        public static Event current = new Event();
        public EventType type;
    }

    public static class Screen
    {
        /// <summary>
        /// These can be set only in this stub, since Unity lets the screen size be read but not
        /// written.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Random
    {
        private static readonly System.Random source = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => source.Next(minInclusive, maxExclusive);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public class Texture2D : Object
    {
        private readonly Color[] pixels;
        private readonly int width;
        public Texture2D(int width, int height) { this.width = width; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public void Apply() { }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public GUIContent(string text) => this.text = text;
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public bool richText, wordWrap;
        public TextAnchor alignment;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            fontSize = other.fontSize;
            richText = other.richText;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
        }

        // There is no font: a character is half the font size wide, a line 1.25 font sizes high,
        // and rich text tags take no room.
        public Vector2 CalcSize(GUIContent content)
        {
            string text = richText ? Regex.Replace(content.text, "<[^>]+>", "") : content.text;
            int size = fontSize > 0 ? fontSize : 13;
            return new Vector2(text.Length * size * 0.5f, size * 1.25f);
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle();
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();

        /// <summary>Stand-in only: what Box and Label drew in the last frame.</summary>
        public static readonly List<(Rect rect, string text)> Drawn = new List<(Rect, string)>();

        public static void Box(Rect position, GUIContent content, GUIStyle style) => Drawn.Add((position, content.text));
        public static void Label(Rect position, string text, GUIStyle style = null) => Drawn.Add((position, text));
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public Scene(int buildIndex) => this.buildIndex = buildIndex;
        public int buildIndex { get; }
    }
}

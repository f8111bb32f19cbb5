/*
 * Stand-in for the Unity engine (UnityEngine), not the engine: objects, components, the hierarchy,
 * active state, Destroy, Time, Input, Screen and IMGUI calls that only record what was drawn, with
 * the members that the plug-in calls. Engine is the plain player loop that the host drives, one
 * Frame call a frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
namespace UnityEngine {
    public class Object {
        internal bool destroyed;
        public string name;
        /// <summary>
        /// A destroyed object reads as false, as in Unity.
        /// </summary>
        public static implicit operator bool(Object value) { return !ReferenceEquals(value, null) && !value.destroyed; }
        public static void Destroy(Object value) { if (value) Engine.doomed.Add(value); }
        public static void DontDestroyOnLoad(Object value) {
            GameObject target = value as GameObject ?? (value as Component)?.gameObject;
            if (target) target.kept = true;
        }
        /// <summary>
        /// Only components are searched, so asking for GameObject gives an empty array here, while
        /// Unity returns the active game objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object {
            return Engine.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();
        }
    }
    public class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;
        bool self = true;
        public Transform transform;
        public GameObject(string name, params Type[] types) {
            this.name = name;
            Type shape = types.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)AddComponent(shape);
            foreach (Type type in types) if (type != shape) AddComponent(type);
            Engine.objects.Add(this);
        }
        public bool activeSelf { get { return self; } }
        public bool activeInHierarchy {
            get { return self && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }
        /// <summary>
        /// Only the flag changes; Unity also calls OnEnable or OnDisable on the behaviours below
        /// and stops their coroutines on deactivation.
        /// </summary>
        public void SetActive(bool value) { self = value; }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type) {
            Component part = (Component)Activator.CreateInstance(type);
            part.gameObject = this;
            components.Add(part);
            // Awake runs even on an inactive object and no OnEnable follows, while Unity defers
            // Awake until the object is first active.
            Engine.Call(part, "Awake");
            return part;
        }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
    }
    public class Component : Object {
        public GameObject gameObject;
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }
    public class Transform : Component {
        internal readonly List<Transform> children = new List<Transform>();
        /// <summary>
        /// Assigning parent directly leaves both children lists as they were, unlike Unity, where
        /// setting parent reparents; use SetParent.
        /// </summary>
        public Transform parent;
        public int childCount { get { return children.Count; } }
        public void SetParent(Transform value, bool worldPositionStays) {
            if (parent != null) parent.children.Remove(this);
            parent = value;
            if (value != null) value.children.Add(this);
        }
        public Transform GetChild(int index) { return children[index]; }
    }
    public class RectTransform : Transform {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition;
    }
    public class Behaviour : Component {
        /// <summary>
        /// Changing enabled calls no OnEnable or OnDisable, unlike Unity; Engine only gives a
        /// disabled behaviour no Start, Update or OnGUI.
        /// </summary>
        public bool enabled = true;
    }
    public class MonoBehaviour : Behaviour {
        internal bool started;
        /// <summary>
        /// Runs the routine up to its first yield at once; Engine steps it once a frame after that.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) {
            // Each later step comes one frame after the last whatever the routine yields, so
            // WaitForSeconds gives no delay here, and the routine ends only when its behaviour is
            // destroyed, while Unity also stops it when the object is deactivated.
            if (routine.MoveNext()) Engine.routines.Add(new KeyValuePair<MonoBehaviour, IEnumerator>(this, routine));
        }
    }
    public enum RenderMode { ScreenSpaceOverlay }
    public class Canvas : Behaviour {
        public RenderMode renderMode;
        public int sortingOrder;
    }
    /// <summary>
    /// The player loop: Awake on AddComponent, Start once before the first Update, Update,
    /// coroutines, OnGUI, then the objects destroyed in the frame and a scene load.
    /// </summary>
    public static class Engine {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> doomed = new List<Object>();
        internal static readonly List<KeyValuePair<MonoBehaviour, IEnumerator>> routines = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();
        static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static bool reload;
        /// <summary>
        /// Builds the scene's objects again after LoadScene, as the game's scene does.
        /// </summary>
        public static Action Scene;
        public static void Frame() {
            Time.frameCount++;
            Time.unscaledTime = (float)clock.Elapsed.TotalSeconds;
            foreach (MonoBehaviour part in Live()) {
                if (!part.started) { part.started = true; Call(part, "Start"); }
                if (part) Call(part, "Update");
            }
            foreach (var routine in routines.ToArray())
                if (!routine.Key || !routine.Value.MoveNext()) routines.Remove(routine);
            GUI.drawn.Clear();
            // OnGUI runs once a frame here, while Unity calls it once for each GUI event, often
            // several times a frame.
            foreach (MonoBehaviour part in Live()) Call(part, "OnGUI");
            Input.pressed.Clear();
            EndFrame();
        }
        /// <summary>
        /// At the end of the frame every object that is not kept across loads is destroyed and the
        /// scene is built again.
        /// </summary>
        public static void LoadScene() { reload = true; }
        /// <summary>
        /// Quitting destroys every object, so each behaviour gets its OnDestroy.
        /// </summary>
        public static void Quit() {
            doomed.AddRange(objects.Where(o => o.transform.parent == null));
            routines.Clear();
            EndFrame();
        }
        static MonoBehaviour[] Live() {
            return Object.FindObjectsOfType<MonoBehaviour>().Where(part => part.enabled).ToArray();
        }
        static void EndFrame() {
            bool load = reload;
            reload = false;
            if (load) doomed.AddRange(objects.Where(o => o.transform.parent == null && !o.kept));
            while (doomed.Count > 0) {
                Object value = doomed[0];
                doomed.RemoveAt(0);
                Remove(value);
            }
            if (load && Scene != null) Scene();
        }
        static void Remove(Object value) {
            if (value.destroyed) return;
            GameObject target = value as GameObject;
            if (target == null) {
                Component part = (Component)value;
                Call(part, "OnDestroy");
                part.destroyed = true;
                part.gameObject.components.Remove(part);
                return;
            }
            foreach (Transform child in target.transform.children.ToArray()) Remove(child.gameObject);
            foreach (Component part in target.components.ToArray()) Remove(part);
            target.destroyed = true;
            objects.Remove(target);
            if (target.transform.parent != null) target.transform.parent.children.Remove(target.transform);
        }
        internal static void Call(Component part, string name) {
            if (!(part is MonoBehaviour)) return;
            string key = part.GetType().FullName + "." + name;
            MethodInfo method;
            if (!methods.TryGetValue(key, out method))
                methods[key] = method = part.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null) method.Invoke(part, null);
        }
    }
    public static class Time {
        public static int frameCount;
        public static float unscaledTime;
    }
    public enum KeyCode { F6 = 287, F7 = 288 }
    public static class Input {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        /// <summary>
        /// The host presses a key; GetKeyDown is true for it during the next frame.
        /// </summary>
        public static void Press(KeyCode key) { pressed.Add(key); }
        public static bool GetKeyDown(KeyCode key) { return pressed.Contains(key); }
    }
    public static class Screen {
        /// <summary>
        /// A fixed size that nothing changes, while Unity reports the current screen or window.
        /// </summary>
        public static int width = 1920, height = 1080;
    }
    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1, 1, 1); } }
        public static Color operator *(Color c, float f) { return new Color(c.r * f, c.g * f, c.b * f, c.a * f); }
    }
    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 one { get { return new Vector2(1, 1); } }
    }
    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public static Vector3 operator *(Vector3 v, float f) { return new Vector3(v.x * f, v.y * f, v.z * f); }
    }
    public struct Quaternion {
        public static Quaternion identity { get { return new Quaternion(); } }
    }
    public struct Matrix4x4 {
        public Vector3 position, scale;
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) { return new Matrix4x4 { position = pos, scale = s }; }
    }
    public struct Rect {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
    public static class Mathf {
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Min(params float[] values) { return values.Min(); }
    }
    public class Font : Object {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) { return new Font { name = fontname }; }
    }
    public class Texture : Object { }
    public class Texture2D : Texture {
        public static readonly Texture2D whiteTexture = new Texture2D();
    }
    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }
    public enum FontStyle { Normal, Bold }
    public class GUIStyleState {
        public Color textColor;
    }
    public class GUIStyle {
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
        public bool richText;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        /// <summary>
        /// The normal state is not copied, so the new style's text colour starts at the default,
        /// while Unity's copy constructor copies every setting.
        /// </summary>
        public GUIStyle(GUIStyle other) {
            font = other.font; fontSize = other.fontSize; alignment = other.alignment; richText = other.richText;
        }
    }
    public class GUISkin {
        public GUIStyle box = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle();
    }
    /// <summary>
    /// IMGUI without a renderer: each call records its text in drawn, which Engine clears before
    /// the frame's OnGUI calls. No button is ever pressed.
    /// </summary>
    public static class GUI {
        public static readonly List<string> drawn = new List<string>();
        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white;
        public static Matrix4x4 matrix;
        public static int depth;
        public static bool enabled = true;
        public static void Box(Rect position, string text, GUIStyle style) { drawn.Add(text); }
        public static void Label(Rect position, string text, GUIStyle style) { drawn.Add(text); }
        public static bool Button(Rect position, string text, GUIStyle style) { drawn.Add("[" + text + "]"); return false; }
        public static void DrawTexture(Rect position, Texture image) { }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { return scrollPosition; }
        public static void EndScrollView() { }
    }
}

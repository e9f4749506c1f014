// Stand-in for the Unity engine (UnityEngine with .UI, .SceneManagement and .Events): a registry of objects and a frame
// step that plays the engine's part, with nothing drawn. Positions are world positions and a direction comes from the
// object's own forward; only scale passes down the hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None }

    public class Object
    {
        static int lastId;
        int id = ++lastId;

        public virtual string name { get; set; }
        public HideFlags hideFlags;

        public int GetInstanceID() => id;

        // Scenes are never unloaded here, so every object already lives on.
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Engine.Active<T>().ToArray();

        // The copy's references to objects inside the original point to their copies.
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            var copies = new Dictionary<Object, Object>();
            // Unlike Unity, the copy keeps the original's name with no "(Clone)" suffix, and its
            // components get no Awake. instantiateInWorldSpace is not read.
            var copy = Copy(original, parent, copies);
            foreach (var item in copies.Values)
                for (var type = item.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(item) is Object value && copies.TryGetValue(value, out var mapped))
                            field.SetValue(item, mapped);
            return copy;
        }

        static GameObject Copy(GameObject original, Transform parent, Dictionary<Object, Object> copies)
        {
            var copy = (GameObject)original.Clone();
            copies[original] = copy;
            foreach (var component in original.components)
                copy.Add((Component)(copies[component] = component.Clone()));
            copy.transform.parent = parent;
            foreach (var child in original.transform.children.ToArray())
                Copy(child.gameObject, copy.transform, copies);
            return copy;
        }

        internal virtual Object Clone()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++lastId;
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // Only a Transform or RectTransform is added. Any other component types passed in are
            // not, whereas Unity adds each of them.
            Add(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            Engine.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes. Unity would also send OnEnable or OnDisable, and Awake on first
        /// activation, and none of these happen here.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = Add(new T());
            // Awake runs at once even when the object is inactive, whereas Unity waits until the
            // object becomes active.
            Engine.Send(component, "Awake");
            return component;
        }

        internal T Add<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject item, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !item.activeInHierarchy)
                return;
            found.AddRange(item.components.OfType<T>());
            foreach (var child in item.transform.children)
                Collect(child.gameObject, includeInactive, found);
        }

        internal override Object Clone()
        {
            var copy = (GameObject)base.Clone();
            copy.components = new List<Component>();
            Engine.objects.Add(copy);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() where T : Component
        {
            for (var node = transform; node != null; node = node.parent)
                if (node.GetComponent<T>() is T found)
                    return found;
            return null;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs to the first yield now; the rest is resumed once a frame.
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
                Engine.coroutines.Add(routine);
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        Transform parentTransform;

        /// <summary>
        /// Children keep their own positions when their parent moves, unlike Unity, where a child
        /// follows its parent.
        /// </summary>
        public Vector3 position;
        public Vector3 localScale = Vector3.one;
        public Vector3 forward = Vector3.forward;
        public Vector3 right => Vector3.Cross(Vector3.up, forward).normalized;
        public Vector3 up => Vector3.Cross(forward, right);
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Transform Find(string n) => children.FirstOrDefault(child => child.name == n);
        public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            var siblings = parent.children;
            siblings.Remove(this);
            siblings.Insert(Math.Clamp(index, 0, siblings.Count), this);
        }

        public bool IsChildOf(Transform parent)
        {
            for (var node = this; node != null; node = node.parent)
                if (node == parent)
                    return true;
            return false;
        }

        /// <summary>
        /// Rotation is not taken into account, unlike Unity: the point is only offset by this
        /// position and divided by the lossy scale.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var scale = lossyScale;
            var local = position - this.position;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }

        internal override Object Clone()
        {
            var copy = (Transform)base.Clone();
            copy.children = new List<Transform>();
            copy.parentTransform = null;
            return copy;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Rect rect;

        // Bottom left, top left, top right, bottom right.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var scale = lossyScale;
            var corners = new[] { (rect.x, rect.y), (rect.x, rect.y + rect.height), (rect.x + rect.width, rect.y + rect.height), (rect.x + rect.width, rect.y) };
            for (var i = 0; i < 4; i++)
                fourCornersArray[i] = position + Vector3.Scale(scale, new Vector3(corners[i].Item1, corners[i].Item2, 0f));
        }
    }

    public sealed class Canvas : Behaviour
    {
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var node = transform.parent; node != null; node = node.parent)
                    root = node.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float magnitude => Mathf.Sqrt(Dot(this, this));
        public Vector3 normalized => this / magnitude;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public static implicit operator Vector4(Vector3 v) => new Vector4 { x = v.x, y = v.y, z = v.z };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Ceil(float f) => MathF.Ceiling(f);
        public static float Round(float f) => MathF.Round(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => MathF.Sqrt(f);
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct Plane
    {
        Vector3 normal;
        float distance;

        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            normal = inNormal.normalized;
            distance = -Vector3.Dot(normal, inPoint);
        }

        // Only a ray heading towards the plane meets it.
        public bool Raycast(Ray ray, out float enter)
        {
            var along = Vector3.Dot(ray.direction, normal);
            enter = along == 0f ? 0f : -(Vector3.Dot(ray.origin, normal) + distance) / along;
            return enter > 0f;
        }
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale = 1f;
        public static float fixedDeltaTime = 0.02f;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, whereas Unity reports the actual window or display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Application
    {
        public static int targetFrameRate = -1;
    }

    public enum ShadowQuality { Disable, HardOnly, All }
    public enum ShadowResolution { Medium, High, VeryHigh }

    public static class QualitySettings
    {
        public static ShadowQuality shadows;
        public static float shadowDistance;
        public static int shadowCascades;
        public static ShadowResolution shadowResolution;
        public static int pixelLightCount;
        public static int vSyncCount;
    }

    // Orthographic only, as the game's world camera is.
    public sealed class Camera : Behaviour
    {
        public static Action<Camera> onPreCull;

        public float orthographicSize = 5f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public float aspect => (float)Screen.width / Screen.height;

        public Ray ViewportPointToRay(Vector3 pos)
        {
            var view = transform;
            var origin = view.position + view.right * ((pos.x - 0.5f) * 2f * orthographicSize * aspect)
                + view.up * ((pos.y - 0.5f) * 2f * orthographicSize) + view.forward * nearClipPlane;
            return new Ray(origin, view.forward);
        }
    }

    public sealed class RenderTexture : Object
    {
        public int width, height;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }

    public enum LightType { Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public LightShadows shadows;
        public int shadowCustomResolution = -1;
    }

    public enum RigidbodyInterpolation { None }

    public sealed class Rigidbody : Component
    {
        public RigidbodyInterpolation interpolation;
        public bool isKinematic;
        /// <summary>
        /// Only Engine.Frame moves a body, by this velocity at each fixed step. There is no
        /// gravity, collision or interpolation, unlike Unity's physics.
        /// </summary>
        public Vector3 linearVelocity;
    }

    public static class Shader
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();

        public static int PropertyToID(string name) => ids.TryGetValue(name, out var id) ? id : ids[name] = ids.Count + 1;
        public static void SetGlobalVector(int nameID, Vector4 value) => vectors[nameID] = value;
        public static Vector4 GetGlobalVector(int nameID) => vectors.TryGetValue(nameID, out var value) ? value : default;
    }

    // There is no graphics device here.
    public static class SystemInfo
    {
        public static string graphicsDeviceType => "Null";
        public static string graphicsDeviceName => "Null Device";
    }

    public enum FontStyle { Bold }
    public enum TextAnchor { UpperRight }
    public enum EventType { Repaint, Layout }

    public sealed class Event
    {
        public static Event current;
        public EventType type;
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();

        // What this frame's OnGUI drew, in order, for the host to show.
        public static readonly List<(Rect position, string text, GUIStyle style)> drawn = new List<(Rect, string, GUIStyle)>();

        public static void Label(Rect position, string text, GUIStyle style) => drawn.Add((position, text, style));
    }

    // The host's part: the objects of the running game and its frames.
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<IEnumerator> coroutines = new List<IEnumerator>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static float fixedTime;

        internal static IEnumerable<T> Active<T>() => objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToList();

        // Each frame lasts one frame at the frame cap, 60 a second when uncapped.
        public static void Frame(int count = 1)
        {
            for (var i = 0; i < count; i++)
            {
                Time.unscaledDeltaTime = 1f / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
                Time.unscaledTime += Time.unscaledDeltaTime;
                Time.frameCount++;
                while (fixedTime + Time.fixedDeltaTime <= Time.unscaledTime)
                {
                    fixedTime += Time.fixedDeltaTime;
                    Send("FixedUpdate");
                    foreach (var body in Active<Rigidbody>())
                        if (!body.isKinematic)
                            body.transform.position += body.linearVelocity * Time.fixedDeltaTime;
                }
                // Start and OnEnable are never sent, unlike Unity, which calls Start once before a
                // behaviour's first Update.
                Send("Update");
                // Whatever a coroutine yields is ignored, so after WaitForSeconds or a nested
                // coroutine it still resumes on the next frame, unlike Unity.
                foreach (var routine in coroutines.ToArray())
                    if (!routine.MoveNext())
                        coroutines.Remove(routine);
                Send("LateUpdate");
                foreach (var camera in Active<Camera>())
                    if (camera.enabled)
                        Camera.onPreCull?.Invoke(camera);
                GUI.drawn.Clear();
                foreach (var type in new[] { EventType.Layout, EventType.Repaint })
                {
                    Event.current = new Event { type = type };
                    Send("OnGUI");
                }
            }
        }

        static void Send(string message)
        {
            foreach (var behaviour in Active<MonoBehaviour>())
                if (behaviour.enabled)
                    Send(behaviour, message);
        }

        // A message is a method of that name, of any access, on the component's class or a base class.
        internal static void Send(Component component, string message)
        {
            var type = component.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                messages[(type, message)] = method;
            }
            try { method?.Invoke(component, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  :Unity Log] {e.InnerException}"); }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    public struct Scene
    {
        public string name;
    }

    public enum LoadSceneMode { Single }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        // The level is built by the game beforehand, so loading it only tells the listeners.
        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour { }

    // Marks a block whose children are stacked top to bottom.
    public sealed class VerticalLayoutGroup : MonoBehaviour { }

    public static class LayoutRebuilder
    {
        // A stacking block is as tall as its active children, each at its own scale.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            var children = layoutRoot.children.OfType<RectTransform>().Where(child => child.gameObject.activeSelf).ToList();
            foreach (var child in children)
                ForceRebuildLayoutImmediate(child);
            if (layoutRoot.GetComponent<VerticalLayoutGroup>() != null)
                layoutRoot.rect.height = children.Sum(child => child.rect.height * child.localScale.y);
        }
    }
}

// Stand-in for UnityEngine (objects, components, maths, physics, GUI and the other engine
// statics the plug-in reads): only the members the plug-in uses, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Object has no == override, so a destroyed object still compares unequal to null here, while
    /// Unity's overloaded equality makes it equal to null.
    /// </summary>
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private string objectName;

        public virtual string name { get => objectName; set => objectName = value; }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>
        /// A GameObject leaves All only at the end of a Step whose advanced unscaledTime reaches
        /// destroyAt, a Component leaves its object at once, and OnDestroy is never sent, unlike
        /// Unity.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj is GameObject gameObject)
            {
                gameObject.destroyAt = Time.unscaledTime + t;
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
            }
        }

        /// <summary>
        /// A Component argument throws InvalidCastException here, while Unity accepts one; children
        /// are not marked, so UnloadScene still removes them, unlike Unity, which keeps the
        /// hierarchy.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).persistent = true;

        /// <summary>
        /// Components on inactive objects are included and sortMode is ignored, whereas Unity
        /// leaves inactive objects out.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            GameObject.All.SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal float destroyAt = float.PositiveInfinity;
        internal bool persistent;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            All.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public int layer { get; set; }

        /// <summary>
        /// Only the flag changes: no OnEnable, OnDisable or delayed Awake is sent, and a child of
        /// an inactive parent still counts as live, as nothing here stands for Unity's
        /// activeInHierarchy.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake goes out at once on an active object, but OnEnable is never sent, unlike
            // Unity.
            if (activeSelf)
            {
                PlayerLoop.Send(component, "Awake");
            }

            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            (includeInactive || activeSelf ? components.OfType<T>() : Enumerable.Empty<T>())
            .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive)))
            .ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Every primitive gets a plain Collider, which Raycast treats as a box, and a
            // Renderer, where Unity gives a mesh and a collider fitting the shape.
            GameObject primitive = new GameObject(type.ToString());
            primitive.AddComponent<Collider>();
            primitive.AddComponent<Renderer>();
            return primitive;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool started;

        public bool enabled { get; set; } = true;
    }

    /// <summary>
    /// The engine's frame loop: each Step runs Start once, then Update and OnGUI on every enabled
    /// behaviour of an active object, and removes the objects whose Destroy time has come.
    /// </summary>
    public static class PlayerLoop
    {
        public static void Step(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (Behaviour behaviour in LiveBehaviours().Where(b => !b.started))
            {
                behaviour.started = true;
                Send(behaviour, "Start");
            }

            foreach (Behaviour behaviour in LiveBehaviours())
            {
                Send(behaviour, "Update");
            }

            GUI.Drawn.Clear();
            foreach (Behaviour behaviour in LiveBehaviours())
            {
                // OnGUI is sent once per Step, where Unity may send it several times a frame, once
                // per GUI event.
                Send(behaviour, "OnGUI");
            }

            GameObject.All.RemoveAll(g => g.destroyAt <= Time.unscaledTime);
            InputSystem.Mouse.current?.scroll.Reset();
            InputSystem.Keyboard.current?.Reset();
        }

        /// <summary>Loading a scene destroys every object not kept with DontDestroyOnLoad.</summary>
        public static void UnloadScene() => GameObject.All.RemoveAll(g => !g.persistent);

        private static List<Behaviour> LiveBehaviours() =>
            GameObject.All.Where(g => g.activeSelf).SelectMany(g => g.components.OfType<Behaviour>())
                .Where(b => b.enabled).ToList();

        internal static void Send(Component component, string message)
        {
            MethodInfo method = component.GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException exception)
            {
                Console.WriteLine($"{component.GetType().Name}.{message}: {exception.InnerException}");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        /// <summary>
        /// position is stored on each Transform and does not follow the parent, unlike Unity's
        /// world position.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;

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
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }

    public class Material
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Color color { get; set; }

        public bool HasProperty(string name) => floats.ContainsKey(name);
        public float GetFloat(string name) => floats[name];
        public void SetFloat(string name, float value) => floats[name] = value;
    }

    public class Renderer : Component
    {
        public bool isVisible { get; set; }
        public Material sharedMaterial { get; set; } = new Material();
        /// <summary>
        /// material returns the shared instance, where Unity gives each renderer its own copy on
        /// first read, so writes here reach every renderer sharing it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color cyan => new Color(0f, 1f, 1f);

        public override string ToString() => $"RGBA({r:0.000}, {g:0.000}, {b:0.000}, {a:0.000})";
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;

        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion Euler(float x, float y, float z)
        {
            // Yaw only is what the stand-in course needs.
            double half = y * Math.PI / 360.0;
            return new Quaternion(0f, (float)Math.Sin(half), 0f, (float)Math.Cos(half));
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Cross(u, v);
            return v + q.w * t + Cross(u, t);
        }

        private static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public struct Matrix4x4
    {
        private Vector3 translation;
        private Quaternion rotation;
        private Vector3 scale;

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) =>
            new Matrix4x4 { translation = pos, rotation = q, scale = s };

        public Vector3 MultiplyPoint3x4(Vector3 point) =>
            translation + rotation * new Vector3(point.x * scale.x, point.y * scale.y, point.z * scale.z);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Collider collider { get; set; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
    }

    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static int defaultSolverIterations { get; set; } = 6;

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
                                   QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>Every enabled collider is an axis-aligned box the size of its transform's scale.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
                                   int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            float nearest = maxDistance;
            bool found = false;
            // Boxes ignore rotation, queryTriggerInteraction is unused, and distance counts in
            // lengths of direction, so a non-unit direction scales maxDistance, where Unity
            // measures along the normalized ray.
            foreach (Collider collider in GameObject.All.Where(g => g.activeSelf && (layerMask & (1 << g.layer)) != 0)
                         .SelectMany(g => g.components.OfType<Collider>()).Where(c => c.enabled))
            {
                if (HitBox(origin, direction, collider.transform, out float distance, out Vector3 normal) &&
                    distance <= nearest)
                {
                    nearest = distance;
                    found = true;
                    hitInfo = new RaycastHit { point = origin + direction * distance, normal = normal, collider = collider };
                }
            }

            return found;
        }

        private static bool HitBox(Vector3 origin, Vector3 direction, Transform box, out float enter, out Vector3 normal)
        {
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            float[] c = { box.position.x, box.position.y, box.position.z };
            float[] h = { box.localScale.x / 2f, box.localScale.y / 2f, box.localScale.z / 2f };
            float[] n = new float[3];
            enter = float.NegativeInfinity;
            float exit = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-6f)
                {
                    if (Math.Abs(o[axis] - c[axis]) > h[axis]) { normal = default; return false; }
                    continue;
                }

                float t1 = (c[axis] - h[axis] - o[axis]) / d[axis], t2 = (c[axis] + h[axis] - o[axis]) / d[axis];
                if (Math.Min(t1, t2) > enter)
                {
                    enter = Math.Min(t1, t2);
                    Array.Clear(n);
                    n[axis] = d[axis] > 0 ? -1f : 1f;
                }

                exit = Math.Min(exit, Math.Max(t1, t2));
            }

            normal = new Vector3(n[0], n[1], n[2]);
            return enter >= 0f && enter <= exit;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class Application
    {
        public static string version => "1.0";
        public static string unityVersion => "stand-in";
        public static int targetFrameRate { get; set; } = -1;
    }

    public static class SystemInfo
    {
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string processorType => "stand-in CPU";
        public static int processorCount => Environment.ProcessorCount;
        public static string graphicsDeviceName => "stand-in GPU";
        public static int graphicsMemorySize => 0;
        public static int systemMemorySize => 0;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class QualitySettings
    {
        public static string[] names { get; } = { "Default" };
        public static int vSyncCount { get; set; }
        public static int GetQualityLevel() => 0;
    }

    public static class LayerMask
    {
        /// <summary>
        /// Only layer 0 has a name here; Unity's other built-in layers, such as Ignore Raycast,
        /// give their names.
        /// </summary>
        public static string LayerToName(int layer) => layer == 0 ? "Default" : string.Empty;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        /// <summary>What Label drew during the last OnGUI pass.</summary>
        public static List<string> Drawn { get; } = new List<string>();

        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// Label only records the text; position and style are ignored and nothing is drawn.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    }
}

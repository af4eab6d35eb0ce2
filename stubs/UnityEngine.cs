// Stand-in for the Unity engine's core module, which no registry serves: objects and components,
// transforms, the frame loop with Update and coroutines, and the math types the plug-in uses.
// It is plain: one scene, unrotated transforms, and a frame that the host runs through Engine,
// this stand-in's own handle on what Unity's player loop does by itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private bool destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name { get; set; } = string.Empty;

        /// <summary>Destroys the object at the end of the current frame, as Unity does.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
                Engine.PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj != null)
                obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            Live.Remove(this);
        }

        // Unity's equality: a destroyed object equals null.
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.destroyed;
            bool yNull = y is null || y.destroyed;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        /// <summary>
        /// Equals compares references only, so a destroyed object's Equals(null) is false here.
        /// Unity's Equals, like ==, treats a destroyed object as null.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform))
                    AddComponent(type);
            }
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        // Every object made at run time lives in the one loaded scene.
        public Scene scene => new Scene(true);

        /// <summary>
        /// Only the flag changes here. Unity also sends OnEnable or OnDisable to the object's
        /// behaviours, which never happens in this engine.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds the component and runs its Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            // Awake runs at once even when the object is inactive, and no OnEnable follows. Unity
            // holds Awake back until the object first becomes active.
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            Engine.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);

        /// <summary>The first active object of that name.</summary>
        public static GameObject Find(string name) =>
            Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            if (component is Transform t)
                transform = t;
        }

        internal override void DestroyNow()
        {
            if (this == null)
                return;
            foreach (Transform child in transform.Children.ToList())
                child.gameObject.DestroyNow();
            transform.SetParent(null, false);
            foreach (Component component in Components.ToList())
                component.DestroyNow();
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>Components of this object and its descendants, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform);
            return found.ToArray();

            void Collect(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                    return;
                found.AddRange(t.gameObject.Components.OfType<T>());
                foreach (Transform child in t.Children)
                    Collect(child);
            }
        }

        internal override void DestroyNow()
        {
            gameObject.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine to its first yield at once; later frames resume it.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);
    }

    /// <summary>Position only: transforms are never rotated or scaled here.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform parentTransform;

        public Transform parent => parentTransform;
        public Vector3 localPosition { get; set; }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public Vector3 right => new Vector3(1f, 0f, 0f);
        public Vector3 up => new Vector3(0f, 1f, 0f);
        public Vector3 forward => new Vector3(0f, 0f, 1f);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parentTransform?.Children.Remove(this);
            parentTransform = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
                position = world;
        }

        public void SetAsLastSibling()
        {
            // A root object's order is left unchanged here. Unity moves it to the end of the
            // scene's list of roots.
            if (parent == null)
                return;
            parent.Children.Remove(this);
            parent.Children.Add(this);
        }
    }

    /// <summary>Unity's layout fields, with the rect worked out from the parent's rect.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 shift = value - offsetMin;
                sizeDelta -= shift;
                anchoredPosition += Vector2.Scale(shift, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 shift = value - offsetMax;
                sizeDelta += shift;
                anchoredPosition += Vector2.Scale(shift, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
                Vector2 size = Vector2.Scale(anchorMax - anchorMin, parentSize) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        internal int ResumeFrame;
        internal float ResumeTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
        }
    }

    public static class Time
    {
        internal const float FrameSeconds = 0.05f;

        public static int frameCount { get; internal set; }

        /// <summary>Simulated seconds: each frame adds FrameSeconds.</summary>
        public static float time => frameCount * FrameSeconds;
    }

    /// <summary>
    /// Stand-in only: the host's handle on the frame loop. RunFrame runs one frame: Update on every
    /// active, enabled MonoBehaviour, then the coroutines that are due, then the pending Destroy
    /// calls. NewScene destroys everything, for a fresh start.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly List<Coroutine> Routines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public static void RunFrame()
        {
            Time.frameCount++;
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToList())
            {
                // Only Awake and Update are ever sent. Unity's Start, which runs before a
                // behaviour's first Update, is never called here.
                if (behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    Send(behaviour, "Update");
            }

            foreach (Coroutine routine in Routines.ToList())
            {
                // Unity stops the coroutines of a destroyed or inactive object.
                if (routine.Owner == null || !routine.Owner.gameObject.activeInHierarchy)
                    Routines.Remove(routine);
                else if (routine.ResumeFrame <= Time.frameCount && Time.time >= routine.ResumeTime)
                    Step(routine);
            }

            foreach (Object obj in PendingDestroy.ToList())
                Object.DestroyImmediate(obj);
            PendingDestroy.Clear();
        }

        public static void NewScene()
        {
            foreach (Object obj in Object.Live.ToList())
                Object.DestroyImmediate(obj);
            Routines.Clear();
            PendingDestroy.Clear();
            Time.frameCount = 0;
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            Routines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        private static void Step(Coroutine coroutine)
        {
            bool more;
            try
            {
                more = coroutine.Routine.MoveNext();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                more = false;
            }

            if (!more)
            {
                Routines.Remove(coroutine);
                return;
            }

            // null and anything else wait one frame; WaitForSeconds waits simulated time.
            coroutine.ResumeFrame = Time.frameCount + 1;
            // Unlike Unity, where yielding a Coroutine waits until that coroutine finishes, it
            // waits only one frame here.
            coroutine.ResumeTime = coroutine.Routine.Current is WaitForSeconds wait ? Time.time + wait.Seconds : 0f;
        }

        /// <summary>Calls a message method such as Awake or Update, of any visibility.</summary>
        internal static void Send(Component target, string message)
        {
            if (!Messages.TryGetValue((target.GetType(), message), out MethodInfo method))
            {
                for (Type type = target.GetType(); type != null && method == null; type = type.BaseType)
                {
                    method = type.GetMethod(message,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }

                Messages[(target.GetType(), message)] = method;
            }

            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
            }
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Abs(float value) => Math.Abs(value);
        public static float Pow(float value, float power) => (float)Math.Pow(value, power);
        public static float Round(float value) => (float)Math.Round(value);
        public static int RoundToInt(float value) => (int)Math.Round(value);
        public static int FloorToInt(float value) => (int)Math.Floor(value);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);

        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3 : IFormattable
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => ToString("F2", CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider)
        {
            format = string.IsNullOrEmpty(format) ? "F2" : format;
            return "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " +
                   y.ToString(format, CultureInfo.InvariantCulture) + ", " +
                   z.ToString(format, CultureInfo.InvariantCulture) + ")";
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);

        public static implicit operator Color32(Color c) => new Color32(
            (byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f),
            (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f));
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public Vector2 size => new Vector2(width, height);
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;

        public void Encapsulate(Bounds bounds)
        {
            Vector3 low = Vector3.Min(min, bounds.min);
            Vector3 high = Vector3.Max(max, bounds.max);
            center = (low + high) * 0.5f;
            size = high - low;
        }
    }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool loaded;

        internal Scene(bool loaded)
        {
            this.loaded = loaded;
        }

        public bool IsValid() => loaded;
    }
}

// Stand-in for the Unity engine (UnityEngine, .UI, .EventSystems, .Events), which can't run here.
// Plain holders with no rendering: objects, the RectTransform layout maths against a 1920x1080
// screen, input and time that the host drives frame by frame, and the UI components' events.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the UnityEngine, UI, Events and EventSystems types the plugin uses, as plain C#
    /// state. A parent keeps its children in order, and input and time change only when the test
    /// host sets them. Scroll views, masks, raycasters and canvas scaling only store their
    /// settings.
    /// </summary>
    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    public class Object
    {
        private bool _destroyed;

        public string name { get; set; }

        public HideFlags hideFlags { get; set; }

        /// <summary>Destroys at once: a destroyed object compares equal to null.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj._destroyed)
                return;
            // The object is marked destroyed at once, and its children are unparented and
            // destroyed in the same call; Unity waits until after the current frame's update loop
            // to destroy.
            obj._destroyed = true;
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                foreach (var child in go.transform.Children.ToList())
                    Destroy(child.gameObject);
                GameObject.Live.Remove(go);
            }
        }

        /// <summary>
        /// Empty here because there are no scenes; Unity keeps such an object alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj)
        {
        }

        public static bool operator ==(Object a, Object b) =>
            a is null || a._destroyed ? b is null || b._destroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every live object in creation order, for the host to walk.</summary>
        public static readonly List<GameObject> Live = new List<GameObject>();

        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            // Every object starts with a RectTransform, where Unity gives a plain Transform until
            // a RectTransform is added. AddComponent of any Transform type returns this one.
            transform = Attach(new RectTransform());
            Live.Add(this);
        }

        public RectTransform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            if (typeof(Transform).IsAssignableFrom(typeof(T)))
                return transform as T;
            return Attach(new T());
        }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Inactive objects are searched too, unlike Unity's GetComponentInChildren, which by
        /// default returns components only on active objects.
        /// </summary>
        public T GetComponentInChildren<T>() where T : class =>
            GetComponent<T>() ?? transform.Children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// worldPositionStays is ignored, so reparenting never adjusts positions, while Unity does
        /// when it is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }
    }

    /// <summary>Unity's rectangle layout: anchors in the parent's rect, pivot, size and offsets.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        /// <summary>Screen rect: a root spans the 1920x1080 screen; the scale factor is 1.</summary>
        private void ScreenRect(out Vector2 min, out Vector2 max)
        {
            if (!(parent is RectTransform p))
            {
                min = Vector2.zero;
                max = new Vector2(1920f, 1080f);
                return;
            }
            p.ScreenRect(out var pMin, out var pMax);
            var size = pMax - pMin;
            min = pMin + Vector2.Scale(size, anchorMin) + offsetMin;
            max = pMin + Vector2.Scale(size, anchorMax) + offsetMax;
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in screen pixels.</summary>
        public void GetWorldCorners(Il2CppStructArray<Vector3> corners)
        {
            ScreenRect(out var min, out var max);
            corners[0] = new Vector3(min.x, min.y, 0f);
            corners[1] = new Vector3(min.x, max.y, 0f);
            corners[2] = new Vector3(max.x, max.y, 0f);
            corners[3] = new Vector3(max.x, min.y, 0f);
        }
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
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        /// <summary>
        /// Trailing zeros are dropped, so a slot prints as (-35, 70). Unity's Vector2.ToString
        /// prints a fixed number of decimals.
        /// </summary>
        public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##})");
    }

    public struct Vector3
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

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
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
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Abs(float value) => Math.Abs(value);
        public static int CeilToInt(float value) => (int)Math.Ceiling(value);
        public static int RoundToInt(float value) => (int)Math.Round(value, MidpointRounding.ToEven);
    }

    public static class Time
    {
        /// <summary>Seconds since start, unaffected by the time scale; advanced by the host.</summary>
        public static float unscaledTime { get; set; }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    /// <summary>What is held this frame and the last; the host sets it and ends each frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> HeldBefore = new HashSet<KeyCode>();
        private static readonly bool[] Buttons = new bool[3];
        private static readonly bool[] ButtonsBefore = new bool[3];

        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => Held.Contains(key) && !HeldBefore.Contains(key);

        public static bool GetMouseButton(int button) => Buttons[button];

        public static bool GetMouseButtonDown(int button) => Buttons[button] && !ButtonsBefore[button];

        /// <summary>Holds or releases a key; a released key goes down anew when held again.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held)
            {
                Held.Add(key);
                return;
            }
            Held.Remove(key);
            HeldBefore.Remove(key);
        }

        public static void SetMouseButton(int button, bool held)
        {
            Buttons[button] = held;
            ButtonsBefore[button] &= held;
        }

        public static void EndFrame()
        {
            HeldBefore.Clear();
            HeldBefore.UnionWith(Held);
            Array.Copy(Buttons, ButtonsBefore, Buttons.Length);
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Bilinear = 1
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }

        /// <summary>
        /// SetPixels and Apply keep nothing here; Unity stores the pixels and uploads them on
        /// Apply.
        /// </summary>
        public void SetPixels(Color[] colors)
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's header: its size for a PNG, false for anything else.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // JPEG data, which Unity's LoadImage also decodes, returns false here, and nothing
            // past the header is read or checked.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature))
                return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot and pixelsPerUnit are dropped; Unity keeps them on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect };
    }

    public class Material : Object
    {
        public void EnableKeyword(string keyword)
        {
        }

        /// <summary>
        /// Always false here, while Unity reports whether the shader has the property, so code that
        /// checks it first never sets a colour or float here.
        /// </summary>
        public bool HasProperty(string property) => false;

        public void SetColor(string property, Color color)
        {
        }

        public void SetFloat(string property, float value)
        {
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        /// <summary>
        /// Fixed at 1, so a CanvasScaler changes nothing here; Unity scales the canvas toward the
        /// reference resolution.
        /// </summary>
        public float scaleFactor => 1f;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (var call in _listeners.ToList())
                call();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (var call in _listeners.ToList())
                call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData : Il2CppObjectBase
    {
    }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
    }

    public enum EventTriggerType
    {
        PointerDown = 2,
        PointerUp = 3,
        Drag = 5,
        BeginDrag = 13,
        EndDrag = 14
    }

    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : UnityEvent<BaseEventData>
        {
        }

        public class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent callback = new TriggerEvent();
        }

        /// <summary>
        /// No event system here invokes these entries; in Unity, pointer events on the object call
        /// the matching callbacks.
        /// </summary>
        public Il2CppSystem.Collections.Generic.List<Entry> triggers { get; set; } = new Il2CppSystem.Collections.Generic.List<Entry>();
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple = 0,
            Filled = 3
        }

        public enum FillMethod
        {
            Radial360 = 4
        }

        public enum Origin360
        {
            Top = 2
        }

        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public struct ColorBlock
    {
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color disabledColor { get; set; }
    }

    public class Selectable : Behaviour
    {
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; }
    }

    public sealed class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public sealed class Slider : Selectable
    {
        public enum Direction
        {
            LeftToRight
        }

        public class SliderEvent : UnityEvent<float>
        {
        }

        private float _value;

        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        /// <summary>
        /// Changing minValue or maxValue here leaves the current value as it is; Unity's setters
        /// clamp it again to the new range.
        /// </summary>
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public SliderEvent onValueChanged { get; } = new SliderEvent();

        /// <summary>Clamped to the range, rounded when wholeNumbers; fires onValueChanged on a change.</summary>
        public float value
        {
            get => _value;
            set
            {
                float old = _value;
                SetValueWithoutNotify(value);
                if (_value != old)
                    onValueChanged.Invoke(_value);
            }
        }

        public void SetValueWithoutNotify(float input)
        {
            float v = Mathf.Clamp(input, minValue, maxValue);
            _value = wholeNumbers ? (float)Math.Round(v) : v;
        }
    }

    public sealed class ScrollRect : Behaviour
    {
        public enum MovementType
        {
            Clamped = 2
        }

        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; }
        public bool vertical { get; set; }
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; }
    }

    public sealed class Mask : Behaviour
    {
        public bool showMaskGraphic { get; set; }
    }

    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode
        {
            ScaleWithScreenSize = 1
        }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public sealed class GraphicRaycaster : Behaviour
    {
    }
}

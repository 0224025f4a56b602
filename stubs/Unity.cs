// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI)
// as GTFO runs it under IL2CPP: game objects, components and behaviours, the clock, key input and
// the layout fields that Netstat sets. Nothing is rendered. Engine.Frame is the engine's frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> s_live = new();
        internal bool m_destroyed;

        public string name { get; set; } = "";

        /// <summary>
        /// Only this conversion treats a destroyed object as false. Unity also overloads == so that
        /// a destroyed object equals null, which this stub does not.
        /// </summary>
        public static implicit operator bool(Object? obj) => obj != null && !obj.m_destroyed;

        /// <summary>
        /// Destruction is immediate here and skips child game objects. Unity defers it to the end
        /// of the frame and destroys the children too.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.m_destroyed = true;
            s_live.Remove(obj);
            if (obj is GameObject go)
                foreach (var component in go.m_components.ToList())
                    Destroy(component);
        }

        public static void DontDestroyOnLoad(Object obj) { }

        /// <summary>
        /// Inactive objects are included, unlike Unity's FindObjectsOfType, which skips them by
        /// default.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => s_live.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        private Transform? _transform;

        public GameObject(string name)
        {
            this.name = name;
            s_live.Add(this);
        }

        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.m_parent?.gameObject.activeInHierarchy ?? true);
        public Transform transform => _transform ??= AddComponent<Transform>();

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            if (typeof(T).Assembly != typeof(Object).Assembly && !ClassInjector.IsRegistered(typeof(T)))
                throw new InvalidOperationException($"{typeof(T)} is not registered in Il2Cpp");

            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            var component = typeof(T).GetConstructor(flags, Type.EmptyTypes) is { } ctor
                ? (T)ctor.Invoke(null)
                : (T)Activator.CreateInstance(typeof(T), (nint)0)!;
            component.gameObject = this;
            component.name = name;
            if (component is Transform t)
                _transform = t;
            m_components.Add(component);
            s_live.Add(component);
            // Awake runs even on an inactive object, and Start is never called. Unity holds Awake
            // back until the object is active and calls Start before the first Update.
            typeof(T).GetMethod("Awake", flags)?.Invoke(component, null);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(nint ptr) { }
    }

    public class Transform : Component
    {
        internal Transform? m_parent;
        public Vector3 localScale;

        public void SetParent(Transform parent) => m_parent = parent;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition;
        public Vector3 anchoredPosition3D
        {
            // z is always 0 here, whereas Unity returns the local z position.
            get => new(anchoredPosition.x, anchoredPosition.y, 0);
            set => anchoredPosition = new Vector2(value.x, value.y);
        }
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
        public static Vector3 one => new(1, 1, 1);
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Abs(float value) => MathF.Abs(value);
        public static float Sin(float value) => MathF.Sin(value);
        public static float Max(float a, float b) => MathF.Max(a, b);
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public enum KeyCode { None, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_pressed = new(), s_down = new();

        /// <summary>Presses a key: it is down on the next frame.</summary>
        public static void Press(KeyCode key) => s_pressed.Add(key);

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        internal static void NextFrame()
        {
            s_down.Clear();
            s_down.UnionWith(s_pressed);
            s_pressed.Clear();
        }
    }

    /// <summary>The engine's frame: advances the clock and calls Update on every active behaviour.</summary>
    public static class Engine
    {
        public static void Frame(float deltaTime)
        {
            Time.time += deltaTime;
            Input.NextFrame();
            foreach (var behaviour in Object.s_live.OfType<MonoBehaviour>().ToList())
            {
                if (behaviour && behaviour.gameObject.activeInHierarchy)
                    behaviour.GetType().GetMethod("Update", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes)?.Invoke(behaviour, null);
            }
        }
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft, Left }

    public class TMP_Text : MonoBehaviour
    {
        public string text = "";
        public TextAlignmentOptions alignment;
        public bool enableAutoSizing;
        public float fontSize, fontSizeMin, fontSizeMax;

        public RectTransform rectTransform => (RectTransform)transform;

        public void SetText(string value) => text = value;

        public bool IsActive() => this && gameObject.activeInHierarchy;
    }

    public class TextMeshPro : TMP_Text { }

    public class TextMeshProUGUI : TMP_Text { }
}

/*
 * A stand-in for the Unity engine (assembly UnityEngine), not the engine: objects, components and
 * their messages, the animator's controller, textures and sprites as sizes only, a clock and a
 * keyboard that the host presses. Nothing is rendered and there is no scene hierarchy, so a
 * GameObject's children are the GameObject itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        public static implicit operator bool(Object exists) { return !ReferenceEquals(exists, null); }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject") { this.name = name; }

        /// <summary>
        /// Calls the new component's Awake at once, as the engine does.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            components.Add(component);
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        /// <summary>
        /// Calls the named method on every component that has it, in the order they were added.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in components.ToArray()) Call(component, methodName);
        }

        private static void Call(Component component, string methodName)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            try { component.GetType().GetMethod(methodName, flags, null, Type.EmptyTypes, null)?.Invoke(component, null); }
            catch (TargetInvocationException exception) { throw exception.InnerException; }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public T GetComponentInChildren<T>() { return gameObject.GetComponent<T>(); }
    }

    public class MonoBehaviour : Component { }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Component
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        /// <summary>
        /// The last animation triggered; the stand-in plays nothing.
        /// </summary>
        public string trigger { get; private set; }

        public void SetTrigger(string name) { trigger = name; }
    }

    public class Rigidbody : Component { }

    public class Texture2D : Object
    {
        public int width { get; private set; }
        public int height { get; private set; }

        public Texture2D(int width, int height) { Reinitialize(width, height); }

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The stand-in draws nothing, so the sprite keeps its texture alone.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture };
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public static class Mathf
    {
        public static int CeilToInt(float value) { return (int)Math.Ceiling(value); }

        public static float Clamp01(float value) { return Math.Max(0f, Math.Min(1f, value)); }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>
        /// Seconds since the engine started.
        /// </summary>
        public static float unscaledTime { get { return (float)Clock.Elapsed.TotalSeconds; } }
    }

    public enum KeyCode
    {
        None = 0,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public static class Input
    {
        private static KeyCode down = KeyCode.None;

        /// <summary>
        /// The host's key press: the key is down for the one frame that frame runs.
        /// </summary>
        public static void Press(KeyCode key, Action frame)
        {
            down = key;
            try { frame(); }
            finally { down = KeyCode.None; }
        }

        public static bool GetKeyDown(KeyCode key) { return key != KeyCode.None && key == down; }
    }
}

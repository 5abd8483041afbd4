// Stand-in for the Unity engine (not Unity): time, screen, input, cursor, GUI events, log and PlayerPrefs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        /// <summary>
        /// Takes effect at once here; in Unity the switch happens at the end of the frame, so
        /// Screen.width still reads the old value until then.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        A = 97,
        D = 100,
        E = 101,
        F = 102,
        J = 106,
        Q = 113,
        R = 114,
        S = 115,
        W = 119,
        Z = 122,
        KeypadEnter = 271
    }

    /// <summary>Reads the state EngineHost was given by the device (player, test).</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        internal static readonly HashSet<int> MousePressed = new HashSet<int>();
        internal static float MouseX, MouseY, ScrollY;

        public static bool GetKey(KeyCode key) { return Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return Pressed.Contains(key); }
        public static bool GetMouseButtonDown(int button) { return MousePressed.Contains(button); }
        public static Vector2 mouseScrollDelta { get { return new Vector2(0f, ScrollY); } }

        /// <summary>"Mouse X"/"Mouse Y": this frame's mouse movement; "Mouse ScrollWheel": 0.1 per scroll step.</summary>
        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return MouseX;
                case "Mouse Y": return MouseY;
                case "Mouse ScrollWheel": return ScrollY * 0.1f;
                default: throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum EventType
    {
        KeyDown = 4,
        Repaint = 7,
        Used = 12
    }

    public sealed class Event
    {
        public static Event current { get; internal set; }

        internal Event(EventType type, KeyCode keyCode)
        {
            this.type = type;
            this.keyCode = keyCode;
        }

        public EventType type { get; private set; }
        public KeyCode keyCode { get; private set; }

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
    }

    /// <summary>Kept for the life of the process.</summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();

        public static void SetString(string key, string value)
        {
            lock (Strings) Strings[key] = value;
        }

        public static string GetString(string key, string defaultValue)
        {
            lock (Strings) return Strings.TryGetValue(key, out var v) ? v : defaultValue;
        }

        /// <summary>
        /// Writes nothing; Unity writes the stored preferences to disk here.
        /// </summary>
        public static void Save()
        {
        }
    }
}

// Stand-in for the Unity engine (not Unity): the engine's own side that scripts never call (frame step, devices, object registry).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class EngineHost
    {
        static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly List<Object> DestroyQueue = new List<Object>();
        static readonly List<KeyCode> GuiKeys = new List<KeyCode>();
        static readonly HashSet<int> MouseHeld = new HashSet<int>();

        internal static InputField Focused;
        internal static List<GameObject> Live { get { return Objects; } }

        /// <summary>
        /// One frame: time advances by deltaTime; Update on active, enabled behaviours; coroutines resume;
        /// OnGUI once per queued key-down (Event.current) and once plain; then the frame's Destroy calls
        /// take effect (OnDestroy) and the key/mouse edges are cleared.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;

            foreach (var mb in Behaviours.ToArray())
                if (mb.UpdateMsg != null && Runs(mb)) Call(mb.UpdateMsg);

            foreach (var co in Coroutines.ToArray())
            {
                bool ended;
                if (co.Done) ended = true;
                else if (!co.Owner || !co.Owner.gameObject.activeInHierarchy) { co.Stop(); ended = true; }
                else ended = co.MoveOn();
                if (ended) Coroutines.Remove(co);
            }

            var keys = GuiKeys.ToArray();
            GuiKeys.Clear();
            foreach (var k in keys) Gui(new Event(EventType.KeyDown, k));
            Gui(new Event(EventType.Repaint, KeyCode.None));
            Event.current = null;

            ProcessDestroy();

            Input.Pressed.Clear();
            Input.MousePressed.Clear();
            Input.MouseX = Input.MouseY = Input.ScrollY = 0f;
        }

        /// <summary>Destroys every object at once (OnDestroy runs) and clears input, time, focus and screen size.</summary>
        public static void Reset()
        {
            foreach (var co in Coroutines.ToArray()) co.Stop();
            Coroutines.Clear();
            foreach (var go in Objects.ToArray())
                if (!go.Destroyed && go.transform.Parent == null) DestroyTree(go.transform);
            foreach (var go in Objects) DestroyTree(go.transform);
            Objects.Clear();
            Behaviours.Clear();
            DestroyQueue.Clear();
            Camera.All.Clear();
            EventSystem.All.Clear();

            Input.Held.Clear();
            Input.Pressed.Clear();
            Input.MousePressed.Clear();
            Input.MouseX = Input.MouseY = Input.ScrollY = 0f;
            MouseHeld.Clear();
            GuiKeys.Clear();
            Event.current = null;
            Focused = null;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Time.deltaTime = Time.unscaledDeltaTime = Time.time = Time.unscaledTime = 0f;
            Screen.SetResolution(1920, 1080, false);
        }

        /// <summary>GetKey while down; GetKeyDown in the next frame; a down also queues an OnGUI KeyDown event.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (!down)
            {
                Input.Held.Remove(key);
                return;
            }
            if (!Input.Held.Add(key)) return;
            Input.Pressed.Add(key);
            GuiKeys.Add(key);
        }

        public static void SetMouseButton(int button, bool down)
        {
            if (!down)
            {
                MouseHeld.Remove(button);
                return;
            }
            if (MouseHeld.Add(button)) Input.MousePressed.Add(button);
        }

        /// <summary>Input.GetAxis("Mouse X"/"Mouse Y") during the next frame.</summary>
        public static void MoveMouse(float dx, float dy)
        {
            Input.MouseX += dx;
            Input.MouseY += dy;
        }

        /// <summary>Input.mouseScrollDelta.y (and GetAxis("Mouse ScrollWheel") = 0.1 per step) during the next frame.</summary>
        public static void Scroll(float dy)
        {
            Input.ScrollY += dy;
        }

        /// <summary>Live objects in creation order.</summary>
        public static IEnumerable<GameObject> AllObjects
        {
            get { return Objects.Where(o => !o.Destroyed).ToArray(); }
        }

        /// <summary>Gives the field keyboard focus (isFocused); null clears it.</summary>
        public static void Focus(InputField field)
        {
            Focused = field;
        }

        /// <summary>"Root/Child/Leaf".</summary>
        public static string PathOf(Transform t)
        {
            var names = new List<string>();
            for (; t != null; t = t.Parent) names.Add(t.name);
            names.Reverse();
            return string.Join("/", names);
        }

        internal static void Register(GameObject go)
        {
            Objects.Add(go);
        }

        internal static void AddBehaviour(MonoBehaviour mb)
        {
            if (mb.AwakeMsg != null || mb.UpdateMsg != null || mb.OnGuiMsg != null || mb.OnDestroyMsg != null)
                Behaviours.Add(mb);
        }

        internal static void AddCoroutine(Coroutine co)
        {
            Coroutines.Add(co);
        }

        internal static void RunAwake(MonoBehaviour mb)
        {
            if (mb.Awoken) return;
            mb.Awoken = true;
            if (mb.AwakeMsg != null) Call(mb.AwakeMsg);
        }

        /// <summary>Pending Awake for the behaviours of an active subtree.</summary>
        internal static void AwakeTree(Transform t)
        {
            var go = t.gameObject;
            if (!go.activeSelf) return;
            foreach (var c in go.Components.ToArray())
                if (c is MonoBehaviour mb && !mb.Destroyed) RunAwake(mb);
            foreach (var child in t.Children.ToArray()) AwakeTree(child);
        }

        internal static void QueueDestroy(Object obj)
        {
            DestroyQueue.Add(obj);
        }

        internal static void LogException(Exception e)
        {
            Console.Error.WriteLine(e);
        }

        static bool Runs(MonoBehaviour mb)
        {
            return !mb.Destroyed && mb.Awoken && mb.enabled && mb.gameObject.activeInHierarchy;
        }

        static void Gui(Event e)
        {
            Event.current = e;
            foreach (var mb in Behaviours.ToArray())
                if (mb.OnGuiMsg != null && Runs(mb)) Call(mb.OnGuiMsg);
        }

        static void Call(Action message)
        {
            try
            {
                message();
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        static void ProcessDestroy()
        {
            if (DestroyQueue.Count == 0) return;
            while (DestroyQueue.Count > 0)
            {
                var batch = DestroyQueue.ToArray();
                DestroyQueue.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
            Objects.RemoveAll(o => o.Destroyed);
            Behaviours.RemoveAll(b => b.Destroyed);
            Camera.All.RemoveAll(c => c.Destroyed);
            EventSystem.All.RemoveAll(es => es.Destroyed);
        }

        static void DestroyNow(Object o)
        {
            if (o.Destroyed) return;
            if (o is GameObject go)
            {
                var p = go.transform.Parent;
                DestroyTree(go.transform);
                if (p != null) p.Children.Remove(go.transform);
                return;
            }
            if (o is Component c)
            {
                if (c is Transform) return;
                if (c is MonoBehaviour mb && mb.Awoken && mb.OnDestroyMsg != null) Call(mb.OnDestroyMsg);
                c.Destroyed = true;
                c.Owner.RemoveComponent(c);
                return;
            }
            o.Destroyed = true;
        }

        static void DestroyTree(Transform t)
        {
            var go = t.gameObject;
            if (go.Destroyed) return;
            foreach (var c in go.Components.ToArray())
                if (c is MonoBehaviour mb && mb.Awoken && !mb.Destroyed && mb.OnDestroyMsg != null) Call(mb.OnDestroyMsg);
            foreach (var child in t.Children.ToArray()) DestroyTree(child);
            go.Destroyed = true;
            foreach (var c in go.Components) c.Destroyed = true;
        }
    }
}

// Stand-in for the Unity engine (not Unity): Object, Component, Behaviour, MonoBehaviour, coroutines, attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string _name = "";
        internal bool Destroyed;

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>Takes effect at the end of the frame; a null or destroyed object is ignored.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            EngineHost.QueueDestroy(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // No scene is ever loaded: every object survives.
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var go in EngineHost.Live)
            {
                if (go.Destroyed || !go.activeInHierarchy) continue;
                if (go is T found) return found;
                foreach (var c in go.Components)
                    if (c is T t && !c.Destroyed) return t;
            }
            return null;
        }

        static bool IsNull(Object o)
        {
            return (object)o == null || o.Destroyed;
        }

        /// <summary>A destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static implicit operator bool(Object o) { return !IsNull(o); }

        /// <summary>
        /// Plain reference identity, unlike Unity, where Equals is null-aware like ==, so here a
        /// destroyed object is not Equals(null).
        /// </summary>
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject { get { return Owner; } }
        public Transform transform { get { return Owner.transform; } }

        /// <summary>The GameObject's name.</summary>
        public override string name
        {
            get { return Owner.name; }
            set { Owner.name = value; }
        }

        public T GetComponent<T>() { return Owner.GetComponent<T>(); }

        public T GetComponentInChildren<T>()
        {
            var all = GetComponentsInChildren<T>(false);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        /// <summary>Self and descendants, depth first; inactive objects only when includeInactive.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            var go = t.gameObject;
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.Components)
                if (c is T found && !c.Destroyed) list.Add(found);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), includeInactive, list);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag in this stub: setting it calls no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken;
        internal Action AwakeMsg, UpdateMsg, OnGuiMsg, OnDestroyMsg;

        internal void BindMessages()
        {
            AwakeMsg = Message("Awake");
            UpdateMsg = Message("Update");
            OnGuiMsg = Message("OnGUI");
            OnDestroyMsg = Message("OnDestroy");
        }

        Action Message(string method)
        {
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null && m.ReturnType == typeof(void)) return (Action)Delegate.CreateDelegate(typeof(Action), this, m);
            }
            return null;
        }

        /// <summary>Runs the first step at once; later steps resume in the frames after.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            if (!co.MoveOn()) EngineHost.AddCoroutine(co);
            return co;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        object _wait;
        internal readonly MonoBehaviour Owner;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            _stack.Push(routine);
        }

        /// <summary>Resumes until the next yield that waits; true when the routine has ended.</summary>
        internal bool MoveOn()
        {
            while (_stack.Count > 0)
            {
                if (_wait is AsyncOperation op && !op.IsDone) return false;
                _wait = null;
                var top = _stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    EngineHost.LogException(e);
                    Stop();
                    return true;
                }
                if (!more)
                {
                    _stack.Pop();
                    continue;
                }
                // A yielded Coroutine is not waited on here, unlike Unity: it reaches the
                // next-frame return below.
                var y = top.Current;
                if (y is IEnumerator nested) { _stack.Push(nested); continue; }
                if (y is AsyncOperation) { _wait = y; continue; }
                // null (or anything else) resumes in the next frame.
                return false;
            }
            Done = true;
            return true;
        }

        /// <summary>Ends the routine; pending finally blocks (using) run.</summary>
        internal void Stop()
        {
            while (_stack.Count > 0)
            {
                var e = _stack.Pop() as IDisposable;
                if (e == null) continue;
                try { e.Dispose(); }
                catch (Exception ex) { EngineHost.LogException(ex); }
            }
            Done = true;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal virtual bool IsDone { get { return true; } }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        /// <summary>
        /// The header text is dropped; Unity keeps it in a public header field.
        /// </summary>
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        /// <summary>
        /// The text is dropped; Unity keeps it in a public tooltip field.
        /// </summary>
        public TooltipAttribute(string tooltip)
        {
        }
    }
}

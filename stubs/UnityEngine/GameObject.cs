// Stand-in for the Unity engine (not Unity): GameObject with its components, activation and primitives.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        Transform _transform;
        bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            Attach(_transform);
            EngineHost.Register(this);
        }

        /// <summary>typeof(RectTransform) makes the transform a RectTransform; other types are added.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            _transform = rect ? new RectTransform() : new Transform();
            Attach(_transform);
            EngineHost.Register(this);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get { return _transform; } }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return _active; } }

        public bool activeInHierarchy
        {
            get
            {
                for (var t = _transform; t != null; t = t.Parent)
                    if (!t.gameObject._active) return false;
                return true;
            }
        }

        /// <summary>Activation runs the pending Awake of every behaviour it makes active.</summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            if (value && activeInHierarchy) EngineHost.AwakeTree(_transform);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        internal Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // A Canvas makes its object's transform a RectTransform.
            if (c is Canvas && !(_transform is RectTransform)) SwapToRect();
            if (c is MonoBehaviour mb)
            {
                mb.BindMessages();
                EngineHost.AddBehaviour(mb);
                if (activeInHierarchy) EngineHost.RunAwake(mb);
            }
            return c;
        }

        void Attach(Component c)
        {
            c.Owner = this;
            Components.Add(c);
        }

        void SwapToRect()
        {
            var old = _transform;
            var rt = new RectTransform();
            rt.Owner = this;
            rt.TakeOver(old);
            Components[Components.IndexOf(old)] = rt;
            _transform = rt;
            old.Destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (var c in Components)
                if (c is T found && !c.Destroyed) return found;
            return default(T);
        }

        internal void RemoveComponent(Component c)
        {
            Components.Remove(c);
        }

        /// <summary>An active object with a MeshFilter, a MeshRenderer and a Collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            go.AddComponent<Collider>();
            return go;
        }
    }
}

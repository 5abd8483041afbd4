// Stand-in for the Unity engine (not Unity): Transform hierarchy and RectTransform layout.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform Parent;
        internal List<Transform> Children = new List<Transform>();
        internal Vector3 LocalPos;
        Quaternion _localRotation = Quaternion.Identity;
        Vector3 _localScale = Vector3.one;

        public int childCount { get { return Children.Count; } }
        public Transform GetChild(int index) { return Children[index]; }

        /// <summary>Direct children only, by name.</summary>
        public Transform Find(string n)
        {
            // A path with slashes such as "a/b" finds nothing here, unlike Unity, which walks it
            // down the hierarchy.
            foreach (var c in Children)
                if (c.name == n) return c;
            return null;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            // Only position and rotation are kept; localScale is left as it was, unlike Unity,
            // which also adjusts it to keep the world scale.
            var pos = worldPositionStays ? position : Vector3.zero;
            var rot = worldPositionStays ? rotation : Quaternion.Identity;
            if (Parent != null) Parent.Children.Remove(this);
            Parent = p;
            if (p != null) p.Children.Add(this);
            if (worldPositionStays)
            {
                rotation = rot;
                position = pos;
            }
            if (gameObject.activeInHierarchy) EngineHost.AwakeTree(this);
        }

        public Vector3 localPosition
        {
            get { return GetLocalPosition(); }
            set { SetLocalPosition(value); }
        }

        internal virtual Vector3 GetLocalPosition() { return LocalPos; }
        internal virtual void SetLocalPosition(Vector3 v) { LocalPos = v; }

        public Quaternion localRotation
        {
            get { return _localRotation; }
            set { _localRotation = value; }
        }

        public Vector3 localScale
        {
            get { return _localScale; }
            set { _localScale = value; }
        }

        public Vector3 position
        {
            get { return Parent == null ? localPosition : Parent.TransformPoint(localPosition); }
            set { localPosition = Parent == null ? value : Parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return Parent == null ? _localRotation : Quaternion.Mul(Parent.rotation, _localRotation); }
            set { _localRotation = Parent == null ? value : Quaternion.Mul(Quaternion.Inverse(Parent.rotation), value); }
        }

        public virtual Vector3 lossyScale
        {
            get
            {
                var s = _localScale;
                if (Parent == null) return s;
                var p = Parent.lossyScale;
                return new Vector3(p.x * s.x, p.y * s.y, p.z * s.z);
            }
        }

        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            _localRotation = Quaternion.Mul(_localRotation, Quaternion.Euler(xAngle, yAngle, zAngle));
        }

        public void Rotate(Vector3 axis, float angle)
        {
            _localRotation = Quaternion.Mul(_localRotation, Quaternion.AngleAxis(angle, axis));
        }

        /// <summary>Local point to world through this transform and its parents.</summary>
        internal virtual Vector3 TransformPoint(Vector3 p)
        {
            var q = localPosition + Quaternion.Rotate(_localRotation, new Vector3(p.x * _localScale.x, p.y * _localScale.y, p.z * _localScale.z));
            return Parent == null ? q : Parent.TransformPoint(q);
        }

        internal virtual Vector3 InverseTransformPoint(Vector3 w)
        {
            if (Parent != null) w = Parent.InverseTransformPoint(w);
            var q = Quaternion.Rotate(Quaternion.Inverse(_localRotation), w - localPosition);
            return new Vector3(Div(q.x, _localScale.x), Div(q.y, _localScale.y), Div(q.z, _localScale.z));
        }

        static float Div(float a, float b) { return b == 0f ? 0f : a / b; }

        /// <summary>Takes the place of another transform on the same object (parent, children, local values).</summary>
        internal void TakeOver(Transform old)
        {
            Parent = old.Parent;
            if (Parent != null) Parent.Children[Parent.Children.IndexOf(old)] = this;
            Children = old.Children;
            foreach (var c in Children) c.Parent = this;
            old.Children = new List<Transform>();
            LocalPos = old.LocalPos;
            _localRotation = old._localRotation;
            _localScale = old._localScale;
        }
    }

    public sealed class RectTransform : Transform
    {
        Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 _pivot = new Vector2(0.5f, 0.5f);
        Vector2 _anchoredPosition;
        Vector2 _sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get { return _anchorMin; } set { _anchorMin = value; } }
        public Vector2 anchorMax { get { return _anchorMax; } set { _anchorMax = value; } }
        public Vector2 pivot { get { return _pivot; } set { _pivot = value; } }
        public Vector2 anchoredPosition { get { return _anchoredPosition; } set { _anchoredPosition = value; } }
        public Vector2 sizeDelta { get { return _sizeDelta; } set { _sizeDelta = value; } }

        public Vector2 offsetMin
        {
            get { return new Vector2(_anchoredPosition.x - _sizeDelta.x * _pivot.x, _anchoredPosition.y - _sizeDelta.y * _pivot.y); }
            set
            {
                var cur = offsetMin;
                float dx = value.x - cur.x, dy = value.y - cur.y;
                _sizeDelta = new Vector2(_sizeDelta.x - dx, _sizeDelta.y - dy);
                _anchoredPosition = new Vector2(_anchoredPosition.x + dx * (1f - _pivot.x), _anchoredPosition.y + dy * (1f - _pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get { return new Vector2(_anchoredPosition.x + _sizeDelta.x * (1f - _pivot.x), _anchoredPosition.y + _sizeDelta.y * (1f - _pivot.y)); }
            set
            {
                var cur = offsetMax;
                float dx = value.x - cur.x, dy = value.y - cur.y;
                _sizeDelta = new Vector2(_sizeDelta.x + dx, _sizeDelta.y + dy);
                _anchoredPosition = new Vector2(_anchoredPosition.x + dx * _pivot.x, _anchoredPosition.y + dy * _pivot.y);
            }
        }

        /// <summary>The root canvas (ScreenSpaceOverlay), or null.</summary>
        Canvas RootCanvas { get { return gameObject.GetComponent<Canvas>(); } }

        Rect ParentRect { get { return Parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f); } }

        /// <summary>Local rectangle around the pivot, from anchors, sizeDelta and the parent's rect.</summary>
        public Rect rect
        {
            get
            {
                var canvas = RootCanvas;
                if (canvas != null)
                {
                    float s = canvas.scaleFactor;
                    float cw = Screen.width / s, ch = Screen.height / s;
                    return new Rect(-cw * 0.5f, -ch * 0.5f, cw, ch);
                }
                var pr = ParentRect;
                float w = _sizeDelta.x + (_anchorMax.x - _anchorMin.x) * pr.width;
                float h = _sizeDelta.y + (_anchorMax.y - _anchorMin.y) * pr.height;
                return new Rect(-_pivot.x * w, -_pivot.y * h, w, h);
            }
        }

        internal override Vector3 GetLocalPosition()
        {
            if (RootCanvas != null) return LocalPos;
            var pr = ParentRect;
            float ax = _anchorMin.x + (_anchorMax.x - _anchorMin.x) * _pivot.x;
            float ay = _anchorMin.y + (_anchorMax.y - _anchorMin.y) * _pivot.y;
            return new Vector3(pr.xMin + ax * pr.width + _anchoredPosition.x, pr.yMin + ay * pr.height + _anchoredPosition.y, LocalPos.z);
        }

        internal override void SetLocalPosition(Vector3 v)
        {
            if (RootCanvas != null) { LocalPos = v; return; }
            var cur = GetLocalPosition();
            _anchoredPosition = new Vector2(_anchoredPosition.x + v.x - cur.x, _anchoredPosition.y + v.y - cur.y);
            LocalPos = new Vector3(LocalPos.x, LocalPos.y, v.z);
        }

        /// <summary>A root overlay canvas covers the screen: world units are pixels, its scale is the scale factor.</summary>
        internal override Vector3 TransformPoint(Vector3 p)
        {
            var canvas = RootCanvas;
            if (canvas == null) return base.TransformPoint(p);
            float s = canvas.scaleFactor;
            return new Vector3(Screen.width * 0.5f + p.x * s, Screen.height * 0.5f + p.y * s, p.z * s);
        }

        internal override Vector3 InverseTransformPoint(Vector3 w)
        {
            var canvas = RootCanvas;
            if (canvas == null) return base.InverseTransformPoint(w);
            float s = canvas.scaleFactor;
            return new Vector3((w.x - Screen.width * 0.5f) / s, (w.y - Screen.height * 0.5f) / s, w.z / s);
        }

        public override Vector3 lossyScale
        {
            get
            {
                var canvas = RootCanvas;
                if (canvas == null) return base.lossyScale;
                float s = canvas.scaleFactor;
                return new Vector3(s, s, s);
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCorners)
        {
            // A null array or one under four elements throws here; Unity logs an error and
            // returns.
            var r = rect;
            fourCorners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCorners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCorners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCorners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>A null camera is an overlay canvas: world coordinates are pixels.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            var s = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }
    }
}

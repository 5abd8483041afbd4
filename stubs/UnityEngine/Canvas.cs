// Stand-in for the Unity engine (not Unity): Canvas (scale from its CanvasScaler), CanvasGroup and text layout enums.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        /// <summary>Set by the CanvasScaler on the same object (1 without one).</summary>
        public float scaleFactor
        {
            get
            {
                var scaler = gameObject.GetComponent<UI.CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.ScaleFactor() : 1f;
            }
        }

        /// <summary>Layout is computed when read, so nothing is pending.</summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5
    }

    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1
    }

    public enum VerticalWrapMode
    {
        Overflow = 1
    }
}

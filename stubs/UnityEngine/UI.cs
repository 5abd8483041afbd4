// Stand-in for the Unity engine (not Unity): uGUI widgets, UnityEvent and the EventSystem; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : Graphic
    {
        string _text = "";

        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public bool supportRichText { get; set; } = true;

        public string text
        {
            get { return _text; }
            set { _text = value ?? ""; }
        }

        /// <summary>
        /// Natural height of the text wrapped at the current width (Wrap) or unwrapped (Overflow); 0 when empty.
        /// Full-width glyphs (CJK) measure one em, the rest 0.55 em; a line is 1.15 em, spaced by lineSpacing.
        /// </summary>
        public float preferredHeight
        {
            get
            {
                if (_text.Length == 0) return 0f;
                float width = horizontalOverflow == HorizontalWrapMode.Wrap ? rectTransform.rect.width : float.PositiveInfinity;
                int lines = 0;
                foreach (var para in _text.Split('\n'))
                {
                    lines++;
                    float x = 0f;
                    foreach (char ch in para)
                    {
                        // Unity measures with the assigned font's real glyph advances and line
                        // metrics; this stub ignores the font and uses only these two fixed
                        // widths, so heights differ from Unity's.
                        float cw = ch >= '\u2E80' ? fontSize : fontSize * 0.55f;
                        if (x > 0f && x + cw > width)
                        {
                            lines++;
                            x = 0f;
                        }
                        x += cw;
                    }
                }
                float lineHeight = fontSize * 1.15f;
                return lineHeight + (lines - 1) * lineHeight * lineSpacing;
            }
        }
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
        public float fadeDuration;
    }

    public class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; }
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        readonly ButtonClickedEvent _onClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get { return _onClick; } }
    }

    public class InputField : Selectable
    {
        public enum ContentType
        {
            Password = 7
        }

        public enum LineType
        {
            SingleLine = 0
        }

        string _text = "";
        ContentType _contentType;
        Text _textComponent;
        Graphic _placeholder;

        /// <summary>Single line, cut to characterLimit; shown in textComponent (masked for Password), placeholder only when empty.</summary>
        public string text
        {
            get { return _text; }
            set
            {
                // Line breaks and tabs are stripped whatever lineType is; Unity strips newlines
                // and tabs only for a single-line field.
                var v = (value ?? "").Replace("\n", "").Replace("\r", "").Replace("\t", "");
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                _text = v;
                Show();
            }
        }

        public bool isFocused { get { return this && EngineHost.Focused == this; } }
        public ContentType contentType
        {
            get { return _contentType; }
            set { _contentType = value; Show(); }
        }

        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; }
        public int caretWidth { get; set; } = 1;
        public Color selectionColor { get; set; }

        public Text textComponent
        {
            get { return _textComponent; }
            set { _textComponent = value; Show(); }
        }

        public Graphic placeholder
        {
            get { return _placeholder; }
            set { _placeholder = value; Show(); }
        }

        void Show()
        {
            if (_textComponent != null)
                _textComponent.text = _contentType == ContentType.Password ? new string('*', _text.Length) : _text;
            if (_placeholder != null) _placeholder.enabled = _text.Length == 0;
        }
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ScaleWithScreenSize = 1
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight = 0
        }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }

        /// <summary>ScaleWithScreenSize + MatchWidthOrHeight: 2^lerp(log2(W/refW), log2(H/refH), match).</summary>
        internal float ScaleFactor()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return 1f;
            double lw = Math.Log(Screen.width / (double)referenceResolution.x, 2.0);
            double lh = Math.Log(Screen.height / (double)referenceResolution.y, 2.0);
            return (float)Math.Pow(2.0, lw + (lh - lw) * matchWidthOrHeight);
        }
    }

    /// <summary>
    /// Empty body: unlike Unity's GraphicRaycaster, this one does no raycasting against graphics.
    /// </summary>
    public class GraphicRaycaster : MonoBehaviour
    {
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            _listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (var l in _listeners.ToArray()) l();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        internal static readonly List<EventSystem> All = new List<EventSystem>();

        internal EventSystem()
        {
            All.Add(this);
        }

        /// <summary>The first live EventSystem on an active object.</summary>
        public static EventSystem current
        {
            get
            {
                foreach (var es in All)
                    if (es && es.enabled && es.gameObject.activeInHierarchy) return es;
                return null;
            }
        }
    }

    /// <summary>
    /// Empty body: unlike Unity's StandaloneInputModule, this one reads no input and sends no
    /// pointer or navigation events.
    /// </summary>
    public class StandaloneInputModule : MonoBehaviour
    {
    }
}

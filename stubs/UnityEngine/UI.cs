// Stand-in for Unity's UI (UnityEngine, UnityEngine.UI, UnityEngine.Events) and TextMesh Pro
// (TMPro): canvases and their draw order, canvas groups, rect-to-screen maths, the animator's
// bools and transitions, graphics, buttons, and text that measures itself.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Camera : Behaviour { }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public bool overrideSorting;
        public int sortingOrder;
        private float _scaleFactor = 1f;

        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c) root = c;
                return root;
            }
        }

        /// <summary>A nested canvas takes its root's factor.</summary>
        public float scaleFactor
        {
            get => isRootCanvas ? _scaleFactor : rootCanvas.scaleFactor;
            set => _scaleFactor = value;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool ignoreParentGroups;
        public bool blocksRaycasts = true;
        public bool interactable = true;
    }

    public static class RectTransformUtility
    {
        /// <summary>Without a camera (an overlay canvas) world units are screen pixels.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 world) => new Vector2(world.x, world.y);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            return true;
        }
    }

    /// <summary>Bools by name; a changed bool starts a transition of TransitionFrames frames.</summary>
    public sealed class Animator : Behaviour
    {
        public int TransitionFrames = 6;
        private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        private int _transitionEnds;

        public bool GetBool(string name) => _bools.TryGetValue(name, out bool v) && v;

        public void SetBool(string name, bool value)
        {
            if (GetBool(name) == value) return;
            _bools[name] = value;
            _transitionEnds = Time.frameCount + TransitionFrames;
        }

        public bool IsInTransition(int layer) => Time.frameCount < _transitionEnds;

        /// <summary>How far the transition has yet to go, from 1 at its start to 0 at rest.</summary>
        public float TransitionLeft => IsInTransition(0) ? (_transitionEnds - Time.frameCount) / (float)TransitionFrames : 0f;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { _listeners.Add(call); }
        public void Invoke() { foreach (var l in _listeners.ToArray()) l(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
    }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public sealed class GraphicRaycaster : Behaviour { }
    public sealed class Mask : Behaviour { }
    public sealed class RectMask2D : Behaviour { }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    public enum TextWrappingModes { NoWrap, Normal }

    public sealed class TMP_FontAsset : Object { }

    /// <summary>
    /// Text that measures itself: each character is half the font size wide and a line is the
    /// font size high, placed in the rect as the alignment says.
    /// </summary>
    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 16f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;

        public void ForceMeshUpdate() { }

        public Bounds textBounds
        {
            get
            {
                Rect r = rectTransform.rect;
                float w = (text ?? "").Length * fontSize * 0.5f, h = fontSize;
                string a = alignment.ToString();
                float x = a.EndsWith("Left") ? r.xMin : a.EndsWith("Right") ? r.xMax - w : r.center.x - w / 2f;
                float y = a.StartsWith("Top") ? r.yMax - h : a.StartsWith("Bottom") ? r.yMin : r.center.y - h / 2f;
                return new Bounds(new Vector3(x + w / 2f, y + h / 2f, 0f), new Vector3(w, h, 0f));
            }
        }
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
}

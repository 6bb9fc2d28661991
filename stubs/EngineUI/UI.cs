// Stand-in for UnityEngine.UI (and UnityEngine's Canvas, CanvasGroup, RenderMode, RectOffset, and the EventSystem):
// the components keep what is set on them; a Button's onClick is a real event to invoke, which the event system
// invokes on a left click over the button (through its canvas' graphic raycaster), the canvas scaler works out the
// canvas' scale factor from the screen, and AspectRatioFitter fits its rect. Nothing is drawn.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }

        /// <summary>The topmost canvas above this one (itself when none).</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        /// <summary>The root canvas' factor: 1, or what the canvas scaler on a root screen-space canvas works out.</summary>
        public float scaleFactor
        {
            get
            {
                Canvas root = rootCanvas;
                if (root != this) return root.scaleFactor;
                if (renderMode == RenderMode.WorldSpace) return 1f;
                var s = GetComponent<UI.CanvasScaler>();
                return s != null ? s.Factor() : 1f;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
    }

    public class RectOffset
    {
        public int bottom { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    /// <summary>The scene's event system: a left click goes to the topmost graphic under the mouse on the enabled canvases
    /// that have a graphic raycaster (the highest sorting order first), and presses the Button it belongs to.</summary>
    public class EventSystem : UIBehaviour
    {
        void Update()
        {
            if (!Input.GetMouseButtonDown(0)) return;
            UI.Graphic hit = null;
            int order = int.MinValue;
            foreach (UI.GraphicRaycaster r in FindObjectsOfType<UI.GraphicRaycaster>())
            {
                Canvas c = r.GetComponent<Canvas>();
                if (!r.isActiveAndEnabled || c == null || !c.isActiveAndEnabled || c.sortingOrder < order) continue;
                UI.Graphic top = r.Raycast(Input.mousePosition);
                if (top != null) { hit = top; order = c.sortingOrder; }
            }
            UI.Button b = hit != null ? hit.GetComponentInParent<UI.Selectable>() as UI.Button : null;
            if (b != null && b.isActiveAndEnabled && b.IsInteractable()) b.onClick.Invoke();
        }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
            ConstantPhysicalSize = 2,
        }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }

        /// <summary>Scale with screen size: the width and height ratios blended (in log space) by matchWidthOrHeight.</summary>
        internal float Factor()
        {
            if (!enabled) return 1f;
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return 1f;
            double w = Math.Log(Screen.width / referenceResolution.x, 2), h = Math.Log(Screen.height / referenceResolution.y, 2);
            return (float)Math.Pow(2, w + (h - w) * matchWidthOrHeight);
        }
    }

    public class GraphicRaycaster : UIBehaviour
    {
        /// <summary>The last drawn of the canvas' active raycast-target graphics whose rect holds the screen point.</summary>
        internal Graphic Raycast(Vector2 screenPoint)
        {
            Canvas c = GetComponent<Canvas>();
            Camera cam = c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera;
            Graphic top = null;
            Visit(transform, screenPoint, cam, ref top);
            return top;
        }

        static void Visit(Transform t, Vector2 point, Camera cam, ref Graphic top)
        {
            if (!t.gameObject.activeSelf) return;
            var g = t.GetComponent<Graphic>();
            if (g != null && g.enabled && g.raycastTarget && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, point, cam)) top = g;
            for (int i = 0; i < t.childCount; i++) Visit(t.GetChild(i), point, cam, ref top);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = new Color(1, 1, 1, 1);
        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3,
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        /// <summary>Interactable, and not inside a canvas group that forbids it.</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && !g.interactable) return false;
            }
            return true;
        }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
    }

    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode
        {
            None = 0,
            WidthControlsHeight = 1,
            HeightControlsWidth = 2,
            FitInParent = 3,
            EnvelopeParent = 4,
        }

        AspectMode mode;
        float ratio = 1f;

        public AspectMode aspectMode { get { return mode; } set { mode = value; Fit(); } }
        public float aspectRatio { get { return ratio; } set { ratio = value; Fit(); } }

        /// <summary>Sizes the rect to the ratio inside (fit) or around (envelope) the parent's rect.</summary>
        void Fit()
        {
            var rt = transform as RectTransform;
            if (rt == null) return;
            if (mode == AspectMode.FitInParent || mode == AspectMode.EnvelopeParent)
            {
                var parent = rt.parent as RectTransform;
                if (parent == null || ratio <= 0) return;
                Rect pr = parent.rect;
                float w = pr.width, h = w / ratio;
                if ((mode == AspectMode.FitInParent) == (h > pr.height)) { h = pr.height; w = h * ratio; }
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = new Vector2(w - pr.width, h - pr.height);
            }
            else if (mode == AspectMode.WidthControlsHeight)
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, rt.rect.width / ratio - (rt.rect.height - rt.sizeDelta.y));
            else if (mode == AspectMode.HeightControlsWidth)
                rt.sizeDelta = new Vector2(rt.rect.height * ratio - (rt.rect.width - rt.sizeDelta.x), rt.sizeDelta.y);
        }
    }
}

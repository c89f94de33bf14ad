// Stand-in for the Unity engine (UnityEngine.UI): scaler, raycaster, graphics, Text, Selectable, Button.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public CanvasScaler() { }
        public CanvasScaler(IntPtr ptr) : base(ptr) { }
        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;

        // Unity's CanvasScaler.Handle: sets the scale factor of a root screen-space canvas.
        void Update()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isRootCanvas) return;
            if (canvas.renderMode == RenderMode.WorldSpace) { canvas.scaleFactor = 1f; return; }
            canvas.scaleFactor = uiScaleMode switch
            {
                ScaleMode.ConstantPixelSize => scaleFactor,
                ScaleMode.ScaleWithScreenSize => ScreenSizeScale(Screen.width, Screen.height),
                _ => 1f, // physical size needs the screen DPI, which the stand-in doesn't have
            };
        }

        float ScreenSizeScale(float w, float h)
        {
            float rx = Math.Max(referenceResolution.x, 1e-5f), ry = Math.Max(referenceResolution.y, 1e-5f);
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Math.Min(w / rx, h / ry);
                case ScreenMatchMode.Shrink: return Math.Max(w / rx, h / ry);
                default:
                    float lw = MathF.Log2(w / rx), lh = MathF.Log2(h / ry);
                    return MathF.Pow(2f, lw + (lh - lw) * Math.Clamp(matchWidthOrHeight, 0f, 1f));
            }
        }
    }

    /// <summary>
    /// Empty here: this stub casts no rays, whereas Unity's GraphicRaycaster finds the graphics
    /// under the pointer for the event system.
    /// </summary>
    public class GraphicRaycaster : UIBehaviour
    {
        public GraphicRaycaster() { }
        public GraphicRaycaster(IntPtr ptr) : base(ptr) { }
    }

    public abstract class Graphic : UIBehaviour
    {
        protected Graphic() { }
        protected Graphic(IntPtr ptr) : base(ptr) { }
        /// <summary>
        /// Graphics here only store color, material and the like and draw nothing; in Unity,
        /// setting them marks the graphic for redraw.
        /// </summary>
        public virtual Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }
        // A graphic lives on a RectTransform (Unity swaps the Transform when the component is added).
        void Awake() { if (!(transform is RectTransform)) gameObject.AddComponent<RectTransform>(); }
    }

    public abstract class MaskableGraphic : Graphic
    {
        protected MaskableGraphic() { }
        protected MaskableGraphic(IntPtr ptr) : base(ptr) { }
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public Image() { }
        public Image(IntPtr ptr) : base(ptr) { }
        public Type type { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public RawImage() { }
        public RawImage(IntPtr ptr) : base(ptr) { }
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : MaskableGraphic
    {
        public Text() { }
        public Text(IntPtr ptr) : base(ptr) { }
        public virtual string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        // Unity's defaults (245/255 highlight, 200/255 pressed, half-transparent disabled).
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5019608f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    public class Selectable : UIBehaviour
    {
        public Selectable() { }
        public Selectable(IntPtr ptr) : base(ptr) { }
        /// <summary>
        /// Setting interactable here only stores the flag; in Unity it also runs the state
        /// transition that tints targetGraphic with the matching colour from colors.
        /// </summary>
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        // Interactable unless a CanvasGroup above says no (up to one that ignores its parents).
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g == null || !g.enabled) continue;
                if (!g.interactable) return false;
                if (g.ignoreParentGroups) break;
            }
            return true;
        }
    }

    // Implements the IL2CPP interface IPointerClickHandler (see EventSystems.cs).
    [Il2CppInterop.Runtime.Attributes.Il2CppImplements(typeof(IPointerClickHandler))]
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
            public ButtonClickedEvent() { }
            public ButtonClickedEvent(IntPtr ptr) : base(ptr) { }
        }

        public Button() { }
        public Button(IntPtr ptr) : base(ptr) { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }
}

// Stand-in for the Unity engine (UnityEngine, UI module): Canvas, RenderMode, CanvasGroup.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public Canvas() { }
        public Canvas(IntPtr ptr) : base(ptr) { }
        /// <summary>
        /// Plain stored values here: in Unity, changing these redraws and re-sorts the canvas,
        /// which this stub never does.
        /// </summary>
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public bool isRootCanvas => Parent() == null;
        public Canvas rootCanvas { get { var c = this; for (var p = Parent(); p != null; p = p.Parent()) c = p; return c; } }

        Canvas Parent()
        {
            for (var t = transform?.parent; t != null; t = t.parent)
            {
                var c = t.GetComponent<Canvas>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public CanvasGroup() { }
        public CanvasGroup(IntPtr ptr) : base(ptr) { }
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}

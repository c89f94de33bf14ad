// Stand-in for TextMesh Pro (TMPro): text components, font assets and alignment options, kept as data.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
    }

    public abstract class TMP_Asset : UnityEngine.Object
    {
        protected TMP_Asset() { }
        protected TMP_Asset(IntPtr ptr) : base(ptr) { }
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public TMP_FontAsset() { }
        public TMP_FontAsset(IntPtr ptr) : base(ptr) { }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        protected TMP_Text() { }
        protected TMP_Text(IntPtr ptr) : base(ptr) { }
        /// <summary>
        /// Text and settings are only stored; no glyph layout or mesh is built. TextMesh Pro
        /// regenerates its mesh after the text changes.
        /// </summary>
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public TextMeshProUGUI() { }
        public TextMeshProUGUI(IntPtr ptr) : base(ptr) { }
    }

    public class TextMeshPro : TMP_Text
    {
        public TextMeshPro() { }
        public TextMeshPro(IntPtr ptr) : base(ptr) { }
    }
}

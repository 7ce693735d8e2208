// Stand-in for TextMeshPro (namespace TMPro): a text component holding its string and style
// settings (font, size, auto-sizing, alignment, wrapping, overflow); nothing is rendered.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight,
        BottomLeft, Bottom, BottomRight, Justified,
    }

    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; } = new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public class TMP_Text : MaskableGraphic
    {
        string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font = TMP_Settings.defaultFontAsset;
        public Material fontSharedMaterial;
        /// <summary>
        /// These are plain fields here; in TextMeshPro they are properties whose setters mark the
        /// text for a mesh rebuild, which nothing here does.
        /// </summary>
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
    }

    public class TextMeshProUGUI : TMP_Text { }
}

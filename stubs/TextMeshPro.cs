// Stand-in for TextMeshPro, Unity's text renderer: plain holders for the text and the settings the
// plugin sets; nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Holds TextMeshPro's settings as plain values; unlike the library, nothing is rendered,
    /// measured or laid out.
    /// </summary>
    public enum TextAlignmentOptions
    {
        Center = 514,
        MidlineLeft = 513
    }

    public enum FontStyles
    {
        Bold = 1
    }

    public enum TextOverflowModes
    {
        Ellipsis = 1
    }

    public class TMP_FontAsset : Object
    {
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TextMeshProUGUI : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public FontStyles fontStyle { get; set; }
        public bool enableWordWrapping { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TMP_FontAsset font { get; set; }
        public Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }
        public Material fontMaterial { get; set; }
    }
}

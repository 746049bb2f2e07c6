// Stand-in for TextMeshPro (TMPro): a plain text component that keeps its text and settings; nothing is drawn.
// It is not TextMeshPro.
namespace TMPro
{
    using UnityEngine.UI;

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }
    /// <summary>
    /// Numbered 0 to 8 here, unlike TextMeshPro's alignment values, which combine flags.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; } = 72f;
        public bool enableWordWrapping { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public bool richText { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; }
    }
}

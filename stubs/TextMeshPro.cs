// Stand-in for TextMeshPro (TMPro), which no registry serves: text components that hold their
// text, font and style as plain data, with no glyph layout or drawing.
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        MidlineLeft = 513,
        Center = 514,
        MidlineRight = 516,
    }

    public sealed class TMP_FontAsset : UnityEngine.Object
    {
    }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}

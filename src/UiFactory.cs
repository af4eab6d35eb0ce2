using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakStickers;

/// <summary>
/// Builds the panel's UGUI pieces: images, labels and the pose picker's arrow sprite.
/// </summary>
internal static class UiFactory
{
    private const int ArrowWidth = 28;
    private const int ArrowHeight = 18;

    public static Image NewImage(Transform parent, string name, Color color)
    {
        GameObject imageObject = new GameObject(name, typeof(RectTransform));
        imageObject.transform.SetParent(parent, false);
        Image image = imageObject.AddComponent<Image>();
        image.color = color;
        return image;
    }

    /// <summary>
    /// Makes the rect fill its parent.
    /// </summary>
    public static void Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// The font is set only when given; otherwise the label keeps TextMeshPro's default.
    /// </summary>
    public static TextMeshProUGUI NewLabel(
        Transform parent, string text, float fontSize, Color color, TextAlignmentOptions alignment, TMP_FontAsset? font)
    {
        GameObject labelObject = new GameObject("Label", typeof(RectTransform));
        labelObject.transform.SetParent(parent, false);
        TextMeshProUGUI label = labelObject.AddComponent<TextMeshProUGUI>();
        if (font != null)
        {
            label.font = font;
        }

        label.text = text;
        label.fontSize = fontSize;
        label.color = color;
        label.alignment = alignment;
        return label;
    }

    /// <summary>
    /// A white triangle pointing down on a transparent texture, drawn at twice the arrow's
    /// 14x9 px size. Texture rows run bottom up, so the widest row is the last one.
    /// </summary>
    public static Sprite TriangleSprite()
    {
        var pixels = new Color32[ArrowWidth * ArrowHeight];
        for (int y = 0; y < ArrowHeight; y++)
        {
            float halfWidth = (y + 1f) / ArrowHeight * ArrowWidth / 2f;
            for (int x = 0; x < ArrowWidth; x++)
            {
                bool inside = Mathf.Abs(x + 0.5f - ArrowWidth / 2f) <= halfWidth;
                pixels[y * ArrowWidth + x] = new Color32(255, 255, 255, inside ? (byte)255 : (byte)0);
            }
        }

        Texture2D texture = new Texture2D(ArrowWidth, ArrowHeight, TextureFormat.RGBA32, false);
        texture.SetPixels32(pixels);
        texture.Apply();
        return Sprite.Create(texture, new Rect(0f, 0f, ArrowWidth, ArrowHeight), new Vector2(0.5f, 0.5f));
    }
}

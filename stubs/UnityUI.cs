// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems) and TextMeshPro (TMPro): the
// components Run Awards builds its overlay from, keeping the values they are given. Nothing is drawn.
using UnityEngine;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Holds no data and is built with no arguments in this stub, unlike Unity, whose
    /// PointerEventData takes an EventSystem and carries the pointer's position and button.
    /// </summary>
    public sealed class PointerEventData
    {
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public sealed class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    /// <summary>
    /// Has an empty body in this stub, unlike Unity, where it raycasts the canvas's graphics to
    /// deliver pointer events.
    /// </summary>
    public sealed class GraphicRaycaster : Behaviour
    {
    }
}

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, UpperCase = 16 }
    public enum TextAlignmentOptions { Left, Center, Right }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public sealed class TMP_FontAsset : Object
    {
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public sealed class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
        public FontStyles fontStyle { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
    }
}

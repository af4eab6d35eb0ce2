// Stand-in for Unity's UI module, UGUI (UnityEngine.UI) and UnityEvents, which no registry
// serves. Components hold their settings as plain data; there is no layout or drawing. Button
// and Slider do what a click or a drag would: onClick.Invoke() and setting value.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction listener in listeners.ToArray())
                listener();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in listeners.ToArray())
                listener(arg0);
        }
    }
}

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    public sealed class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public RenderMode renderMode { get; set; }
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

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class GraphicRaycaster : MonoBehaviour
    {
    }

    public class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float current;

        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        /// <summary>
        /// Changing minValue or maxValue here leaves the current value untouched, while Unity's
        /// Slider clamps it again to the new range and fires onValueChanged if it moved.
        /// </summary>
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        /// <summary>Clamped and, with wholeNumbers, rounded; only a change fires onValueChanged.</summary>
        public float value
        {
            get => current;
            set
            {
                float next = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers)
                    next = Mathf.Round(next);
                if (next == current)
                    return;
                current = next;
                onValueChanged.Invoke(next);
            }
        }
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2,
        }

        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
    }

    public class RectMask2D : MonoBehaviour
    {
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public float spacing { get; set; }
        public TextAnchor childAlignment { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            PreferredSize = 2,
        }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class LayoutElement : MonoBehaviour
    {
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
    }
}

// Stand-in for Unity's UGUI (UnityEngine.UI): graphics, selectables (Button, Slider) with
// navigation and colour tints, layout components and ScrollRect as plain data (no layout or
// rendering pass), and DefaultControls.CreateSlider. Written from Player Radio's callers.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        Color m_Color = Color.white;
        bool m_RaycastTarget = true;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable = true;
    }

    public class Image : MaskableGraphic { }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    public class Selectable : UIBehaviour
    {
        Navigation m_Navigation = Navigation.defaultNavigation;
        /// <summary>
        /// The colours are only stored. Unity's Selectable tints targetGraphic from this block as
        /// its state changes, which never happens in this stub.
        /// </summary>
        ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        Graphic m_TargetGraphic;
        bool m_Interactable = true;

        public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }
        public ColorBlock colors { get => m_Colors; set => m_Colors = value; }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }

        /// <summary>
        /// Unity's IsInteractable checks interactable and whether a CanvasGroup above blocks
        /// interaction, not whether the behaviour is active; this stub checks interactable and
        /// isActiveAndEnabled instead.
        /// </summary>
        public virtual bool IsInteractable() => m_Interactable && isActiveAndEnabled;

        /// <summary>Makes this the selection of the current EventSystem (as a controller would).</summary>
        public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        /// <summary>A click (pointer or submit): selects the button and runs onClick, when it is
        /// active and interactable. Returns whether it clicked.</summary>
        public bool Press()
        {
            // Unity's Button has no public Press. Clicks arrive through OnPointerClick and
            // OnSubmit, and selection comes from pointer-down or navigation rather than from the
            // click itself.
            if (!IsActive() || !IsInteractable()) return false;
            Select();
            m_OnClick.Invoke();
            return true;
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        public RectTransform fillRect, handleRect;
        float m_MinValue, m_MaxValue = 1f, m_Value;
        bool m_WholeNumbers;
        SliderEvent m_OnValueChanged = new SliderEvent();

        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value, true); } }
        public float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value, true); }

        public float normalizedValue
        {
            get => m_MaxValue == m_MinValue ? 0f : (value - m_MinValue) / (m_MaxValue - m_MinValue);
            set => this.value = m_MinValue + (m_MaxValue - m_MinValue) * Mathf.Clamp01(value);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        /// <summary>Clamps (and rounds with wholeNumbers); onValueChanged only when it changed.</summary>
        protected virtual void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp(input, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (v == m_Value) return;
            m_Value = v;
            UpdateVisuals();
            if (sendCallback) m_OnValueChanged.Invoke(v);
        }

        /// <summary>The fill spans 0..normalized of its area; the handle sits at normalized.</summary>
        void UpdateVisuals()
        {
            // Unity's Slider also honours its direction setting, including vertical sliders; this
            // stub always moves fill and handle along x, left to right.
            float n = normalizedValue;
            if (fillRect != null) { fillRect.anchorMin = new Vector2(0f, 0f); fillRect.anchorMax = new Vector2(n, 1f); }
            if (handleRect != null) { handleRect.anchorMin = new Vector2(n, 0f); handleRect.anchorMax = new Vector2(n, 1f); }
        }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment = TextAnchor.UpperLeft;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth = true, childControlHeight = true;
        public bool childForceExpandWidth = true, childForceExpandHeight = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout;
        public float minWidth = -1f, minHeight = -1f, preferredWidth = -1f, preferredHeight = -1f;
        public float flexibleWidth = -1f, flexibleHeight = -1f;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit, verticalFit;
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
    }

    public class RectMask2D : UIBehaviour { }

    public static class DefaultControls
    {
        /// <summary>The sprites Unity's controls are drawn with; nothing is drawn here.</summary>
        public struct Resources { }

        /// <summary>"Slider" with Background, Fill Area/Fill and Handle Slide Area/Handle, wired up.</summary>
        public static GameObject CreateSlider(Resources resources)
        {
            // The resources argument is ignored, so no image gets a sprite; Unity's CreateSlider
            // assigns its background, standard and knob sprites to these images.
            var root = new GameObject("Slider", typeof(RectTransform));
            ((RectTransform)root.transform).sizeDelta = new Vector2(160f, 20f);
            var background = Child("Background", root.transform, new Vector2(0f, 0.25f), new Vector2(1f, 0.75f));
            background.AddComponent<Image>();
            var fillArea = Child("Fill Area", root.transform, new Vector2(0f, 0.25f), new Vector2(1f, 0.75f));
            var fill = Child("Fill", fillArea.transform, Vector2.zero, new Vector2(0f, 1f));
            fill.AddComponent<Image>();
            var handleArea = Child("Handle Slide Area", root.transform, Vector2.zero, Vector2.one);
            var handle = Child("Handle", handleArea.transform, Vector2.zero, new Vector2(0f, 1f));
            ((RectTransform)handle.transform).sizeDelta = new Vector2(20f, 0f);
            var handleImage = handle.AddComponent<Image>();

            var slider = root.AddComponent<Slider>();
            slider.fillRect = (RectTransform)fill.transform;
            slider.handleRect = (RectTransform)handle.transform;
            slider.targetGraphic = handleImage;
            return root;
        }

        static GameObject Child(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.sizeDelta = Vector2.zero;
            return go;
        }
    }
}

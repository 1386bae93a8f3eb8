/*
 * Builds UI elements in the game's look. Capture copies the font, button sprite and panel sprite
 * (with their slice types and colors) from an InventoryGui into static fields, and the builders
 * then read those fields. Elements built before Capture, or when a source was missing, use the
 * defaults declared below, a null sprite and TMP's default font. Every builder goes through Rect,
 * so positions are measured from the parent's top-left corner. Button adds a ButtonTint that
 * recomputes hover and press colors from a base color, and SetButtonRest changes that base.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SmartContainers
{
    /// <summary>
    /// Builds UI elements (panels, texts, buttons, input boxes) in the game's look.
    /// </summary>
    internal static class GroupUi
    {
        /// <summary>
        /// Each look item is copied only when its source exists, so a partial or null gui leaves
        /// the earlier values in place.
        /// </summary>
        internal static void Capture(InventoryGui gui)
        {
            if (gui == null)
            {
                return;
            }
            // The font is held in a local and stored only at the end, and only if found, so a
            // later Capture without a name text keeps the earlier font.
            TMP_FontAsset captured = null;
            if (gui.m_containerName != null && gui.m_containerName.font != null)
            {
                captured = gui.m_containerName.font;
            }

            Image takeAll = gui.m_takeAllButton == null ? null : gui.m_takeAllButton.image;
            if (takeAll != null && takeAll.sprite != null)
            {
                // Sprite, slice type and color are taken together, and only when a sprite exists,
                // so a captured sprite is never paired with the fallback type and color.
                buttonSprite = takeAll.sprite;
                buttonType = takeAll.type;
                buttonColor = takeAll.color;
            }

            Image side = gui.m_container == null
                ? null
                : gui.m_container.GetComponent<Image>();
            if (side != null && side.sprite != null)
            {
                panelSprite = side.sprite;
                panelType = side.type;
                panelColor = side.color;
            }

            if (captured != null)
            {
                font = captured;
            }
        }

        /// <summary>
        /// Every Text gets this color; Input overrides it only for the placeholder.
        /// </summary>
        internal static readonly Color TextColor = new Color(1f, 0.85f, 0.57f);
        static TMP_FontAsset font;
        static Sprite buttonSprite;
        /// <summary>
        /// Fallbacks used until Capture finds a take-all button sprite.
        /// </summary>
        static Image.Type buttonType = Image.Type.Sliced;
        static Color buttonColor = new Color(0.29f, 0.20f, 0.13f);
        static Sprite panelSprite;
        /// <summary>
        /// Fallbacks used until Capture finds a container panel sprite.
        /// </summary>
        static Image.Type panelType = Image.Type.Sliced;
        static Color panelColor = new Color(0.16f, 0.11f, 0.08f, 0.97f);
        internal static Color ButtonColor { get { return buttonColor; } }

        /// <summary>
        /// With a ButtonTint, the base goes into Rest and Apply recomputes the current hover or
        /// press tint from it; a direct image.color write would be replaced on the next pointer
        /// event.
        /// </summary>
        internal static void SetButtonRest(Image image, Color color)
        {
            if (image == null)
            {
                return;
            }
            ButtonTint tint = image.GetComponent<ButtonTint>();
            if (tint == null)
            {
                image.color = color;
                return;
            }
            tint.Rest = color;
            tint.Apply();
        }

        /// <summary>
        /// Anchors and pivot sit at the parent's top-left, so y grows downward and is negated:
        /// x=10, y=20 gives anchoredPosition (10, -20), with the size taken directly as sizeDelta.
        /// </summary>
        internal static RectTransform Rect(string name, Transform parent,
            float x, float y, float width, float height)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform));
            RectTransform rect = obj.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        /// <summary>
        /// Fills the parent less inset on every side: inset 4 gives offsetMin (4, 4) and offsetMax
        /// (-4, -4).
        /// </summary>
        internal static void Stretch(RectTransform rect, float inset = 0f)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
        }

        /// <summary>
        /// Created at zero size; callers size it themselves or call Stretch.
        /// </summary>
        internal static Image AddImage(string name, Transform parent, Color color)
        {
            RectTransform rect = Rect(name, parent, 0f, 0f, 0f, 0f);
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            return image;
        }

        internal static TextMeshProUGUI Text(Transform parent, string value,
            float x, float y, float width, float height, float size)
        {
            RectTransform rect = Rect("Text", parent, x, y, width, height);
            // The object stays inactive while the text component is added and the captured font
            // assigned, and becomes active only after that.
            rect.gameObject.SetActive(false);
            TextMeshProUGUI text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null)
            {
                text.font = font;
            }
            rect.gameObject.SetActive(true);
            text.text = value;
            text.fontSize = size;
            text.color = TextColor;
            // Texts take no raycasts, so pointer events reach the button, cell or input behind
            // them.
            text.raycastTarget = false;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            text.overflowMode = TextOverflowModes.Ellipsis;
            return text;
        }

        internal static Button Button(Transform parent, string label,
            float x, float y, float width, float height, UnityAction action)
        {
            RectTransform rect = Rect("Button", parent, x, y, width, height);
            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = buttonSprite;
            image.type = buttonType;
            image.color = buttonColor;

            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = Color.white;
            colors.pressedColor = Color.white;
            colors.selectedColor = Color.white;
            // Normal, hover and pressed states all multiply by white and leave the image color
            // unchanged; only the disabled state dims it through the Selectable.
            colors.disabledColor = new Color(0.4f, 0.4f, 0.4f, 0.55f);
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.05f;
            button.colors = colors;
            // Hover and press tint come from ButtonTint; the Selectable colors stay white.
            rect.gameObject.AddComponent<ButtonTint>().Rest = image.color;
            button.onClick.AddListener(action);

            // Label is inset 6 on each side: a 100-wide button gets an 88-wide label that
            // auto-sizes between 11 and 16.
            TextMeshProUGUI text = Text(rect, label, 6f, 0f, width - 12f, height, 16f);
            text.alignment = TextAlignmentOptions.Center;
            text.enableAutoSizing = true;
            text.fontSizeMin = 11f;
            text.fontSizeMax = 16f;
            return button;
        }

        internal static TMP_InputField Input(Transform parent, string placeholder,
            float x, float y, float width, float height, int limit)
        {
            RectTransform rect = Rect("Input", parent, x, y, width, height);
            Image backdrop = rect.gameObject.AddComponent<Image>();
            backdrop.color = Color.white;
            TMP_InputField field = rect.gameObject.AddComponent<TMP_InputField>();
            // Kept disabled while it is being set up.
            field.enabled = false;
            field.targetGraphic = backdrop;
            field.characterLimit = limit;
            field.lineType = TMP_InputField.LineType.SingleLine;

            ColorBlock colors = field.colors;
            colors.normalColor = new Color(0.08f, 0.06f, 0.04f, 0.95f);
            colors.highlightedColor = new Color(0.20f, 0.15f, 0.09f, 1f);
            colors.pressedColor = new Color(0.28f, 0.20f, 0.12f, 1f);
            colors.selectedColor = new Color(0.32f, 0.22f, 0.12f, 1f);
            colors.disabledColor = new Color(0.08f, 0.06f, 0.04f, 0.5f);
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.08f;
            field.colors = colors;

            // The viewport is inset 8 horizontally and 4 vertically: a 200x32 field gets a 184x24
            // viewport at (8, 4). RectMask2D clips text that scrolls past it.
            RectTransform view = Rect("Viewport", rect, 8f, 4f, width - 16f, height - 8f);
            view.gameObject.AddComponent<RectMask2D>();
            TextMeshProUGUI entry = Text(view, "", 0f, 0f, width - 16f, height - 8f, 16f);
            // Stretch replaces the top-left sizing from Text so the entry and hint fill the
            // viewport.
            Stretch(entry.rectTransform);
            // A long entry overflows rather than being cut with an ellipsis; the viewport mask
            // clips it.
            entry.overflowMode = TextOverflowModes.Overflow;
            TextMeshProUGUI hint = Text(view, placeholder, 0f, 0f, width - 16f, height - 8f, 16f);
            Stretch(hint.rectTransform);
            hint.color = new Color(0.75f, 0.70f, 0.60f, 0.85f);
            hint.fontStyle = FontStyles.Italic;

            field.textViewport = view;
            field.textComponent = entry;
            field.placeholder = hint;
            field.customCaretColor = true;
            field.caretColor = new Color(1f, 0.92f, 0.7f, 1f);
            field.caretWidth = 2;
            field.caretBlinkRate = 0.85f;
            field.selectionColor = new Color(1f, 0.75f, 0.35f, 0.45f);
            // Enabled only once the viewport, text component and placeholder are all assigned.
            field.enabled = true;
            return field;
        }

        /// <summary>
        /// Uses the captured panel sprite; without one the panel is a plain rectangle in
        /// panelColor.
        /// </summary>
        internal static Image Panel(Transform parent)
        {
            Image panel = AddImage("Panel", parent, panelColor);
            panel.sprite = panelSprite;
            panel.type = panelType;
            return panel;
        }
    }

    /// <summary>
    /// Tints the Image on this object by its hover and press state.
    /// Tints are derived from Rest on each Apply and never saved as the base, so they
    /// cannot compound across hovers.
    /// </summary>
    internal sealed class ButtonTint : MonoBehaviour,
        UnityEngine.EventSystems.IPointerEnterHandler,
        UnityEngine.EventSystems.IPointerExitHandler,
        UnityEngine.EventSystems.IPointerDownHandler,
        UnityEngine.EventSystems.IPointerUpHandler
    {
        /// <summary>
        /// Cached from Awake; Apply looks it up again if it is still null.
        /// </summary>
        Image image;
        bool over;
        bool down;

        void Awake()
        {
            image = GetComponent<Image>();
            if (image != null)
            {
                // The image's current color becomes the base that Apply tints from.
                Rest = image.color;
            }
        }

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
        {
            over = true;
            Apply();
        }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
        {
            over = false;
            // Leaving also clears the press, so a press dragged off the button returns to the rest
            // color.
            down = false;
            Apply();
        }

        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
        {
            down = true;
            Apply();
        }

        public void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData)
        {
            down = false;
            Apply();
        }

        /// <summary>
        /// Press wins over hover, and hover over rest. Starting from the fallback button color
        /// (0.29, 0.20, 0.13), hover lerps halfway to (1, 0.76, 0.34) and gives (0.645, 0.48,
        /// 0.235), while press at 0.72 gives about (0.80, 0.60, 0.28).
        /// </summary>
        internal void Apply()
        {
            if (image == null)
            {
                image = GetComponent<Image>();
            }
            if (image == null)
            {
                return;
            }
            if (down)
            {
                image.color = Lift(Rest, 0.72f);
            }
            else if (over)
            {
                image.color = Lift(Rest, 0.5f);
            }
            else
            {
                image.color = Rest;
            }
        }

        static Color Lift(Color color, float amount)
        {
            // The target takes the source alpha, so only RGB moves and transparency is kept.
            Color toward = new Color(1f, 0.76f, 0.34f, color.a);
            return Color.Lerp(color, toward, amount);
        }

        /// <summary>
        /// White until Awake or a caller sets it; SetButtonRest writes it and then calls Apply.
        /// </summary>
        internal Color Rest = Color.white;
    }
}

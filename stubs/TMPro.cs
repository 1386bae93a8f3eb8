// Stand-in for TextMesh Pro (TMPro): text components as plain data, and TMP_InputField, whose text
// setter fires onValueChanged and whose onSubmit/onSelect/onDeselect the host fires.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : Object { }
    public enum TextAlignmentOptions { TopLeft, Center, MidlineLeft, MidlineRight, Left }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    public enum TextWrappingModes { NoWrap, Normal }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        string value = "";
        public string text
        {
            get => value;
            set
            {
                string next = value ?? "";
                if (characterLimit > 0 && next.Length > characterLimit) next = next.Substring(0, characterLimit);
                if (next == this.value) return;
                this.value = next;
                if (textComponent) textComponent.text = next;
                onValueChanged.Invoke(next);
            }
        }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; }
        public int caretWidth { get; set; }
        public float caretBlinkRate { get; set; }
        public Color selectionColor { get; set; }
        /// <summary>True while the field has the keyboard.</summary>
        public bool isFocused { get; private set; }
        /// <summary>
        /// Unlike TextMesh Pro, where ActivateInputField and Select set focus during a later frame
        /// update and Select fires onSelect, both calls here set isFocused at once and fire no
        /// event, so a host that wants onSelect has to invoke it.
        /// </summary>
        public void ActivateInputField() => isFocused = true;
        public override void Select() => isFocused = true;
        /// <summary>The host's focus change: the field loses the keyboard and fires onDeselect.</summary>
        public void Deselect() { isFocused = false; onDeselect.Invoke(text); }
    }
}

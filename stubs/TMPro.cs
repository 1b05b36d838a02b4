// Stand-in for TextMeshPro (TMPro): plain holders of a label's text and settings and an input
// field's text; nothing lays out or draws.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset
    {
    }

    public enum TextAlignmentOptions
    {
        Left,
        Center,
        BottomLeft
    }

    public class TextMeshProUGUI : Graphic
    {
        public string text;
        public TMP_FontAsset font;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping;
        public bool enableAutoSizing;
        public float fontSizeMin;
        public float fontSizeMax;

        public RectTransform rectTransform => (RectTransform)transform;

        /// <summary>
        /// This stub only stores the string; TextMeshPro's SetText also marks the text for
        /// re-layout and redraw.
        /// </summary>
        public void SetText(string sourceText, bool syncTextInputBox = true)
        {
            text = sourceText;
        }
    }

    public class TMP_InputField : MonoBehaviour
    {
        public string text;
        public RectTransform textViewport;
        public TextMeshProUGUI textComponent;
        public TMP_FontAsset fontAsset;
        public float pointSize;
        public Graphic targetGraphic;
        public SubmitEvent onEndEdit = new SubmitEvent();

        public class SubmitEvent : UnityEvent<string>
        {
        }
    }
}

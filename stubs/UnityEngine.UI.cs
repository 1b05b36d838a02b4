// Stand-in for Unity's UI (UnityEngine.UI): plain holders of what the plug-in sets; nothing lays
// out or draws.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color;
        public bool raycastTarget;
    }

    public class Image : Graphic
    {
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minWidth;
        public float minHeight;
        public float preferredWidth;
        public float preferredHeight;
        public float flexibleWidth;
        public float flexibleHeight;
    }

    public class HorizontalOrVerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding;
        public float spacing;
        public bool childControlWidth;
        public bool childControlHeight;
        public bool childForceExpandWidth;
        public bool childForceExpandHeight;
        public TextAnchor childAlignment;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class RectMask2D : MonoBehaviour
    {
    }

    public class ScrollRect : MonoBehaviour
    {
        public bool horizontal;
        public MovementType movementType;
        public float scrollSensitivity;
        public RectTransform content;
        public RectTransform viewport;

        public enum MovementType
        {
            Clamped
        }
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public FitMode verticalFit;

        public enum FitMode
        {
            PreferredSize
        }
    }

    public class Button : MonoBehaviour
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public class ButtonClickedEvent : UnityEvent
        {
        }
    }
}

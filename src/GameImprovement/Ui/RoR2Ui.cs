/*
 * Builds pause-menu UI for the game in code from Unity UI and TextMeshPro objects. OpenSubmenu
 * destroys any submenu the pause controller already holds and builds a dimmed full-screen root
 * under the pause root panel, holding a padded vertical-layout card. It stores that root in the
 * controller's private submenu field by reflection and switches the pause panels so the card is
 * shown. The returned Submenu carries the card, the exit button as a clone template, and that
 * button's font; its helpers add titles, rows, buttons, inputs and scroll lists under the card or
 * under each other. Close, or the next OpenSubmenu, removes the whole tree.
 */
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GameImprovement.Ui
{
    // RoR2 pause UI building blocks: a full-screen dim scrim, a bordered
    // card, a title, a TMP input, a scrollable result list. Buttons and the
    // font are taken from the exit game button that is already on screen.
    internal static class RoR2Ui
    {
        public static readonly Color BoxColor = new Color(0.09f, 0.1f, 0.12f, 0.96f);
        public static readonly Color MutedText = new Color(0.72f, 0.75f, 0.8f);
        public static readonly Color HeaderText = new Color(0.95f, 0.8f, 0.45f);

        /// <summary>
        /// AccessTools.Field gives null when the field is not found, and every use checks for that.
        /// In that case an earlier submenu is not destroyed and the new root is not registered with
        /// the controller.
        /// </summary>
        private static readonly FieldInfo SubmenuField = AccessTools.Field(typeof(PauseScreenController), "submenuObject");

        // A real button (same material, sounds and highlight as the exit button),
        // placed right before the exit button.
        public static GameObject AddPauseButton(PauseScreenController pause, string name, string label, UnityAction onClick)
        {
            // Returns null when the controller has no exit button, so callers must handle a null
            // result.
            var template = pause.exitGameButton;
            if (template == null)
            {
                return null;
            }

            var go = CloneButton(template, template.transform.parent, label, onClick);
            go.name = name;
            // Taking the template's index pushes the exit button down by one. For example, with
            // exit at index 4, the clone is appended at 5, moved to 4, and exit becomes 5, so the
            // new button sits directly above it.
            go.transform.SetSiblingIndex(template.transform.GetSiblingIndex());
            return go;
        }

        public static Submenu OpenSubmenu(PauseScreenController pause, string name, Vector2 anchorMin, Vector2 anchorMax)
        {
            // Only one submenu exists at a time. Object.Destroy is deferred, so the old tree is
            // removed at the end of the frame.
            var existing = SubmenuField != null ? (GameObject)SubmenuField.GetValue(pause) : null;
            // Unity's bool conversion is false both for null and for an already destroyed object,
            // so a submenu closed earlier is skipped here.
            if (existing)
            {
                Object.Destroy(existing);
            }

            var root = new GameObject(name, typeof(RectTransform));
            var rootRt = (RectTransform)root.transform;
            rootRt.SetParent(pause.rootPanel, false);
            Stretch(rootRt, Vector2.zero, Vector2.one);

            // The scrim Image on the full-screen root also catches raycasts, so pause buttons
            // underneath it do not receive clicks.
            var scrim = root.AddComponent<Image>();
            scrim.color = new Color(0f, 0f, 0f, 0.6f);

            var box = NewRect("Box", rootRt);
            // The anchors are fractions of the root panel. For example, (0.25, 0.15) to (0.75,
            // 0.85) gives a card half as wide and 70% as tall, with zero offsets.
            Stretch(box, anchorMin, anchorMax);
            var boxImage = box.gameObject.AddComponent<Image>();
            boxImage.color = BoxColor;
            var outline = box.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.55f, 0.6f, 0.65f, 0.6f);
            // The offset (2, -2) draws the border copy shifted right and down.
            outline.effectDistance = new Vector2(2f, -2f);

            var layout = box.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(24, 24, 18, 18);
            layout.spacing = 10f;
            layout.childControlWidth = true;
            // Children fill the card's width, but each height comes from its preferred or
            // LayoutElement size and is not stretched. This lets ScrollList's flexible height take
            // the space that is left.
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            if (SubmenuField != null)
            {
                SubmenuField.SetValue(pause, root);
            }
            // Switches the controller's panels: pausePanel and mainPanel are hidden and
            // gameMenuPanel is shown, which makes the new root visible.
            pause.pausePanel.gameObject.SetActive(false);
            pause.gameMenuPanel.gameObject.SetActive(true);
            pause.mainPanel.gameObject.SetActive(false);

            var submenu = new Submenu { root = root, box = box, buttonTemplate = pause.exitGameButton };
            // Takes the first TMP text under the exit button, inactive ones included. When none is
            // found, font stays null and Text keeps TMP's default font.
            var source = pause.exitGameButton != null ? pause.exitGameButton.GetComponentInChildren<TextMeshProUGUI>(true) : null;
            submenu.font = source != null ? source.font : null;
            return submenu;
        }

        // The button-image reuse: game buttons carry localisation controllers
        // that would rewrite the text, so strip those and set our own label.
        public static GameObject CloneButton(GameObject template, Transform parent, string label, UnityAction onClick)
        {
            var go = Object.Instantiate(template, parent);
            foreach (var language in go.GetComponentsInChildren<LanguageTextMeshController>(true))
            {
                // DestroyImmediate removes the controllers at once, so they cannot rewrite the
                // label that SetButtonText sets next.
                Object.DestroyImmediate(language);
            }
            SetButtonText(go, label);

            var button = go.GetComponent<Button>();
            if (button != null)
            {
                // A fresh event drops the listeners cloned with the template, so clicking the
                // clone does not fire the exit button's action.
                button.onClick = new Button.ButtonClickedEvent();
                if (onClick != null)
                {
                    button.onClick.AddListener(onClick);
                }
            }

            // Activated even when the template was inactive.
            go.SetActive(true);
            return go;
        }

        public static void SetButtonText(GameObject button, string label)
        {
            // Every TMP text under the button, inactive ones included, gets the same label.
            foreach (var text in button.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                text.text = label;
            }
        }

        public static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            // Passing false keeps local values, so the new rect starts at the parent's origin with
            // its default local transform.
            rt.SetParent(parent, false);
            return rt;
        }

        public static void Stretch(RectTransform rt, Vector2 min, Vector2 max)
        {
            rt.anchorMin = min;
            rt.anchorMax = max;
            // Zero offsets put the edges exactly on the anchors. Scale is reset so that inherited
            // scaling does not shrink the rect.
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
        }

        /// <summary>
        /// A negative height or width leaves that axis untouched. Otherwise min and preferred are
        /// set to the value and flexible to 0, pinning the size. An existing LayoutElement is
        /// reused.
        /// </summary>
        public static LayoutElement Size(GameObject go, float height, float width = -1f)
        {
            var element = go.GetComponent<LayoutElement>();
            if (element == null)
            {
                element = go.AddComponent<LayoutElement>();
            }
            if (height >= 0f)
            {
                element.minHeight = height;
                element.preferredHeight = height;
                element.flexibleHeight = 0f;
            }
            if (width >= 0f)
            {
                element.minWidth = width;
                element.preferredWidth = width;
                element.flexibleWidth = 0f;
            }
            return element;
        }
    }

    // Returned by RoR2Ui.OpenSubmenu: builds the card contents and holds the
    // root so the submenu can be torn down when it closes.
    internal class Submenu
    {
        public const float ButtonHeight = 46f;

        public GameObject root;
        public RectTransform box;
        public GameObject buttonTemplate;
        public TMP_FontAsset font;

        /// <summary>
        /// Destroys the root and with it the card and all its contents. The controller's field
        /// still points at the destroyed root, which OpenSubmenu's check treats as absent.
        /// </summary>
        public void Close()
        {
            if (root != null)
            {
                Object.Destroy(root);
            }
        }

        public TextMeshProUGUI Text(Transform parent, string text, float size, TextAlignmentOptions align, Color color)
        {
            var rt = RoR2Ui.NewRect("Text", parent);
            var label = rt.gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null)
            {
                label.font = font;
            }
            label.text = text;
            label.fontSize = size;
            label.alignment = align;
            label.color = color;
            // Labels ignore raycasts so they do not take clicks meant for the buttons, inputs or
            // scroll areas beneath them.
            label.raycastTarget = false;
            label.enableWordWrapping = true;
            return label;
        }

        public TextMeshProUGUI Title(string text)
        {
            // Parented to the card, so it becomes the card's first layout child at whatever point
            // it is called, with a fixed height of 48.
            var title = Text(box, text, 38f, TextAlignmentOptions.Center, Color.white);
            RoR2Ui.Size(title.gameObject, 48f, -1f);
            return title;
        }

        public GameObject Button(Transform parent, string label, UnityAction onClick)
        {
            var go = RoR2Ui.CloneButton(buttonTemplate, parent, label, onClick);
            var element = RoR2Ui.Size(go, ButtonHeight, -1f);
            // Size pins the height to 46, and the width is then opened up. With preferred 0 and
            // flexible 1, buttons in a Row split the leftover width evenly.
            element.minWidth = 0f;
            element.preferredWidth = 0f;
            element.flexibleWidth = 1f;
            // auto-size the inherited label so longer text fits the button
            foreach (var text in go.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                text.enableAutoSizing = true;
                text.fontSizeMin = 12f;
                text.fontSizeMax = 20f;
                // With wrapping off, auto-sizing shrinks long labels between 20 and 12 points
                // instead of breaking them onto a second line.
                text.enableWordWrapping = false;
            }
            return go;
        }

        public RectTransform Row(Transform parent, float height)
        {
            var row = RoR2Ui.NewRect("Row", parent);
            RoR2Ui.Size(row.gameObject, height, -1f);
            var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 10f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            // Widths come from each child's LayoutElement. Fixed-width inputs keep their width,
            // while flexible buttons and inputs share what remains.
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = true;
            layout.childAlignment = TextAnchor.MiddleLeft;
            return row;
        }

        public TMP_InputField Input(Transform parent, string value, float width, UnityAction<string> onEndEdit = null)
        {
            var go = RoR2Ui.NewRect("Input", parent);
            var image = go.gameObject.AddComponent<Image>();
            image.color = new Color(0.02f, 0.03f, 0.04f, 0.9f);
            var outline = go.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.45f, 0.5f, 0.55f, 0.7f);
            var element = RoR2Ui.Size(go.gameObject, 40f, width);
            // A negative width leaves the width unpinned; flexible 1 then lets the input fill the
            // row's remaining space.
            if (width < 0f)
            {
                element.flexibleWidth = 1f;
            }

            var viewport = RoR2Ui.NewRect("Text Area", go);
            RoR2Ui.Stretch(viewport, Vector2.zero, Vector2.one);
            viewport.offsetMin = new Vector2(10f, 4f);
            viewport.offsetMax = new Vector2(-10f, -4f);
            // The text area is inset by 10 horizontally and 4 vertically, and RectMask2D clips
            // text scrolled past those edges.
            viewport.gameObject.AddComponent<RectMask2D>();

            var label = Text(viewport, "", 20f, TextAlignmentOptions.Left, Color.white);
            // Text turns wrapping on, so it is turned off again here for a single-line field.
            label.enableWordWrapping = false;
            RoR2Ui.Stretch(label.rectTransform, Vector2.zero, Vector2.one);

            // The field is added after its viewport and label exist and is then wired to them. The
            // background image becomes its target graphic for color transitions.
            var field = go.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = viewport;
            field.textComponent = label;
            if (font != null)
            {
                field.fontAsset = font;
            }
            field.pointSize = 20f;
            field.targetGraphic = image;
            // A null value becomes an empty string.
            field.text = value ?? "";
            if (onEndEdit != null)
            {
                field.onEndEdit.AddListener(onEndEdit);
            }
            return field;
        }

        public RectTransform ScrollList(Transform parent)
        {
            var scroll = RoR2Ui.NewRect("Scroll", parent);
            var element = scroll.gameObject.AddComponent<LayoutElement>();
            // Takes the card height left over by the fixed-height children, but never less than
            // 120.
            element.flexibleHeight = 1f;
            element.minHeight = 120f;
            var background = scroll.gameObject.AddComponent<Image>();
            background.color = new Color(0f, 0f, 0f, 0.35f);
            // Clips list rows scrolled outside the visible area.
            scroll.gameObject.AddComponent<RectMask2D>();

            var rect = scroll.gameObject.AddComponent<ScrollRect>();
            rect.horizontal = false;
            rect.movementType = ScrollRect.MovementType.Clamped;
            rect.scrollSensitivity = 40f;

            var content = RoR2Ui.NewRect("Content", scroll);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            // Anchored to the top with full width and a top pivot, so the list grows downward. The
            // ContentSizeFitter sets its height to the rows' preferred total, and the ScrollRect
            // scrolls once that exceeds the viewport. Clamped movement stops overscrolling.
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(16, 16, 10, 14);
            layout.spacing = 4f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            rect.content = content;
            // The scroll rect itself is the viewport. Callers add rows to the returned content.
            rect.viewport = scroll;
            return content;
        }

        public static void Clear(Transform parent)
        {
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                // Destroy is deferred, so removed rows still count as children until the frame
                // ends. Refilling the list in the same frame briefly leaves old and new rows side
                // by side.
                Object.Destroy(parent.GetChild(i).gameObject);
            }
        }
    }
}

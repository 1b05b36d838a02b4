// Stand-in for the game's screens (RoR2.UI): the pause screen as its prefab holds it, and the
// boss health bar's controller with the game's own label.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class PauseScreenController : MonoBehaviour
    {
        public RectTransform rootPanel;
        public RectTransform mainPanel;
        public RectTransform pausePanel;
        public RectTransform gameMenuPanel;
        public GameObject exitGameButton;
        private GameObject submenuObject = null;

        // What the game's prefab holds: the panels, and the menu's exit button, whose label carries
        // its token and the game's font and whose action quits the game.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            rootPanel = Panel("RootPanel", transform);
            pausePanel = Panel("PausePanel", rootPanel);
            gameMenuPanel = Panel("GameMenuPanel", rootPanel);
            mainPanel = Panel("MainPanel", gameMenuPanel);
            exitGameButton = new GameObject("GenericMenuButton (Quit)", typeof(RectTransform), typeof(Button), typeof(LayoutElement));
            exitGameButton.transform.SetParent(mainPanel, false);
            exitGameButton.GetComponent<Button>().onClick.AddListener(Application.Quit);
            var label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LanguageTextMeshController));
            label.transform.SetParent(exitGameButton.transform, false);
            label.GetComponent<LanguageTextMeshController>().token = "PAUSE_QUIT_GAME";
            label.GetComponent<TextMeshProUGUI>().text = Language.GetString("PAUSE_QUIT_GAME");
            label.GetComponent<TextMeshProUGUI>().font = new TMP_FontAsset();
        }

        // Once a submenu is gone, the main panel shows again.
        private void Update()
        {
            if (!submenuObject)
            {
                mainPanel.gameObject.SetActive(true);
            }
        }

        private static RectTransform Panel(string name, Transform parent)
        {
            var panel = new GameObject(name, typeof(RectTransform));
            panel.transform.SetParent(parent, false);
            return (RectTransform)panel.transform;
        }
    }

    public class HUDBossHealthBarController : MonoBehaviour
    {
        public TextMeshProUGUI healthLabel;
        public BossGroup currentBossGroup;
        private int oldTotalHealth;
        private int oldTotalMaxHealth;

        private void Awake()
        {
            var label = new GameObject("HealthLabel", typeof(RectTransform));
            label.transform.SetParent(transform, false);
            healthLabel = label.AddComponent<TextMeshProUGUI>();
        }

        /// <summary>
        /// When the floored totals differ from the ones last seen, writes the long label and keeps
        /// the new ones.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            if (currentBossGroup == null)
            {
                return;
            }
            int totalHealth = Mathf.FloorToInt(currentBossGroup.totalObservedHealth);
            int totalMaxHealth = Mathf.FloorToInt(currentBossGroup.totalMaxObservedMaxHealth);
            if (totalHealth != oldTotalHealth || totalMaxHealth != oldTotalMaxHealth)
            {
                healthLabel.SetText($"{totalHealth}/{totalMaxHealth}");
                oldTotalHealth = totalHealth;
                oldTotalMaxHealth = totalMaxHealth;
            }
        }
    }
}

/*
 * Builds a pause-menu panel that lets the host set the player team level, and set and lock the
 * monster team level, during a run. Open attaches this component to a new submenu and calls Build
 * once; Build lays out the rows and wires each button to LevelCapsPlugin. Update then refreshes
 * the current-level labels every frame from TeamManager. Typed levels go through TryLevel, which
 * rejects bad input and clamps to the team's cap before any level is applied.
 */
using System;
using GameImprovement.Ui;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace LevelCaps
{
    // Окно админа: меняет уровень игроков и врагов прямо во время забега.
    internal class AdminMenu : MonoBehaviour
    {
        private Submenu menu;
        private TextMeshProUGUI playerNow;
        private TextMeshProUGUI monsterNow;
        private TextMeshProUGUI status;
        private TMP_InputField playerInput;
        private TMP_InputField monsterInput;
        private GameObject unlockButton;

        public static void Open(RoR2.UI.PauseScreenController pause)
        {
            var menu = RoR2Ui.OpenSubmenu(pause, "LevelCapsAdmin", new Vector2(0.25f, 0.2f), new Vector2(0.75f, 0.8f));
            // The component sits on the submenu's root object, so its Update runs while that
            // object is active.
            AdminMenu controller = menu.root.AddComponent<AdminMenu>();
            controller.menu = menu;
            // Build must run after menu is assigned, because every widget is created through it.
            controller.Build();
        }

        private void Build()
        {
            menu.Title("Админ-режим: уровни");
            menu.Text(menu.box,
                $"Лимиты: враги {LevelCapsPlugin.EnemyCap}, игроки {LevelCapsPlugin.PlayerCap}" +
                (Apocalypse.Active ? "   ·   сложность «Апокалипсис»" : ""),
                18f, TextAlignmentOptions.Center, RoR2Ui.MutedText);

            // Игроки.
            playerNow = menu.Text(menu.box, "", 24f, TextAlignmentOptions.BottomLeft, RoR2Ui.HeaderText);
            RoR2Ui.Size(playerNow.gameObject, height: 40f);
            var playerRow = menu.Row(menu.box, Submenu.ButtonHeight);
            playerInput = menu.Input(playerRow, "100", 200f);
            // The lambda reads status only when clicked. status is created further down in Build,
            // which finishes before any click can happen.
            menu.Button(playerRow, "Поставить игрокам", () =>
            {
                if (!TryLevel(playerInput.text, (uint)LevelCapsPlugin.PlayerCap, out uint level))
                {
                    return;
                }
                LevelCapsPlugin.SetPlayerLevel(level);
                // Reads the level back from TeamManager instead of echoing level, so the label
                // shows what the game actually holds.
                status.text = $"Игроки: уровень {TeamManager.instance.GetTeamLevel(TeamIndex.Player)}";
            });

            // Враги.
            monsterNow = menu.Text(menu.box, "", 24f, TextAlignmentOptions.BottomLeft, RoR2Ui.HeaderText);
            RoR2Ui.Size(monsterNow.gameObject, height: 40f);
            var monsterRow = menu.Row(menu.box, Submenu.ButtonHeight);
            monsterInput = menu.Input(monsterRow, "1000", 200f);
            menu.Button(monsterRow, "Поставить и зафиксировать", () =>
            {
                if (!TryLevel(monsterInput.text, (uint)LevelCapsPlugin.EnemyCap, out uint level))
                {
                    return;
                }
                LevelCapsPlugin.LockMonsterLevel(level);
                status.text = $"Враги: уровень {TeamManager.instance.GetTeamLevel(TeamIndex.Monster)}, зафиксирован";
            });
            var unlockRow = menu.Row(menu.box, Submenu.ButtonHeight);
            // Kept in a field so Update can show this row only while the monster level is locked.
            unlockButton = menu.Button(unlockRow, "Снять фиксацию (уровень врагов снова растёт со временем)", () =>
            {
                LevelCapsPlugin.UnlockMonsterLevel();
                status.text = "Фиксация снята";
            });

            status = menu.Text(menu.box, "", 18f, TextAlignmentOptions.Center, Color.white);
            RoR2Ui.Size(status.gameObject, height: 30f);

            var spacer = RoR2Ui.NewRect("Spacer", menu.box);
            // The flexible-height spacer soaks up leftover height in the box's layout, which keeps
            // the Back row at the bottom.
            spacer.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;
            var backRow = menu.Row(menu.box, Submenu.ButtonHeight);
            menu.Button(backRow, "Назад", () => menu.Close());
        }

        private void Update()
        {
            // Outside a run there is no TeamManager instance; the labels then keep their last
            // text.
            if (TeamManager.instance == null)
            {
                return;
            }
            playerNow.text = $"Уровень игроков сейчас: {TeamManager.instance.GetTeamLevel(TeamIndex.Player)}";
            monsterNow.text = $"Уровень врагов сейчас: {TeamManager.instance.GetTeamLevel(TeamIndex.Monster)}" +
                              (LevelCapsPlugin.MonsterLevelLocked ? "  (зафиксирован)" : "");
            unlockButton.SetActive(LevelCapsPlugin.MonsterLevelLocked);
        }

        private bool TryLevel(string text, uint cap, out uint level)
        {
            // Trims the text and parses it as unsigned, so empty text, non-digits and negative
            // numbers all fail, and 0 is rejected separately. Values above cap are clamped, not
            // rejected: with a player cap of 50000, input 70000 gives 50000 and returns true.
            if (!uint.TryParse((text ?? "").Trim(), out level) || level < 1)
            {
                status.text = $"Введите число от 1 до {cap}";
                return false;
            }
            if (level > cap)
            {
                level = cap;
            }
            return true;
        }
    }
}

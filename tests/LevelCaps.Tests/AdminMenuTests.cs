/*
 * Drives the level admin submenu on the pause screen the way a player would. Each test starts a
 * run, opens a new PauseScreenController, clicks buttons found by their visible label, and reads
 * the menu's private input and text fields through a Harmony Traverse. OpenAdmin must run before
 * any use of the menu, because it turns AdminMode on and clicks the admin button that brings up
 * the AdminMenu. LevelCapsPlugin.AdminMode is static state shared by all tests, so each test sets
 * it itself and does not rely on an earlier one.
 */
using System;
using System.Linq;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

namespace LevelCaps.Tests
{
    public class AdminMenuTests
    {
        private const string AdminLabel = "Админ: уровни";
        private const string UnlockLabel = "Снять фиксацию (уровень врагов снова растёт со временем)";

        [Fact]
        public void SubmenuSetsLocksAndUnlocksLevels()
        {
            TeamManager teams = Game.StartRun(DifficultyIndex.Normal);
            PauseScreenController pause = OpenAdmin(out Traverse menu);

            // The inputs are private fields, so values are typed straight into the input boxes and
            // the matching button is clicked afterwards, as a player would do.
            menu.Field<TMP_InputField>("playerInput").Value.text = "42";
            menu.Field<TMP_InputField>("monsterInput").Value.text = "777";
            Click(pause, "Поставить игрокам");
            Assert.Equal("Игроки: уровень 42", Text(menu, "status"));
            Click(pause, "Поставить и зафиксировать");
            Assert.Equal("Враги: уровень 777, зафиксирован", Text(menu, "status"));
            // The current-level texts are only refreshed in the menu's Update, so it is sent by
            // hand before they are read.
            Update(menu);
            Assert.Equal("Уровень игроков сейчас: 42", Text(menu, "playerNow"));
            Assert.Equal("Уровень врагов сейчас: 777  (зафиксирован)", Text(menu, "monsterNow"));

            // With the lock on, raising the ambient level to 900 must leave the monster team at
            // 777; after unlocking, 950 reaches the team at once.
            Run.instance.SetAmbientLevel(900f);
            Assert.Equal(777u, teams.GetTeamLevel(TeamIndex.Monster));

            Click(pause, UnlockLabel);
            Run.instance.SetAmbientLevel(950f);
            Assert.Equal(950u, teams.GetTeamLevel(TeamIndex.Monster));
            Update(menu);
            // Find only sees active buttons, so null here means the unlock button was hidden once
            // nothing was locked any more.
            Assert.Null(Find(pause, UnlockLabel));

            Click(pause, "Назад");
            pause.gameObject.SendMessage("Update");
            // After the back button and one pause screen Update, the main panel must be showing
            // again.
            Assert.True(pause.mainPanel.gameObject.activeSelf);
        }

        [Theory]
        [InlineData("0", "Введите число от 1 до 1500")]
        [InlineData("abc", "Введите число от 1 до 1500")]
        [InlineData("99999", "Игроки: уровень 1500")]
        public void PlayerLevelEntryIsCheckedAndClamped(string entry, string status)
        {
            Game.StartRun(DifficultyIndex.Normal);
            PauseScreenController pause = OpenAdmin(out Traverse menu);

            menu.Field<TMP_InputField>("playerInput").Value.text = entry;
            Click(pause, "Поставить игрокам");

            Assert.Equal(status, Text(menu, "status"));
        }

        [Fact]
        public void AdminButtonIsOnlyOnTheHostWithAdminModeInARun()
        {
            Game.StartRun(DifficultyIndex.Normal);
            LevelCapsPlugin.AdminMode.Value = false;
            Assert.Null(Find(OpenPause(), AdminLabel));

            LevelCapsPlugin.AdminMode.Value = true;
            NetworkServer.active = false;
            Assert.Null(Find(OpenPause(), AdminLabel));

            NetworkServer.active = true;
            // Destroying the run ends it, and ending a run also clears AdminMode, which is why the
            // next line turns it back on before checking.
            UnityEngine.Object.Destroy(Run.instance.gameObject);
            LevelCapsPlugin.AdminMode.Value = true;
            Assert.Null(Find(OpenPause(), AdminLabel));

            Game.StartRun(DifficultyIndex.Normal);
            LevelCapsPlugin.AdminMode.Value = true;
            PauseScreenController pause = OpenPause();
            Button button = Find(pause, AdminLabel);
            // The admin button is placed directly above the exit button among its siblings.
            Assert.Equal(pause.exitGameButton.transform.GetSiblingIndex() - 1, button.transform.GetSiblingIndex());

            // The clone keeps none of the exit button's action.
            bool quit = false;
            Action onQuit = () => quit = true;
            Application.quitting += onQuit;
            button.onClick.Invoke();
            Application.quitting -= onQuit;
            Assert.False(quit);
        }

        [Fact]
        public void RunEndClearsTheLockAndAdminMode()
        {
            Game.StartRun(DifficultyIndex.Normal);
            LevelCapsPlugin.AdminMode.Value = true;
            LevelCapsPlugin.LockMonsterLevel(777);

            UnityEngine.Object.Destroy(Run.instance.gameObject);

            Assert.False(LevelCapsPlugin.AdminMode.Value);
            TeamManager teams = Game.StartRun(DifficultyIndex.Normal);
            Run.instance.SetAmbientLevel(900f);
            Assert.Equal(900u, teams.GetTeamLevel(TeamIndex.Monster));
        }

        private static PauseScreenController OpenPause()
        {
            // Each call builds a new pause screen, so every check starts from a fresh set of
            // buttons.
            return new GameObject("PauseScreen", typeof(RectTransform)).AddComponent<PauseScreenController>();
        }

        private static PauseScreenController OpenAdmin(out Traverse menu)
        {
            LevelCapsPlugin.AdminMode.Value = true;
            PauseScreenController pause = OpenPause();
            Click(pause, AdminLabel);
            menu = Traverse.Create(pause.gameObject.GetComponentsInChildren<AdminMenu>(true).Single());
            return pause;
        }

        private static Button Find(PauseScreenController pause, string label)
        {
            // Only active buttons are searched and the first label match wins; with no match this
            // returns null, and Click then throws.
            return pause.gameObject.GetComponentsInChildren<Button>(false)
                .FirstOrDefault(button => button.gameObject.GetComponentInChildren<TextMeshProUGUI>(true).text == label);
        }

        private static void Click(PauseScreenController pause, string label)
        {
            Find(pause, label).onClick.Invoke();
        }

        private static string Text(Traverse menu, string label)
        {
            return menu.Field<TextMeshProUGUI>(label).Value.text;
        }

        private static void Update(Traverse menu)
        {
            ((AdminMenu)menu.GetValue()).gameObject.SendMessage("Update");
        }
    }
}

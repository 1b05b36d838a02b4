/*
 * Checks the boss health bar label: the watched group's current and maximum health written short
 * with one suffix per thousand, in English or Russian by the current language, plus the block of
 * its living members when there is one. Watch builds a BossGroup with a CombatSquad from the given
 * bodies, hands it to a new HUDBossHealthBarController and runs one LateUpdate so the label gets
 * written.
 */
using System.Linq;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace LevelCaps.Tests
{
    public class BossHealthBarTests
    {
        [Fact]
        public void LabelShowsTheWatchedGroupsTotalsShort()
        {
            Game.StartRun(DifficultyIndex.Normal);
            CharacterBody boss = Game.Spawn(TeamIndex.Monster, 1f, body => body.baseMaxHealth = 18.8e9f);
            boss.healthComponent.health = 12.5e9f;

            Assert.Equal("12.50B/18.80B", Watch(boss).healthLabel.text);
        }

        [Fact]
        public void NumbersTakeOneSuffixPerThousand()
        {
            // Below a thousand the value is shown as a whole number; 1.5e27 is past the largest
            // suffix, so it reads as 1500 of that suffix.
            Assert.Equal("999", Short(999.4, true));
            Assert.Equal("1500.00Sp", Short(1.5e27, true));
            Assert.Equal("1.50 тыс.", Short(1500, false));
        }

        [Fact]
        public void RussianLabelNamesTheBlockOfALivingMember()
        {
            Game.StartRun(DifficultyIndex.Normal);
            CharacterBody strong = Game.Spawn(TeamIndex.Monster, 300f);
            CharacterBody weak = Game.Spawn(TeamIndex.Monster, 1f);
            try
            {
                Language.SetCurrentLanguage("ru");
                // Both bodies have 1000 health, giving 2000/2000; the level-300 one blocks 50 ×
                // 300 + 0.1% × 300 of its 1000 health, which is 15300.
                Assert.Equal("2.00 тыс./2.00 тыс. (блок 15.30 тыс.)", Watch(strong, weak).healthLabel.text);

                strong.healthComponent.health = 0f;
                // A dead member drops out of both totals and of the block, leaving only the weak
                // body's 1000.
                Assert.Equal("1.00 тыс./1.00 тыс.", Watch(strong, weak).healthLabel.text);
            }
            finally
            {
                Language.SetCurrentLanguage("en");
            }
        }

        [Fact]
        public void GamesLongLabelIsNeverWrittenWhileWatched()
        {
            Game.StartRun(DifficultyIndex.Normal);
            CharacterBody boss = Game.Spawn(TeamIndex.Monster, 1f);
            HUDBossHealthBarController bar = Watch(boss);
            // The game's own oldTotalHealth field is kept at the current total, 1000 here, while
            // the short label is written.
            Assert.Equal(1000, Traverse.Create(bar).Field<int>("oldTotalHealth").Value);

            // With no observed health left, the label stays as it was.
            boss.healthComponent.health = 0f;
            bar.gameObject.SendMessage("LateUpdate");
            Assert.Equal("1.00K/1.00K", bar.healthLabel.text);
        }

        private static HUDBossHealthBarController Watch(params CharacterBody[] bodies)
        {
            var squad = new GameObject("BossGroup", typeof(CombatSquad), typeof(BossGroup)).GetComponent<CombatSquad>();
            foreach (CharacterBody body in bodies)
            {
                var master = new GameObject("Master").AddComponent<CharacterMaster>();
                master.bodyInstanceObject = body.gameObject;
                squad.AddMember(master);
            }
            var bar = new GameObject("BossHealthBar").AddComponent<HUDBossHealthBarController>();
            bar.currentBossGroup = squad.GetComponent<BossGroup>();
            bar.currentBossGroup.combatSquad = squad;
            bar.gameObject.SendMessage("LateUpdate");
            return bar;
        }

        private static string Short(double value, bool english)
        {
            // Short is private, so it is called by reflection with the value and whether to use
            // the English suffixes.
            return (string)AccessTools.Method(typeof(BossHealthBar), "Short").Invoke(null, new object[] { value, english });
        }
    }
}

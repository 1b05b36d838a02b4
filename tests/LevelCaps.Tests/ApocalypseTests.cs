/*
 * Checks the Apocalypse difficulty: that it is registered once as the difficulty after the game's
 * own, that its name and description follow the current language, and what it changes in a run.
 * Enemy teams get faster and players' regen is halved, while hits on holders of Tougher Times or
 * of the void bear's ready buff can pierce the block by a configured chance. Tests that change the
 * language or either static bypass chance restore them in finally blocks, to English, 5 and 1, so
 * later tests see the defaults.
 */
using System.Linq;
using RoR2;
using UnityEngine.Networking;
using Xunit;

namespace LevelCaps.Tests
{
    public class ApocalypseTests
    {
        [Fact]
        public void DifficultyRuleListsApocalypseOnceWithItsStrings()
        {
            Game.Load();
            RuleCatalog.Init();
            // Init runs twice, so the Single below also proves that a second run adds no duplicate
            // choice.
            RuleCatalog.Init();

            RuleChoiceDef choice = RuleCatalog.FindRuleDef("Difficulty").choices.Single(c => c.localName == "Apocalypse");
            // Apocalypse takes the first index past the game's own difficulties.
            Assert.Equal(DifficultyIndex.Count, choice.difficultyIndex);
            Assert.Equal(Apocalypse.Index, choice.difficultyIndex);
            Assert.Equal("Apocalypse", Language.GetString(choice.tooltipNameToken));
            Assert.Contains("per level x3.5", Language.GetString(choice.tooltipBodyToken));
            Assert.Contains(" 5% of the time", Language.GetString(choice.tooltipBodyToken));
        }

        [Fact]
        public void StringsFollowALanguageChange()
        {
            Game.Load();
            try
            {
                Language.SetCurrentLanguage("ru");
                Assert.Equal("Апокалипсис", Language.GetString(Apocalypse.NameToken));
                Assert.Contains("за уровень ×3.5", Language.GetString(Apocalypse.DescriptionToken));
            }
            finally
            {
                Language.SetCurrentLanguage("en");
            }
            Assert.Equal("Apocalypse", Language.GetString(Apocalypse.NameToken));
        }

        [Fact]
        public void EnemiesGetFasterAndPlayersRegenIsHalved()
        {
            Game.Load();
            Game.StartRun(Apocalypse.Index);

            foreach (TeamIndex team in new[] { TeamIndex.Monster, TeamIndex.Lunar, TeamIndex.Void })
            {
                CharacterBody enemy = Game.Spawn(team, 1f);
                Assert.Equal(1.25f, enemy.attackSpeed);
                // 1.25 times attack speed and 1.2 times move speed, against a base of 1 and 7, for
                // each of the three enemy teams.
                Assert.Equal(7f * 1.2f, enemy.moveSpeed);
            }
            Assert.Equal(0.5f, Game.Spawn(TeamIndex.Player, 1f, body => body.isPlayerControlled = true).regen);
        }

        [Fact]
        public void OnlyEnemiesAndPositivePlayerRegenCount()
        {
            Game.Load();
            Game.StartRun(Apocalypse.Index);

            foreach (TeamIndex team in new[] { TeamIndex.Player, TeamIndex.Neutral })
            {
                // At level 1000 an enemy would have its per-level gains scaled and would block
                // hits; a Player or Neutral body keeps levelMaxHealth 10, and a million damage
                // from a monster goes through whole.
                CharacterBody body = Game.Spawn(team, 1000f, b => b.levelMaxHealth = 10f);
                Assert.Equal((1f, 7f, 1f), (body.attackSpeed, body.moveSpeed, body.regen));
                Assert.Equal(10f, body.levelMaxHealth);
                Assert.Equal(1000000f, Game.Hit(body, Game.Spawn(TeamIndex.Monster, 1f), 1000000f));
            }
            // Halving only touches positive regen, so -2 is kept as it is.
            Assert.Equal(-2f, Game.Spawn(TeamIndex.Player, 1f, body => { body.isPlayerControlled = true; body.baseRegen = -2f; }).regen);

            // A player's hit on a player with Tougher Times is always blocked.
            Apocalypse.ApocalypseBlockBypassChance.Value = 100f;
            try
            {
                CharacterBody player = Game.Spawn(TeamIndex.Player, 1f, body => body.inventory.GiveItem(RoR2Content.Items.Bear));
                Assert.Equal(0f, Game.Hit(player, Game.Spawn(TeamIndex.Player, 1f), 10f));
            }
            finally
            {
                Apocalypse.ApocalypseBlockBypassChance.Value = 5f;
            }
        }

        [Fact]
        public void NothingChangesOutsideApocalypse()
        {
            Game.StartRun(DifficultyIndex.Hard);

            CharacterBody monster = Game.Spawn(TeamIndex.Monster, 10f, body => body.levelDamage = 2f);
            Assert.Equal((1f, 7f, 2f), (monster.attackSpeed, monster.moveSpeed, monster.levelDamage));
            Assert.Equal(1f, Game.Spawn(TeamIndex.Player, 1f, body => body.isPlayerControlled = true).regen);
        }

        [Fact]
        public void EnemyHitsPierceTheBlockByTheDifficultysChance()
        {
            Game.Load();
            Game.StartRun(Apocalypse.Index);
            CharacterBody monster = Game.Spawn(TeamIndex.Monster, 1f);
            CharacterBody bear = Game.Spawn(TeamIndex.Player, 1f, body => body.inventory.GiveItem(RoR2Content.Items.Bear));
            CharacterBody voidBear = Game.Spawn(TeamIndex.Player, 1f, body => body.AddBuff(DLC1Content.Buffs.BearVoidReady));
            try
            {
                Apocalypse.ApocalypseBlockBypassChance.Value = 100f;
                // With the Apocalypse chance at 100, a monster's hit gets past both the item block
                // and the void buff block.
                Assert.Equal(10f, Game.Hit(bear, monster, 10f));
                Assert.Equal(10f, Game.Hit(voidBear, monster, 10f));

                Apocalypse.ApocalypseBlockBypassChance.Value = 0f;
                // In Apocalypse only the Apocalypse chance counts: the general chance at 100 no
                // longer pierces.
                Apocalypse.BlockBypassChance.Value = 100f;
                Assert.Equal(0f, Game.Hit(bear, monster, 10f));

                // Outside Apocalypse the general BlockBypassChance applies instead.
                Game.StartRun(DifficultyIndex.Hard);
                Assert.Equal(10f, Game.Hit(bear, monster, 10f));

                Apocalypse.BlockBypassChance.Value = 0f;
                Assert.Equal(0f, Game.Hit(bear, monster, 10f));

                Apocalypse.BlockBypassChance.Value = 100f;
                // Piercing is only rolled on the server, so with NetworkServer inactive the block
                // holds even at 100.
                NetworkServer.active = false;
                Assert.Equal(0f, Game.Hit(bear, monster, 10f));
            }
            finally
            {
                Apocalypse.ApocalypseBlockBypassChance.Value = 5f;
                Apocalypse.BlockBypassChance.Value = 1f;
            }
        }
    }
}

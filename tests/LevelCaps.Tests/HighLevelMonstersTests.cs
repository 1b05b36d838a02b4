/*
 * Checks how high-level enemies are made stronger: Apocalypse multiplies each per-level gain, and
 * enemies from level 200 up block a flat part and a health-based part of every hit. Game.Hit gives
 * the damage that the first body takes from the second.
 */
using RoR2;
using UnityEngine.Networking;
using Xunit;

namespace LevelCaps.Tests
{
    public class HighLevelMonstersTests
    {
        [Fact]
        public void ApocalypseScalesEnemyGainsPerLevel()
        {
            Game.Load();
            Game.StartRun(Apocalypse.Index);

            CharacterBody monster = Game.Spawn(TeamIndex.Monster, 10f, body =>
            {
                body.levelMaxHealth = 1f;
                body.levelDamage = 2f;
                body.levelRegen = 3f;
                body.levelMaxShield = 4f;
                body.levelArmor = 5f;
            });

            // Each gain is multiplied by 3.5, and at level 10 nine level steps are added to the
            // base health of 1000: 1000 + 3.5 × 9.
            Assert.Equal(
                (3.5f, 7f, 10.5f, 14f, 17.5f),
                (monster.levelMaxHealth, monster.levelDamage, monster.levelRegen, monster.levelMaxShield, monster.levelArmor));
            Assert.Equal(1000f + 3.5f * 9f, monster.maxHealth);
        }

        [Fact]
        public void HighLevelEnemiesBlockPartOfEachHit()
        {
            Game.StartRun(DifficultyIndex.Normal);
            CharacterBody player = Game.Spawn(TeamIndex.Player, 1f);

            // 50 × 300 + 0.1% × 300 of 1000 health.
            Assert.Equal(1000000f - 15300f, Game.Hit(Game.Spawn(TeamIndex.Monster, 300f), player, 1000000f));
        }

        [Fact]
        public void BlockStartsAtItsLevelNeverLeavesLessThan1AndCanBeTurnedOff()
        {
            Game.StartRun(DifficultyIndex.Normal);
            CharacterBody player = Game.Spawn(TeamIndex.Player, 1f);

            // Level 199 blocks nothing; level 200 blocks 50 × 200 + 0.1% × 200 of 1000 health,
            // which is 10200.
            Assert.Equal(1000000f, Game.Hit(Game.Spawn(TeamIndex.Lunar, 199f), player, 1000000f));
            Assert.Equal(1000000f - 10200f, Game.Hit(Game.Spawn(TeamIndex.Lunar, 200f), player, 1000000f));
            // At level 1000 the block is 51000, more than the hit, yet 1 damage still gets
            // through; a hit already below 1 is left as it is.
            Assert.Equal(1f, Game.Hit(Game.Spawn(TeamIndex.Monster, 1000f), player, 40000f));
            Assert.Equal(0.5f, Game.Hit(Game.Spawn(TeamIndex.Monster, 1000f), player, 0.5f));

            // The block is only applied on the server.
            NetworkServer.active = false;
            Assert.Equal(40000f, Game.Hit(Game.Spawn(TeamIndex.Monster, 1000f), player, 40000f));
            NetworkServer.active = true;

            // BlockEnabled is static config, so it is restored in finally for the other tests.
            HighLevelMonsters.BlockEnabled.Value = false;
            try
            {
                Assert.Equal(40000f, Game.Hit(Game.Spawn(TeamIndex.Monster, 1000f), player, 40000f));
            }
            finally
            {
                HighLevelMonsters.BlockEnabled.Value = true;
            }
        }
    }
}

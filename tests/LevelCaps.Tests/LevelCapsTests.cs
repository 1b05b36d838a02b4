/*
 * Checks the level caps written into the game and the experience table behind them. The table has
 * one entry per level up to the cap and follows the game's curve, a first step of 20 with each
 * step 1.55 times the one before, up to a knee set by VanillaCurveUntil; past it each step grows
 * by LevelCostGrowth. BuildTable sets both options, calls the private builder by reflection and
 * always puts them back to 30 and 1.03.
 */
using System;
using System.Linq;
using HarmonyLib;
using RoR2;
using Xunit;

namespace LevelCaps.Tests
{
    public class LevelCapsTests
    {
        [Fact]
        public void LoadingWritesTheCfgCapIntoTheGame()
        {
            Game.StartRun(DifficultyIndex.Normal);

            // The natural cap, a table length of cap + 1 (level 0 included), the hard experience
            // cap at the table's last entry and the ambient level cap all follow the enemy cap.
            Assert.Equal((uint)Game.EnemyCap, TeamManager.naturalLevelCap);
            Assert.Equal(Game.EnemyCap + 1, TeamManager.levelToExperienceTable.Length);
            Assert.Equal(TeamManager.levelToExperienceTable[Game.EnemyCap], TeamManager.hardExpCap);
            Assert.Equal(Game.EnemyCap, Run.ambientLevelCap);
        }

        [Fact]
        public void PlayerExperienceIsCutAtThePlayerCap()
        {
            TeamManager teams = Game.StartRun(DifficultyIndex.Normal);

            // Both teams get the highest experience; players stop at their own cap while monsters
            // reach the enemy cap.
            teams.SetTeamExperience(TeamIndex.Player, TeamManager.hardExpCap);
            teams.SetTeamExperience(TeamIndex.Monster, TeamManager.hardExpCap);

            Assert.Equal((uint)Game.PlayerCap, teams.GetTeamLevel(TeamIndex.Player));
            Assert.Equal((uint)Game.EnemyCap, teams.GetTeamLevel(TeamIndex.Monster));
        }

        [Fact]
        public void TableFollowsTheGameCurveToTheKneeThenGrows()
        {
            ulong[] table = BuildTable(100, 30, 1.03f);

            // Levels 0 and 1 cost nothing; level 2 costs 20, and level 3 costs 20 + 20 × 1.55 =
            // 51.
            Assert.Equal(new ulong[] { 0, 0, 20, 51 }, table.Take(4));
            Assert.Equal((ulong)(20.0 * (Math.Pow(1.55, 29) - 1.0) / 0.55), table[30]);
            // Past the knee each step is 1.03 times the one before, within 1 for rounding.
            Assert.Equal((table[30] - table[29]) * 1.03, table[31] - table[30], 1.0);
        }

        [Fact]
        public void TableStaysStrictlyIncreasingAtAHugeCap()
        {
            const int cap = 1000000;
            ulong[] table = BuildTable(cap, 30, 1.03f);

            // Even at a million levels every step still rises, and the last entry ends above half
            // of ulong.MaxValue.
            Assert.True(Enumerable.Range(2, cap - 1).All(level => table[level] > table[level - 1]));
            Assert.True(table[cap] > ulong.MaxValue / 2);
        }

        [Fact]
        public void TableClampsTheKneeAndTheGrowth()
        {
            // A knee below 2 becomes 2: growth starts from the first step, 20.
            Assert.Equal(20UL + 20UL, BuildTable(60, 0, 1.03f)[3]);
            // A knee above the cap becomes the cap: the game's curve all the way.
            Assert.Equal((ulong)(20.0 * (Math.Pow(1.55, 59) - 1.0) / 0.55), BuildTable(60, 1000, 1.03f)[60]);
            // Growth below 1 becomes 1.0001: steps never shrink.
            ulong[] table = BuildTable(60, 30, 0.5f);
            Assert.True(table[31] - table[30] >= table[30] - table[29]);
        }

        private static ulong[] BuildTable(int cap, int vanillaCurveUntil, float levelCostGrowth)
        {
            Game.Load();
            LevelCapsPlugin.VanillaCurveUntil.Value = vanillaCurveUntil;
            LevelCapsPlugin.LevelCostGrowth.Value = levelCostGrowth;
            try
            {
                return (ulong[])AccessTools.Method(typeof(LevelCapsPlugin), "BuildTable").Invoke(null, new object[] { cap });
            }
            finally
            {
                LevelCapsPlugin.VanillaCurveUntil.Value = 30;
                LevelCapsPlugin.LevelCostGrowth.Value = 1.03f;
            }
        }
    }
}

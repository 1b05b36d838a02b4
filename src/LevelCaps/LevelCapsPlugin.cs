/*
 * Raises the enemy and player level caps, replaces the experience curve, and sets up the plugin's
 * other features at load. Awake binds the config and patches the pause screen. It then runs Apply,
 * the high-level-monster and Apocalypse setup, and the boss health bar setup in separate try
 * blocks, so one failure does not stop the rest. Apply writes a new experience table and new caps
 * into TeamManager and Run. A SetTeamExperience prefix clamps player experience and pins monster
 * experience while the admin lock is set. Run teardown clears that lock and admin mode.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine.Networking;

namespace LevelCaps
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class LevelCapsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.dranodex.levelcaps";
        public const string PluginName = "LevelCaps";
        public const string PluginVersion = "1.1.1";

        internal static ConfigEntry<int> EnemyLevelCap;

        internal static ConfigEntry<float> PlayerCapRatio;

        internal static ConfigEntry<int> VanillaCurveUntil;

        internal static ConfigEntry<float> LevelCostGrowth;

        internal static ConfigEntry<bool> AdminMode;

        /// <summary>
        /// Kept from Apply for SetTeamExperiencePrefix. It stays null if Apply failed, which
        /// disables the monster lock.
        /// </summary>
        private static ulong[] experienceTable;

        /// <summary>
        /// Monster level pinned from the admin menu; 0 means no lock.
        /// </summary>
        private static uint monsterLevelLock;

        private void Awake()
        {
            EnemyLevelCap = Config.Bind(
                "Levels",
                "EnemyLevelCap",
                99999,
                "Максимальный уровень врагов (в игре 99).");
            PlayerCapRatio = Config.Bind(
                "Levels",
                "PlayerCapRatio",
                0.5f,
                "Максимальный уровень игроков = максимальный уровень врагов × это число. 0.5 — в 2 раза меньше (99999 → 50000).");
            VanillaCurveUntil = Config.Bind(
                "Experience",
                "VanillaCurveUntil",
                30,
                "До этого уровня опыт для игроков считается как в игре (каждый уровень в 1,55 раза дороже предыдущего).");
            LevelCostGrowth = Config.Bind(
                "Experience",
                "LevelCostGrowth",
                1.03f,
                "Выше VanillaCurveUntil каждый уровень дороже предыдущего во столько раз. В игре 1.55 — с ним высокие уровни недостижимы.");
            AdminMode = Config.Bind(
                "Admin",
                "AdminMode",
                false,
                "Админ-режим для тестов (только хост): в меню паузы появляется кнопка «Админ: уровни», где можно поставить уровень игроков и врагов. Сам выключается при запуске игры и в конце забега.");
            // Overwrites whatever the config file held, so admin mode starts off on every launch
            // and has to be switched on again during play.
            AdminMode.Value = false;

            Harmony harmony = new Harmony(PluginGuid);

            // Кнопка в меню паузы: патчим, когда экран паузы уже создан.
            harmony.Patch(
                AccessTools.Method(typeof(RoR2.UI.PauseScreenController), "Awake"),
                postfix: new HarmonyMethod(typeof(LevelCapsPlugin), nameof(PauseAwakePostfix)));

            try
            {
                Apply(harmony);
            }
            catch (Exception e)
            {
                Logger.LogError(
                    $"Не удалось поменять лимиты уровней: {e}");
            }

            try
            {
                // HighLevelMonsters must be initialized first, because Apocalypse's description
                // strings read its ApocalypseLevelScaling entry.
                HighLevelMonsters.Init(Config, harmony);
                Apocalypse.Init(Config, harmony);
                Logger.LogInfo($"Сложность «Апокалипсис» добавлена (индекс {(int)Apocalypse.Index})");
            }
            catch (Exception e)
            {
                Logger.LogError($"Не удалось добавить сложность «Апокалипсис»: {e}");
            }

            try
            {
                BossHealthBar.Init(harmony);
            }
            catch (Exception e)
            {
                Logger.LogError($"Не удалось изменить полоску здоровья босса: {e}");
            }

            // Clears the lock and admin mode whenever a run ends, so neither carries into the next
            // run.
            Run.onRunDestroyGlobal += _ =>
            {
                monsterLevelLock = 0;
                AdminMode.Value = false;
            };
        }

        public static int EnemyCap => Math.Max(2, EnemyLevelCap.Value);

        /// <summary>
        /// The player cap is the enemy cap times the ratio, rounded and held within 1..EnemyCap.
        /// With 99999 and 0.5, 49999.5 rounds to even, giving 50000.
        /// </summary>
        public static int PlayerCap =>
            Math.Max(1, Math.Min(EnemyCap, (int)Math.Round(EnemyCap * PlayerCapRatio.Value)));

        private void Apply(Harmony harmony)
        {
            int cap = EnemyCap;
            int playerCap = PlayerCap;
            // The caps are read once here, so the table and every value derived from it are fixed
            // for the session.
            ulong[] table = BuildTable(cap);

            // TeamManager и Run создают массив куммулятивного опыта в своём статическом конструкторе.
            // Запускаем его сейчас, иначе он выполнится позже и затрёт наш массив.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(TeamManager).TypeHandle);
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Run).TypeHandle);

            // If any field is missing, SetStatic throws and Apply stops; fields written before
            // that point stay changed.
            SetStatic(typeof(TeamManager), "levelToExperienceTable", table);
            SetStatic(typeof(TeamManager), "naturalLevelCap", (uint)cap);
            // The last entry, the total for the enemy cap, becomes the hard limit on team
            // experience.
            SetStatic(typeof(TeamManager), "hardExpCap", table[table.Length - 1]);
            SetStatic(typeof(Run), "ambientLevelCap", cap);
            // The total experience for playerCap; clamping to it keeps players from passing that
            // level.
            playerExpCap = table[playerCap];
            experienceTable = table;

            // Опыт игроков подрезаем, не давая уровню перескочить выше своего лимита.
            harmony.Patch(
                AccessTools.Method(typeof(TeamManager), nameof(TeamManager.SetTeamExperience)),
                prefix: new HarmonyMethod(typeof(LevelCapsPlugin), nameof(SetTeamExperiencePrefix)));

            Logger.LogInfo(
                $"LevelCaps {PluginVersion}: враги до {cap} уровня, игроки до {playerCap}" +
                $" (проверка: naturalLevelCap = {TeamManager.naturalLevelCap})");
        }

        // Таблица опыта: до переломного уровня опыт как в игре, дальше каждый уровень дороже в LevelCostGrowth раз.
        private static ulong[] BuildTable(int cap)
        {
            // Indexed by level, each entry holds the total experience needed to reach that level;
            // entries 0 and 1 stay 0.
            ulong[] table = new ulong[cap + 1];
            // knee is clamped into 2..cap and to 94, the last level whose vanilla total fits a
            // ulong. growth is at least 1.0001, so steps never shrink.
            int knee = Math.Max(2, Math.Min(Math.Min(cap, 94), VanillaCurveUntil.Value));
            double growth = Math.Max(1.0001, LevelCostGrowth.Value);

            for (int level = 2; level <= knee; level++)
            {
                // Cumulative vanilla total: level 2 needs 20 and level 3 needs 51.
                table[level] = (ulong)(20.0 * (Math.Pow(1.55, level - 1) - 1.0) / 0.55);
            }

            // Шаг, с которого идёт рост, считаем от разницы на переломе: тогда кривая продолжается гладко.
            double step = table[knee] - (double)table[knee - 1];
            for (int level = knee + 1; level <= cap; level++)
            {
                step *= growth;
                ulong previous = table[level - 1];
                ulong headroom = ulong.MaxValue - previous;
                ulong remaining = (ulong)(cap - level + 1);
                // Spreading the remaining headroom over the levels still to fill keeps the running
                // total from overflowing ulong, however large step grows. The floor of 1 keeps
                // every entry strictly above the previous one.
                ulong maxStep = headroom / remaining;
                ulong actualStep = step >= maxStep ? maxStep : (ulong)step;
                table[level] = previous + Math.Max(1UL, actualStep);
            }

            return table;
        }

        private static void SetStatic(Type type, string name, object value)
        {
            FieldInfo field = AccessTools.Field(type, name);
            if (field == null)
            {
                // Throws instead of skipping, so a renamed game field shows up in Awake's error
                // log.
                throw new MissingFieldException(type.Name, name);
            }
            field.SetValue(null, value);
        }

        /// <summary>
        /// Stays at MaxValue, which means no clamp, unless Apply gets far enough to set it.
        /// </summary>
        private static ulong playerExpCap = ulong.MaxValue;

        private static void SetTeamExperiencePrefix(TeamIndex teamIndex, ref ulong newExperience)
        {
            if (teamIndex == TeamIndex.Player && newExperience > playerExpCap)
            {
                newExperience = playerExpCap;
            }

            // Пока уровень врагов зафиксирован, их опыт всегда равен опыту этого уровня.
            if (teamIndex == TeamIndex.Monster && monsterLevelLock > 0 && experienceTable != null)
            {
                // Clamped to the last index, so a lock above the table's range uses the enemy
                // cap's total.
                newExperience = experienceTable[Math.Min(monsterLevelLock, (uint)(experienceTable.Length - 1))];
            }
        }

        // Кнопка в игровом меню (только у хоста, и только если включён AdminMode).
        private static void PauseAwakePostfix(RoR2.UI.PauseScreenController __instance)
        {
            // The button is added only when a pause screen is created, on the host, during a run,
            // with admin mode on. Switching admin mode on therefore takes effect at the next pause
            // screen creation.
            if (!AdminMode.Value || !NetworkServer.active || Run.instance == null)
            {
                return;
            }
            try
            {
                GameImprovement.Ui.RoR2Ui.AddPauseButton(
                    __instance,
                    "LevelCapsAdminButton",
                    "Админ: уровни",
                    () => AdminMenu.Open(__instance));
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[LevelCaps] Не удалось добавить кнопку в меню паузы: {e}");
            }
        }

        // Админские команды меню.
        internal static void SetPlayerLevel(uint level)
        {
            TeamManager.instance.SetTeamLevel(TeamIndex.Player, level);
        }

        internal static void LockMonsterLevel(uint level)
        {
            // The lock is stored before the level is set, so from here on every monster experience
            // update passes through the prefix pinned to this level.
            monsterLevelLock = level;
            TeamManager.instance.SetTeamLevel(TeamIndex.Monster, level);
        }

        internal static void UnlockMonsterLevel()
        {
            // Only clears the lock; the current monster level is not reset.
            monsterLevelLock = 0;
        }

        internal static bool MonsterLevelLocked => monsterLevelLock > 0;
    }
}

/*
 * Raises the game's level caps and adds an extra difficulty, all set up once from Awake. Apply
 * builds one experience table, writes it into TeamManager and Run statics by reflection, and
 * installs a SetTeamExperience prefix that reads the same table to cap player experience and pin
 * monster experience while monsterLevelLock is non-zero. The admin submenu appears only on the
 * host when AdminMode is on, and it changes that shared lock and the team levels through
 * SetPlayerLevel, LockMonsterLevel and UnlockMonsterLevel. Apocalypse appends a DifficultyDef to
 * the catalog array and adds a lobby choice for it. While that difficulty is selected it scales
 * monster and player stats, and on the host it may set BypassBlock on hits from attackers not on
 * the player team.
 */
using System;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using GameImprovement.Ui;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;

namespace LevelCaps
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class LevelCapsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.dranodex.levelcaps";
        public const string PluginName = "LevelCaps";
        public const string PluginVersion = "1.0.1";

        internal static ConfigEntry<int> EnemyLevelCap;
        internal static ConfigEntry<float> PlayerCapRatio;
        internal static ConfigEntry<int> VanillaCurveUntil;
        internal static ConfigEntry<float> LevelCostGrowth;

        /// <summary>
        /// Floored at 2 so BuildTable always has at least the entries for levels 1 and 2; a config
        /// value of 0 or a negative value gives a cap of 2.
        /// </summary>
        public static int EnemyCap { get { return Math.Max(2, EnemyLevelCap.Value); } }
        public static int PlayerCap
        {
            // Example with the defaults: 99999 × 0.5 = 49999.5, and Math.Round rounds half to
            // even, giving 50000. The result is kept within [1, EnemyCap], so a ratio above 1
            // yields EnemyCap and a ratio of 0 yields 1. Because it never exceeds EnemyCap, it is
            // always a valid index into the table.
            get { return Math.Max(1, Math.Min(EnemyCap, (int)Math.Round((double)(EnemyCap * PlayerCapRatio.Value)))); }
        }

        internal static ConfigEntry<bool> AdminMode;
        /// <summary>
        /// Stays null until Apply has built the table; the monster branch of the prefix checks for
        /// this.
        /// </summary>
        private static ulong[] experienceTable;
        private static uint monsterLevelLock; // 0 — уровень врагов растёт как обычно; иначе зафиксирован
        /// <summary>
        /// ulong.MaxValue means no clamp; Apply replaces it before the prefix is installed.
        /// </summary>
        private static ulong playerExpCap = ulong.MaxValue;

        // Админ-режим сам выключается при запуске игры и в конце забега.
        void Awake()
        {
            EnemyLevelCap = Config.Bind("Levels", "EnemyLevelCap", 99999,
                "Максимальный уровень врагов (в игре 99).");
            PlayerCapRatio = Config.Bind("Levels", "PlayerCapRatio", 0.5f,
                "Максимальный уровень игроков = максимальный уровень врагов × это число. 0.5 — в 2 раза меньше (99999 → 50000).");
            VanillaCurveUntil = Config.Bind("Experience", "VanillaCurveUntil", 30,
                "До этого уровня опыт для игроков считается как в игре (каждый уровень в 1,55 раза дороже предыдущего).");
            LevelCostGrowth = Config.Bind("Experience", "LevelCostGrowth", 1.03f,
                "Выше VanillaCurveUntil каждый уровень дороже предыдущего во столько раз. В игре 1.55 — с ним высокие уровни недостижимы.");
            AdminMode = Config.Bind("Admin", "AdminMode", false,
                "Админ-режим для тестов (только хост): в меню паузы появляется кнопка «Админ: уровни», где можно поставить уровень игроков и врагов. Сам выключается при запуске игры и в конце забега.");
            // The value loaded from the config file is overwritten, so the admin button appears
            // only if AdminMode is switched on during the current session.
            AdminMode.Value = false;

            var harmony = new Harmony(PluginGuid);
            // Installed before the guarded Apply call, so the admin button still works if the
            // table replacement throws.
            harmony.Patch(AccessTools.Method(typeof(PauseScreenController), "Awake"),
                postfix: new HarmonyMethod(typeof(LevelCapsPlugin), "PauseAwakePostfix"));

            // Each setup step has its own try block, so a failure in the level-cap step does not
            // stop the difficulty from being registered, and the reverse.
            try
            {
                Apply(harmony);
            }
            catch (Exception e)
            {
                Logger.LogError("Не удалось поменять лимиты уровней: " + e);
            }

            try
            {
                Apocalypse.Init(Config, harmony);
                Logger.LogInfo("Сложность «Апокалипсис» добавлена (индекс " + (int)Apocalypse.Index + ")");
            }
            catch (Exception e)
            {
                Logger.LogError("Не удалось добавить сложность «Апокалипсис»: " + e);
            }

            // Clears the monster lock at the end of every run, so enemies in the next run level up
            // normally again.
            Run.onRunDestroyGlobal += (run) => { monsterLevelLock = 0; AdminMode.Value = false; };
        }

        // Таблица опыта — как в игре, но с более высоким потолком. Первые VanillaCurveUntil
        // уровней считаются как обычно (каждый в 1,55 раза дороже), дальше стоимость растёт
        // медленнее.
        private void Apply(Harmony harmony)
        {
            // The caps are read once at startup; config changes made later do not rebuild the
            // table or the patched statics.
            int cap = EnemyCap;
            int playerCap = PlayerCap;
            ulong[] table = BuildTable(cap);

            // Статические поля TeamManager и Run заполняются в их статическом конструкторе;
            // вызываем его заранее, чтобы он не перезаписал таблицу.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(TeamManager).TypeHandle);
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Run).TypeHandle);

            SetStatic(typeof(TeamManager), "levelToExperienceTable", table);
            SetStatic(typeof(TeamManager), "naturalLevelCap", (uint)cap);
            // The hard experience cap is the total experience for the top level, table[cap].
            SetStatic(typeof(TeamManager), "hardExpCap", table[table.Length - 1]);
            SetStatic(typeof(Run), "ambientLevelCap", cap);

            // table[n] holds the total experience needed to reach level n, so capping at
            // table[playerCap] holds players at exactly playerCap.
            playerExpCap = table[playerCap];
            experienceTable = table;
            // Patched only after playerExpCap and experienceTable are assigned, so the prefix
            // never runs with the default values.
            harmony.Patch(
                AccessTools.Method(typeof(TeamManager), "SetTeamExperience"),
                prefix: new HarmonyMethod(typeof(LevelCapsPlugin), "SetTeamExperiencePrefix"));

            // naturalLevelCap is read back through the normal field here, which confirms that the
            // reflective write took effect.
            Logger.LogInfo("LevelCaps " + PluginVersion + ": враги до " + cap + " уровня, игроки до " + playerCap
                + " (проверка: naturalLevelCap = " + TeamManager.naturalLevelCap + ")");
        }

        private static ulong[] BuildTable(int cap)
        {
            // Indexed by level, so the array has cap + 1 slots. Slots 0 and 1 stay 0, and level 1
            // costs no experience.
            ulong[] table = new ulong[cap + 1];
            // The vanilla part is clamped to [2, cap] and to 94, the last level whose vanilla total
            // fits a ulong, so a config of 0 or above the cap still gives a valid range.
            int vanilla = Math.Max(2, Math.Min(Math.Min(cap, 94), VanillaCurveUntil.Value));
            // Growth is floored just above 1, so a config value of 1 or lower still makes each
            // step at least as large as the previous one before truncation.
            double growth = Math.Max(1.0001, LevelCostGrowth.Value);
            for (int level = 2; level <= vanilla; level++)
                table[level] = (ulong)(20.0 * (Math.Pow(1.55, level - 1) - 1.0) / 0.55);
            // Seeds the slower curve with the last vanilla step. With a vanilla limit of 3 this is
            // 51 − 20 = 31, so level 4 costs 31 × 1.03 ≈ 31.93, which truncates to 31 more.
            double next = (double)(table[vanilla] - table[vanilla - 1]);
            for (int level = vanilla + 1; level <= cap; level++)
            {
                next *= growth;
                // Шаг ограничен так, чтобы оставшиеся уровни поместились в ulong;
                // каждый уровень хотя бы на 1 дороже предыдущего.
                ulong prev = table[level - 1];
                // The space left below ulong.MaxValue is shared equally among this level and every
                // later one. A step larger than its share is cut down to the share, so the running
                // total grows toward the maximum without passing it.
                ulong gap = ulong.MaxValue - prev;
                ulong cells = (ulong)(cap - level + 1);
                ulong budget = gap / cells;
                // The comparison is done in double before the cast, so a step larger than any
                // ulong is replaced by the budget and never converted directly.
                ulong ulongNext = next >= (double)budget ? budget : (ulong)next;
                table[level] = prev + Math.Max(1UL, ulongNext);
            }
            return table;
        }

        /// <summary>
        /// Writes a static field by name. A missing field throws MissingFieldException, which the
        /// try block in Awake catches, and any fields after it in Apply are then not written.
        /// </summary>
        private static void SetStatic(Type type, string name, object value)
        {
            var field = AccessTools.Field(type, name);
            if (field == null) throw new MissingFieldException(type.Name, name);
            field.SetValue(null, value);
        }

        // Игроки не перешагивают потолок игроков; врагов можно заморозить.
        private static void SetTeamExperiencePrefix(TeamIndex teamIndex, ref ulong newExperience)
        {
            if (teamIndex == TeamIndex.Player && newExperience > playerExpCap)
                newExperience = playerExpCap;
            if (teamIndex == TeamIndex.Monster && monsterLevelLock > 0 && experienceTable != null)
                newExperience = experienceTable[Math.Min(monsterLevelLock, (uint)(experienceTable.Length - 1))];
        }

        private static void PauseAwakePostfix(PauseScreenController __instance)
        {
            // Checked only when a pause screen wakes, so turning AdminMode on takes effect the
            // next time the pause menu is built. Clients and the main menu never get the button.
            if (!AdminMode.Value || !NetworkServer.active || Run.instance == null) return;
            try
            {
                PauseScreenController pause = __instance;
                RoR2Ui.AddPauseButton(pause, "LevelCapsAdminButton", "Админ: уровни",
                    new UnityEngine.Events.UnityAction(() => AdminMenu.Open(pause)));
            }
            catch (Exception e)
            {
                Debug.LogError("[LevelCaps] Не удалось добавить кнопку в меню паузы: " + e);
            }
        }

        // Уровни меняются только на хосте.
        internal static void SetPlayerLevel(uint level) { TeamManager.instance.SetTeamLevel(TeamIndex.Player, level); }

        internal static void LockMonsterLevel(uint level)
        {
            // The lock is stored before SetTeamLevel, so from this point on the prefix pins
            // monster experience to this level.
            monsterLevelLock = level;
            TeamManager.instance.SetTeamLevel(TeamIndex.Monster, level);
        }

        /// <summary>
        /// Only clears the lock: the monsters' current experience stays, and their growth resumes
        /// from that point.
        /// </summary>
        internal static void UnlockMonsterLevel() { monsterLevelLock = 0; }
        internal static bool MonsterLevelLocked { get { return monsterLevelLock != 0; } }
    }

    // Подменю паузы (кнопки из GameImprovement.Ui): уровень игроков и врагов задаётся полями
    // ввода; уровень врагов дополнительно фиксируется, пока не нажата «Снять фиксацию».
    internal class AdminMenu : MonoBehaviour
    {
        /// <summary>
        /// Each field is filled by Build, and Update reads them every frame after that.
        /// </summary>
        private Submenu menu;
        private TextMeshProUGUI playerNow, monsterNow, status;
        private TMP_InputField playerInput, monsterInput;
        private GameObject unlockButton;

        /// <summary>
        /// The component is added to the submenu's root, so Update runs only while that submenu
        /// exists. menu is assigned before Build because Build uses it to create its rows.
        /// </summary>
        public static void Open(PauseScreenController pause)
        {
            Submenu menu = RoR2Ui.OpenSubmenu(pause, "LevelCapsAdmin", new Vector2(0.25f, 0.2f), new Vector2(0.75f, 0.8f));
            AdminMenu behaviour = menu.root.AddComponent<AdminMenu>();
            behaviour.menu = menu;
            behaviour.Build();
        }

        /// <summary>
        /// The button lambdas use status only when clicked. By then it has been created further
        /// down, even though the buttons are built first.
        /// </summary>
        private void Build()
        {
            menu.Title("Админ-режим: уровни");
            menu.Text(menu.box, "Лимиты: враги " + LevelCapsPlugin.EnemyCap + ", игроки " + LevelCapsPlugin.PlayerCap
                + (Apocalypse.Active ? "   ·   сложность «Апокалипсис»" : ""), 18, TextAlignmentOptions.Center, RoR2Ui.MutedText);

            playerNow = menu.Text(menu.box, "", 24, TextAlignmentOptions.BottomLeft, RoR2Ui.HeaderText);
            RoR2Ui.Size(playerNow.gameObject, 40);
            RectTransform playerRow = menu.Row(menu.box, 46f);
            playerInput = menu.Input(playerRow, "100", 200);
            menu.Button(playerRow, "Поставить игрокам", () =>
            {
                uint level;
                // Entries above the player cap are lowered to the cap instead of being rejected.
                if (!TryLevel(playerInput.text, (uint)LevelCapsPlugin.PlayerCap, out level)) return;
                LevelCapsPlugin.SetPlayerLevel(level);
                // The status line shows the team level read back from TeamManager, not the number
                // that was typed.
                status.text = "Игроки: уровень " + TeamManager.instance.GetTeamLevel(TeamIndex.Player);
            });

            monsterNow = menu.Text(menu.box, "", 24, TextAlignmentOptions.BottomLeft, RoR2Ui.HeaderText);
            RoR2Ui.Size(monsterNow.gameObject, 40);
            RectTransform monsterRow = menu.Row(menu.box, 46f);
            monsterInput = menu.Input(monsterRow, "1000", 200);
            menu.Button(monsterRow, "Поставить и зафиксировать", () =>
            {
                uint level;
                if (!TryLevel(monsterInput.text, (uint)LevelCapsPlugin.EnemyCap, out level)) return;
                LevelCapsPlugin.LockMonsterLevel(level);
                status.text = "Враги: уровень " + TeamManager.instance.GetTeamLevel(TeamIndex.Monster) + ", зафиксирован";
            });
            RectTransform unlockRow = menu.Row(menu.box, 46f);
            // Kept in a field so Update can show this row only while a lock is active.
            unlockButton = menu.Button(unlockRow, "Снять фиксацию (уровень врагов снова растёт со временем)", () =>
            {
                LevelCapsPlugin.UnlockMonsterLevel();
                status.text = "Фиксация снята";
            });

            status = menu.Text(menu.box, "", 18, TextAlignmentOptions.Center, Color.white);
            RoR2Ui.Size(status.gameObject, 30);

            // Пустой элемент с flexibleHeight прижимает «Назад» к низу.
            RoR2Ui.NewRect("Spacer", menu.box).gameObject.AddComponent<LayoutElement>().flexibleHeight = 1;
            RectTransform backRow = menu.Row(menu.box, 46f);
            menu.Button(backRow, "Назад", () => menu.Close());
        }

        void Update()
        {
            // Skips the refresh while no TeamManager exists, for example after the run has ended.
            if (TeamManager.instance == null) return;
            playerNow.text = "Уровень игроков сейчас: " + TeamManager.instance.GetTeamLevel(TeamIndex.Player);
            monsterNow.text = "Уровень врагов сейчас: " + TeamManager.instance.GetTeamLevel(TeamIndex.Monster)
                + (LevelCapsPlugin.MonsterLevelLocked ? "  (зафиксирован)" : "");
            unlockButton.SetActive(LevelCapsPlugin.MonsterLevelLocked);
        }

        /// <summary>
        /// Null text is treated as empty. Input that is not an unsigned integer, or is 0, puts a
        /// hint in the status line and returns false. A value above the cap is clamped, for example
        /// "150000" with a cap of 99999 gives 99999.
        /// </summary>
        private bool TryLevel(string text, uint cap, out uint level)
        {
            if (!uint.TryParse((text ?? "").Trim(), out level) || level < 1)
            {
                status.text = "Введите число от 1 до " + cap;
                return false;
            }
            if (level > cap) level = cap;
            return true;
        }
    }

    // Сложность «Апокалипсис» после «Муссона»: сложность растёт быстрее, враги атакуют и
    // двигаются быстрее, регенерация игроков вдвое ниже, удары врагов могут пробивать блок урона.
    internal static class Apocalypse
    {
        public const string NameToken = "LEVELCAPS_DIFFICULTY_APOCALYPSE_NAME";
        public const string DescriptionToken = "LEVELCAPS_DIFFICULTY_APOCALYPSE_DESCRIPTION";
        public const float ScalingValue = 4f;
        public const float MonsterAttackSpeed = 1.25f; // ×1.25 скорость атаки
        public const float MonsterMoveSpeed = 1.2f; // ×1.2 скорость передвижения
        public const float PlayerRegen = 0.5f; // ×0.5 регенерация игроков
        internal static ConfigEntry<float> BlockBypassChance;
        internal static ConfigEntry<float> ApocalypseBlockBypassChance;

        /// <summary>
        /// Stays Invalid until AddDifficulty runs. While it is Invalid, Active is false, so none of
        /// the stat or damage changes apply.
        /// </summary>
        public static DifficultyIndex Index = DifficultyIndex.Invalid;

        private static DifficultyDef def;
        private static Action<CharacterBody, float> setAttackSpeed, setMoveSpeed, setRegen;
        /// <summary>
        /// Counts calls to the FromDifficulty postfix; it is used only in the diagnostic log line.
        /// </summary>
        private static int fromDifficultyCalls;

        /// <summary>
        /// AddDifficulty runs first so that Index and def are set before the rule postfix and the
        /// strings use them. AddStrings is also called right away in case a language is already
        /// loaded.
        /// </summary>
        public static void Init(ConfigFile config, Harmony harmony)
        {
            BlockBypassChance = config.Bind("Block", "BlockBypassChance", 1f,
                "Шанс (%), что удар врага пробьёт блок урона: Крепкий орех или войдовый медведь (Safer Spaces).");
            ApocalypseBlockBypassChance = config.Bind("Block", "ApocalypseBlockBypassChance", 5f,
                "То же на сложности «Апокалипсис».");

            AddDifficulty();
            Language.onCurrentLanguageChanged += AddStrings;
            AddStrings();
            setAttackSpeed = Setter("attackSpeed");
            setMoveSpeed = Setter("moveSpeed");
            setRegen = Setter("regen");
            harmony.Patch(AccessTools.Method(typeof(RuleDef), "FromDifficulty"),
                postfix: new HarmonyMethod(typeof(Apocalypse), "FromDifficultyPostfix"));
            harmony.Patch(AccessTools.Method(typeof(RuleCatalog), "Init"),
                postfix: new HarmonyMethod(typeof(Apocalypse), "RuleCatalogInitPostfix"));
            harmony.Patch(AccessTools.Method(typeof(CharacterBody), "RecalculateStats"),
                postfix: new HarmonyMethod(typeof(Apocalypse), "RecalculateStatsPostfix"));
            harmony.Patch(AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess"),
                prefix: new HarmonyMethod(typeof(Apocalypse), "TakeDamagePrefix"));
        }

        public static bool Active
        {
            get { return Index != DifficultyIndex.Invalid && Run.instance != null && Run.instance.selectedDifficulty == Index; }
        }

        private static void AddDifficulty()
        {
            var field = AccessTools.Field(typeof(DifficultyCatalog), "difficultyDefs");
            DifficultyDef[] old = (DifficultyDef[])field.GetValue(null);
            DifficultyDef anchor = old[2]; // Муссон — берём у него иконку
            def = new DifficultyDef(ScalingValue, NameToken, anchor.iconPath, DescriptionToken,
                new Color(0.55f, 0.05f, 0.1f), "apoc", true);
            DifficultyDef[] grown = new DifficultyDef[old.Length + 1];
            Array.Copy(old, grown, old.Length);
            grown[old.Length] = def;
            // The new entry sits at the old array length, so that length becomes its
            // DifficultyIndex.
            Index = (DifficultyIndex)old.Length;
            field.SetValue(null, grown);
        }

        /// <summary>
        /// Appends the Apocalypse choice to the rule that FromDifficulty returns. It skips this
        /// when R2API will add the choice, or when a choice with the same index or local name
        /// already exists, so repeated calls add no duplicates.
        /// </summary>
        private static void FromDifficultyPostfix(RuleDef __result)
        {
            fromDifficultyCalls++;
            if (def == null || __result == null) return;
            if (R2ApiAddsIt()) return; // пункт добавит сам R2API
            foreach (RuleChoiceDef c in __result.choices)
                if (c.difficultyIndex == Index || c.localName == "Apocalypse") return;
            RuleChoiceDef entry = __result.AddChoice("Apocalypse", null, false);
            entry.spritePath = def.iconPath;
            entry.tooltipNameToken = def.nameToken;
            entry.tooltipNameColor = def.color;
            entry.tooltipBodyToken = def.descriptionToken;
            entry.difficultyIndex = Index;
            entry.serverTag = def.serverTag;
            entry.excludeByDefault = false;
        }

        private static bool R2ApiAddsIt()
        {
            // Type.GetType with an assembly-qualified name returns null when that assembly is not
            // loaded, and then the choice is added here.
            Type api = Type.GetType("R2API.DifficultyAPI, R2API.Difficulty");
            if (api == null) return false;
            FieldInfo hooks = AccessTools.Field(api, "_hooksEnabled");
            // Any non-bool value, or a missing field, counts as R2API not handling difficulties.
            return hooks != null && hooks.GetValue(null) is bool && (bool)hooks.GetValue(null);
        }

        /// <summary>
        /// Diagnostic only: logs every difficulty choice, its index and whether it is hidden,
        /// together with the number of FromDifficulty calls.
        /// </summary>
        private static void RuleCatalogInitPostfix()
        {
            RuleDef rule = RuleCatalog.FindRuleDef("Difficulty");
            if (rule == null) { Debug.Log("[LevelCaps] Правило Difficulty не найдено"); return; }
            StringBuilder list = new StringBuilder();
            foreach (RuleChoiceDef c in rule.choices)
                list.Append(c.localName).Append('(').Append((int)c.difficultyIndex).Append(c.excludeByDefault ? ", скрыт" : "").Append(") ");
            Debug.Log("[LevelCaps] Сложности в лобби (FromDifficulty вызван " + fromDifficultyCalls + " раз): " + list);
        }

        private static void AddStrings()
        {
            Language language = Language.currentLanguage;
            if (language == null) return;
            // Russian text is used when the current language name starts with "ru"; every other
            // language gets English.
            bool russian = (Language.currentLanguageName ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase);
            language.SetStringByToken(NameToken, russian ? "Апокалипсис" : "Apocalypse");
            // The bypass chance is placed into the text when it is set, so a later config change
            // shows only after the next language change.
            language.SetStringByToken(DescriptionToken, russian
                ? "Для тех, кому мало Муссона.\n\n<style=cStack>>Сложность растёт на 33% быстрее, чем в Муссоне"
                  + "\n>Враги атакуют на 25% и двигаются на 20% быстрее"
                  + "\n>Базовая регенерация здоровья игроков снижена на 50%"
                  + "\n>Враги пробивают блок урона (Крепкий орех, войдовый медведь) с шансом "
                  + Apocalypse.ApocalypseBlockBypassChance.Value + "%</style>"
                : "For those who find Monsoon too gentle.\n\n<style=cStack>>Difficulty scales 33% faster than Monsoon"
                  + "\n>Monsters attack 25% and move 20% faster"
                  + "\n>Player base health regeneration is halved"
                  + "\n>Monster hits pierce damage blocks (Tougher Times, Safer Spaces) "
                  + Apocalypse.ApocalypseBlockBypassChance.Value + "% of the time</style>");
        }

        private static Action<CharacterBody, float> Setter(string property)
        {
            System.Reflection.MethodInfo setter = AccessTools.PropertySetter(typeof(CharacterBody), property);
            // Creates an open-instance delegate whose first argument is the body, which lets one
            // delegate set the property on any CharacterBody.
            return (Action<CharacterBody, float>)Delegate.CreateDelegate(typeof(Action<CharacterBody, float>), setter);
        }

        private static void RecalculateStatsPostfix(CharacterBody __instance)
        {
            // Scales the values that RecalculateStats has just computed, for example a monster
            // attack speed of 2.0 becomes 2.5. Only Monster, Void and Lunar bodies are sped up.
            if (!Active || __instance.teamComponent == null) return;
            switch (__instance.teamComponent.teamIndex)
            {
                case TeamIndex.Monster:
                case TeamIndex.Void:
                case TeamIndex.Lunar:
                    setAttackSpeed(__instance, __instance.attackSpeed * MonsterAttackSpeed);
                    setMoveSpeed(__instance, __instance.moveSpeed * MonsterMoveSpeed);
                    break;
                case TeamIndex.Player:
                    // Only player-controlled bodies with positive regen are changed, so zero or
                    // negative regen stays as it is.
                    if (__instance.isPlayerControlled && __instance.regen > 0)
                        setRegen(__instance, __instance.regen * PlayerRegen);
                    break;
            }
        }

        // Шанс, что удар не игрока пробьёт блок урона; считается только на хосте.
        private static void TakeDamagePrefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            // The chance is in percent, and the Apocalypse value replaces the normal one while
            // that difficulty is selected.
            float chance = Active ? Apocalypse.ApocalypseBlockBypassChance.Value : Apocalypse.BlockBypassChance.Value;
            // Runs only on the host and needs an attacker, so damage with no attacker object is
            // left alone.
            if (!NetworkServer.active || chance <= 0 || damageInfo == null || damageInfo.attacker == null) return;
            CharacterBody body = __instance.body;
            if (body == null || !CanBlock(body)) return;
            TeamComponent attacker = damageInfo.attacker.GetComponent<TeamComponent>();
            // Hits from attackers without a TeamComponent, or from the player team, never bypass
            // blocks.
            if (attacker == null || attacker.teamIndex == TeamIndex.Player) return;
            // Random.value lies in [0, 1], so a chance of 5 sets BypassBlock on about one monster
            // hit in twenty, and 100 or more sets it on every hit.
            if (UnityEngine.Random.value * 100f < chance) damageInfo.damageType |= DamageType.BypassBlock;
        }

        // Блок урона бывает у тех, у кого готов войдовый медведь или есть Крепкий орех.
        private static bool CanBlock(CharacterBody body)
        {
            if (body.HasBuff(DLC1Content.Buffs.BearVoidReady)) return true;
            // Bodies without an inventory can block only through the void bear buff checked above.
            return body.inventory != null && body.inventory.GetItemCount(RoR2Content.Items.Bear) > 0;
        }
    }
}

/*
 * Adds an extra difficulty harder than Monsoon and applies its effects through Harmony patches.
 * Init binds the block-bypass settings, appends a new DifficultyDef to the catalog's private
 * array, registers localized name and description strings, builds property-setter delegates and
 * installs four patches. The FromDifficulty postfix puts the new choice into the lobby's
 * difficulty rule unless R2API's DifficultyAPI does that itself. The stat postfix speeds up
 * enemies and cuts player regen, and the damage prefix lets enemy hits ignore block items by
 * chance. Most effects check Active, which is true only when the current run selected the new
 * index.
 */
using System;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LevelCaps
{
    // Сложность «Апокалипсис»: жёстче Муссона.
    internal static class Apocalypse
    {
        public const string NameToken = "LEVELCAPS_DIFFICULTY_APOCALYPSE_NAME";
        public const string DescriptionToken = "LEVELCAPS_DIFFICULTY_APOCALYPSE_DESCRIPTION";

        /// <summary>
        /// Stays Invalid until AddDifficulty succeeds. Active checks for it, so nothing applies if
        /// adding failed.
        /// </summary>
        public static DifficultyIndex Index = DifficultyIndex.Invalid;
        /// <summary>
        /// Kept so FromDifficultyPostfix can copy the icon, tokens, color and server tag into the
        /// lobby choice. null means AddDifficulty never got that far.
        /// </summary>
        private static DifficultyDef def;

        /// <summary>
        /// Passed as the DifficultyDef scaling value; the description presents it as 33% faster
        /// than Monsoon.
        /// </summary>
        public const float ScalingValue = 4f;

        // Скорость врагов.
        public const float MonsterAttackSpeed = 1.25f;
        public const float MonsterMoveSpeed = 1.2f;

        // Множитель регенерации игроков.
        public const float PlayerRegen = 0.5f;

        /// <summary>
        /// Percent chances, compared against a 0 to 100 roll in TakeDamagePrefix. The first applies
        /// on every other difficulty and the second on Apocalypse.
        /// </summary>
        internal static ConfigEntry<float> BlockBypassChance;
        internal static ConfigEntry<float> ApocalypseBlockBypassChance;

        /// <summary>
        /// Open-instance delegates to CharacterBody property setters, created once in Init so the
        /// per-recalculation postfix makes no reflection calls.
        /// </summary>
        private static Action<CharacterBody, float> setAttackSpeed;
        private static Action<CharacterBody, float> setMoveSpeed;
        private static Action<CharacterBody, float> setRegen;

        public static void Init(ConfigFile config, Harmony harmony)
        {
            BlockBypassChance = config.Bind(
                "Block",
                "BlockBypassChance",
                1f,
                "Шанс (%), что удар врага пробьёт блок урона: Крепкий орех или войдовый медведь (Safer Spaces).");
            ApocalypseBlockBypassChance = config.Bind(
                "Block",
                "ApocalypseBlockBypassChance",
                5f,
                "То же на сложности «Апокалипсис».");

            // The strings are set now and again on each language change, because they are written
            // into the Language object that is current at that moment.
            AddDifficulty();
            Language.onCurrentLanguageChanged += AddStrings;
            AddStrings();

            // A missing setter makes Setter throw. Init then stops before the patches below, and
            // the caller's catch logs the error.
            setAttackSpeed = Setter("attackSpeed");
            setMoveSpeed = Setter("moveSpeed");
            setRegen = Setter("regen");

            harmony.Patch(
                AccessTools.Method(typeof(RuleDef), nameof(RuleDef.FromDifficulty)),
                postfix: new HarmonyMethod(typeof(Apocalypse), nameof(FromDifficultyPostfix)));
            // This postfix only logs the resulting difficulty choices, as a check that the new one
            // reached the lobby.
            harmony.Patch(
                AccessTools.Method(typeof(RuleCatalog), "Init"),
                postfix: new HarmonyMethod(typeof(Apocalypse), nameof(RuleCatalogInitPostfix)));
            harmony.Patch(
                AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats)),
                postfix: new HarmonyMethod(typeof(Apocalypse), nameof(RecalculateStatsPostfix)));
            harmony.Patch(
                AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess"),
                prefix: new HarmonyMethod(typeof(Apocalypse), nameof(TakeDamagePrefix)));
        }

        /// <summary>
        /// False whenever AddDifficulty failed or no run exists, so every Active-gated effect is
        /// off outside an Apocalypse run.
        /// </summary>
        public static bool Active => Index != DifficultyIndex.Invalid && Run.instance != null && Run.instance.selectedDifficulty == Index;

        // Добавляем «Апокалипсис» в таблицу сложностей.
        private static void AddDifficulty()
        {
            // The catalog keeps its definitions in a private static array indexed by
            // DifficultyIndex, so the array is read and replaced through reflection.
            FieldInfo field = AccessTools.Field(typeof(DifficultyCatalog), "difficultyDefs");
            DifficultyDef[] original = (DifficultyDef[])field.GetValue(null);
            // Monsoon's entry supplies the icon path.
            DifficultyDef monsoon = original[(int)DifficultyIndex.Hard];

            def = new DifficultyDef(
                ScalingValue,
                NameToken,
                monsoon.iconPath,
                DescriptionToken,
                new Color(0.55f, 0.05f, 0.1f),
                "apoc",
                true);

            // The new definition goes after all existing ones, so its index equals the old length:
            // an array of N entries gives Index N. Index is set only once the extended array is
            // built, just before it is stored.
            DifficultyDef[] extended = new DifficultyDef[original.Length + 1];
            Array.Copy(original, extended, original.Length);
            extended[original.Length] = def;
            Index = (DifficultyIndex)original.Length;
            field.SetValue(null, extended);
        }

        // Добавляем элемент в правило сложности сразу при его создании.
        private static int fromDifficultyCalls;

        /// <summary>
        /// Counts every call, including skipped ones; only RuleCatalogInitPostfix reads it, for its
        /// log line.
        /// </summary>
        private static void FromDifficultyPostfix(RuleDef __result)
        {
            fromDifficultyCalls++;
            // Skips when the definition was never created, or when R2API's own hooks will add the
            // choice, so it is not added twice.
            if (def == null || __result == null || R2ApiAddsIt())
            {
                return;
            }
            // Also stops a second call on the same rule from adding a duplicate, matching either
            // by index or by choice name.
            foreach (var choice in __result.choices)
            {
                if (choice.difficultyIndex == Index || choice.localName == "Apocalypse")
                {
                    return;
                }
            }
            RuleChoiceDef choiceDef = __result.AddChoice("Apocalypse");
            choiceDef.spritePath = def.iconPath;
            choiceDef.tooltipNameToken = def.nameToken;
            choiceDef.tooltipNameColor = def.color;
            choiceDef.tooltipBodyToken = def.descriptionToken;
            choiceDef.difficultyIndex = Index;
            choiceDef.serverTag = def.serverTag;
            choiceDef.excludeByDefault = false;
        }

        // Если хуки R2API.DifficultyAPI включены, сложности в правило добавляет он сам.
        private static bool R2ApiAddsIt()
        {
            // throwOnError is false, so a missing R2API.Difficulty assembly gives null instead of
            // an exception. The result is true only when the static _hooksEnabled field exists and
            // holds true.
            var hooks = Type.GetType("R2API.DifficultyAPI, R2API.Difficulty", false);
            if (hooks == null)
            {
                return false;
            }
            FieldInfo flag = AccessTools.Field(hooks, "_hooksEnabled");
            return flag != null && flag.GetValue(null) is bool b && b;
        }

        private static void RuleCatalogInitPostfix()
        {
            RuleDef rule = RuleCatalog.FindRuleDef("Difficulty");
            if (rule == null)
            {
                UnityEngine.Debug.Log("[LevelCaps] Правило Difficulty не найдено");
                return;
            }
            var sb = new StringBuilder();
            foreach (RuleChoiceDef choice in rule.choices)
            {
                // Each entry logs as name(index), or name(index, скрыт) for choices excluded by
                // default.
                sb.Append(choice.localName).Append('(').Append((int)choice.difficultyIndex)
                  .Append(choice.excludeByDefault ? ", скрыт" : "").Append(") ");
            }
            UnityEngine.Debug.Log($"[LevelCaps] Сложности в лобби (FromDifficulty вызван {fromDifficultyCalls} раз): {sb}");
        }

        private static void AddStrings()
        {
            Language language = Language.currentLanguage;
            if (language == null)
            {
                return;
            }
            // Any language name starting with ru, in any letter case, gets the Russian text; every
            // other language gets English.
            bool russian = (Language.currentLanguageName ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase);
            language.SetStringByToken(NameToken, russian ? "Апокалипсис" : "Apocalypse");
            // The level scaling and bypass chance are read from config when these strings are set.
            // The description therefore shows the values from load time or from the last language
            // change.
            language.SetStringByToken(
                DescriptionToken,
                russian
                    ? "Для тех, кому мало Муссона.\n\n" +
                      "<style=cStack>" +
                      ">Сложность растёт на 33% быстрее, чем в Муссоне\n" +
                      ">Враги атакуют на 25% и двигаются на 20% быстрее\n" +
                      ">Прирост здоровья, урона, регена, щита и брони врагов за уровень ×" + HighLevelMonsters.ApocalypseLevelScaling.Value + "\n" +
                      ">Базовая регенерация здоровья игроков снижена на 50%\n" +
                      ">Враги пробивают блок урона (Крепкий орех, войдовый медведь) с шансом " + ApocalypseBlockBypassChance.Value + "%" +
                      "</style>"
                    : "For those who find Monsoon too gentle.\n\n" +
                      "<style=cStack>" +
                      ">Difficulty scales 33% faster than Monsoon\n" +
                      ">Monsters attack 25% and move 20% faster\n" +
                      ">Monster health, damage, regen, shield and armor gained per level x" + HighLevelMonsters.ApocalypseLevelScaling.Value + "\n" +
                      ">Player base health regeneration is halved\n" +
                      ">Monster hits pierce damage blocks (Tougher Times, Safer Spaces) " + ApocalypseBlockBypassChance.Value + "% of the time" +
                      "</style>");
        }

        /// <summary>
        /// With no target object the delegate is open-instance, so its first argument is the body.
        /// A null setter makes CreateDelegate throw.
        /// </summary>
        private static Action<CharacterBody, float> Setter(string property)
        {
            MethodInfo setter = AccessTools.PropertySetter(typeof(CharacterBody), property);
            return (Action<CharacterBody, float>)Delegate.CreateDelegate(
                typeof(Action<CharacterBody, float>),
                setter);
        }

        // После каждого пересчёта статов тело сбрасывает attackSpeed, moveSpeed и regen,
        // поэтому бонусы нужны в конце, а не в начале пересчёта.
        private static void RecalculateStatsPostfix(CharacterBody __instance)
        {
            if (!Active || __instance.teamComponent == null)
            {
                return;
            }
            TeamIndex team = __instance.teamComponent.teamIndex;
            // Lunar and Void count as enemies here too; Neutral and other teams are left alone.
            if (team == TeamIndex.Monster || team == TeamIndex.Lunar || team == TeamIndex.Void)
            {
                // Multiplies the value the recalculation just produced, so the bonus applies once
                // per recalculation and never compounds: attack speed 1.0 becomes 1.25.
                setAttackSpeed(__instance, __instance.attackSpeed * MonsterAttackSpeed);
                setMoveSpeed(__instance, __instance.moveSpeed * MonsterMoveSpeed);
            }
            else if (team == TeamIndex.Player && __instance.isPlayerControlled && __instance.regen > 0f)
            {
                // Only player-controlled bodies on the player team are affected. Zero or negative
                // regen is skipped, so degeneration is not halved. Example: 3 regen becomes 1.5.
                setRegen(__instance, __instance.regen * PlayerRegen);
            }
        }

        private static void TakeDamagePrefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            // Runs only on the server, and only for hits that carry an attacker object.
            if (!NetworkServer.active || damageInfo == null || damageInfo.attacker == null)
            {
                return;
            }
            CharacterBody body = __instance.body;
            if (body == null || !CanBlock(body))
            {
                return;
            }
            // От игроков блок всегда работает.
            TeamComponent attacker = damageInfo.attacker.GetComponent<TeamComponent>();
            // Attackers with no TeamComponent are also skipped.
            if (attacker == null || attacker.teamIndex == TeamIndex.Player)
            {
                return;
            }
            float chance = Active ? ApocalypseBlockBypassChance.Value : BlockBypassChance.Value;
            // Random.value lies in 0..1, so the roll spans 0..100. A chance of 5 flags about one
            // enemy hit in twenty, and 0 never flags any.
            if (chance > 0f && UnityEngine.Random.value * 100f < chance)
            {
                // Only ORs in the flag; the other damage type bits and the damage amount stay
                // unchanged.
                damageInfo.damageType |= DamageType.BypassBlock;
            }
        }

        // Такие же правила, как у ванильного блока: живой войдовый медведь или крепкий орех (в этом порядке).
        private static bool CanBlock(CharacterBody body)
        {
            if (body.HasBuff(DLC1Content.Buffs.BearVoidReady))
            {
                return true;
            }
            return body.inventory != null && body.inventory.GetItemCount(RoR2Content.Items.Bear) > 0;
        }
    }
}

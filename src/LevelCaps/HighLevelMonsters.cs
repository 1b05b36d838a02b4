/*
 * Makes high-level enemies harder in two ways, both installed by Init as Harmony patches. A prefix
 * on damage processing subtracts a level-based block from each hit on an enemy. GetBlock computes
 * that block from a flat term and a max-health term. A prefix on body start multiplies an enemy's
 * per-level stat gains while an Apocalypse run is active.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine.Networking;

namespace LevelCaps
{
    // Враги высокого уровня становятся сильнее сверх всего остального:
    // каждый удар по такому врагу уменьшается на блок, а на «Апокалипсисе» прирост характеристик врагов за уровень умножается.
    internal static class HighLevelMonsters
    {
        internal static ConfigEntry<bool> BlockEnabled;
        internal static ConfigEntry<int> BlockStartLevel;
        internal static ConfigEntry<float> BlockPerLevel;
        internal static ConfigEntry<float> BlockPercentPerLevel;
        internal static ConfigEntry<float> ApocalypseLevelScaling;
        public static void Init(ConfigFile config, Harmony harmony)
        {
            BlockEnabled = config.Bind(
                "MonsterBlock",
                "Enabled",
                true,
                "Блок урона у врагов высокого уровня: каждый удар по врагу уменьшается на блок (но не ниже 1).");
            BlockStartLevel = config.Bind(
                "MonsterBlock",
                "StartLevel",
                200,
                "С какого уровня врага появляется блок.");
            BlockPerLevel = config.Bind(
                "MonsterBlock",
                "BlockPerLevel",
                50f,
                "Блок за каждый уровень врага (считаются все уровни, а не только выше StartLevel).");
            BlockPercentPerLevel = config.Bind(
                "MonsterBlock",
                "BlockPercentPerLevel",
                0.1f,
                "Ещё блок в процентах от максимального здоровья врага за каждый его уровень.");

            ApocalypseLevelScaling = config.Bind(
                "Apocalypse",
                "LevelScaling",
                3.5f,
                "На «Апокалипсисе» прирост характеристик врагов за уровень (здоровье, урон, реген, щит, броня) умножается на это число.");

            harmony.Patch(
                AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess"),
                prefix: new HarmonyMethod(typeof(HighLevelMonsters), nameof(TakeDamagePrefix)));
            harmony.Patch(
                AccessTools.Method(typeof(CharacterBody), "Start"),
                prefix: new HarmonyMethod(typeof(HighLevelMonsters), nameof(BodyStartPrefix)));
        }

        /// <summary>
        /// Any team other than Player and Neutral counts as an enemy, including Monster, Lunar and
        /// Void. A body without a TeamComponent never counts.
        /// </summary>
        private static bool IsEnemy(CharacterBody body)
        {
            return body.teamComponent != null &&
                   body.teamComponent.teamIndex != TeamIndex.Player &&
                   body.teamComponent.teamIndex != TeamIndex.Neutral;
        }

        private static void TakeDamagePrefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            // Runs only on the server. Hits of 1 or less are skipped, since the result would be
            // raised to 1 anyway.
            if (!BlockEnabled.Value || !NetworkServer.active || damageInfo == null || damageInfo.damage <= 1f)
            {
                return;
            }
            CharacterBody body = __instance.body;
            if (body == null)
            {
                return;
            }
            float block = GetBlock(body);
            if (block > 0f)
            {
                // The floor of 1 means even a fully blocked hit still deals 1 damage.
                damageInfo.damage = Math.Max(1f, damageInfo.damage - block);
            }
        }

        internal static float GetBlock(CharacterBody body)
        {
            if (!BlockEnabled.Value || !IsEnemy(body) || body.healthComponent == null)
            {
                return 0f;
            }
            // Once the start level is reached, every level counts, not only those above it.
            // Example with defaults at level 200: 50 × 200 gives 10000 flat, and 0.1 / 100 × 200
            // gives 0.2 of full combined health. A body with 100000 combined health therefore
            // blocks 30000 per hit.
            float level = body.level;
            if (level < BlockStartLevel.Value)
            {
                return 0f;
            }
            return BlockPerLevel.Value * level
                   + BlockPercentPerLevel.Value / 100f * level * body.healthComponent.fullCombinedHealth;
        }

        // На «Апокалипсисе» умножаем прирост характеристик врага за уровень.
        private static void BodyStartPrefix(CharacterBody __instance)
        {
            // Checked when the body starts, so the multiplier depends on the difficulty at the
            // moment the enemy spawns.
            if (!Apocalypse.Active || !IsEnemy(__instance))
            {
                return;
            }
            float scaling = ApocalypseLevelScaling.Value;
            // A scaling of exactly 1 would change nothing, so the fields are left as they are.
            if (scaling == 1f)
            {
                return;
            }
            // Only the per-level increments are scaled, so level-1 stats are unchanged. With 3.5,
            // an increment of 30 max health per level becomes 105.
            __instance.levelMaxHealth *= scaling;
            __instance.levelDamage *= scaling;
            __instance.levelRegen *= scaling;
            __instance.levelMaxShield *= scaling;
            __instance.levelArmor *= scaling;
        }
    }
}

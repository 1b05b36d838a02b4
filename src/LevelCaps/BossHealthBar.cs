using System;
using System.Globalization;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;

namespace LevelCaps
{
    // The boss bar shows the TOTAL health, which for scaled bosses gets very large.
    // Keep the real data (game code writes those fields) and swap only the rendered
    // numbers for a short form: "12.5B/18.8B", plus the largest enemy block when there is one.
    internal static class BossHealthBar
    {
        // one suffix per power of a thousand
        private static readonly string[] SuffixRu = { "", " тыс.", " млн", " млрд", " трлн", " квадрлн", " квинтлн", " секстлн", " септлн" };
        private static readonly string[] SuffixEn = { "", "K", "M", "B", "T", "Qa", "Qi", "Sx", "Sp" };

        public static void Init(Harmony harmony)
        {
            // Harmony finds the prefix and postfix by these method names and fills their ___
            // parameters from the controller's private fields of the same names, so renaming
            // either one breaks the patch.
            harmony.Patch(
                AccessTools.Method(typeof(HUDBossHealthBarController), "LateUpdate"),
                prefix: new HarmonyMethod(typeof(BossHealthBar), "LateUpdatePrefix"),
                postfix: new HarmonyMethod(typeof(BossHealthBar), "LateUpdatePostfix"));
        }

        // the vanilla code reformats the label whenever the FLOORED totals change;
        // marking them as already seen keeps it from building its own long text
        private static void LateUpdatePrefix(BossGroup ___currentBossGroup, ref int ___oldTotalHealth, ref int ___oldTotalMaxHealth)
        {
            if (___currentBossGroup == null)
            {
                return;
            }
            ___oldTotalHealth = Mathf.FloorToInt(___currentBossGroup.totalObservedHealth);
            ___oldTotalMaxHealth = Mathf.FloorToInt(___currentBossGroup.totalMaxObservedMaxHealth);
        }

        private static void LateUpdatePostfix(HUDBossHealthBarController __instance, BossGroup ___currentBossGroup)
        {
            // With no observed health left, the vanilla label is left as it is.
            if (___currentBossGroup == null || ___currentBossGroup.totalObservedHealth <= 0f || __instance.healthLabel == null)
            {
                return;
            }

            // Only RU switches to Russian; every other language gets the English suffixes.
            bool english = !string.Equals(Language.currentLanguageName, "RU", StringComparison.OrdinalIgnoreCase);
            var text = Short(___currentBossGroup.totalObservedHealth, english) + "/" + Short(___currentBossGroup.totalMaxObservedMaxHealth, english);

            float block = LargestBlock(___currentBossGroup);
            if (block > 0f)
            {
                text += " (" + (english ? "block " : "блок ") + Short(block, english) + ")";
            }

            // Set only on change, so the label isn't rebuilt every frame.
            if (__instance.healthLabel.text != text)
            {
                __instance.healthLabel.SetText(text, true);
            }
        }

        // the largest block among the living squad members; 0 when none has any
        private static float LargestBlock(BossGroup group)
        {
            // Starting at 0 means a squad whose members are all dead or have no body reports no
            // block, and the block part is left out.
            float largest = 0f;
            if (group.combatSquad == null)
            {
                return largest;
            }

            foreach (var member in group.combatSquad.readOnlyMembersList)
            {
                var body = member != null ? member.GetBody() : null;
                if (body != null && body.healthComponent != null && body.healthComponent.alive)
                {
                    largest = Math.Max(largest, HighLevelMonsters.GetBlock(body));
                }
            }
            return largest;
        }

        private static string Short(double value, bool english)
        {
            var suffix = english ? SuffixEn : SuffixRu;
            int tier = 0;
            while (value >= 1000.0 && tier < suffix.Length - 1)
            {
                // For example, 12,500,000,000 is divided three times to 12.5 at tier 3 and prints
                // as 12.50B. Values below 1000 print as whole numbers.
                value /= 1000.0;
                tier++;
            }
            // InvariantCulture keeps the period as the decimal separator in Russian too. Past the
            // last suffix the number simply stays at 1000 or more, e.g. 1500.00Sp.
            return value.ToString(tier == 0 ? "0" : "0.00", CultureInfo.InvariantCulture) + suffix[tier];
        }
    }
}

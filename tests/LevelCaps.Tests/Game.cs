using System;
using System.IO;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// Harmony's patches and the game's statics hold for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LevelCaps.Tests
{
    // Loads the plug-in once per test run, as the example host does, with a cfg whose enemy cap is
    // small, and starts runs and bodies on the stand-in.
    internal static class Game
    {
        public const int EnemyCap = 3000;
        public const int PlayerCap = 1500;

        static Game()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
            File.WriteAllText(Path.Combine("BepInEx", "config", LevelCapsPlugin.PluginGuid + ".cfg"), $"[Levels]\nEnemyLevelCap = {EnemyCap}\n");
            new GameObject("BepInEx_Manager").AddComponent<LevelCapsPlugin>();
            Language.SetCurrentLanguage("en");
            RuleCatalog.Init();
        }

        // Loads the plug-in, once, through the static constructor.
        public static void Load()
        {
        }

        // A new run on the host, with a TeamManager; an earlier run ends first.
        public static TeamManager StartRun(DifficultyIndex difficulty)
        {
            if (Run.instance)
            {
                UnityEngine.Object.Destroy(Run.instance.gameObject);
            }
            NetworkServer.active = true;
            var teams = new GameObject("TeamManager").AddComponent<TeamManager>();
            new GameObject("Run").AddComponent<Run>().selectedDifficulty = difficulty;
            return teams;
        }

        // A body with base stats, started: 1000 health, attack speed 1, move speed 7, regen 1.
        public static CharacterBody Spawn(TeamIndex team, float level, Action<CharacterBody> setup = null)
        {
            var body = new GameObject(team.ToString(), typeof(TeamComponent), typeof(HealthComponent), typeof(Inventory), typeof(CharacterBody)).GetComponent<CharacterBody>();
            body.teamComponent.teamIndex = team;
            body.level = level;
            body.baseMaxHealth = 1000f;
            body.baseAttackSpeed = 1f;
            body.baseMoveSpeed = 7f;
            body.baseRegen = 1f;
            setup?.Invoke(body);
            body.gameObject.SendMessage("Start");
            return body;
        }

        // The health that the target loses to one hit.
        public static float Hit(CharacterBody target, CharacterBody attacker, float damage)
        {
            float before = target.healthComponent.health;
            target.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = damage });
            return before - target.healthComponent.health;
        }
    }
}

/*
 * Runs LevelCapsPlugin through one scripted run on the stubbed game and prints each result. The
 * steps follow a fixed order: the plug-in, language and difficulty rule come first; then the
 * TeamManager and Run, which must exist before levels are set or read; then the pause screen,
 * which must be built before Click can find its buttons. No frame loop runs, so Start, Update and
 * LateUpdate are called by name with SendMessage. The admin menu's private fields are reached
 * through Harmony's Traverse, and the monster, its master, the boss group and the bar are linked
 * by hand.
 */
using System;
using System.Linq;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace LevelCaps.Example
{
    // Example host: does what BepInEx and the game do to start the plug-in and to call it, on the
    // stand-in in stubs/, and prints what comes of it.
    // Arguments: [difficulty] [language] [player level] [monster level].
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // The run's difficulty is later picked with First, which throws
            // InvalidOperationException unless a choice's localName matches this string exactly.
            string difficulty = args.Length > 0 ? args[0] : "Apocalypse";

            // BepInEx's chain loader: a GameObject with the plug-in's component; Awake runs at once.
            var plugin = new GameObject("BepInEx_Manager").AddComponent<LevelCapsPlugin>();

            // The game's start: the language, then the lobby's rules.
            Language.SetCurrentLanguage(args.Length > 1 ? args[1] : "en");
            // Init clears and refills the rule list after the plug-in's Awake has run, so anything
            // Awake set up is in place when the difficulty rule is built.
            RuleCatalog.Init();
            RuleDef rule = RuleCatalog.FindRuleDef("Difficulty");
            foreach (RuleChoiceDef choice in rule.choices)
            {
                Console.WriteLine($"Difficulty choice {choice.localName}, index {(int)choice.difficultyIndex}: {Language.GetString(choice.tooltipNameToken)}");
            }
            Console.WriteLine(Language.GetString(rule.choices.First(choice => choice.localName == "Apocalypse").tooltipBodyToken));

            // A run on the host.
            NetworkServer.active = true;
            // TeamManager's Awake sets the static instance through which Run.SetAmbientLevel
            // writes the monster level, so it has to exist before any ambient level is set.
            var teams = new GameObject("TeamManager").AddComponent<TeamManager>();
            var run = new GameObject("Run").AddComponent<Run>();
            run.selectedDifficulty = rule.choices.First(choice => choice.localName == difficulty).difficultyIndex;
            Console.WriteLine($"Run on {difficulty}");

            // By the stub's own code, experience is clamped to hardExpCap, the table entry for
            // level 99, so the lookup reads 99.
            teams.SetTeamExperience(TeamIndex.Player, TeamManager.hardExpCap);
            Console.WriteLine($"Player level after all the experience: {teams.GetTeamLevel(TeamIndex.Player)}");

            // AdminMode turned on as a configuration manager does, then the pause screen.
            var adminMode = plugin.Config.Bind("Admin", "AdminMode", false, "");
            // Bind hands back the same entry object for the same section and key, so any other
            // holder of Admin/AdminMode reads this value.
            adminMode.Value = true;
            // AddComponent runs Awake at once, building the panels and quit button before any
            // Click searches for buttons.
            var pause = new GameObject("PauseScreen", typeof(RectTransform)).AddComponent<PauseScreenController>();
            Click(pause, "Админ: уровни");
            // Inactive children are searched too; First throws if no component of that type name
            // exists.
            var admin = pause.gameObject.GetComponentsInChildren<MonoBehaviour>(true).First(behaviour => behaviour.GetType().Name == "AdminMenu");
            var menu = Traverse.Create(admin);
            if (args.Length > 2)
            {
                // Only the stored text changes; the stub's input field raises no onEndEdit.
                menu.Field<TMP_InputField>("playerInput").Value.text = args[2];
            }
            if (args.Length > 3)
            {
                menu.Field<TMP_InputField>("monsterInput").Value.text = args[3];
            }
            Click(pause, "Поставить игрокам");
            Console.WriteLine($"Status: {menu.Field<TextMeshProUGUI>("status").Value.text}");
            Click(pause, "Поставить и зафиксировать");
            Console.WriteLine($"Status: {menu.Field<TextMeshProUGUI>("status").Value.text}");
            // Update is called by name before the two current-level labels are read.
            admin.gameObject.SendMessage("Update");
            Console.WriteLine(menu.Field<TextMeshProUGUI>("playerNow").Value.text);
            Console.WriteLine(menu.Field<TextMeshProUGUI>("monsterNow").Value.text);

            // A monster at the monster team's level, watched by the boss bar.
            CharacterBody monster = Spawn("Monster", TeamIndex.Monster, teams.GetTeamLevel(TeamIndex.Monster));
            monster.baseMaxHealth = 2100f;
            monster.levelMaxHealth = 630f;
            monster.baseDamage = 40f;
            monster.levelDamage = 8f;
            monster.baseRegen = 0.6f;
            monster.levelRegen = 0.12f;
            monster.levelArmor = 1f;
            monster.baseAttackSpeed = 1f;
            monster.baseMoveSpeed = 5f;
            // Start recalculates stats from the fields above and fills health. For example, at
            // level 10 max health is 2100 + 630 × 9 = 7770 and damage is 40 + 8 × 9 = 112.
            monster.gameObject.SendMessage("Start");
            // RecalculateStats copies base attack and move speed unchanged, so each pair matches
            // unless something else changed it.
            Console.WriteLine($"Monster level {monster.level}: attack speed {monster.attackSpeed} (base {monster.baseAttackSpeed}), move speed {monster.moveSpeed} (base {monster.baseMoveSpeed})");
            Console.WriteLine($"Monster gains per level: health {monster.levelMaxHealth}, damage {monster.levelDamage}, regen {monster.levelRegen}, shield {monster.levelMaxShield}, armor {monster.levelArmor}");

            var master = new GameObject("MonsterMaster").AddComponent<CharacterMaster>();
            // BossGroup reaches the body only through this link, so without it the monster adds
            // nothing to the totals.
            master.bodyInstanceObject = monster.gameObject;
            var boss = new GameObject("BossGroup", typeof(CombatSquad), typeof(BossGroup)).GetComponent<BossGroup>();
            boss.combatSquad = boss.GetComponent<CombatSquad>();
            boss.combatSquad.AddMember(master);
            var bar = new GameObject("BossHealthBar").AddComponent<HUDBossHealthBarController>();
            bar.currentBossGroup = boss;
            // LateUpdate writes the label only when the floored totals differ from the last ones,
            // which start at 0. A living monster with 7770 health gives 7770/7770.
            bar.gameObject.SendMessage("LateUpdate");
            Console.WriteLine($"Boss bar: {bar.healthLabel.text}");

            // A player with Tougher Times, hit by the monster.
            CharacterBody player = Spawn("Player", TeamIndex.Player, teams.GetTeamLevel(TeamIndex.Player));
            player.isPlayerControlled = true;
            player.baseMaxHealth = 110f;
            player.levelMaxHealth = 33f;
            player.baseRegen = 2.5f;
            // While this item is held, TakeDamageProcess drops any hit that lacks BypassBlock.
            player.inventory.GiveItem(RoR2Content.Items.Bear);
            player.gameObject.SendMessage("Start");
            Console.WriteLine($"Player regen: {player.regen} (base {player.baseRegen})");

            int pierced = 0;
            float playerHealth = player.healthComponent.health;
            for (int i = 0; i < 1000; i++)
            {
                var hit = new DamageInfo { attacker = monster.gameObject, damage = monster.damage };
                player.healthComponent.TakeDamage(hit);
                // The flag is read after TakeDamage, so hits marked BypassBlock during processing
                // are counted. Each such hit takes full damage: 3 pierced hits of 112 cost 336
                // health.
                pierced += (hit.damageType & DamageType.BypassBlock) != 0 ? 1 : 0;
            }
            Console.WriteLine($"Monster hits that pierced the block: {pierced} of 1000; health the player lost: {playerHealth - player.healthComponent.health}");

            float monsterHealth = monster.healthComponent.health;
            // The monster holds no block item, so the whole million comes off, and health goes
            // below zero unclamped.
            monster.healthComponent.TakeDamage(new DamageInfo { attacker = player.gameObject, damage = 1000000f });
            Console.WriteLine($"Player hit for 1000000: the monster (full health {monster.healthComponent.fullCombinedHealth}) took {monsterHealth - monster.healthComponent.health}");
            // A body with health at zero or less drops out of the group's totals, so a dead
            // monster turns the label to 0/0.
            bar.gameObject.SendMessage("LateUpdate");
            Console.WriteLine($"Boss bar: {bar.healthLabel.text}");

            // Time passes, with the monster level locked and then unlocked.
            run.SetAmbientLevel(teams.GetTeamLevel(TeamIndex.Monster) + 100f);
            // By the stub's code, SetAmbientLevel caps at ambientLevelCap (99) and sets the
            // monster team to that level, so 99 + 100 still gives 99.
            Console.WriteLine($"Monster level after time passes (ambient level {run.ambientLevel}): {teams.GetTeamLevel(TeamIndex.Monster)}");
            Click(pause, "Снять фиксацию (уровень врагов снова растёт со временем)");
            run.SetAmbientLevel(run.ambientLevel + 100f);
            Console.WriteLine($"Monster level after unlocking and more time (ambient level {run.ambientLevel}): {teams.GetTeamLevel(TeamIndex.Monster)}");

            Click(pause, "Назад");
            pause.gameObject.SendMessage("Update");
            Console.WriteLine($"Pause menu shown after «Назад»: {pause.mainPanel.gameObject.activeSelf}");

            // Run.OnDestroy clears Run.instance and raises onRunDestroyGlobal for any subscriber.
            UnityEngine.Object.Destroy(run.gameObject);
            Console.WriteLine($"AdminMode after the run ends: {adminMode.Value}");
        }

        private static CharacterBody Spawn(string name, TeamIndex team, uint level)
        {
            // All four components share one GameObject because CharacterBody and HealthComponent
            // find each other, the team and the inventory through GetComponent.
            var body = new GameObject(name, typeof(TeamComponent), typeof(HealthComponent), typeof(Inventory), typeof(CharacterBody)).GetComponent<CharacterBody>();
            body.teamComponent.teamIndex = team;
            // The level is set before Start, which is when RecalculateStats reads it.
            body.level = level;
            return body;
        }

        // Clicks the shown button with this label, if there is one.
        private static void Click(PauseScreenController pause, string label)
        {
            // Only active buttons are searched, though their label may be inactive; the first
            // exact match is clicked.
            pause.gameObject.GetComponentsInChildren<Button>(false)
                .FirstOrDefault(button => button.gameObject.GetComponentInChildren<TextMeshProUGUI>(true).text == label)
                ?.onClick.Invoke();
        }
    }
}

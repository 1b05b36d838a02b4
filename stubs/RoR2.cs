// Stand-in for the game's own code (RoR2): teams and their experience, the run, difficulties and
// the lobby's rules, languages, bodies, their health and damage, items, buffs and boss groups.
// Each member does the plain work that its name says, no more; the host drives it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte
    {
        Neutral,
        Player,
        Monster,
        Lunar,
        Void,
        Count
    }

    public class TeamManager : MonoBehaviour
    {
        // Indexed by level: the total experience that reaches it.
        public static ulong[] levelToExperienceTable;
        public static uint naturalLevelCap;
        public static ulong hardExpCap;

        private readonly ulong[] teamExperience = new ulong[(int)TeamIndex.Count];

        // The game's own values: cap 99, each level 1.55 times as dear as the one before.
        static TeamManager()
        {
            naturalLevelCap = 99;
            levelToExperienceTable = new ulong[naturalLevelCap + 1];
            for (int level = 2; level <= naturalLevelCap; level++)
            {
                levelToExperienceTable[level] = (ulong)(20.0 * (Math.Pow(1.55, level - 1) - 1.0) / 0.55);
            }
            hardExpCap = levelToExperienceTable[naturalLevelCap];
        }

        public static TeamManager instance { get; private set; }

        private void Awake()
        {
            instance = this;
        }

        // Stores the experience, at most hardExpCap.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTeamExperience(TeamIndex teamIndex, ulong newExperience)
        {
            teamExperience[(int)teamIndex] = Math.Min(newExperience, hardExpCap);
        }

        public void SetTeamLevel(TeamIndex teamIndex, uint newLevel)
        {
            SetTeamExperience(teamIndex, levelToExperienceTable[Math.Min(newLevel, naturalLevelCap)]);
        }

        /// <summary>
        /// The highest level whose table entry the team's experience reaches, never above
        /// naturalLevelCap.
        /// </summary>
        public uint GetTeamLevel(TeamIndex teamIndex)
        {
            uint level = 1;
            while (level < naturalLevelCap && levelToExperienceTable[level + 1] <= teamExperience[(int)teamIndex])
            {
                level++;
            }
            return level;
        }
    }

    public class Run : MonoBehaviour
    {
        public static int ambientLevelCap = 99;

        public DifficultyIndex selectedDifficulty;

        public static event Action<Run> onRunDestroyGlobal;

        public static Run instance { get; private set; }

        public float ambientLevel { get; private set; } = 1f;

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            instance = null;
            onRunDestroyGlobal?.Invoke(this);
        }

        /// <summary>
        /// The game raises the ambient level as the run's time passes; here the host does. The
        /// monster team's level follows it, never above ambientLevelCap.
        /// </summary>
        public void SetAmbientLevel(float level)
        {
            ambientLevel = Math.Min(level, ambientLevelCap);
            TeamManager.instance.SetTeamLevel(TeamIndex.Monster, (uint)ambientLevel);
        }
    }

    public enum DifficultyIndex
    {
        Invalid = -1,
        Easy,
        Normal,
        Hard,
        Count
    }

    public class DifficultyDef
    {
        public readonly string nameToken;
        public readonly string iconPath;
        public readonly string descriptionToken;
        public readonly Color color;
        public readonly string serverTag;

        /// <summary>
        /// This stub drops scalingValue and countsAsHardMode, whereas the game's DifficultyDef
        /// keeps both as fields.
        /// </summary>
        public DifficultyDef(float scalingValue, string nameToken, string iconPath, string descriptionToken, Color color, string serverTag, bool countsAsHardMode)
        {
            this.nameToken = nameToken;
            this.iconPath = iconPath;
            this.descriptionToken = descriptionToken;
            this.color = color;
            this.serverTag = serverTag;
        }
    }

    public static class DifficultyCatalog
    {
        private static DifficultyDef[] difficultyDefs =
        {
            new DifficultyDef(1f, "DIFFICULTY_EASY_NAME", "Textures/DifficultyIcons/texDifficultyEasyIcon", "DIFFICULTY_EASY_DESCRIPTION", new Color(0.28f, 0.87f, 0.7f), "dz", false),
            new DifficultyDef(2f, "DIFFICULTY_NORMAL_NAME", "Textures/DifficultyIcons/texDifficultyNormalIcon", "DIFFICULTY_NORMAL_DESCRIPTION", new Color(0.97f, 0.76f, 0.27f), "rs", false),
            new DifficultyDef(3f, "DIFFICULTY_HARD_NAME", "Textures/DifficultyIcons/texDifficultyHardIcon", "DIFFICULTY_HARD_DESCRIPTION", new Color(0.93f, 0.37f, 0.29f), "mn", true),
        };

        public static DifficultyDef GetDifficultyDef(DifficultyIndex difficultyIndex)
        {
            return difficultyDefs[(int)difficultyIndex];
        }
    }

    public class RuleChoiceDef
    {
        public string localName;
        public string spritePath;
        public string tooltipNameToken;
        public Color tooltipNameColor;
        public string tooltipBodyToken;
        public DifficultyIndex difficultyIndex = DifficultyIndex.Invalid;
        public string serverTag;
        public bool excludeByDefault;
    }

    public class RuleDef
    {
        public readonly string globalName;
        public readonly List<RuleChoiceDef> choices = new List<RuleChoiceDef>();

        public RuleDef(string globalName)
        {
            this.globalName = globalName;
        }

        public RuleChoiceDef AddChoice(string choiceName, object extraData = null, bool excludeByDefault = false)
        {
            var choice = new RuleChoiceDef { localName = choiceName, excludeByDefault = excludeByDefault };
            choices.Add(choice);
            return choice;
        }

        /// <summary>
        /// A choice for each difficulty from the first up to Count, so a difficulty appended past
        /// Count gets none here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RuleDef FromDifficulty()
        {
            var rule = new RuleDef("Difficulty");
            for (DifficultyIndex index = DifficultyIndex.Easy; index < DifficultyIndex.Count; index++)
            {
                DifficultyDef def = DifficultyCatalog.GetDifficultyDef(index);
                RuleChoiceDef choice = rule.AddChoice(index.ToString());
                choice.spritePath = def.iconPath;
                choice.tooltipNameToken = def.nameToken;
                choice.tooltipNameColor = def.color;
                choice.tooltipBodyToken = def.descriptionToken;
                choice.difficultyIndex = index;
                choice.serverTag = def.serverTag;
            }
            return rule;
        }
    }

    public static class RuleCatalog
    {
        private static readonly List<RuleDef> allRuleDefs = new List<RuleDef>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init()
        {
            allRuleDefs.Clear();
            allRuleDefs.Add(RuleDef.FromDifficulty());
        }

        public static RuleDef FindRuleDef(string ruleDefGlobalName)
        {
            return allRuleDefs.Find(rule => rule.globalName == ruleDefGlobalName);
        }
    }

    public class Language
    {
        private static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>();
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public readonly string name;

        private Language(string name)
        {
            this.name = name;
        }

        public static event Action onCurrentLanguageChanged;

        public static Language currentLanguage { get; private set; }

        public static string currentLanguageName => currentLanguage?.name;

        /// <summary>
        /// Makes the language of that name ("en", "ru") current and raises onCurrentLanguageChanged.
        /// </summary>
        public static void SetCurrentLanguage(string newCurrentLanguageName)
        {
            // This stub creates an empty language for any unknown name, so GetString returns bare
            // tokens until SetStringByToken fills it in. The game loads each language's strings
            // from its language files.
            if (!languages.TryGetValue(newCurrentLanguageName, out Language language))
            {
                language = new Language(newCurrentLanguageName);
                languages[newCurrentLanguageName] = language;
            }
            currentLanguage = language;
            onCurrentLanguageChanged?.Invoke();
        }

        /// <summary>
        /// The current language's string for the token, or the token itself when it has none.
        /// </summary>
        public static string GetString(string token)
        {
            return currentLanguage != null && currentLanguage.strings.TryGetValue(token, out string text) ? text : token;
        }

        public void SetStringByToken(string token, string localizedString)
        {
            strings[token] = localizedString;
        }
    }

    public class LanguageTextMeshController : MonoBehaviour
    {
        public string token;
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class CharacterBody : MonoBehaviour
    {
        private readonly List<BuffDef> buffs = new List<BuffDef>();

        public bool isPlayerControlled;
        public float level = 1f;

        public float baseMaxHealth;
        public float baseDamage;
        public float baseRegen;
        public float baseMaxShield;
        public float baseAttackSpeed;
        public float baseMoveSpeed;

        public float levelMaxHealth;
        public float levelDamage;
        public float levelRegen;
        public float levelMaxShield;
        public float levelArmor;

        public TeamComponent teamComponent => GetComponent<TeamComponent>();

        public HealthComponent healthComponent => GetComponent<HealthComponent>();

        public Inventory inventory => GetComponent<Inventory>();

        public float maxHealth { get; private set; }

        public float damage { get; private set; }

        public float regen { get; private set; }

        public float maxShield { get; private set; }

        public float attackSpeed { get; private set; }

        public float moveSpeed { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            RecalculateStats();
            healthComponent.health = maxHealth;
        }

        /// <summary>
        /// Each stat is its base plus its gain per level for every level above the first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            // This stub adds only per-level gains to the base values. The game's RecalculateStats
            // also folds in items, buffs and armor, while here levelArmor is never read and attack
            // and move speed stay at base.
            float levels = level - 1f;
            maxHealth = baseMaxHealth + levelMaxHealth * levels;
            damage = baseDamage + levelDamage * levels;
            regen = baseRegen + levelRegen * levels;
            maxShield = baseMaxShield + levelMaxShield * levels;
            attackSpeed = baseAttackSpeed;
            moveSpeed = baseMoveSpeed;
        }

        public bool HasBuff(BuffDef buffDef)
        {
            return buffs.Contains(buffDef);
        }

        public void AddBuff(BuffDef buffDef)
        {
            buffs.Add(buffDef);
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health;

        public CharacterBody body => GetComponent<CharacterBody>();

        public float fullCombinedHealth => body.maxHealth + body.maxShield;

        public bool alive => health > 0f;

        public void TakeDamage(DamageInfo damageInfo)
        {
            TakeDamageProcess(damageInfo);
        }

        /// <summary>
        /// Tougher Times or a ready void bear blocks the whole hit, unless it bypasses blocks.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TakeDamageProcess(DamageInfo damageInfo)
        {
            // Here a single Tougher Times blocks every hit. In the game, its block is a chance
            // that grows with the stack, so only some hits are stopped.
            bool canBlock = body.HasBuff(DLC1Content.Buffs.BearVoidReady) ||
                            (body.inventory != null && body.inventory.GetItemCount(RoR2Content.Items.Bear) > 0);
            if (canBlock && (damageInfo.damageType & DamageType.BypassBlock) == 0)
            {
                return;
            }
            // The full damage comes straight off health, with none of the armor or shield
            // reduction the game applies first.
            health -= damageInfo.damage;
        }
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public float damage;
        public DamageType damageType;
    }

    [Flags]
    public enum DamageType : uint
    {
        BypassBlock = 1 << 1
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemDef, int> itemStacks = new Dictionary<ItemDef, int>();

        public int GetItemCount(ItemDef itemDef)
        {
            return itemStacks.TryGetValue(itemDef, out int count) ? count : 0;
        }

        public void GiveItem(ItemDef itemDef)
        {
            itemStacks[itemDef] = GetItemCount(itemDef) + 1;
        }
    }

    public class ItemDef
    {
    }

    public class BuffDef
    {
    }

    public static class RoR2Content
    {
        public static class Items
        {
            // Tougher Times.
            public static readonly ItemDef Bear = new ItemDef();
        }
    }

    public static class DLC1Content
    {
        public static class Buffs
        {
            // The void bear (Safer Spaces) while it is ready to block.
            public static readonly BuffDef BearVoidReady = new BuffDef();
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyInstanceObject;

        public CharacterBody GetBody()
        {
            return bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        }
    }

    public class CombatSquad : MonoBehaviour
    {
        private readonly List<CharacterMaster> membersList = new List<CharacterMaster>();

        public IReadOnlyList<CharacterMaster> readOnlyMembersList => membersList;

        public void AddMember(CharacterMaster memberMaster)
        {
            membersList.Add(memberMaster);
        }
    }

    public class BossGroup : MonoBehaviour
    {
        public CombatSquad combatSquad;

        public float totalObservedHealth => LivingBodies().Sum(body => body.healthComponent.health);

        public float totalMaxObservedMaxHealth => LivingBodies().Sum(body => body.healthComponent.fullCombinedHealth);

        private IEnumerable<CharacterBody> LivingBodies()
        {
            return combatSquad.readOnlyMembersList
                .Select(master => master.GetBody())
                .Where(body => body != null && body.healthComponent.alive);
        }
    }
}

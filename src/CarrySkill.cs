/*
 * Adds a "load carrying" skill through Harmony patches. The skill id is a stable hash of a string.
 * IsSkillValid is forced true for that id, GetSkillDef returns a cached definition, and
 * Localization gets a display name. The local player's GetMaxCarryWeight result is raised by a
 * piecewise bonus from the skill level. An Update loop raises the skill once per second while the
 * player moves overloaded. Bind must run before any patch or Update fires, since they read the
 * config entries without null checks.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace VoxelTerrain
{
    /// <summary>"Load carrying": a skill that rises from carrying an overload, more
    /// carry weight. Implemented inside the mod.</summary>
    internal sealed class CarrySkill : MonoBehaviour
    {
        /// <summary>
        /// The id is a hash, not one of the game's own skill values, so the IsSkillValid and
        /// GetSkillDef patches are what make the game accept it.
        /// </summary>
        internal static readonly Skills.SkillType Skill = (Skills.SkillType)"VoxelTerrain.LoadCarrying".GetStableHashCode();
        static ConfigEntry<bool> _enabled;
        static ConfigEntry<float> _scale;

        public static void Bind(ConfigFile cfg, Harmony harmony)
        {
            _enabled = cfg.Bind("Gameplay", "ExtraSkills", true, "Skill 'Load carrying' (rises while moving overloaded, more carry weight).");
            _scale = cfg.Bind("Gameplay", "CarryWeightScale", 1f,
                new ConfigDescription("'Load carrying' extra carry weight, times the default: +1 kg per level up to 30, +1.5 up to 50, +2 up to 75, +3 up to 100 (+185 kg at 100).", new AcceptableValueRange<float>(0f, 10f)));
            harmony.Patch(AccessTools.Method(typeof(Skills), "IsSkillValid"), postfix: new HarmonyMethod(typeof(CarrySkill), nameof(IsSkillValidPostfix)));
            harmony.Patch(AccessTools.Method(typeof(Skills), "GetSkillDef"), prefix: new HarmonyMethod(typeof(CarrySkill), nameof(GetSkillDefPrefix)));
            harmony.Patch(AccessTools.Method(typeof(Localization), "SetupLanguage"), postfix: new HarmonyMethod(typeof(CarrySkill), nameof(LanguagePostfix)));
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.GetMaxCarryWeight)), postfix: new HarmonyMethod(typeof(CarrySkill), nameof(CarryWeightPostfix)));
        }
        /// <summary>
        /// Only turns a false result into true for this one skill; every other answer is left as
        /// the game computed it.
        /// </summary>
        static void IsSkillValidPostfix(Skills.SkillType type, ref bool __result) { if (!__result && type == Skill) __result = true; }
        static Skills.SkillDef _def;
        /// <summary>
        /// Returning false skips the original lookup for this skill only. The description is
        /// rebuilt on each call so a language change shows up. The icon is retried while still
        /// null, for example while ObjectDB is not ready yet.
        /// </summary>
        static bool GetSkillDefPrefix(Skills.SkillType type, ref Skills.SkillDef __result)
        {
            if (type != Skill) return true;
            if (_def == null) _def = new Skills.SkillDef { m_skill = Skill, m_increseStep = 1f };
            _def.m_description = Russian() ? "Немного больше переносимый вес. Растёт, когда идёшь с перегрузом." : "A little more carry weight. Rises while you move overloaded.";
            if (_def.m_icon == null) _def.m_icon = FindIcon();
            __result = _def;
            return false;
        }
        /// <summary>
        /// Uses the first icon of the BeltStrength item if ObjectDB has it, else the local player's
        /// Run skill icon, else null.
        /// </summary>
        static Sprite FindIcon()
        {
            var odb = ObjectDB.instance; if (odb == null) return null;
            var pre = odb.GetItemPrefab("BeltStrength"); var item = pre != null ? pre.GetComponent<ItemDrop>() : null;
            if (item != null && item.m_itemData.m_shared.m_icons.Length > 0) return item.m_itemData.m_shared.m_icons[0];
            var p = Player.m_localPlayer; var sk = p != null ? p.GetSkills() : null;
            if (sk != null) foreach (var d in sk.m_skills) if (d.m_skill == Skills.SkillType.Run) return d.m_icon;
            return null;
        }
        static bool Russian() { return PlatformPrefs.GetString("language", "English") == "Russian"; }
        static void LanguagePostfix(Localization __instance)
        {
            var add = AccessTools.Method(typeof(Localization), "AddWord");
            if (__instance == null || add == null) return;
            // The word key is "skill_" followed by the lowercased ToString of the skill value.
            add.Invoke(__instance, new object[] { "skill_" + Skill.ToString().ToLower(), Russian() ? "Переноска тяжестей" : "Load carrying" });
        }
        static void CarryWeightPostfix(Player __instance, ref float __result)
        {
            // Other characters' carry weight is left unchanged.
            if (!_enabled.Value || __instance != Player.m_localPlayer) return;
            float lv = __instance.GetSkills() != null ? __instance.GetSkillLevel(Skill) : 0f;
            // Worked example: level 50 with scale 1 and a rate of 1 adds 30 + 30 = 60 kg.
            __result += Bonus(lv) * _scale.Value * Game.m_carryWeightRate;
        }
        /// <summary>+1 kg per level up to 30, +1.5 up to 50, +2 up to 75, +3 up to
        /// 100 (+185 kg at 100).</summary>
        internal static float Bonus(float level)
        {
            level = Mathf.Clamp(level, 0f, 100f);
            // Each tier adds only the levels inside its range. Level 60 gives 30·1 + 20·1.5 + 10·2
            // = 80. Level 100 gives 30 + 30 + 50 + 75 = 185. Levels below 0 give 0.
            return Mathf.Min(level, 30f) * 1f
                 + Mathf.Clamp(level - 30f, 0f, 20f) * 1.5f
                 + Mathf.Clamp(level - 50f, 0f, 25f) * 2f
                 + Mathf.Clamp(level - 75f, 0f, 25f) * 3f;
        }

        void Update()
        {
            var p = Player.m_localPlayer;
            if (!_enabled.Value || p == null || p.IsDead()) return;
            // Rises while moving encumbered, once per second.
            if (!p.IsEncumbered() || p.GetMoveDir().sqrMagnitude <= 0.01f || p.GetVelocity().sqrMagnitude <= 0.25f) return;
            // Time accumulates only on frames that pass the checks above: move input with squared
            // length over 0.01 and speed over 0.5 m/s. It is reset to 0 rather than reduced by 1,
            // so any part over one second is lost.
            _timer += Time.deltaTime;
            if (_timer > 1f) { _timer = 0f; p.RaiseSkill(Skill, 0.4f); }
        }
        float _timer;
    }
}

/*
 * Replaces the game's fall damage for players through a prefix on SEMan.ModifyFallDamage. The fall
 * is the character's recorded highest air altitude minus its current height, mapped linearly from
 * 0 damage at the safe height to 100 at the full height.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace VoxelTerrain
{
    /// <summary>Fall damage scaled to the real altitude of a voxel mountain: falls up to FallSafeHeight
    /// hurt nothing, FallFullDamageHeight is 100 damage, linear in between.</summary>
    internal static class FallDamage
    {
        static ConfigEntry<float> _safe, _full;

        public static void Bind(ConfigFile config, Harmony harmony)
        {
            _safe = config.Bind("Player", "FallSafeHeight", 6f, new ConfigDescription("Falls up to this height (m) do no damage (game: 4).", new AcceptableValueRange<float>(0f, 50f)));
            _full = config.Bind("Player", "FallFullDamageHeight", 36f, new ConfigDescription("A fall from this height (m) does 100 damage, linear from FallSafeHeight (game: 20). 0 = game's fall damage.", new AcceptableValueRange<float>(0f, 200f)));
            harmony.Patch(AccessTools.Method(typeof(SEMan), nameof(SEMan.ModifyFallDamage)), prefix: new HarmonyMethod(typeof(FallDamage), nameof(Prefix)));
        }

        static void Prefix(SEMan __instance, ref float baseDamage, ref float damage)
        {
            // A full-damage height of 0 leaves the game's own damage untouched.
            if (_full.Value <= 0f) return;
            var c = _character(__instance);
            if (c == null || !c.IsPlayer()) return;
            float fall = Mathf.Max(0f, _maxAir(c) - c.transform.position.y);
            // The span is clamped to at least 1 m so it never divides by zero or a negative
            // number. With 6 and 36, a 21 m fall gives (21−6)/30 = 0.5, so 50 damage.
            float fatal = Mathf.Max(1f, _full.Value - _safe.Value);
            float d = Mathf.Clamp01((fall - _safe.Value) / fatal) * 100f;
            // Both values are overwritten so the original method works from the new number.
            baseDamage = d;
            damage = d;
        }

        static readonly AccessTools.FieldRef<SEMan, Character> _character = AccessTools.FieldRefAccess<SEMan, Character>("m_character");
        static readonly AccessTools.FieldRef<Character, float> _maxAir = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
    }
}

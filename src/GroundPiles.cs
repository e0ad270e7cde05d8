using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace VoxelTerrain
{
    /// <summary>Item drops of one kind lying close together on the ground (the stone of many digs)
    /// merge into one pile, up to the item's stack size, so a dig site is not hundreds of
    /// objects.</summary>
    internal static class GroundPiles
    {
        static ConfigEntry<bool> _enabled;
        static readonly AccessTools.FieldRef<List<ItemDrop>> _drops =
            AccessTools.StaticFieldRefAccess<List<ItemDrop>>(AccessTools.Field(typeof(ItemDrop), "s_instances"));
        static readonly List<ItemDrop> _buf = new List<ItemDrop>();
        // Where each drop lay at this tick and the last: one that has not moved rests.
        static Dictionary<ItemDrop, Vector3> _now = new Dictionary<ItemDrop, Vector3>(), _last = new Dictionary<ItemDrop, Vector3>();
        const float Reach = 1.5f;

        /// <summary>Merging runs from Tick alone, so nothing of the game needs a patch.</summary>
        public static void Bind(ConfigFile cfg, Harmony harmony)
        {
            _enabled = cfg.Bind("Gameplay", "GroundPiles", true, "Items of one kind lying within 1.5 m of each other merge into one pile.");
        }

        /// <summary>Once a second. Only drops at rest since the last tick merge, and only those this
        /// machine owns.</summary>
        public static void Tick()
        {
            if (!_enabled.Value) return;
            // A copy, since destroying a drop takes it out of the game's list.
            _buf.Clear();
            _buf.AddRange(_drops());
            (_last, _now) = (_now, _last);
            _now.Clear();
            foreach (ItemDrop d in _buf) { if (d != null) _now[d] = d.transform.position; }
            for (int i = 0; i < _buf.Count; i++)
            {
                ItemDrop a = _buf[i];
                if (!Mergeable(a)) continue;
                ItemDrop.ItemData ad = a.m_itemData;
                for (int j = i + 1; j < _buf.Count && ad.m_stack < ad.m_shared.m_maxStackSize; j++)
                {
                    ItemDrop b = _buf[j];
                    if (!Mergeable(b)) continue;
                    ItemDrop.ItemData bd = b.m_itemData;
                    if (bd.m_shared.m_name != ad.m_shared.m_name || bd.m_quality != ad.m_quality
                        || (b.transform.position - a.transform.position).sqrMagnitude > Reach * Reach) continue;
                    int moved = Mathf.Min(bd.m_stack, ad.m_shared.m_maxStackSize - ad.m_stack);
                    ad.m_stack += moved;
                    bd.m_stack -= moved;
                    if (bd.m_stack <= 0) Object.Destroy(b.gameObject);
                }
            }
            _buf.Clear();
        }

        static bool Mergeable(ItemDrop d)
        {
            if (d == null || d.m_itemData.m_stack <= 0) return false;
            ZNetView nv = d.GetComponent<ZNetView>();
            if (nv != null && !nv.IsOwner()) return false;
            return _last.TryGetValue(d, out Vector3 was) && (d.transform.position - was).sqrMagnitude < 0.0025f;
        }
    }
}

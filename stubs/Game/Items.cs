// Stand-in for the game: items, build pieces, their support, the tools' ring. Written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

public class ItemDrop : MonoBehaviour
{
    private static List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    private Rigidbody m_body;

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_quality = 1, m_stack = 1;

        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes d = m_shared.m_damages;
            d.m_pickaxe += m_shared.m_damagesPerLevel.m_pickaxe * (m_quality - 1);
            return d;
        }

        public class SharedData
        {
            public string m_name;
            public Sprite[] m_icons;
            public float m_useStamina = 5f;
            public int m_maxStackSize = 50;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public PieceTable m_buildPieces;
        }
    }

    // Stand-in: a stack lying in the world.
    public static ItemDrop Drop(GameObject prefab, Vector3 position, int stack)
    {
        var drop = StandInWorld.Spawn(prefab.name, position).AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        drop.m_itemData.m_stack = stack;
        drop.m_body = drop.gameObject.AddComponent<Rigidbody>();
        drop.gameObject.AddComponent<Floating>();
        s_instances.Add(drop);
        return drop;
    }

    private void Update()
    {
        if (m_body == null) return;
        Character.Settle(transform, m_body, Vector3.zero, Time.deltaTime);
        if (transform.position.y < -1000f) Destroy(gameObject);
    }

    private void OnDestroy() => s_instances.Remove(this);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(NoInlining)]
    private void Awake()
    {
        instance = this;
        Item("Stone", 0f, null);
        Item("BeltStrength", 0f, null);
        Item("PickaxeAntler", 20f, null);
        Item("Hoe", 0f, Table(PiecePrefab("raise", new TerrainOp.Settings { m_raise = true, m_raiseRadius = 1.5f, m_raiseDelta = 0.5f }),
            PiecePrefab("mud_road", new TerrainOp.Settings { m_level = true, m_smooth = true, m_paintCleared = true }),
            PiecePrefab("path", new TerrainOp.Settings { m_paintCleared = true }),
            PiecePrefab("smooth", new TerrainOp.Settings { m_smooth = true })));
        Item("Hammer", 0f, Table(PiecePrefab("wood_wall", null, new Vector3(2f, 2f, 0.2f)), PiecePrefab("wood_floor", null, new Vector3(2f, 0.2f, 2f))));
        Item("Cultivator", 0f, Table(PiecePrefab("cultivate",
            new TerrainOp.Settings { m_smooth = true, m_paintCleared = true, m_paintType = TerrainModifier.PaintType.Cultivate })));
    }

    private void OnDestroy() => instance = null;

    [MethodImpl(NoInlining)]
    public void CopyOtherDB(ObjectDB other) => m_items = new List<GameObject>(other.m_items);

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i != null && i.name == name);

    private GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.SetParent(transform, false);
        return go;
    }

    private void Item(string name, float pickaxe, PieceTable pieces)
    {
        GameObject go = Prefab(name);
        ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_icons = new[] { new Sprite { name = name } };
        shared.m_damages.m_pickaxe = pickaxe;
        shared.m_damagesPerLevel.m_pickaxe = pickaxe / 4f;
        shared.m_buildPieces = pieces;
        m_items.Add(go);
    }

    private PieceTable Table(params GameObject[] pieces)
    {
        var table = Prefab("_PieceTable").AddComponent<PieceTable>();
        table.m_pieces.AddRange(pieces);
        return table;
    }

    private GameObject PiecePrefab(string name, TerrainOp.Settings op, Vector3 size = default)
    {
        GameObject go = Prefab(name);
        var piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_" + name;
        piece.m_terrainOp = op;
        piece.m_size = size;
        return go;
    }
}

public class Piece : MonoBehaviour
{
    public string m_name;
    // Stand-in: the box a build piece fills, or a tool's stroke.
    public Vector3 m_size;
    public TerrainOp.Settings m_terrainOp;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public int m_selected;

    public Piece GetSelectedPiece() => m_selected < m_pieces.Count ? m_pieces[m_selected].GetComponent<Piece>() : null;
}

// Full support on the ground, less on each piece; none breaks it.
public class WearNTear : MonoBehaviour
{
    private float m_support = 100f, m_nextWear;
    private List<Collider> m_supportColliders = new List<Collider>();

    private void Update()
    {
        if (Time.time < m_nextWear) return;
        m_nextWear = Time.time + 0.5f;
        UpdateWear();
    }

    private float GetMaxSupport() => 100f;

    [MethodImpl(NoInlining)]
    private void UpdateWear()
    {
        UpdateSupport();
        if (m_support <= 0f) Destroy(gameObject);
    }

    // What is just under the base's middle and corners.
    [MethodImpl(NoInlining)]
    private void UpdateSupport()
    {
        m_supportColliders.Clear();
        float support = 0f;
        Bounds b = GetComponent<Collider>().bounds;
        foreach (Vector3 probe in new[] { b.center, b.min, b.max, new Vector3(b.min.x, 0f, b.max.z), new Vector3(b.max.x, 0f, b.min.z) })
        {
            var from = new Vector3(Mathf.Clamp(probe.x, b.min.x + 0.1f, b.max.x - 0.1f), b.min.y + 0.1f, Mathf.Clamp(probe.z, b.min.z + 0.1f, b.max.z - 0.1f));
            foreach (RaycastHit hit in Physics.RaycastAll(new Ray(from, Vector3.down), 0.4f, -1, QueryTriggerInteraction.Ignore))
            {
                WearNTear under = hit.collider.GetComponentInParent<WearNTear>();
                // A ground hit gives a flat 100 and each piece passes on its own support less 25,
                // so stacked pieces get 100, 75, 50, 25, and the fifth gets 0 and breaks. In the
                // game, the maximum and the loss depend on the piece's material and on the
                // direction of support.
                float s = under == null ? GetMaxSupport() : under.m_support - 25f;
                if (under == this || s <= 0f) continue;
                support = Mathf.Max(support, s);
                if (!m_supportColliders.Contains(hit.collider)) m_supportColliders.Add(hit.collider);
            }
        }
        m_support = support;
    }

    [MethodImpl(NoInlining)]
    private void OnDestroy() => m_supportColliders.Clear();
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 2f;
    private List<GameObject> m_segments = new List<GameObject>();

    // Every ray before any move.
    [MethodImpl(NoInlining)]
    private void Update()
    {
        var at = new Vector3[16];
        for (int i = 0; i < at.Length; i++)
        {
            float a = i * System.MathF.PI / 8f;
            at[i] = transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * m_radius;
            if (Physics.Raycast(at[i] + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 4f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore))
                at[i].y = hit.point.y;
        }
        for (int i = 0; i < at.Length; i++)
        {
            if (m_segments.Count <= i) m_segments.Add(new GameObject("segment"));
            m_segments[i].transform.SetParent(transform, true);
            if (m_segments[i].transform.position != at[i]) m_segments[i].transform.position = at[i];
        }
    }
}

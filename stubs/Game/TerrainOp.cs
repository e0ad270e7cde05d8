// Stand-in for the game: terrain strokes on the heightmaps. Written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

// A location's levelling, which heightmaps apply when they build.
public class TerrainModifier : MonoBehaviour
{
    /// <summary>
    /// Terrain strokes. TerrainOp.Spawn hands a copy of its settings to the next TerrainOp, whose
    /// Awake applies it to every loaded heightmap within reach and then destroys itself. Each
    /// zone's summed height changes and paint marks sit in one ZDO, which Heightmap.Regenerate
    /// reads back through ReadEdits. TerrainModifier only registers itself for heightmaps to level.
    /// </summary>
    private static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();
    public bool m_playerModification, m_level, m_smooth, m_square, m_paintCleared, m_paintHeightCheck;
    public float m_levelOffset, m_levelRadius = 2f, m_smoothRadius = 2f, m_smoothPower = 3f, m_paintRadius = 2f, m_paintStrength = 1f;
    public PaintType m_paintType;

    public enum PaintType
    {
        Dirt = 0,
        Cultivate = 1,
    }

    public static List<TerrainModifier> GetAllInstances() => s_instances;
    private void Awake() => s_instances.Add(this);
    private void OnDestroy() => s_instances.Remove(this);
}

public class TerrainOp : MonoBehaviour
{
    public static bool m_forceDisableTerrainOps;
    // A zone's strokes: a package (count, height changes, paint marks 0/1 dirt/2 cultivated) on a ZDO there.
    public static readonly int CompPrefab = "TerrainComp".GetStableHashCode(), CompKey = "TerrainComp.edits".GetStableHashCode();
    private static Settings s_next;
    // Taken before Awake, as the engine copies a prefab's fields.
    public Settings m_settings = TakeNext();

    public sealed class Settings
    {
        public bool m_level, m_square, m_raise, m_smooth, m_paintCleared;
        public float m_levelOffset, m_levelRadius = 2f, m_raiseRadius = 2f, m_raisePower, m_raiseDelta;
        public float m_smoothRadius = 2f, m_smoothPower = 3f, m_paintRadius = 2f;
        public TerrainModifier.PaintType m_paintType;

        internal Settings Clone() => (Settings)MemberwiseClone();
        public float Reach => Mathf.Max(Mathf.Max(m_level ? m_levelRadius : 0f, m_raise ? m_raiseRadius : 0f),
            Mathf.Max(m_smooth ? m_smoothRadius : 0f, m_paintCleared ? m_paintRadius : 0f));
    }

    public static void Spawn(Vector3 position, Settings settings)
    {
        s_next = settings.Clone();
        StandInWorld.Spawn("TerrainOp", position).AddComponent<TerrainOp>();
    }

    private static Settings TakeNext()
    {
        Settings s = s_next ?? new Settings();
        s_next = null;
        return s;
    }

    [MethodImpl(NoInlining)]
    private void Awake()
    {
        Vector3 p = transform.position;
        float reach = m_settings.Reach;
        foreach (Heightmap hm in m_forceDisableTerrainOps ? new List<Heightmap>() : new List<Heightmap>(Heightmap.Loaded))
        {
            float half = hm.m_width * hm.m_scale * 0.5f;
            float dx = Mathf.Max(0f, Mathf.Abs(p.x - hm.transform.position.x) - half), dz = Mathf.Max(0f, Mathf.Abs(p.z - hm.transform.position.z) - half);
            if (dx * dx + dz * dz <= reach * reach) Apply(hm);
        }
        Destroy(gameObject);
    }

    private void Apply(Heightmap hm)
    {
        Settings s = m_settings;
        int w1 = hm.m_width + 1;
        float half = hm.m_width * hm.m_scale * 0.5f;
        Vector2s zone = ZoneSystem.GetZone(hm.transform.position);
        // The game keeps strokes in a TerrainComp component, but here they sit in a bare ZDO
        // marked with the CompPrefab hash.
        ZDO zdo = Edits(zone, w1 * w1, out float[] delta, out byte[] paint) ?? ZDOMan.instance.CreateNewZDO(ZoneSystem.GetZonePos(zone), CompPrefab);
        Vector3 p = transform.position, c = hm.transform.position;
        for (int i = 0; i < w1 * w1; i++)
        {
            float dx = c.x - half + i % w1 * hm.m_scale - p.x, dz = c.z - half + i / w1 * hm.m_scale - p.z;
            float d = s.m_square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) : Mathf.Sqrt(dx * dx + dz * dz);
            float h = hm.Heights[i];
            if (s.m_level && d <= s.m_levelRadius) h = p.y + s.m_levelOffset;
            if (s.m_raise && d <= s.m_raiseRadius) h += s.m_raiseDelta;
            if (s.m_smooth && d <= s.m_smoothRadius) h = Mathf.Lerp(h, p.y + s.m_levelOffset, 1f - d / s.m_smoothRadius);
            delta[i] += h - hm.Heights[i];
            if (s.m_paintCleared && d <= s.m_paintRadius) paint[i] = (byte)(1 + (int)s.m_paintType);
        }
        var pkg = new ZPackage();
        pkg.Write(delta.Length);
        foreach (float d in delta) pkg.Write(d);
        pkg.Write(paint);
        zdo.Set(CompKey, pkg.GetArray());
        hm.Regenerate();
    }

    internal static void ReadEdits(Vector2s zone, float[] heights, Color32[] paint)
    {
        Edits(zone, heights.Length, out float[] delta, out byte[] marks);
        for (int i = 0; i < heights.Length; i++)
        {
            heights[i] += delta[i];
            if (marks[i] > 0) paint[i] = marks[i] == 1 ? new Color32(255, 0, 0, 255) : new Color32(0, 255, 0, 255);
        }
    }

    // The ZDO (null: none) and strokes of n vertices.
    private static ZDO Edits(Vector2s zone, int n, out float[] delta, out byte[] paint)
    {
        delta = new float[n];
        paint = new byte[n];
        var found = new List<ZDO>();
        ZDOMan.instance?.FindSectorObjects(zone, new SimulationDistance(0, 0, false), found, null);
        ZDO zdo = found.Find(z => z.GetPrefab() == CompPrefab);
        var p = zdo?.GetByteArray(CompKey) is byte[] data ? new ZPackage(data) : null;
        if (p == null || p.ReadInt() != n) return zdo;
        for (int i = 0; i < n; i++) delta[i] = p.ReadSingle();
        paint = p.ReadByteArray();
        return zdo;
    }
}

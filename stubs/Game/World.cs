// Stand-in for the game: the generated world, its 64 m zones and their heightmaps. Written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

/// <summary>
/// A fake world. WorldGenerator gives heights and biomes by formula, and HeightmapBuilder samples
/// them on a grid. ZoneSystem keeps the 64 m zones around the reference position loaded, each with
/// a Heightmap and a sea plane, plus one coarse distant heightmap. A Heightmap rebuilds from the
/// generated ground, every TerrainModifier's levelling and the zone's stored strokes, then rebuilds
/// its collider and render mesh. Ground queries raycast the terrain layer and fall back to the
/// formula. One location record is made at start if none is kept, and its proxy adds a levelling a
/// second after its zone loads.
/// </summary>
public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s v && Equals(v);
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class World
{
    public string m_name;
}

public class WorldGenerator
{
    public static WorldGenerator instance { get; internal set; }

    // Hills of a few tens of metres over the sea at 30 m, sinking into it west of x -150 (the shore near
    // x -200, zone -3,0); pure, so workers may call it.
    public float GetHeight(float wx, float wy)
    {
        return 52f + 12f * Mathf.Sin(wx * 0.021f) * Mathf.Cos(wy * 0.017f)
            + 6f * Mathf.Sin(wx * 0.047f + 1.3f) * Mathf.Sin(wy * 0.039f + 0.7f) + 2f * Mathf.Cos((wx - wy) * 0.09f)
            - Mathf.Min(Mathf.Max(0f, -wx - 150f) * 0.6f, 40f);
    }

    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        if (GetHeight(wx, wy) > 66f) return Heightmap.Biome.Mountain;
        return Mathf.Sin(wx * 0.011f + wy * 0.007f) > 0.3f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
    }
}

public class HeightmapBuilder
{
    public static HeightmapBuilder instance { get; internal set; }
    // Its world's generator: Build runs on worker threads, maybe after the world is gone.
    private readonly WorldGenerator m_generator;

    public HeightmapBuilder(WorldGenerator generator) => m_generator = generator;

    // In: centre, width, scale. Out: (width+1)^2 heights and biome colours, rows along z.
    public sealed class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public float[] m_heights;
        public Color32[] m_colors;
    }

    /// <summary>
    /// Builds at once on the calling thread, where the game queues builds for its worker thread.
    /// </summary>
    public HMBuildData BuildNow(Vector3 center, int width, float scale)
    {
        var data = new HMBuildData { m_center = center, m_width = width, m_scale = scale };
        Build(data);
        return data;
    }

    private void Build(HMBuildData data)
    {
        WorldGenerator gen = m_generator;
        int w1 = data.m_width + 1;
        float half = data.m_width * data.m_scale * 0.5f;
        data.m_heights = new float[w1 * w1];
        data.m_colors = new Color32[w1 * w1];
        for (int i = 0; i < w1 * w1; i++)
        {
            float wx = data.m_center.x - half + i % w1 * data.m_scale, wz = data.m_center.z - half + i / w1 * data.m_scale;
            data.m_heights[i] = gen.GetHeight(wx, wz);
            int b = (int)gen.GetBiome(wx, wz);
            data.m_colors[i] = new Color32((byte)((b & 1) * 255), (byte)((b >> 1 & 1) * 255), (byte)((b >> 2 & 1) * 255), 255);
        }
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        BlackForest = 2,
        Mountain = 4,
    }

    // Stand-in: the loaded zones' reach, past which the game would draw distant terrain.
    public static float DistantHideDistance = 128f;
    private static List<Heightmap> s_heightmaps = new List<Heightmap>();
    private List<float> m_heights = new List<float>();
    private Color32[] m_colors;
    // Per vertex: red = dirt, green = cultivated.
    private Color32[] m_paint;
    private Texture2D m_paintMask;
    public int m_width = 64;
    public float m_scale = 1f;
    public Material m_material;
    public bool m_isDistantLod;

    public bool IsDistantLod => m_isDistantLod;
    internal static List<Heightmap> Loaded => s_heightmaps;
    internal List<float> Heights => m_heights;

    private void Awake()
    {
        gameObject.layer = LayerMask.NameToLayer("terrain");
        s_heightmaps.Add(this);
    }

    private void OnDestroy() => s_heightmaps.Remove(this);

    // The generated ground, the locations' levelling and the zone's strokes, then both meshes.
    [MethodImpl(NoInlining)]
    public void Regenerate()
    {
        int w1 = m_width + 1;
        HeightmapBuilder.HMBuildData data = HeightmapBuilder.instance.BuildNow(transform.position, m_width, m_scale);
        foreach (TerrainModifier m in TerrainModifier.GetAllInstances()) Level(data.m_heights, m);
        m_paint = new Color32[w1 * w1];
        TerrainOp.ReadEdits(ZoneSystem.GetZone(transform.position), data.m_heights, m_paint);
        m_heights.Clear();
        m_heights.AddRange(data.m_heights);
        if (m_paintMask == null) m_paintMask = new Texture2D(w1, w1) { name = name + " paint" };
        m_paintMask.SetPixels32(m_paint);
        m_colors = data.m_colors;
        // The far terrain is only drawn.
        if (!m_isDistantLod) RebuildCollisionMesh();
        RebuildRenderMesh();
    }

    [MethodImpl(NoInlining)]
    private void RebuildCollisionMesh()
    {
        MeshCollider col = GetComponent<MeshCollider>() ?? gameObject.AddComponent<MeshCollider>();
        col.sharedMesh = Fill(col.sharedMesh);
    }

    [MethodImpl(NoInlining)]
    private void RebuildRenderMesh()
    {
        MeshFilter filter = GetComponent<MeshFilter>() ?? gameObject.AddComponent<MeshFilter>();
        filter.sharedMesh = Fill(filter.sharedMesh);
        filter.sharedMesh.colors = Array.ConvertAll(m_colors, c => (Color)c);
        (GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>()).sharedMaterial = m_material;
    }

    // Flat at the modifier's height inside its level radius, eased towards it out to its smooth radius.
    private void Level(float[] heights, TerrainModifier m)
    {
        int w1 = m_width + 1;
        float half = m_width * m_scale * 0.5f;
        Vector3 p = m.transform.position, c = transform.position;
        for (int i = 0; i < heights.Length; i++)
        {
            float dx = c.x - half + i % w1 * m_scale - p.x, dz = c.z - half + i / w1 * m_scale - p.z;
            float d = m.m_square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) : Mathf.Sqrt(dx * dx + dz * dz);
            if (m.m_level && d <= m.m_levelRadius) heights[i] = p.y + m.m_levelOffset;
            else if (m.m_smooth && d < m.m_smoothRadius)
                heights[i] = Mathf.Lerp(heights[i], p.y + m.m_levelOffset, Mathf.Pow(1f - d / m.m_smoothRadius, m.m_smoothPower));
        }
    }

    // Two triangles per cell, facing up, in local space.
    private Mesh Fill(Mesh mesh)
    {
        int w1 = m_width + 1;
        float half = m_width * m_scale * 0.5f;
        var v = new Vector3[w1 * w1];
        for (int i = 0; i < v.Length; i++) v[i] = new Vector3(i % w1 * m_scale - half, m_heights[i] - transform.position.y, i / w1 * m_scale - half);
        var t = new List<int>();
        for (int a = 0; a < w1 * m_width; a++)
            if ((a + 1) % w1 != 0) t.AddRange(new[] { a, a + w1, a + 1, a + 1, a + w1, a + w1 + 1 });
        if (mesh == null) mesh = new Mesh { name = name };
        mesh.vertices = v;
        mesh.triangles = t.ToArray();
        return mesh;
    }

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(hm => hm != null && hm.Index(point, false) >= 0);

    // The vertex nearest a point; off the map -1, or clamped onto it.
    private int Index(Vector3 p, bool clamp)
    {
        float half = m_width * m_scale * 0.5f;
        float x = (p.x - transform.position.x + half) / m_scale, z = (p.z - transform.position.z + half) / m_scale;
        if (!clamp && (x < 0f || z < 0f || x > m_width || z > m_width)) return -1;
        return Mathf.Clamp(Mathf.RoundToInt(z), 0, m_width) * (m_width + 1) + Mathf.Clamp(Mathf.RoundToInt(x), 0, m_width);
    }

    /// <summary>
    /// Both ocean arguments are ignored and the enum has no ocean value, so an underwater point
    /// still gets a land biome, where the game can answer ocean there.
    /// </summary>
    public Biome GetBiome(Vector3 point, float oceanLevel, bool waterAlwaysOcean) => WorldGenerator.instance.GetBiome(point.x, point.z);

    public float[] GetOceanDepth()
    {
        float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        int w1 = m_width + 1;
        if (m_heights.Count < w1 * w1) return new float[4];
        return Array.ConvertAll(new[] { m_width * w1, w1 * w1 - 1, m_width, 0 }, i => Mathf.Max(0f, sea - m_heights[i]));
    }

    public Texture2D GetPaintMask() => m_paintMask;
    /// <summary>
    /// A fixed pattern of the position, not a mask taken from the generated world as in the game.
    /// </summary>
    public float GetVegetationMask(Vector3 worldPos) => 0.5f + 0.5f * Mathf.Sin(worldPos.x * 0.13f) * Mathf.Cos(worldPos.z * 0.11f);

    public bool IsCleared(Vector3 worldPos)
    {
        if (m_paint == null) return false;
        Color32 c = m_paint[Index(worldPos, true)];
        return c.r > 127 || c.g > 127;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }
    public GameObject m_zonePrefab;
    public float m_waterLevel = 30f;
    // Stand-in: zones loaded around the reference zone, each way; one more past it stays.
    public int m_activeArea = 1;
    private readonly Dictionary<Vector2s, GameObject> m_zones = new Dictionary<Vector2s, GameObject>();
    private Heightmap m_distant;
    private Material m_water;

    private void Awake()
    {
        instance = this;
        // A prefab asset: active, but no ground of the world.
        m_zonePrefab = new GameObject("_ZonePrefab");
        m_zonePrefab.transform.SetParent(transform, false);
        m_zonePrefab.AddComponent<Heightmap>().m_material = new Material(Shader.Find("Custom/Heightmap")) { name = "terrain" };
        Heightmap.Loaded.Remove(m_zonePrefab.GetComponent<Heightmap>());
        m_water = new Material(Shader.Find("Custom/Water")) { name = "water" };
        m_water.SetFloatArray("_depth", new float[4]);
        // One location, two zones east of the start: the scene knows its prefab, so its zone waits for it.
        // Its record is made once; the scene builds it from the record (a saved world's too) once its zone loads.
        ZNetScene.instance.AddPrefab("Location", p => StandInWorld.Spawn("Location", p).AddComponent<ZNetView>().gameObject.AddComponent<LocationProxy>());
        var at = new Vector3(128f, WorldGenerator.instance.GetHeight(128f, 0f), 0f);
        var kept = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(GetZone(at), new SimulationDistance(0, 0, false), kept, null);
        if (!kept.Exists(z => z.GetPrefab() == "Location".GetStableHashCode())) ZDOMan.instance.CreateNewZDO(at, "Location".GetStableHashCode());
    }

    private void OnDestroy() => instance = null;

    public static Vector2s GetZone(Vector3 point) => new Vector2s(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * 64f, 0f, id.y * 64f);
    public bool IsZoneLoaded(Vector2s zoneID) => m_zones.ContainsKey(zoneID);

    private void Update()
    {
        if (ZNet.instance == null) return;
        Vector2s c = GetZone(ZNet.instance.GetReferencePosition());
        for (int dy = -m_activeArea; dy <= m_activeArea; dy++)
            for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
            {
                var id = new Vector2s(c.x + dx, c.y + dy);
                if (!m_zones.ContainsKey(id)) m_zones[id] = SpawnZone(id);
            }
        foreach (Vector2s id in new List<Vector2s>(m_zones.Keys))
        {
            if (Mathf.Max(Mathf.Abs(id.x - c.x), Mathf.Abs(id.y - c.y)) <= m_activeArea + 1) continue;
            Destroy(m_zones[id]);
            m_zones.Remove(id);
        }
        // The far terrain: one coarse heightmap (512 m) around the reference zone, not ground.
        if (m_distant == null)
        {
            m_distant = StandInWorld.Spawn("Distant terrain", GetZonePos(c)).AddComponent<Heightmap>();
            Heightmap.Loaded.Remove(m_distant);
            m_distant.m_isDistantLod = true;
            m_distant.m_width = 32;
            m_distant.m_scale = 16f;
            m_distant.m_material = m_zonePrefab.GetComponent<Heightmap>().m_material;
            m_distant.Regenerate();
        }
        else if (GetZone(m_distant.transform.position) != c)
        {
            m_distant.transform.position = GetZonePos(c);
            m_distant.Regenerate();
        }
    }

    // The ground and the sea's surface.
    private GameObject SpawnZone(Vector2s id)
    {
        GameObject zone = StandInWorld.Spawn("Zone " + id.x + "," + id.y, GetZonePos(id));
        var hm = zone.AddComponent<Heightmap>();
        hm.m_material = m_zonePrefab.GetComponent<Heightmap>().m_material;
        hm.Regenerate();
        var water = new GameObject("Water");
        water.transform.SetParent(zone.transform, false);
        water.transform.localPosition = Vector3.up * m_waterLevel;
        var wv = water.AddComponent<WaterVolume>();
        wv.m_waterSurface = water.AddComponent<MeshRenderer>();
        wv.m_waterSurface.sharedMaterial = m_water;
        wv.m_heightmap = hm;
        return zone;
    }

    internal static bool GroundRay(Vector3 p, out RaycastHit hit)
    {
        return Physics.Raycast(new Vector3(p.x, p.y + 1000f, p.z), Vector3.down, out hit, 2000f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore);
    }

    [MethodImpl(NoInlining)]
    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap hmap)
    {
        bool hit = GroundRay(p, out RaycastHit rh);
        p.y = hit ? rh.point.y : WorldGenerator.instance.GetHeight(p.x, p.z);
        normal = hit ? rh.normal : Vector3.up;
        hmap = hit ? rh.collider.GetComponent<Heightmap>() : null;
        biome = WorldGenerator.instance.GetBiome(p.x, p.z);
    }

    [MethodImpl(NoInlining)]
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        bool hit = GroundRay(p, out RaycastHit rh);
        height = hit ? rh.point.y : p.y;
        return hit;
    }

    // Unloaded: the height the ground will have.
    [MethodImpl(NoInlining)]
    public float GetGroundHeight(Vector3 p) => GroundRay(p, out RaycastHit rh) ? rh.point.y : WorldGenerator.instance.GetHeight(p.x, p.z);
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance { get; private set; }

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;

    // Asks the ground at a few probes across, as the game does to place grass.
    public void ResetGrass(Vector3 center, float radius)
    {
        // Only probes the ground here, and no grass is placed or drawn, where the game rebuilds
        // its grass patches.
        float step = Mathf.Max(2f, radius / 4f);
        for (float dz = -radius; dz <= radius; dz += step)
            for (float dx = -radius; dx <= radius; dx += step)
                if (dx * dx + dz * dz <= radius * radius) GetGroundInfo(center + new Vector3(dx, 0f, dz), out _, out _, out _, out _);
    }

    [MethodImpl(NoInlining)]
    private bool GetGroundInfo(Vector3 p, out Vector3 point, out Vector3 normal, out Heightmap hmap, out Heightmap.Biome biome)
    {
        bool hit = ZoneSystem.GroundRay(p, out RaycastHit rh);
        point = hit ? rh.point : p;
        normal = hit ? rh.normal : Vector3.up;
        hmap = hit ? rh.collider.GetComponent<Heightmap>() : null;
        biome = hmap != null ? hmap.GetBiome(point, 0.02f, false) : Heightmap.Biome.None;
        return hmap != null;
    }
}

public class WaterVolume : MonoBehaviour
{
    public MeshRenderer m_waterSurface;
    public Heightmap m_heightmap;
    public float m_forceDepth = -1f;
    private float[] m_normalizedDepth = new float[4];

    public static List<WaterVolume> Instances { get; } = new List<WaterVolume>();

    private void Awake() => Instances.Add(this);
    private void OnDestroy() => Instances.Remove(this);

    // The corners' depth, 0..1 over 10 m.
    private void Update()
    {
        float[] d = m_heightmap != null ? m_heightmap.GetOceanDepth() : new float[4];
        // m_normalizedDepth is never handed to the material in this stub, whose _depth stays at
        // zeros, where the game passes the depths to its water shader.
        for (int i = 0; i < 4; i++) m_normalizedDepth[i] = m_forceDepth >= 0f ? m_forceDepth : Mathf.Clamp01(d[i] / 10f);
    }
}

// A location: its objects (a levelling of the ground) spawn a second after its zone loads, and go with it.
public class LocationProxy : MonoBehaviour
{
    private bool m_locationNeedsSpawn = true;
    private float m_loadedFor;
    private GameObject m_spawned;

    private void Update()
    {
        bool loaded = ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(transform.position));
        m_loadedFor = loaded ? m_loadedFor + Time.deltaTime : 0f;
        if (!loaded && m_spawned != null)
        {
            Destroy(m_spawned);
            m_locationNeedsSpawn = true;
        }
        if (!m_locationNeedsSpawn || m_loadedFor < 1f) return;
        m_locationNeedsSpawn = false;
        m_spawned = new GameObject("Levelling");
        m_spawned.transform.SetParent(transform, false);
        var m = m_spawned.AddComponent<TerrainModifier>();
        m.m_level = m.m_smooth = true;
        m.m_levelRadius = 8f;
        m.m_smoothRadius = 16f;
        // Its heightmap takes the levelling in.
        Heightmap.FindHeightmap(transform.position)?.Regenerate();
    }
}

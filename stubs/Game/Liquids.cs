// Stand-in for the game: tar pits and liquid levels. Written from what the plug-in calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

/// <summary>
/// Imitates the game's liquids. A LiquidVolume keeps a grid of ground heights and depths, raycasts
/// the ground, lets levels flow four times a second and rebuilds a mesh over wet cells. Floating
/// takes the highest of the sea and the matching volumes' surfaces at a point.
/// </summary>
public enum LiquidType
{
    Water = 0,
    Tar = 1,
}

public class LiquidSurface : MonoBehaviour
{
}

// (m_width+1)^2 columns m_scale apart: each one's ground (from the pivot; -m_maxDepth: unknown) and depth.
public class LiquidVolume : MonoBehaviour
{
    internal static readonly List<LiquidVolume> s_volumes = new List<LiquidVolume>();
    public int m_width = 10, m_initialArea = 6;
    public float m_scale = 1f, m_maxDepth = 10f, m_initialVolume = 40f, m_viscocity = 0.1f;
    public LayerMask m_groundLayer = LayerMask.GetMask("terrain");
    public LiquidType m_liquidType = LiquidType.Tar;
    private List<float> m_heights = new List<float>();
    private List<float> m_depths = new List<float>();
    private object m_meshDataLock = new object();
    /// <summary>
    /// Set when liquid moves, but nothing in this stub saves the depths, where the game writes them
    /// to the object's ZDO.
    /// </summary>
    private bool m_needsSaving;
    private bool m_dirty = true;
    private ZNetView m_nview;
    private Mesh m_mesh;
    private Vector3[] m_meshVertices;
    private float m_nextUpdate;

    [MethodImpl(NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_mesh = new Mesh { name = "liquid" };
        for (int i = 0; i < (m_width + 1) * (m_width + 1); i++)
        {
            m_heights.Add(-m_maxDepth);
            m_depths.Add(0f);
        }
        InitializeLevels();
        s_volumes.Add(this);
    }

    // Added evenly over the middle m_initialArea columns across.
    [MethodImpl(NoInlining)]
    private void InitializeLevels()
    {
        int half = m_width / 2, span = Mathf.Max(1, m_initialArea / 2);
        for (int z = half - span; z <= half + span; z++)
            for (int x = half - span; x <= half + span; x++)
                m_depths[z * (m_width + 1) + x] += m_initialVolume / ((2 * span + 1) * (2 * span + 1));
    }

    private Vector2 WorldToLocal(Vector3 point)
    {
        Vector3 p = transform.position;
        return new Vector2((point.x - p.x) / m_scale + m_width * 0.5f, (point.z - p.z) / m_scale + m_width * 0.5f);
    }

    // Four times a second.
    private void Update()
    {
        if (Time.time < m_nextUpdate) return;
        m_nextUpdate = Time.time + 0.25f;
        UpdateHeights();
        UpdateLiquid();
        if (!m_dirty) return;
        m_dirty = false;
        PrebuildMesh();
        PostBuildMesh();
    }

    [MethodImpl(NoInlining)]
    private void UpdateHeights()
    {
        int w1 = m_width + 1;
        Vector3 p = transform.position - new Vector3(m_width * m_scale * 0.5f, -m_maxDepth, m_width * m_scale * 0.5f);
        // Every step runs on the main thread inside Update here, so this lock never waits, where
        // the game moves the liquid and prebuilds the mesh on a worker thread.
        lock (m_meshDataLock)
            for (int i = 0; i < m_heights.Count; i++)
            {
                float h = Physics.Raycast(p + new Vector3(i % w1 * m_scale, 0f, i / w1 * m_scale), Vector3.down, out RaycastHit hit, m_maxDepth * 2f,
                    m_groundLayer, QueryTriggerInteraction.Ignore) ? hit.point.y - transform.position.y : -m_maxDepth;
                m_dirty |= h != m_heights[i];
                m_heights[i] = h;
            }
    }

    // A column sheds half the difference to a lower neighbour, times the viscosity.
    [MethodImpl(NoInlining)]
    private void UpdateLiquid()
    {
        int w1 = m_width + 1;
        bool moved = false;
        lock (m_meshDataLock)
            for (int i = 0; i < m_depths.Count; i++)
            {
                if ((i + 1) % w1 != 0) moved |= Flow(i, i + 1);
                if (i + w1 < m_depths.Count) moved |= Flow(i, i + w1);
            }
        m_dirty |= moved;
        m_needsSaving |= moved;
    }

    private bool Flow(int a, int b)
    {
        float diff = m_heights[a] + m_depths[a] - (m_heights[b] + m_depths[b]);
        int from = diff > 0f ? a : b, to = diff > 0f ? b : a;
        float amount = Mathf.Min(Mathf.Abs(diff) * 0.5f * m_viscocity, m_depths[from]);
        if (amount < 0.0001f) return false;
        m_depths[from] -= amount;
        m_depths[to] += amount;
        return true;
    }

    [MethodImpl(NoInlining)]
    private void PrebuildMesh()
    {
        int w1 = m_width + 1;
        float hw = m_width * m_scale * 0.5f;
        lock (m_meshDataLock)
        {
            m_meshVertices = new Vector3[w1 * w1];
            for (int i = 0; i < m_meshVertices.Length; i++)
                m_meshVertices[i] = new Vector3(i % w1 * m_scale - hw, m_heights[i] + m_depths[i], i / w1 * m_scale - hw);
        }
    }

    [MethodImpl(NoInlining)]
    private void PostBuildMesh()
    {
        int w1 = m_width + 1;
        var t = new List<int>();
        for (int a = 0; a < w1 * m_width; a++)
            if ((a + 1) % w1 != 0 && m_depths[a] + m_depths[a + 1] + m_depths[a + w1] + m_depths[a + w1 + 1] > 0.001f)
                t.AddRange(new[] { a, a + w1, a + 1, a + 1, a + w1, a + w1 + 1 });
        m_mesh.Clear();
        m_mesh.vertices = m_meshVertices;
        m_mesh.triangles = t.ToArray();
        GetComponent<MeshFilter>().sharedMesh = m_mesh;
    }

    // Weighted over four columns; -10000: none.
    [MethodImpl(NoInlining)]
    public float GetSurface(Vector3 p)
    {
        Vector2 l = WorldToLocal(p);
        float rx = Mathf.Clamp(l.x, 0f, m_width), rz = Mathf.Clamp(l.y, 0f, m_width), sum = 0f, wsum = 0f;
        int x0 = Mathf.Min((int)rx, m_width - 1), z0 = Mathf.Min((int)rz, m_width - 1);
        for (int k = 0; k < 4; k++)
        {
            int i = (z0 + (k >> 1)) * (m_width + 1) + x0 + (k & 1);
            if (m_depths[i] < 0.001f) continue;
            float w = ((k & 1) == 1 ? rx - x0 : 1f - rx + x0) * ((k >> 1) == 1 ? rz - z0 : 1f - rz + z0);
            sum += (m_heights[i] + m_depths[i]) * w;
            wsum += w;
        }
        return wsum < 0.05f ? -10000f : transform.position.y + sum / wsum;
    }

    internal bool Covers(Vector3 point)
    {
        Vector2 l = WorldToLocal(point);
        return l.x >= 0f && l.y >= 0f && l.x <= m_width && l.y <= m_width;
    }

    [MethodImpl(NoInlining)]
    private void OnDestroy() => s_volumes.Remove(this);
}

public class Floating : MonoBehaviour
{
    private float m_waterLevel = -10000f;

    // Water: the sea level; else its pits' surface (-10000: none).
    [MethodImpl(NoInlining)]
    public static float GetLiquidLevel(Vector3 p, float waveFactor, LiquidType type)
    {
        // waveFactor is ignored here, so the sea is flat, where the game adds waves to its level.
        float level = type == LiquidType.Water && ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
        foreach (LiquidVolume lv in LiquidVolume.s_volumes)
            if (lv.m_liquidType == type && lv.Covers(p)) level = Mathf.Max(level, lv.GetSurface(p));
        return level;
    }

    [MethodImpl(NoInlining)]
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type == LiquidType.Water) m_waterLevel = level;
    }

    // Handed the water level each frame, as characters are; under it, it rises at 1 m/s to float there.
    private void Update()
    {
        SetLiquidLevel(GetLiquidLevel(transform.position, 1f, LiquidType.Water), LiquidType.Water, null);
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null && transform.position.y < m_waterLevel) body.linearVelocity = new Vector3(body.linearVelocity.x, 1f, body.linearVelocity.z);
    }
}

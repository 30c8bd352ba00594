// Stand-in for Valheim's LiquidVolume, not the real game: a square grid of ground heights and liquid depths around its transform that samples terrain, evens neighbouring depths, meshes the wet cells and keeps the depths on its ZDO.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class LiquidVolume : MonoBehaviour
{
    // Grid of (m_width + 1)^2 points, m_scale metres apart, centred on the transform.
    public int m_width = 24;
    public float m_scale = 0.5f;
    public LiquidType m_liquidType = LiquidType.Water;
    // Ground relative to the transform's y (NaN where no ground was found) and liquid depth per point.
    public List<float> m_heights = new List<float>();
    public List<float> m_depth = new List<float>();
    public MeshFilter m_meshFilter;
    public MeshRenderer m_meshRenderer;
    public Mesh m_mesh;
    public ZNetView m_nview;

    private const float HeightsInterval = 2f;
    private const float SaveInterval = 5f;
    private const float RayStart = 8f;
    private const float RayLength = 24f;
    private static readonly int DataKey = "LiquidData".GetStableHashCode();

    private readonly List<Vector3> _vertices = new List<Vector3>();
    private readonly List<int> _triangles = new List<int>();
    private bool _loaded;
    private float _nextHeights;
    private float _nextSave;

    private int Side => m_width + 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        int count = Side * Side;
        while (m_heights.Count < count) m_heights.Add(0f);
        while (m_depth.Count < count) m_depth.Add(0f);
        if (m_meshFilter == null) m_meshFilter = gameObject.AddComponent<MeshFilter>();
        if (m_meshRenderer == null) m_meshRenderer = gameObject.AddComponent<MeshRenderer>();
        m_mesh = new Mesh { name = "LiquidVolume" };
        m_meshFilter.sharedMesh = m_mesh;
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (!_loaded)
        {
            _loaded = true;
            Load();
        }
        if (Time.time >= _nextHeights)
        {
            _nextHeights = Time.time + HeightsInterval;
            UpdateHeights();
        }
        for (int z = 0; z < Side; z++)
        {
            for (int x = 0; x < Side; x++)
            {
                int i = z * Side + x;
                if (x < m_width) EvenDepth(i, i + 1);
                if (z < m_width) EvenDepth(i, i + Side);
            }
        }
        PrebuildMesh();
        PostBuildMesh();
        if (m_nview.IsOwner() && Time.time >= _nextSave)
        {
            _nextSave = Time.time + SaveInterval;
            Save();
        }
    }

    private Vector3 PointOf(int x, int z)
    {
        return new Vector3((x - m_width * 0.5f) * m_scale, 0f, (z - m_width * 0.5f) * m_scale);
    }

    // The game's volume sees only the terrain layer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHeights()
    {
        Vector3 origin = transform.position;
        int mask = LayerMask.GetMask("terrain");
        for (int z = 0; z < Side; z++)
        {
            for (int x = 0; x < Side; x++)
            {
                Vector3 start = origin + PointOf(x, z) + Vector3.up * RayStart;
                m_heights[z * Side + x] = Physics.Raycast(start, Vector3.down, out RaycastHit hit, RayLength, mask)
                    ? hit.point.y - origin.y
                    : float.NaN;
            }
        }
    }

    // Shares the two points' liquid so both reach one level, the lower point first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EvenDepth(int index0, int index1)
    {
        float g0 = m_heights[index0], g1 = m_heights[index1];
        if (float.IsNaN(g0) || float.IsNaN(g1)) return;
        float total = m_depth[index0] + m_depth[index1];
        float level = (g0 + g1 + total) * 0.5f;
        if (level <= g1) { m_depth[index0] = total; m_depth[index1] = 0f; }
        else if (level <= g0) { m_depth[index0] = 0f; m_depth[index1] = total; }
        else { m_depth[index0] = level - g0; m_depth[index1] = level - g1; }
    }

    // A quad for every grid square with liquid at any corner; dry corners take the ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PrebuildMesh()
    {
        _vertices.Clear();
        _triangles.Clear();
        for (int z = 0; z < Side; z++)
            for (int x = 0; x < Side; x++)
            {
                int i = z * Side + x;
                float y = float.IsNaN(m_heights[i]) ? 0f : m_heights[i] + m_depth[i];
                _vertices.Add(PointOf(x, z) + Vector3.up * y);
            }
        for (int z = 0; z < m_width; z++)
            for (int x = 0; x < m_width; x++)
            {
                int i = z * Side + x;
                if (m_depth[i] + m_depth[i + 1] + m_depth[i + Side] + m_depth[i + Side + 1] <= 0f) continue;
                _triangles.Add(i); _triangles.Add(i + Side); _triangles.Add(i + 1);
                _triangles.Add(i + 1); _triangles.Add(i + Side); _triangles.Add(i + Side + 1);
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PostBuildMesh()
    {
        m_mesh.Clear();
        m_mesh.SetVertices(_vertices);
        m_mesh.SetTriangles(_triangles, 0);
        m_mesh.RecalculateNormals();
        m_mesh.RecalculateBounds();
        m_meshRenderer.enabled = _triangles.Count > 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSurface(Vector3 p)
    {
        Vector3 local = p - transform.position;
        int x = Mathf.RoundToInt(local.x / m_scale + m_width * 0.5f);
        int z = Mathf.RoundToInt(local.z / m_scale + m_width * 0.5f);
        if (x < 0 || z < 0 || x > m_width || z > m_width) return -10000f;
        int i = z * Side + x;
        if (float.IsNaN(m_heights[i]) || m_depth[i] <= 0f) return -10000f;
        return transform.position.y + m_heights[i] + m_depth[i];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        var package = new ZPackage();
        package.Write(m_depth.Count);
        foreach (float depth in m_depth) package.Write(depth);
        m_nview.GetZDO().Set(DataKey, package.GetArray());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Load()
    {
        byte[] data = m_nview.GetZDO().GetByteArray(DataKey);
        if (data == null) return;
        var package = new ZPackage(data);
        int count = package.ReadInt();
        for (int i = 0; i < count && i < m_depth.Count; i++) m_depth[i] = package.ReadSingle();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        Save();
    }
}

// Stand-in for Valheim's Heightmap and BiomeSector, not the real game: a zone's grid of heights and
// paint mask, rebuilt into a render and a collision grid mesh on Poke, sampled by GetHeight.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BiomeSector
{
    public Heightmap.Biome m_biome;

    public BiomeSector(Heightmap.Biome biome)
    {
        m_biome = biome;
    }
}

public class Heightmap : MonoBehaviour
{
    /// <summary>
    /// Lacks some of the game's biomes (Ash Lands, Deep North, Mistlands); the values kept are the
    /// same flag values the game uses.
    /// </summary>
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        Ocean = 256
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    public Material m_material;
    // (m_width + 1)^2 heights relative to transform.position.y, row-major: index = z * (m_width + 1) + x.
    public List<float> m_heights = new List<float>();

    private Material m_materialInstance;
    // One texel per grid vertex: R = dirt, G = cultivated, B = paved.
    private Texture2D m_paintMask;
    // Corners (x0,z0), (x1,z0), (x0,z1), (x1,z1).
    private BiomeSector[] m_cornerBiomes =
    {
        new BiomeSector(Biome.Meadows), new BiomeSector(Biome.Meadows),
        new BiomeSector(Biome.Meadows), new BiomeSector(Biome.Meadows)
    };
    private Mesh m_renderMesh;
    private Mesh m_collisionMesh;
    private MeshCollider m_collider;
    private MeshFilter m_meshFilter;
    private MeshRenderer m_meshRenderer;
    private bool m_dirty;

    private void Awake()
    {
        s_heightmaps.Add(this);
        m_meshFilter = GetComponent<MeshFilter>();
        if (m_meshFilter == null) m_meshFilter = gameObject.AddComponent<MeshFilter>();
        m_meshRenderer = GetComponent<MeshRenderer>();
        if (m_meshRenderer == null) m_meshRenderer = gameObject.AddComponent<MeshRenderer>();
        m_collider = GetComponent<MeshCollider>();
        if (m_collider == null) m_collider = gameObject.AddComponent<MeshCollider>();
        m_materialInstance = m_material != null ? new Material(m_material) : new Material(Shader.Find("Custom/Heightmap"));
        m_materialInstance.SetFloat("_WaterLevel", ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f);
        // Unlike the game, which generates a zone's heights from its world generator, this stub
        // builds meshes only from heights already put into m_heights; with none set, nothing is
        // built until Poke, which pads them with zeros.
        if (m_heights.Count > 0) Regenerate();
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    private void Update()
    {
        if (m_dirty) Regenerate();
    }

    public static Heightmap[] GetAllHeightmaps()
    {
        return s_heightmaps.ToArray();
    }

    // The terrain heightmap (not a distant LOD one) whose square covers the point.
    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap hm in s_heightmaps)
        {
            if (!hm.IsLod() && hm.IsPointInside(point, 0f)) return hm;
        }
        return null;
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap hm = FindHeightmap(worldPos);
        if (hm != null && hm.GetWorldHeight(worldPos, out height)) return true;
        height = 0f;
        return false;
    }

    public static Color32 GetBiomeColor(BiomeSector sector)
    {
        switch (sector.m_biome)
        {
            case Biome.Swamp: return new Color32(255, 0, 0, 0);
            case Biome.Mountain: return new Color32(0, 255, 0, 0);
            case Biome.BlackForest: return new Color32(0, 0, 255, 0);
            case Biome.Plains: return new Color32(0, 0, 0, 255);
            default: return new Color32(0, 0, 0, 0);
        }
    }

    // The biome of the corner nearest the point.
    public Biome GetBiome(Vector3 point)
    {
        Vector3 pos = transform.position;
        float size = m_width * m_scale;
        float u = (point.x - pos.x) / size + 0.5f;
        float v = (point.z - pos.z) / size + 0.5f;
        // In this stub all four corners are Meadows and nothing here changes them, so this always
        // gives Meadows; in the game the corner biomes come from the world generator.
        return m_cornerBiomes[(u >= 0.5f ? 1 : 0) + (v >= 0.5f ? 2 : 0)].m_biome;
    }

    public void Poke(bool delayed)
    {
        if (delayed)
        {
            m_dirty = true;
            return;
        }
        Regenerate();
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(this);
        if (comp != null) return comp;
        // Built inactive so the view is persistent before its Awake makes the ZDO.
        GameObject go = new GameObject("_TerrainCompiler");
        go.SetActive(false);
        go.transform.position = transform.position;
        go.AddComponent<ZNetView>().m_persistent = true;
        comp = go.AddComponent<TerrainComp>();
        comp.m_hmap = this;
        go.SetActive(true);
        return comp;
    }

    internal bool IsLod()
    {
        // Decides by the object's name, where the game reads a distant-LOD flag set on the
        // component.
        return gameObject.name.Contains("lodMesh");
    }

    internal bool IsPointInside(Vector3 point, float radius)
    {
        Vector3 pos = transform.position;
        float half = m_width * m_scale * 0.5f + radius;
        return Mathf.Abs(point.x - pos.x) <= half && Mathf.Abs(point.z - pos.z) <= half;
    }

    internal Texture2D GetPaintMask()
    {
        EnsureData();
        return m_paintMask;
    }

    // Grid vertex nearest below the point (may lie outside 0..m_width).
    internal void WorldToVertex(Vector3 point, out float x, out float z)
    {
        Vector3 pos = transform.position;
        x = (point.x - pos.x) / m_scale + m_width * 0.5f;
        z = (point.z - pos.z) / m_scale + m_width * 0.5f;
    }

    // Height on the mesh triangles (split along the (x0,z1)-(x1,z0) diagonal), in world y.
    private bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        int stride = m_width + 1;
        height = 0f;
        if (m_heights.Count < stride * stride) return false;
        WorldToVertex(worldPos, out float lx, out float lz);
        lx = Mathf.Clamp(lx, 0f, m_width);
        lz = Mathf.Clamp(lz, 0f, m_width);
        int x0 = Mathf.Min((int)lx, m_width - 1);
        int z0 = Mathf.Min((int)lz, m_width - 1);
        float u = lx - x0;
        float v = lz - z0;
        float h00 = m_heights[z0 * stride + x0];
        float h10 = m_heights[z0 * stride + x0 + 1];
        float h01 = m_heights[(z0 + 1) * stride + x0];
        float h11 = m_heights[(z0 + 1) * stride + x0 + 1];
        float local = u + v <= 1f
            ? (1f - u - v) * h00 + u * h10 + v * h01
            : (1f - v) * h10 + (1f - u) * h01 + (u + v - 1f) * h11;
        height = local + transform.position.y;
        return true;
    }

    private void EnsureData()
    {
        int stride = m_width + 1;
        while (m_heights.Count < stride * stride) m_heights.Add(0f);
        if (m_paintMask == null || m_paintMask.width != stride || m_paintMask.height != stride)
        {
            m_paintMask = new Texture2D(stride, stride);
            m_paintMask.name = "_PaintMask";
            m_paintMask.SetPixels32(new Color32[stride * stride]);
            m_paintMask.Apply();
            m_materialInstance.SetTexture("_ClearedMaskTex", m_paintMask);
        }
    }

    private void Regenerate()
    {
        m_dirty = false;
        EnsureData();
        RebuildRenderMesh();
        RebuildCollisionMesh();
        m_collider.sharedMesh = m_collisionMesh;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RebuildRenderMesh()
    {
        if (m_renderMesh == null) m_renderMesh = new Mesh { name = "Terrain mesh" };
        FillGridMesh(m_renderMesh, true);
        m_meshFilter.sharedMesh = m_renderMesh;
        m_meshRenderer.sharedMaterial = m_materialInstance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RebuildCollisionMesh()
    {
        if (m_collisionMesh == null) m_collisionMesh = new Mesh { name = "Terrain collision" };
        FillGridMesh(m_collisionMesh, false);
    }

    // Vertices ((x - w/2) * scale, height, (z - w/2) * scale), two upward-facing triangles per cell.
    private void FillGridMesh(Mesh mesh, bool render)
    {
        int stride = m_width + 1;
        float half = m_width * 0.5f;
        Vector3[] vertices = new Vector3[stride * stride];
        Vector3[] normals = new Vector3[vertices.Length];
        Vector2[] uvs = render ? new Vector2[vertices.Length] : null;
        Color32[] colors = render ? new Color32[vertices.Length] : null;
        Color32 c00 = GetBiomeColor(m_cornerBiomes[0]), c10 = GetBiomeColor(m_cornerBiomes[1]);
        Color32 c01 = GetBiomeColor(m_cornerBiomes[2]), c11 = GetBiomeColor(m_cornerBiomes[3]);
        for (int z = 0; z < stride; z++)
        {
            for (int x = 0; x < stride; x++)
            {
                int i = z * stride + x;
                vertices[i] = new Vector3((x - half) * m_scale, m_heights[i], (z - half) * m_scale);
                float hl = m_heights[z * stride + Mathf.Max(x - 1, 0)];
                float hr = m_heights[z * stride + Mathf.Min(x + 1, m_width)];
                float hd = m_heights[Mathf.Max(z - 1, 0) * stride + x];
                float hu = m_heights[Mathf.Min(z + 1, m_width) * stride + x];
                normals[i] = new Vector3(hl - hr, 2f * m_scale, hd - hu).normalized;
                if (!render) continue;
                float u = (float)x / m_width;
                float v = (float)z / m_width;
                uvs[i] = new Vector2(u, v);
                colors[i] = Color32.Lerp(Color32.Lerp(c00, c10, u), Color32.Lerp(c01, c11, u), v);
            }
        }
        int[] triangles = new int[m_width * m_width * 6];
        int t = 0;
        for (int z = 0; z < m_width; z++)
        {
            for (int x = 0; x < m_width; x++)
            {
                int i00 = z * stride + x;
                int i10 = i00 + 1;
                int i01 = i00 + stride;
                int i11 = i01 + 1;
                triangles[t++] = i00;
                triangles[t++] = i01;
                triangles[t++] = i10;
                triangles[t++] = i10;
                triangles[t++] = i01;
                triangles[t++] = i11;
            }
        }
        mesh.Clear();
        mesh.vertices = vertices;
        mesh.normals = normals;
        if (render)
        {
            mesh.uv = uvs;
            mesh.colors32 = colors;
        }
        mesh.SetIndices(triangles, MeshTopology.Triangles, 0);
        mesh.RecalculateBounds();
    }
}

// Stand-in for Valheim's ClutterSystem, not the real game: grass patches around the camera whose blades
// are placed on the ground found under random points; ResetGrass makes the patches it touches regrow.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    public float m_amountScale = 1f;
    public float m_grassPatchSize = 8f;
    public float m_distance = 32f;
    public float m_grassPerSquareMeter = 0.5f;
    // Patches (re)generated per frame, as the game spreads the work over frames.
    public int m_patchesPerFrame = 4;

    private static int s_terrainMask;
    private readonly Dictionary<Vector2Int, List<Vector3>> m_patches = new Dictionary<Vector2Int, List<Vector3>>();
    private readonly HashSet<Vector2Int> m_regrow = new HashSet<Vector2Int>();
    private readonly List<Vector2Int> m_scratch = new List<Vector2Int>();

    private void Awake()
    {
        instance = this;
        s_terrainMask = LayerMask.GetMask("terrain");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ResetGrass(Vector3 center, float radius)
    {
        float half = m_grassPatchSize * 0.5f;
        foreach (Vector2Int id in m_patches.Keys)
        {
            float dx = Mathf.Max(Mathf.Abs(center.x - id.x * m_grassPatchSize) - half, 0f);
            float dz = Mathf.Max(Mathf.Abs(center.z - id.y * m_grassPatchSize) - half, 0f);
            if (dx * dx + dz * dz <= radius * radius) m_regrow.Add(id);
        }
    }

    // Host/status helper: grass blades within the radius of a point.
    public int GetGrassCount(Vector3 center, float radius)
    {
        int count = 0;
        foreach (List<Vector3> blades in m_patches.Values)
        {
            foreach (Vector3 p in blades)
            {
                float dx = p.x - center.x, dz = p.z - center.z;
                if (dx * dx + dz * dz <= radius * radius) count++;
            }
        }
        return count;
    }

    private void Update()
    {
        if (GameCamera.instance == null) return;
        Vector3 eye = GameCamera.instance.transform.position;
        float size = m_grassPatchSize;
        m_scratch.Clear();
        foreach (Vector2Int id in m_patches.Keys)
        {
            if (Mathf.Abs(id.x * size - eye.x) > m_distance + size || Mathf.Abs(id.y * size - eye.z) > m_distance + size) m_scratch.Add(id);
        }
        foreach (Vector2Int id in m_scratch)
        {
            m_patches.Remove(id);
            m_regrow.Remove(id);
        }

        int budget = m_patchesPerFrame;
        int reach = Mathf.CeilToInt(m_distance / size);
        int cx = Mathf.RoundToInt(eye.x / size), cz = Mathf.RoundToInt(eye.z / size);
        for (int z = cz - reach; z <= cz + reach && budget > 0; z++)
        {
            for (int x = cx - reach; x <= cx + reach && budget > 0; x++)
            {
                Vector2Int id = new Vector2Int(x, z);
                if (m_patches.ContainsKey(id) && !m_regrow.Contains(id)) continue;
                m_regrow.Remove(id);
                GenerateVegPatch(id, size);
                budget--;
            }
        }
    }

    // The patch is the square of the given size centred on patchID * size.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GenerateVegPatch(Vector2Int patchID, float size)
    {
        List<Vector3> blades = new List<Vector3>();
        System.Random rnd = new System.Random(patchID.x * 73856093 ^ patchID.y * 19349663);
        int count = Mathf.RoundToInt(size * size * m_grassPerSquareMeter * m_amountScale);
        for (int i = 0; i < count; i++)
        {
            Vector3 p = new Vector3((patchID.x + (float)rnd.NextDouble() - 0.5f) * size, 0f,
                (patchID.y + (float)rnd.NextDouble() - 0.5f) * size);
            // The biome found here goes unused in this stub, which keeps a blade on any ground the
            // slope test lets through. In Valheim, each kind of clutter lists the biomes it grows
            // in, so what grows at a point depends on its biome.
            if (GetGroundInfo(p, out Vector3 point, out Vector3 normal, out Heightmap hmap, out Heightmap.Biome biome)
                && normal.y > 0.7f)
            {
                blades.Add(point);
            }
        }
        m_patches[patchID] = blades;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool GetGroundInfo(Vector3 p, out Vector3 point, out Vector3 normal, out Heightmap hmap, out Heightmap.Biome biome)
    {
        if (Physics.Raycast(p + Vector3.up * 500f, Vector3.down, out RaycastHit hit, 1000f, s_terrainMask))
        {
            hmap = hit.collider.GetComponent<Heightmap>();
            if (hmap != null)
            {
                point = hit.point;
                normal = hit.normal;
                biome = hmap.GetBiome(point);
                return true;
            }
        }
        point = p;
        normal = Vector3.up;
        hmap = null;
        biome = Heightmap.Biome.None;
        return false;
    }
}

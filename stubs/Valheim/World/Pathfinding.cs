// Stand-in for Valheim's Pathfinding, not the real game: navmesh tiles per agent type, built as a 1 m grid
// of walkable surface samples (every layer of each column, none under water, small regions dropped),
// joined to neighbouring tiles by nav links, rebuilt when marked dirty, and searched for paths.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public class Pathfinding : MonoBehaviour
{
    /// <summary>
    /// Only three agent types are defined in this stub; Valheim's enum has more, among them sizes
    /// such as HugeSize and water agents such as Fish.
    /// </summary>
    public enum AgentType
    {
        Humanoid,
        TrollSize,
        Wolf
    }

    private class NavMeshTile
    {
        public Vector3Int m_tile;
        public Vector3 m_center;
        // Negative while the tile waits to be (re)built.
        public float m_buildTime = -1f;
        // Walkable heights per 1 m column, row-major from the tile's min corner; null where none.
        public List<float>[] m_columns;
        public readonly List<NavMeshLinkInstance> m_links = new List<NavMeshLinkInstance>();
    }

    private class AgentSettings
    {
        public NavMeshBuildSettings m_build;
        public bool m_canWalk = true;
        public int m_areaMask = -1;
    }

    private const float CellSize = 1f;
    private const float StepHeight = 0.6f;
    private const float MinWalkableNormalY = 0.7f;
    private const int MaxLayers = 8;
    private const float ProbeTop = 500f;

    public static Pathfinding instance;

    public float m_tileSize = 64f;
    public LayerMask m_layers;
    public LayerMask m_waterLayers;

    private readonly Dictionary<Vector3Int, NavMeshTile> m_tiles = new Dictionary<Vector3Int, NavMeshTile>();
    private readonly List<AgentSettings> m_agentSettings = new List<AgentSettings>();
    private readonly List<NavMeshTile> m_toBuild = new List<NavMeshTile>();
    private readonly List<Vector3> m_havePathScratch = new List<Vector3>();

    private void Awake()
    {
        instance = this;
        if (m_layers.value == 0) m_layers = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        if (m_waterLayers.value == 0) m_waterLayers = LayerMask.GetMask("Water");
        AddAgent(AgentType.Humanoid, 0.4f);
        AddAgent(AgentType.TrollSize, 1f);
        AddAgent(AgentType.Wolf, 0.5f);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Settings are indexed by agent type; agent ids are the indices too.
    private void AddAgent(AgentType type, float radius)
    {
        m_agentSettings.Add(new AgentSettings
        {
            m_build = new NavMeshBuildSettings { agentTypeID = (int)type, agentRadius = radius, minRegionArea = 4f }
        });
    }

    // Host helper: a tile (built on the next frame) for the square of m_tileSize around center.
    public void AddTile(Vector3 center, AgentType agentType)
    {
        Vector3Int id = TileId(center, (int)agentType);
        if (m_tiles.ContainsKey(id)) return;
        m_tiles[id] = new NavMeshTile { m_tile = id, m_center = new Vector3(id.x * m_tileSize, center.y, id.y * m_tileSize) };
    }

    // Host helper: drops the tile and has its neighbours rebuild their links without it.
    public void RemoveTile(Vector3 center, AgentType agentType)
    {
        Vector3Int id = TileId(center, (int)agentType);
        if (!m_tiles.TryGetValue(id, out NavMeshTile tile)) return;
        ClearLinks(tile);
        m_tiles.Remove(id);
        foreach (Vector3Int n in new[] { new Vector3Int(1, 0, 0), new Vector3Int(-1, 0, 0), new Vector3Int(0, 1, 0), new Vector3Int(0, -1, 0) })
        {
            if (m_tiles.TryGetValue(new Vector3Int(id.x + n.x, id.y + n.y, id.z), out NavMeshTile other)) other.m_buildTime = -1f;
        }
    }

    private void Update()
    {
        m_toBuild.Clear();
        foreach (NavMeshTile tile in m_tiles.Values)
        {
            if (tile.m_buildTime < 0f) m_toBuild.Add(tile);
        }
        foreach (NavMeshTile tile in m_toBuild)
        {
            ClearLinks(tile);
            BuildTile(tile);
            RebuildLinks(tile);
        }
    }

    private Vector3Int TileId(Vector3 p, int agent)
    {
        return new Vector3Int(Mathf.FloorToInt(p.x / m_tileSize + 0.5f), Mathf.FloorToInt(p.z / m_tileSize + 0.5f), agent);
    }

    private int CellsPerTile => Mathf.RoundToInt(m_tileSize / CellSize);

    private static int WorldCell(float v) => Mathf.FloorToInt(v / CellSize);

    private int MinCell(float centre) => WorldCell(centre - m_tileSize * 0.5f + CellSize * 0.5f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BuildTile(NavMeshTile tile)
    {
        int n = CellsPerTile;
        int minX = MinCell(tile.m_center.x), minZ = MinCell(tile.m_center.z);
        int solid = m_layers.value, water = m_waterLayers.value;
        List<float>[] columns = new List<float>[n * n];
        for (int z = 0; z < n; z++)
        {
            for (int x = 0; x < n; x++)
            {
                Vector3 origin = new Vector3((minX + x + 0.5f) * CellSize, tile.m_center.y + ProbeTop, (minZ + z + 0.5f) * CellSize);
                for (int layer = 0; layer < MaxLayers; layer++)
                {
                    if (!Physics.Raycast(origin, Vector3.down, out RaycastHit hit, ProbeTop * 2f, solid | water, QueryTriggerInteraction.Ignore)) break;
                    // Everything under a water surface is out of reach of walking agents.
                    if ((water & (1 << hit.collider.gameObject.layer)) != 0) break;
                    if (hit.normal.y >= MinWalkableNormalY)
                    {
                        List<float> column = columns[z * n + x] ?? (columns[z * n + x] = new List<float>());
                        column.Add(hit.point.y);
                    }
                    origin = hit.point + Vector3.down * 0.05f;
                }
            }
        }
        tile.m_columns = columns;
        DropSmallRegions(tile, m_agentSettings[tile.m_tile.z].m_build.minRegionArea);
        tile.m_buildTime = Time.time;
    }

    // Flood-fills the samples joined by steps no higher than StepHeight and removes regions under the area.
    private void DropSmallRegions(NavMeshTile tile, float minArea)
    {
        int n = CellsPerTile;
        List<float>[] columns = tile.m_columns;
        var seen = new HashSet<(int, int)>();
        var region = new List<(int, int)>();
        var stack = new Stack<(int, int)>();
        for (int c = 0; c < columns.Length; c++)
        {
            if (columns[c] == null) continue;
            for (int l = 0; l < columns[c].Count; l++)
            {
                if (!seen.Add((c, l))) continue;
                region.Clear();
                stack.Push((c, l));
                while (stack.Count > 0)
                {
                    (int cell, int layer) = stack.Pop();
                    region.Add((cell, layer));
                    float y = columns[cell][layer];
                    int x = cell % n, z = cell / n;
                    for (int d = 0; d < 4; d++)
                    {
                        int nx = x + (d == 0 ? 1 : d == 1 ? -1 : 0), nz = z + (d == 2 ? 1 : d == 3 ? -1 : 0);
                        if (nx < 0 || nz < 0 || nx >= n || nz >= n || columns[nz * n + nx] == null) continue;
                        List<float> other = columns[nz * n + nx];
                        for (int k = 0; k < other.Count; k++)
                        {
                            if (Mathf.Abs(other[k] - y) <= StepHeight && seen.Add((nz * n + nx, k))) stack.Push((nz * n + nx, k));
                        }
                    }
                }
                if (region.Count * CellSize * CellSize >= minArea) continue;
                foreach ((int cell, int layer) in region) columns[cell][layer] = float.NaN;
            }
        }
        foreach (List<float> column in columns) column?.RemoveAll(float.IsNaN);
    }

    // Links this tile's border samples to the built neighbour samples a step away across each edge.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RebuildLinks(NavMeshTile tile)
    {
        if (tile.m_columns == null) return;
        AgentSettings agent = m_agentSettings[tile.m_tile.z];
        int n = CellsPerTile;
        int minX = MinCell(tile.m_center.x), minZ = MinCell(tile.m_center.z);
        for (int z = 0; z < n; z++)
        {
            for (int x = 0; x < n; x++)
            {
                if (x != 0 && z != 0 && x != n - 1 && z != n - 1) continue;
                List<float> column = tile.m_columns[z * n + x];
                if (column == null) continue;
                for (int d = 0; d < 4; d++)
                {
                    int nx = x + (d == 0 ? 1 : d == 1 ? -1 : 0), nz = z + (d == 2 ? 1 : d == 3 ? -1 : 0);
                    if (nx >= 0 && nz >= 0 && nx < n && nz < n) continue;
                    foreach (float y in column)
                    {
                        if (!TryGetSample(minX + nx, minZ + nz, y, tile.m_tile.z, out float ny)) continue;
                        tile.m_links.Add(NavMesh.AddLink(new NavMeshLinkData
                        {
                            startPosition = new Vector3((minX + x + 0.5f) * CellSize, y, (minZ + z + 0.5f) * CellSize),
                            endPosition = new Vector3((minX + nx + 0.5f) * CellSize, ny, (minZ + nz + 0.5f) * CellSize),
                            width = CellSize,
                            costModifier = -1f,
                            bidirectional = true,
                            agentTypeID = agent.m_build.agentTypeID
                        }));
                    }
                }
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ClearLinks(NavMeshTile tile)
    {
        foreach (NavMeshLinkInstance link in tile.m_links) NavMesh.RemoveLink(link);
        tile.m_links.Clear();
    }

    // The walkable sample of a built tile in world cell (wx, wz) within a step of y.
    private bool TryGetSample(int wx, int wz, float y, int agent, out float sampleY)
    {
        sampleY = 0f;
        Vector3 p = new Vector3((wx + 0.5f) * CellSize, 0f, (wz + 0.5f) * CellSize);
        if (!m_tiles.TryGetValue(TileId(p, agent), out NavMeshTile tile) || tile.m_columns == null || tile.m_buildTime < 0f) return false;
        int n = CellsPerTile;
        int lx = wx - MinCell(tile.m_center.x), lz = wz - MinCell(tile.m_center.z);
        List<float> column = lx >= 0 && lz >= 0 && lx < n && lz < n ? tile.m_columns[lz * n + lx] : null;
        if (column == null) return false;
        float best = StepHeight;
        bool found = false;
        foreach (float h in column)
        {
            if (Mathf.Abs(h - y) > best) continue;
            best = Mathf.Abs(h - y);
            sampleY = h;
            found = true;
        }
        return found;
    }

    private int GetAgentID(AgentType agentType)
    {
        return m_agentSettings[(int)agentType].m_build.agentTypeID;
    }

    // Points are raised out of the ground and kept at or above the sea (30 m) before sampling the navmesh.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SnapToNavMesh(ref Vector3 point, bool extendedSearchArea, AgentSettings settings)
    {
        if (ZoneSystem.instance != null)
        {
            float ground = ZoneSystem.instance.GetGroundHeight(point);
            if (point.y < ground) point.y = ground;
            point.y = Mathf.Max(point.y, 30f);
        }
        NavMeshQueryFilter filter = new NavMeshQueryFilter { agentTypeID = settings.m_build.agentTypeID, areaMask = settings.m_areaMask };
        if (!NavMesh.SamplePosition(point, out NavMeshHit hit, extendedSearchArea ? 3f : 1.5f, filter)) return false;
        point = hit.position;
        return true;
    }

    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType)
    {
        return GetPath(from, to, m_havePathScratch, agentType, true, false, true);
    }

    // Breadth-first search over the built tiles' samples, 4-neighbour steps up to StepHeight and nav links. Without
    // requireFullPath the path ends at the reached sample nearest the goal.
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath, bool cleanup, bool havePath)
    {
        // Valheim's GetPath asks Unity's NavMesh for the route; this stub instead searches its own
        // grid of surface samples and the nav links added by RebuildLinks.
        path.Clear();
        AgentSettings settings = m_agentSettings[(int)agentType];
        int agent = (int)agentType;
        if (!settings.m_canWalk || !SnapToNavMesh(ref from, true, settings) || !SnapToNavMesh(ref to, true, settings)) return false;
        (int x, int z) start = (WorldCell(from.x), WorldCell(from.z)), goal = (WorldCell(to.x), WorldCell(to.z));
        if (!TryGetSample(start.x, start.z, from.y, agent, out float startY)) return false;

        // A nav link carries the walk from the sample at its start (either end if bidirectional) to the one at its other end.
        ILookup<(int, int), (Vector3, Vector3)> links = NavMesh.Links.Where(l => l.agentTypeID == settings.m_build.agentTypeID)
            .SelectMany(l => l.bidirectional ? new[] { (l.startPosition, l.endPosition), (l.endPosition, l.startPosition) } : new[] { (l.startPosition, l.endPosition) })
            .ToLookup(l => (WorldCell(l.Item1.x), WorldCell(l.Item1.z)));
        var cameFrom = new Dictionary<Vector3, Vector3>();
        var queue = new Queue<Vector3>();
        Vector3 first = new Vector3(start.x, startY, start.z);
        cameFrom[first] = first;
        queue.Enqueue(first);
        void Visit(Vector3 node, int nx, int nz, float y)
        {
            if (!TryGetSample(nx, nz, y, agent, out float ny)) return;
            Vector3 next = new Vector3(nx, ny, nz);
            if (cameFrom.ContainsKey(next)) return;
            cameFrom[next] = node;
            queue.Enqueue(next);
        }
        Vector3 best = first;
        float bestDist = float.MaxValue;
        while (queue.Count > 0)
        {
            Vector3 node = queue.Dequeue();
            float dist = Mathf.Abs(node.x - goal.x) + Mathf.Abs(node.z - goal.z) + Mathf.Abs(node.y - to.y);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = node;
            }
            if ((int)node.x == goal.x && (int)node.z == goal.z && Mathf.Abs(node.y - to.y) <= StepHeight) break;
            for (int d = 0; d < 4; d++)
            {
                Visit(node, (int)node.x + (d == 0 ? 1 : d == 1 ? -1 : 0), (int)node.z + (d == 2 ? 1 : d == 3 ? -1 : 0), node.y);
            }
            foreach ((Vector3 a, Vector3 b) in links[((int)node.x, (int)node.z)])
            {
                if (Mathf.Abs(a.y - node.y) <= StepHeight) Visit(node, WorldCell(b.x), WorldCell(b.z), b.y);
            }
        }
        bool reached = (int)best.x == goal.x && (int)best.z == goal.z && Mathf.Abs(best.y - to.y) <= StepHeight;
        if (!reached && requireFullPath) return false;
        if (havePath) return true;

        for (Vector3 node = best; ; node = cameFrom[node])
        {
            path.Add(new Vector3((node.x + 0.5f) * CellSize, node.y, (node.z + 0.5f) * CellSize));
            if (cameFrom[node] == node) break;
        }
        path.Reverse();
        path[0] = from;
        if (reached) path[path.Count - 1] = to;
        if (cleanup) RemoveStraightRuns(path);
        return true;
    }

    private static void RemoveStraightRuns(List<Vector3> path)
    {
        for (int i = path.Count - 2; i > 0; i--)
        {
            Vector3 a = path[i] - path[i - 1], b = path[i + 1] - path[i];
            if (Mathf.Approximately(a.x * b.z - a.z * b.x, 0f) && Mathf.Approximately(a.y, b.y)) path.RemoveAt(i);
        }
    }
}

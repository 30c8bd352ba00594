// Stand-in for Unity's navigation mesh API, not the real UnityEngine: the walkable surfaces are the up-facing collider surfaces (found with downward physics rays), off-mesh links live in a registry.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public bool hit { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }

        public int areaMask { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }

        public float agentRadius { get; set; }

        public float minRegionArea { get; set; }
    }

    public struct NavMeshLinkData
    {
        public Vector3 startPosition { get; set; }

        public Vector3 endPosition { get; set; }

        public float width { get; set; }

        public float costModifier { get; set; }

        public bool bidirectional { get; set; }

        public int agentTypeID { get; set; }

        public int area { get; set; }
    }

    public struct NavMeshLinkInstance
    {
        internal int Id;
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
        public int[] areas;
    }

    public static class NavMesh
    {
        // Agents walk slopes up to 45 degrees.
        private const float MinWalkableNormalY = 0.7071f;
        private const int MaxLayersPerProbe = 8;
        private static readonly Dictionary<int, NavMeshLinkData> _links = new Dictionary<int, NavMeshLinkData>();
        private static int _nextLinkId;

        private static int WalkableMask => LayerMask.GetMask("Default", "piece", "terrain", "static_solid");

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            // agentTypeID from the filter is dropped in this stub, so every agent type samples the
            // same surfaces; Unity samples only the mesh built for that agent type.
            return SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);
        }

        // The nearest walkable surface point within maxDistance, probing straight down at the point and
        // on two rings around it, every surface layer of each probe.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // areaMask is never read in this stub, unlike Unity, which returns only points on
            // areas whose bit is set in the mask.
            hit = default;
            float best = float.PositiveInfinity;
            int mask = WalkableMask;
            for (int ring = 0; ring <= 2; ring++)
            {
                int probes = ring == 0 ? 1 : 8;
                for (int i = 0; i < probes; i++)
                {
                    float angle = i * Mathf.PI * 2f / probes;
                    Vector3 offset = new Vector3((float)System.Math.Cos(angle), 0f, (float)System.Math.Sin(angle)) * (maxDistance * ring * 0.5f);
                    Vector3 origin = sourcePosition + offset + Vector3.up * maxDistance;
                    float remaining = maxDistance * 2f;
                    for (int layer = 0; layer < MaxLayersPerProbe && remaining > 0f; layer++)
                    {
                        if (!Physics.Raycast(origin, Vector3.down, out RaycastHit rayHit, remaining, mask, QueryTriggerInteraction.Ignore))
                        {
                            break;
                        }
                        float distance = Vector3.Distance(rayHit.point, sourcePosition);
                        if (rayHit.normal.y >= MinWalkableNormalY && distance <= maxDistance && distance < best)
                        {
                            best = distance;
                            hit = new NavMeshHit { position = rayHit.point, normal = rayHit.normal, distance = distance, hit = true };
                        }
                        float step = rayHit.distance + 0.01f;
                        origin += Vector3.down * step;
                        remaining -= step;
                    }
                }
                if (best <= maxDistance * ring * 0.5f)
                {
                    break;
                }
            }
            return hit.hit;
        }

        internal static IEnumerable<NavMeshLinkData> Links => _links.Values;

        public static NavMeshLinkInstance AddLink(NavMeshLinkData link)
        {
            int id = ++_nextLinkId;
            _links[id] = link;
            return new NavMeshLinkInstance { Id = id };
        }

        public static bool IsLinkValid(NavMeshLinkInstance handle)
        {
            return _links.ContainsKey(handle.Id);
        }

        public static void RemoveLink(NavMeshLinkInstance handle)
        {
            _links.Remove(handle.Id);
        }

        // The walkable triangles of every enabled collider on the walkable layers.
        public static NavMeshTriangulation CalculateTriangulation()
        {
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            int mask = WalkableMask;
            foreach (Collider c in Collider.All)
            {
                if (!(c is MeshCollider) || !c.Accepts(mask, QueryTriggerInteraction.Ignore) || !(c.GetCache() is TriangleCache cache))
                {
                    continue;
                }
                var remap = new Dictionary<int, int>();
                for (int t = 0; t < cache.TriangleCount; t++)
                {
                    if (cache.FaceNormal(t).y < MinWalkableNormalY)
                    {
                        continue;
                    }
                    for (int k = 0; k < 3; k++)
                    {
                        int v = cache.Triangles[t * 3 + k];
                        if (!remap.TryGetValue(v, out int mapped))
                        {
                            mapped = vertices.Count;
                            remap[v] = mapped;
                            vertices.Add(cache.Vertices[v]);
                        }
                        indices.Add(mapped);
                    }
                }
            }
            // Every triangle gets area 0 in this stub, while Unity reports the area type each
            // triangle was baked with.
            return new NavMeshTriangulation { vertices = vertices.ToArray(), indices = indices.ToArray(), areas = new int[indices.Count / 3] };
        }
    }
}

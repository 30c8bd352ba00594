// Stand-in for Unity's physics queries and colliders, not the real UnityEngine: rays (front faces, as Unity), lines, sphere casts and sphere checks tested against the world-space triangles of enabled colliders, cached per collider and bucketed in a coarse XZ grid.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin { get; set; }

        /// <summary>
        /// The setter stores the vector as given in this stub; Unity's setter normalizes it, as the
        /// constructor above does.
        /// </summary>
        public Vector3 direction { get; set; }

        public Vector3 GetPoint(float distance)
        {
            return origin + direction * distance;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        /// <summary>
        /// This is filled with an index into the collider's own triangles for boxes and capsules
        /// too; Unity's index is valid only when the hit collider is a MeshCollider.
        /// </summary>
        public int triangleIndex { get; set; }

        public Collider collider { get; set; }

        /// <summary>
        /// This is always the collider's transform here; Unity returns the transform of the
        /// collider's attached Rigidbody when there is one, which may belong to a parent.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();
        [NonSerialized] private TriangleCache _cache;

        private bool _enabled = true;
        private bool _isTrigger;

        public Collider()
        {
            All.Add(this);
            ColliderWorld.StructureVersion++;
        }

        public bool enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                ColliderWorld.StructureVersion++;
            }
        }

        public bool isTrigger
        {
            get => _isTrigger;
            set
            {
                _isTrigger = value;
                ColliderWorld.StructureVersion++;
            }
        }

        public Bounds bounds
        {
            get
            {
                TriangleCache c = GetCache();
                return c == null ? new Bounds(transform.position, Vector3.zero) : new Bounds((c.Min + c.Max) * 0.5f, c.Max - c.Min);
            }
        }

        internal override void OnRemoved()
        {
            All.Remove(this);
            ColliderWorld.StructureVersion++;
        }

        // The shape in local space; null when the collider has nothing to collide with.
        internal virtual Mesh ShapeMesh => null;

        internal TriangleCache GetCache()
        {
            Mesh mesh = ShapeMesh;
            if (mesh == null)
            {
                return null;
            }
            long stamp = transform.WorldStamp;
            if (_cache == null || _cache.Mesh != (object)mesh || _cache.MeshVersion != mesh.Version || _cache.Stamp != stamp)
            {
                _cache = new TriangleCache(mesh, transform.localToWorldMatrix, stamp);
            }
            return _cache;
        }

        internal bool Accepts(int layerMask, QueryTriggerInteraction query)
        {
            // UseGlobal is treated like Collide here, so triggers are hit; Unity resolves it
            // through Physics.queriesHitTriggers, which this stub lacks and which defaults to
            // true.
            return ((1 << _gameObject.layer) & layerMask) != 0 && enabled && !_destroyed
                && !(isTrigger && query == QueryTriggerInteraction.Ignore) && _gameObject.activeInHierarchy;
        }
    }

    public sealed class MeshCollider : Collider
    {
        private Mesh _sharedMesh;

        public Mesh sharedMesh
        {
            get => _sharedMesh;
            set
            {
                _sharedMesh = value;
                ColliderWorld.StructureVersion++;
            }
        }

        internal override Mesh ShapeMesh => sharedMesh;
    }

    public sealed class BoxCollider : Collider
    {
        private Vector3 _center = Vector3.zero;
        private Vector3 _size = Vector3.one;
        [NonSerialized] private Mesh _shape;

        public Vector3 center
        {
            get => _center;
            set
            {
                _center = value;
                _shape = null;
                ColliderWorld.StructureVersion++;
            }
        }

        public Vector3 size
        {
            get => _size;
            set
            {
                _size = value;
                _shape = null;
                ColliderWorld.StructureVersion++;
            }
        }

        internal override Mesh ShapeMesh
        {
            get
            {
                if (_shape == null)
                {
                    _shape = Mesh.CreateUnitCube();
                    Vector3[] v = _shape.vertices;
                    for (int i = 0; i < v.Length; i++)
                    {
                        v[i] = Vector3.Scale(v[i], _size) + _center;
                    }
                    _shape.vertices = v;
                }
                return _shape;
            }
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        private const int Sides = 8;
        private Vector3 _center = Vector3.zero;
        private float _radius = 0.5f;
        private float _height = 2f;
        [NonSerialized] private Mesh _shape;

        public Vector3 center
        {
            get => _center;
            set
            {
                _center = value;
                _shape = null;
                ColliderWorld.StructureVersion++;
            }
        }

        public float radius
        {
            get => _radius;
            set
            {
                _radius = value;
                _shape = null;
                ColliderWorld.StructureVersion++;
            }
        }

        public float height
        {
            get => _height;
            set
            {
                _height = value;
                _shape = null;
                ColliderWorld.StructureVersion++;
            }
        }

        // A Y-axis capsule as a low-poly prism: rings at the cap tips, cap middles and cylinder ends.
        internal override Mesh ShapeMesh
        {
            get
            {
                if (_shape != null)
                {
                    return _shape;
                }
                float half = Mathf.Max(_height * 0.5f, _radius);
                float body = half - _radius;
                float[] ys = { -half, -body - _radius * 0.7071f, -body, body, body + _radius * 0.7071f, half };
                float[] rs = { 0f, _radius * 0.7071f, _radius, _radius, _radius * 0.7071f, 0f };
                var verts = new List<Vector3>();
                var tris = new List<int>();
                for (int ring = 0; ring < ys.Length; ring++)
                {
                    for (int s = 0; s < Sides; s++)
                    {
                        float a = s * Mathf.PI * 2f / Sides;
                        // Each ring has eight sides, so between vertices the flat faces lie at
                        // cos(22.5°) ≈ 0.924 of the radius; hits can land up to about 8% of the
                        // radius inside the rounded surface, which Unity tests exactly.
                        verts.Add(_center + new Vector3((float)Math.Cos(a) * rs[ring], ys[ring], (float)Math.Sin(a) * rs[ring]));
                    }
                }
                for (int ring = 0; ring + 1 < ys.Length; ring++)
                {
                    for (int s = 0; s < Sides; s++)
                    {
                        int a = ring * Sides + s, b = ring * Sides + (s + 1) % Sides;
                        tris.AddRange(new[] { a, a + Sides, b, b, a + Sides, b + Sides });
                    }
                }
                _shape = new Mesh();
                _shape.SetVertices(verts);
                _shape.SetTriangles(tris, 0);
                return _shape;
            }
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 position
        {
            get => transform.position;
            // The transform moves at once here; Unity's Rigidbody.position setter moves the body,
            // and the transform follows only after the next physics step.
            set => transform.position = value;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        private static readonly HashSet<(int, int)> _ignoredPairs = new HashSet<(int, int)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        // As in Unity, rays hit only front faces (wound so Cross(b - a, c - a) faces the ray) unless this is set.
        public static bool queriesHitBackfaces { get; set; }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero)
            {
                return false;
            }
            bool found = false;
            ColliderWorld.Entry[] entries = ColliderWorld.Get(out int count);
            for (int i = 0; i < count; i++)
            {
                ColliderWorld.Entry e = entries[i];
                if (e.Accepts(layerMask, queryTriggerInteraction) && e.Cache.Raycast(origin, dir, found ? hitInfo.distance : maxDistance, out RaycastHit hit))
                {
                    hit.collider = e.Collider;
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        // One hit per collider (its nearest), in no particular order, as Unity does.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            int count = 0;
            if (dir == Vector3.zero)
            {
                return 0;
            }
            ColliderWorld.Entry[] entries = ColliderWorld.Get(out int total);
            for (int i = 0; i < total && count < results.Length; i++)
            {
                ColliderWorld.Entry e = entries[i];
                if (e.Accepts(layerMask, queryTriggerInteraction) && e.Cache.Raycast(origin, dir, maxDistance, out RaycastHit hit))
                {
                    hit.collider = e.Collider;
                    results[count++] = hit;
                }
            }
            return count;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 delta = end - start;
            return Raycast(start, delta, out _, delta.magnitude, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero)
            {
                return false;
            }
            bool found = false;
            ColliderWorld.Entry[] entries = ColliderWorld.Get(out int count);
            for (int i = 0; i < count; i++)
            {
                ColliderWorld.Entry e = entries[i];
                if (e.Accepts(layerMask, queryTriggerInteraction) && e.Cache.SphereCast(origin, radius, dir, found ? hitInfo.distance : maxDistance, out RaycastHit hit))
                {
                    hit.collider = e.Collider;
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            ColliderWorld.Entry[] entries = ColliderWorld.Get(out int count);
            for (int i = 0; i < count; i++)
            {
                // Only triangles are tested, so a sphere lying wholly inside a box or capsule
                // touches none and the check gives false; Unity reports any overlap with those
                // solid shapes.
                if (entries[i].Accepts(layerMask, queryTriggerInteraction) && entries[i].Cache.TouchesSphere(position, radius))
                {
                    return true;
                }
            }
            return false;
        }

        // Only contacts would change, and nothing here simulates contacts: the pairs are just kept.
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            int a = collider1.GetInstanceID(), b = collider2.GetInstanceID();
            var key = a < b ? (a, b) : (b, a);
            if (ignore)
            {
                _ignoredPairs.Add(key);
            }
            else
            {
                _ignoredPairs.Remove(key);
            }
        }
    }

    // The colliders a query can hit, with their caches; rebuilt only after something moved, changed or was toggled.
    internal static class ColliderWorld
    {
        internal struct Entry
        {
            public Collider Collider;
            public TriangleCache Cache;
            public int LayerBit;
            public bool IsTrigger;

            public bool Accepts(int layerMask, QueryTriggerInteraction query)
            {
                return (LayerBit & layerMask) != 0 && !(IsTrigger && query == QueryTriggerInteraction.Ignore);
            }
        }

        internal static int StructureVersion;
        private static long _seenStamp = -1;
        private static int _seenMesh = -1, _seenStructure = -1, _count;
        private static Entry[] _entries = new Entry[16];

        internal static Entry[] Get(out int count)
        {
            if (_seenStamp != Transform.StampCounter || _seenMesh != Mesh.GlobalVersion || _seenStructure != StructureVersion)
            {
                _count = 0;
                foreach (Collider c in Collider.All)
                {
                    if (c.Accepts(-1, QueryTriggerInteraction.Collide) && c.GetCache() is TriangleCache cache)
                    {
                        if (_count == _entries.Length)
                        {
                            Array.Resize(ref _entries, _count * 2);
                        }
                        _entries[_count++] = new Entry { Collider = c, Cache = cache, LayerBit = 1 << c.gameObject.layer, IsTrigger = c.isTrigger };
                    }
                }
                _seenStamp = Transform.StampCounter;
                _seenMesh = Mesh.GlobalVersion;
                _seenStructure = StructureVersion;
            }
            count = _count;
            return _entries;
        }
    }

    // Component-wise min/max for the engine's own bounds work.
    internal static class VectorOps
    {
        public static Vector3 Min(Vector3 a, Vector3 b)
        {
            return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        }

        public static Vector3 Max(Vector3 a, Vector3 b)
        {
            return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        }
    }

    // World-space triangles of one collider, bucketed by XZ cell so a query touches only nearby triangles.
    internal sealed class TriangleCache
    {
        private const float CellSize = 2f;
        private const int MaxCells = 256;
        private static int _queryStamp;

        public readonly object Mesh;
        public readonly int MeshVersion;
        public readonly long Stamp;
        public readonly Vector3 Min, Max;
        public readonly Vector3[] Vertices;
        public readonly int[] Triangles;
        private readonly float _cellX, _cellZ;
        private readonly int _nx, _nz;
        private readonly int[] _cellStart;
        private readonly int[] _cellTris;
        private readonly int[] _marks;

        public TriangleCache(Mesh mesh, Matrix4x4 localToWorld, long stamp)
        {
            Mesh = mesh;
            MeshVersion = mesh.Version;
            Stamp = stamp;
            Vector3[] local = mesh.VerticesNoCopy;
            Vertices = new Vector3[local.Length];
            var tris = new List<int>();
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                if (mesh.TopologyOf(s) == MeshTopology.Triangles)
                {
                    tris.AddRange(mesh.IndicesNoCopy(s));
                }
            }
            Triangles = tris.ToArray();
            _marks = new int[Triangles.Length / 3];
            if (local.Length == 0)
            {
                Min = Max = localToWorld.MultiplyPoint3x4(Vector3.zero);
                _nx = _nz = 1;
                _cellX = _cellZ = CellSize;
                _cellStart = new int[2];
                _cellTris = new int[0];
                return;
            }
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
            for (int i = 0; i < local.Length; i++)
            {
                Vector3 w = localToWorld.MultiplyPoint3x4(local[i]);
                Vertices[i] = w;
                min = VectorOps.Min(min, w);
                max = VectorOps.Max(max, w);
            }
            Min = min;
            Max = max;
            _nx = Mathf.Clamp(Mathf.CeilToInt((max.x - min.x) / CellSize), 1, MaxCells);
            _nz = Mathf.Clamp(Mathf.CeilToInt((max.z - min.z) / CellSize), 1, MaxCells);
            _cellX = Mathf.Max((max.x - min.x) / _nx, 1e-4f);
            _cellZ = Mathf.Max((max.z - min.z) / _nz, 1e-4f);
            _cellStart = new int[_nx * _nz + 1];
            int triCount = Triangles.Length / 3;
            for (int pass = 0; pass < 2; pass++)
            {
                int[] fill = pass == 1 ? (int[])_cellStart.Clone() : null;
                for (int t = 0; t < triCount; t++)
                {
                    Vector3 a = Vertices[Triangles[t * 3]], b = Vertices[Triangles[t * 3 + 1]], c = Vertices[Triangles[t * 3 + 2]];
                    CellRange(Mathf.Min(a.x, Mathf.Min(b.x, c.x)), Mathf.Max(a.x, Mathf.Max(b.x, c.x)),
                        Mathf.Min(a.z, Mathf.Min(b.z, c.z)), Mathf.Max(a.z, Mathf.Max(b.z, c.z)), out int x0, out int x1, out int z0, out int z1);
                    for (int z = z0; z <= z1; z++)
                    {
                        for (int x = x0; x <= x1; x++)
                        {
                            if (pass == 0)
                            {
                                _cellStart[z * _nx + x + 1]++;
                            }
                            else
                            {
                                _cellTris[fill[z * _nx + x]++] = t;
                            }
                        }
                    }
                }
                if (pass == 0)
                {
                    for (int i = 1; i < _cellStart.Length; i++)
                    {
                        _cellStart[i] += _cellStart[i - 1];
                    }
                    _cellTris = new int[_cellStart[_cellStart.Length - 1]];
                }
            }
        }

        private void CellRange(float minX, float maxX, float minZ, float maxZ, out int x0, out int x1, out int z0, out int z1)
        {
            x0 = Mathf.Clamp((int)Math.Floor((minX - Min.x) / _cellX), 0, _nx - 1);
            x1 = Mathf.Clamp((int)Math.Floor((maxX - Min.x) / _cellX), 0, _nx - 1);
            z0 = Mathf.Clamp((int)Math.Floor((minZ - Min.z) / _cellZ), 0, _nz - 1);
            z1 = Mathf.Clamp((int)Math.Floor((maxZ - Min.z) / _cellZ), 0, _nz - 1);
        }

        // Each triangle listed in the XZ cells that the rectangle overlaps, once.
        private IEnumerable<int> TrianglesIn(float minX, float maxX, float minZ, float maxZ)
        {
            int stamp = ++_queryStamp;
            CellRange(minX, maxX, minZ, maxZ, out int x0, out int x1, out int z0, out int z1);
            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    int cell = z * _nx + x;
                    for (int i = _cellStart[cell]; i < _cellStart[cell + 1]; i++)
                    {
                        int t = _cellTris[i];
                        if (_marks[t] == stamp)
                        {
                            continue;
                        }
                        _marks[t] = stamp;
                        yield return t;
                    }
                }
            }
        }

        public int TriangleCount => Triangles.Length / 3;

        public bool Raycast(Vector3 o, Vector3 d, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!ClipToBox(o, d, 1e-3f, ref maxDistance, out float tEnter))
            {
                return false;
            }
            int stamp = ++_queryStamp;
            float best = maxDistance;
            int bestTri = -1;
            // Walk the XZ cells the ray crosses, nearest first.
            Vector3 p = o + d * tEnter;
            int cx = Mathf.Clamp((int)Math.Floor((p.x - Min.x) / _cellX), 0, _nx - 1);
            int cz = Mathf.Clamp((int)Math.Floor((p.z - Min.z) / _cellZ), 0, _nz - 1);
            int stepX = d.x > 0 ? 1 : -1, stepZ = d.z > 0 ? 1 : -1;
            float nextX = Math.Abs(d.x) < 1e-9f ? float.PositiveInfinity : (Min.x + (cx + (stepX > 0 ? 1 : 0)) * _cellX - o.x) / d.x;
            float nextZ = Math.Abs(d.z) < 1e-9f ? float.PositiveInfinity : (Min.z + (cz + (stepZ > 0 ? 1 : 0)) * _cellZ - o.z) / d.z;
            float deltaX = Math.Abs(d.x) < 1e-9f ? float.PositiveInfinity : _cellX / Math.Abs(d.x);
            float deltaZ = Math.Abs(d.z) < 1e-9f ? float.PositiveInfinity : _cellZ / Math.Abs(d.z);
            while (true)
            {
                int cell = cz * _nx + cx;
                for (int i = _cellStart[cell]; i < _cellStart[cell + 1]; i++)
                {
                    int t = _cellTris[i];
                    if (_marks[t] == stamp)
                    {
                        continue;
                    }
                    _marks[t] = stamp;
                    if (RayTriangle(o, d, t, best, out float dist))
                    {
                        best = dist;
                        bestTri = t;
                    }
                }
                float exit = Math.Min(nextX, nextZ);
                if (exit > best || exit > maxDistance)
                {
                    break;
                }
                if (nextX < nextZ)
                {
                    cx += stepX;
                    nextX += deltaX;
                }
                else
                {
                    cz += stepZ;
                    nextZ += deltaZ;
                }
                if (cx < 0 || cx >= _nx || cz < 0 || cz >= _nz)
                {
                    break;
                }
            }
            if (bestTri < 0)
            {
                return false;
            }
            Vector3 n = FaceNormal(bestTri);
            hit.point = o + d * best;
            hit.normal = Vector3.Dot(n, d) > 0f ? -n : n;
            hit.distance = best;
            hit.triangleIndex = bestTri;
            return true;
        }

        private bool ClipToBox(Vector3 o, Vector3 d, float pad, ref float maxDistance, out float tEnter)
        {
            tEnter = 0f;
            float t0 = 0f, t1 = maxDistance;
            return Slab(o.x, d.x, Min.x - pad, Max.x + pad, ref t0, ref t1) && Slab(o.z, d.z, Min.z - pad, Max.z + pad, ref t0, ref t1)
                && Slab(o.y, d.y, Min.y - pad, Max.y + pad, ref t0, ref t1) && (tEnter = t0) >= 0f;
        }

        private static bool Slab(float origin, float dir, float lo, float hi, ref float t0, ref float t1)
        {
            if (Math.Abs(dir) < 1e-12f)
            {
                return origin >= lo && origin <= hi;
            }
            float a = (lo - origin) / dir, b = (hi - origin) / dir;
            if (a > b)
            {
                (a, b) = (b, a);
            }
            t0 = Math.Max(t0, a);
            t1 = Math.Min(t1, b);
            return t0 <= t1;
        }

        internal Vector3 FaceNormal(int t)
        {
            Vector3 a = Vertices[Triangles[t * 3]], b = Vertices[Triangles[t * 3 + 1]], c = Vertices[Triangles[t * 3 + 2]];
            return Vector3.Cross(b - a, c - a).normalized;
        }

        // Moller-Trumbore; det > 0 means the ray meets the front face.
        private bool RayTriangle(Vector3 o, Vector3 d, int t, float maxDistance, out float dist)
        {
            // Scalar math: this runs for every candidate triangle of every ray.
            dist = 0f;
            Vector3 a = Vertices[Triangles[t * 3]], b = Vertices[Triangles[t * 3 + 1]], c = Vertices[Triangles[t * 3 + 2]];
            float e1x = b.x - a.x, e1y = b.y - a.y, e1z = b.z - a.z;
            float e2x = c.x - a.x, e2y = c.y - a.y, e2z = c.z - a.z;
            float px = d.y * e2z - d.z * e2y, py = d.z * e2x - d.x * e2z, pz = d.x * e2y - d.y * e2x;
            float det = e1x * px + e1y * py + e1z * pz;
            if (Physics.queriesHitBackfaces ? Math.Abs(det) < 1e-12f : det < 1e-12f)
            {
                return false;
            }
            float inv = 1f / det;
            float tx = o.x - a.x, ty = o.y - a.y, tz = o.z - a.z;
            float u = (tx * px + ty * py + tz * pz) * inv;
            if (u < 0f || u > 1f)
            {
                return false;
            }
            float qx = ty * e1z - tz * e1y, qy = tz * e1x - tx * e1z, qz = tx * e1y - ty * e1x;
            float v = (d.x * qx + d.y * qy + d.z * qz) * inv;
            if (v < 0f || u + v > 1f)
            {
                return false;
            }
            dist = (e2x * qx + e2y * qy + e2z * qz) * inv;
            return dist >= 0f && dist <= maxDistance;
        }

        public bool TouchesSphere(Vector3 center, float radius)
        {
            Vector3 r = new Vector3(radius, radius, radius);
            if (!Overlaps(center - r, center + r))
            {
                return false;
            }
            foreach (int t in TrianglesIn(center.x - radius, center.x + radius, center.z - radius, center.z + radius))
            {
                if ((ClosestPoint(center, t) - center).sqrMagnitude <= radius * radius)
                {
                    return true;
                }
            }
            return false;
        }

        private bool Overlaps(Vector3 min, Vector3 max)
        {
            return min.x <= Max.x && max.x >= Min.x && min.y <= Max.y && max.y >= Min.y && min.z <= Max.z && max.z >= Min.z;
        }

        // Sweeps a sphere along the ray; triangles the sphere already touches at the start are skipped, as in Unity.
        public bool SphereCast(Vector3 o, float radius, Vector3 d, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 end = o + d * (float.IsInfinity(maxDistance) ? 1e5f : maxDistance);
            Vector3 r = new Vector3(radius, radius, radius);
            Vector3 sweepMin = VectorOps.Min(o, end) - r, sweepMax = VectorOps.Max(o, end) + r;
            if (!Overlaps(sweepMin, sweepMax))
            {
                return false;
            }
            float best = maxDistance;
            bool found = false;
            foreach (int t in TrianglesIn(sweepMin.x, sweepMax.x, sweepMin.z, sweepMax.z))
            {
                // Only triangles within reach of the start are skipped, so a sphere that starts
                // wholly inside a box or capsule sweeps on and hits an inner face; Unity leaves
                // out every collider the sphere already overlaps at the start.
                if ((ClosestPoint(o, t) - o).sqrMagnitude <= radius * radius)
                {
                    continue;
                }
                if (SweepTriangle(o, radius, d, t, best, out float dist, out Vector3 contact, out Vector3 normal))
                {
                    best = dist;
                    found = true;
                    hit.point = contact;
                    hit.normal = normal;
                    hit.distance = dist;
                    hit.triangleIndex = t;
                }
            }
            return found;
        }

        private bool SweepTriangle(Vector3 o, float radius, Vector3 d, int t, float maxDistance, out float best, out Vector3 contact, out Vector3 normal)
        {
            Vector3 a = Vertices[Triangles[t * 3]], b = Vertices[Triangles[t * 3 + 1]], c = Vertices[Triangles[t * 3 + 2]];
            best = maxDistance;
            contact = normal = Vector3.zero;
            bool found = false;
            Vector3 n = Vector3.Cross(b - a, c - a).normalized;
            float side = Vector3.Dot(o - a, n);
            if (side < 0f)
            {
                n = -n;
                side = -side;
            }
            float approach = Vector3.Dot(d, n);
            if (approach < -1e-9f)
            {
                float tf = (side - radius) / -approach;
                Vector3 p = o + d * tf - n * radius;
                if (tf >= 0f && tf <= best && (ClosestPoint(p, t) - p).sqrMagnitude < 1e-6f)
                {
                    best = tf;
                    contact = p;
                    normal = n;
                    found = true;
                }
            }
            Vector3[] corners = { a, b, c };
            for (int i = 0; i < 3; i++)
            {
                Vector3 p = corners[i], q = corners[(i + 1) % 3];
                Vector3 e = q - p, m = o - p;
                float ee = Vector3.Dot(e, e), md = Vector3.Dot(m, e), nd = Vector3.Dot(d, e);
                float qa = ee - nd * nd, qb = ee * Vector3.Dot(m, d) - nd * md, qc = ee * (Vector3.Dot(m, m) - radius * radius) - md * md;
                float disc = qb * qb - qa * qc;
                if (qa > 1e-9f && disc >= 0f)
                {
                    float te = (-qb - Mathf.Sqrt(disc)) / qa;
                    float s = (md + te * nd) / ee;
                    if (te >= 0f && te <= best && s >= 0f && s <= 1f)
                    {
                        best = te;
                        contact = p + e * s;
                        normal = (o + d * te - contact).normalized;
                        found = true;
                    }
                }
                Vector3 mv = o - p;
                float vb = Vector3.Dot(mv, d), vc = Vector3.Dot(mv, mv) - radius * radius, vdisc = vb * vb - vc;
                if (vdisc >= 0f)
                {
                    float tv = -vb - Mathf.Sqrt(vdisc);
                    if (tv >= 0f && tv <= best)
                    {
                        best = tv;
                        contact = p;
                        normal = (o + d * tv - p).normalized;
                        found = true;
                    }
                }
            }
            return found;
        }

        // Closest point on a triangle (Ericson, Real-Time Collision Detection 5.1.5).
        private Vector3 ClosestPoint(Vector3 p, int t)
        {
            Vector3 a = Vertices[Triangles[t * 3]], b = Vertices[Triangles[t * 3 + 1]], c = Vertices[Triangles[t * 3 + 2]];
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f)
            {
                return a;
            }
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3)
            {
                return b;
            }
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f)
            {
                return a + ab * (d1 / (d1 - d3));
            }
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6)
            {
                return c;
            }
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f)
            {
                return a + ac * (d2 / (d2 - d6));
            }
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
            {
                return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
            }
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }
}

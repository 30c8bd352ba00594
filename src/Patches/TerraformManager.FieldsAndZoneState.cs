/*
 * Holds the per-chunk state fields of TerraformManager, helper types that sort chunk triangles
 * into submeshes and cut water meshes along world-space rectangles, and the wiring between chunks
 * and networked voxel zones. Chunk state flows from a ZoneState into the local dictionaries
 * through ResetToZoneState and back out through CaptureZoneState. Local edits go through ZoneFor:
 * the owning peer marks the zone dirty, other peers send the edit, and the TryApplyRemote methods
 * apply received edits to built chunks. On the server, TryImportSidecar turns the separate
 * persistence file into detached zones, and OnWorldSaveStarted retires that file at the next save.
 */
using System.Collections.Generic;
using HarmonyLib;
using Terraform.Network;
using Terraform.Persistence;
using Terraform.Voxel.Core;
using Terraform.Water;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace Terraform.Patches;

/// <summary>
/// A rectangle of cells with inclusive bounds, clamped to 0–63 on each axis.
/// </summary>
public readonly struct CellRect
{
    public readonly int MinX;
    public readonly int MaxX;
    public readonly int MinZ;
    public readonly int MaxZ;

    /// <summary>
    /// Clamping only raises a minimum to 0 and lowers a maximum to 63. A rectangle lying wholly
    /// outside the range therefore comes out empty instead of squeezed: new CellRect(70, 80, 0, 5)
    /// gives MinX 70 and MaxX 63, so IsEmpty is true.
    /// </summary>
    public CellRect(int minX, int maxX, int minZ, int maxZ)
    {
        MinX = Mathf.Max(0, minX);
        MaxX = Mathf.Min(63, maxX);
        MinZ = Mathf.Max(0, minZ);
        MaxZ = Mathf.Min(63, maxZ);
    }

    /// <summary>
    /// Bounds are inclusive, so MinX == MaxX is a strip one cell wide, not an empty rectangle.
    /// </summary>
    public bool IsEmpty => MinX > MaxX || MinZ > MaxZ;
    public static CellRect Whole =>
        new(0, 63, 0, 63);
}

public partial class TerraformManager : MonoBehaviour
{
    /// <summary>
    /// Dig records per chunk key. ResetToZoneState stores the ZoneState's own list here, so both
    /// refer to the same list object.
    /// </summary>
    private readonly Dictionary<long, List<DigRecord>> _chunkDigHistory = new();
    private readonly Dictionary<int, long> _pendingBuildHash = new();
    private readonly Dictionary<int, float> _pendingBuildSince = new();
    private readonly HashSet<MeshCollider> _ignoredHmCols = new();
    private readonly RaycastHit[] _ceilingHits = new RaycastHit[16];
    private Vector3 _placementSurfaceNormal = Vector3.up;
    /// <summary>
    /// Underground paint per chunk key. It is set from ZoneState.UndergroundPaved and read back by
    /// CaptureZoneState, where a missing entry becomes null.
    /// </summary>
    private readonly Dictionary<long, Dictionary<int, byte>> _undergroundPaved = new();
    private readonly Color32[] _maskPixels = new Color32[4225];
    private readonly Color32[] _undergroundBasePixels =
        new Color32[4225];
    private readonly HashSet<long> _craterCells = new();
    private readonly HashSet<int> _lodSeen = new();
    private readonly List<long> _craterChanges = new();
    private readonly Dictionary<Vector3Int, List<NavMeshLinkInstance>> _rimLinks = new();
    private readonly Dictionary<Vector2Int, float> _holeSurfaceY = new();
    private readonly HashSet<long> _floodedSamples = new();
    private readonly HashSet<int> _floodChangedZones = new();
    private readonly Dictionary<long, PlaneSample> _foreignSamples = new();
    private readonly HashSet<long> _floodVisited = new();
    private readonly List<long> _floodComponent = new();
    private readonly Queue<long> _floodQueue = new();
    private readonly PlaneSample[] _planeGrid =
        new PlaneSample[16641];
    private readonly bool[] _planeWet = new bool[16641];
    private readonly WaterStreamSolver _streamSolver = new();
    private readonly List<Vector3> _leakOpenings = new();
    private readonly Dictionary<int, List<Vector3>> _chunkLeakOpenings = new();
    private readonly Dictionary<long, GameObject> _leakTopVfx = new();
    private readonly Dictionary<long, GameObject> _landingAnchors = new();
    private readonly Dictionary<long, ParticleSystem> _fallEmitters = new();
    private readonly HashSet<long> _aliveFallKeys = new();
    private readonly List<WaterStreamFall> _audibleFalls = new();
    private readonly HashSet<long> _firedSplashKeys = new();
    private readonly HashSet<long> _aliveVfxKeys = new();
    private readonly List<long> _staleVfxKeys = new();
    private readonly List<GameObject> _leakDebugMarkers = new();
    private readonly List<Material> _leakDebugMats = new();

    /// <summary>
    /// Paint-only settings using the Dirt type; every other TerrainOp.Settings field keeps its
    /// default.
    /// </summary>
    private static readonly TerrainOp.Settings DirtPaintSettings = new()
    {
        m_paintType = TerrainModifier.PaintType.Dirt,
    };

    private static readonly object[] PaintClearedArgs = new object[3];
    private static readonly object[] SaveArgs = { false };

    /// <summary>
    /// A Harmony field reference to Heightmap's private m_renderMesh, so the render mesh can be
    /// reached without a reflection lookup on each access.
    /// </summary>
    private static readonly AccessTools.FieldRef<Heightmap, Mesh> HeightmapRenderMesh =
        AccessTools.FieldRefAccess<Heightmap, Mesh>("m_renderMesh");

    private static readonly Vector3[] s_heightmapNormals = new Vector3[4225];
    /// <summary>
    /// Shader property IDs are looked up once, because Shader.PropertyToID returns the same ID for
    /// the same name.
    /// </summary>
    private static readonly int ClearedMaskTexId = Shader.PropertyToID("_ClearedMaskTex");
    private static readonly int WaterLevelId = Shader.PropertyToID("_WaterLevel");
    /// <summary>
    /// Nine slots, matching the nine RimLinkResult values.
    /// </summary>
    private static readonly int[] RimLinkResultCounts = new int[9];

    /// <summary>
    /// The four axis-aligned neighbour offsets, in the order +X, -X, +Z, -Z.
    /// </summary>
    private static readonly Vector2Int[] RimNeighbours =
    {
        new(1, 0),
        new(-1, 0),
        new(0, 1),
        new(0, -1),
    };

    private static readonly HashSet<(int, int)> NoDryCells = new();

    public struct TerrainOpVoxelPass
    {
        public bool Level;
        public bool Smooth;
        public Vector3 Target;
        public Vector3 SurfaceNormal;

        /// <summary>
        /// True when the pass has to level or smooth.
        /// </summary>
        public bool Any => Level || Smooth;
    }

    /// <summary>
    /// Sends each triangle of a chunk mesh to one index list: Surface, WaterShaded, Underground, or
    /// a per-band list created on first use for painted bands. ApplyTo then writes all the lists
    /// into the mesh as submeshes.
    /// </summary>
    private sealed class SubmeshSorter
    {
        private readonly ChunkRenderData _data;
        private readonly float _localWaterY;
        public readonly List<int> Surface;
        public readonly List<int> WaterShaded;
        public readonly List<int> Underground;
        public readonly bool[] PaintedBands;
        private readonly List<int>[] _bandIndices = new List<int>[PaintBandCount];

        public SubmeshSorter(ChunkRenderData data, bool[] paintedBands, int capacity)
        {
            _data = data;
            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : NavSeaLevel;
            // Converts the water level into the mesh's local space. With water at 30 and the mesh
            // object at y 25, the local water Y is 5. NavSeaLevel is used when ZoneSystem.instance
            // is null.
            _localWaterY = waterLevel - data.MeshObject.transform.position.y;
            PaintedBands = paintedBands;
            Surface = new List<int>(capacity);
            WaterShaded = new List<int>();
            Underground = new List<int>(capacity);
        }

        public IEnumerable<List<int>> SurfaceLists()
        {
            yield return Surface;
            yield return WaterShaded;
        }

        /// <summary>
        /// Sums the index counts of Underground and every created band list, then divides by three
        /// to get triangles.
        /// </summary>
        public int UndergroundTriangleCount
        {
            get
            {
                int indexCount = Underground.Count;
                foreach (List<int> band in _bandIndices)
                {
                    indexCount += band?.Count ?? 0;
                }

                return indexCount / 3;
            }
        }

        public bool IsEmpty => Surface.Count == 0 && WaterShaded.Count == 0 && UndergroundTriangleCount == 0;

        public IEnumerable<List<int>> UndergroundLists()
        {
            yield return Underground;
            foreach (List<int> band in _bandIndices)
            {
                if (band != null)
                {
                    yield return band;
                }
            }
        }

        /// <summary>
        /// A triangle counts as surface when its centroid is above the native surface minus one
        /// unit, or when nothing solid lies half a unit out along its normal. Otherwise it is
        /// underground: it goes to its band's list if that band is painted, or else to Underground.
        /// PaintedBands must cover every index that PaintBandOf can return.
        /// </summary>
        public List<int> For(Vector3 localCentroid, float localMinY, Vector3 normal)
        {
            if (localCentroid.y > NativeSurfaceLocalY(_data, localCentroid) - 1f)
            {
                return SurfaceFor(localCentroid, localMinY);
            }

            if (!HasSolidAbove(_data, localCentroid + normal * 0.5f))
            {
                return SurfaceFor(localCentroid, localMinY);
            }

            int band = PaintBandOf(localCentroid.y);
            if (!PaintedBands[band])
            {
                return Underground;
            }

            // Band lists are created only on first use, so bands that receive no triangles add no
            // submesh in ApplyTo.
            return _bandIndices[band] ??= new List<int>();
        }

        private List<int> SurfaceFor(Vector3 localCentroid, float localMinY)
        {
            // Triangles whose lowest point is below water level and that are not under the water
            // plane go to Surface. All others go to WaterShaded, including any that lie entirely
            // at or above water level.
            if (localMinY < _localWaterY && !IsUnderWaterPlane(_data, localCentroid))
            {
                return Surface;
            }

            return WaterShaded;
        }

        /// <summary>
        /// Band submeshes start at FirstPaintBandSubmesh in ascending band order, and
        /// SubmeshPaintBands records, by position, which band each one holds.
        /// </summary>
        public void ApplyTo(ChunkRenderData data)
        {
            data.SubmeshPaintBands.Clear();
            for (int band = 0; band < PaintBandCount; band++)
            {
                if (_bandIndices[band] != null)
                {
                    data.SubmeshPaintBands.Add(band);
                }
            }

            Mesh mesh = data.Mesh;
            // The submesh count is set from the refreshed band list before any SetTriangles call,
            // so every submesh index written below exists.
            mesh.subMeshCount = FirstPaintBandSubmesh + data.SubmeshPaintBands.Count;
            // SetTriangles is called with calculateBounds false, so the mesh bounds are not
            // recomputed here.
            mesh.SetTriangles(Surface, SurfaceSubmesh, false);
            mesh.SetTriangles(Underground, UndergroundSubmesh, false);
            mesh.SetTriangles(WaterShaded, WaterShadedSubmesh, false);
            for (int i = 0; i < data.SubmeshPaintBands.Count; i++)
            {
                mesh.SetTriangles(_bandIndices[data.SubmeshPaintBands[i]], FirstPaintBandSubmesh + i, false);
            }
        }
    }

    /// <summary>
    /// Rebuilds a water mesh in which each chosen triangle is either kept whole or replaced by its
    /// part inside a world-space XZ rectangle. Each such piece adds interpolated vertices.
    /// </summary>
    private sealed class WaterSurfaceCutter
    {
        private const float MinPieceArea = 0.0001f;

        private readonly Vector3[] _srcVerts;
        private readonly Vector3[] _srcNormals;
        private readonly Vector4[] _srcTangents;
        private readonly Vector2[] _srcUv;
        private readonly Vector2[] _srcUv2;
        private readonly Color[] _srcColors;
        private readonly Vector3[] _worldVerts;
        private readonly List<Vector3> _verts;
        private readonly List<Vector3> _normals;
        private readonly List<Vector4> _tangents;
        private readonly List<Vector2> _uv;
        private readonly List<Vector2> _uv2;
        private readonly List<Color> _colors;
        private int _ia;
        private int _ib;
        private int _ic;
        private readonly List<int> _indices = new();
        private readonly List<Vector3> _poly = new(8);
        private readonly List<Vector3> _scratch = new(8);

        public int TriangleCount => _indices.Count / 3;

        /// <summary>
        /// World positions are computed once, up front, for clipping. The working vertex and
        /// attribute lists start as copies of the source, so original indices passed to Keep stay
        /// valid.
        /// </summary>
        public WaterSurfaceCutter(Mesh original, Transform waterT)
        {
            _srcVerts = original.vertices;
            _srcNormals = original.normals;
            _srcTangents = original.tangents;
            _srcUv = original.uv;
            _srcUv2 = original.uv2;
            _srcColors = original.colors;
            _worldVerts = new Vector3[_srcVerts.Length];
            for (int i = 0; i < _srcVerts.Length; i++)
            {
                _worldVerts[i] = waterT.TransformPoint(_srcVerts[i]);
            }

            _verts = new List<Vector3>(_srcVerts);
            _normals = new List<Vector3>(_srcNormals);
            _tangents = new List<Vector4>(_srcTangents);
            _uv = new List<Vector2>(_srcUv);
            _uv2 = new List<Vector2>(_srcUv2);
            _colors = new List<Color>(_srcColors);
        }

        public Vector3 WorldVertex(int index)
        {
            return _worldVerts[index];
        }

        public void Keep(int ia, int ib, int ic)
        {
            _indices.Add(ia);
            _indices.Add(ib);
            _indices.Add(ic);
        }

        public void BeginTriangle(int ia, int ib, int ic)
        {
            _ia = ia;
            _ib = ib;
            _ic = ic;
        }

        /// <summary>
        /// Clips the triangle set by BeginTriangle, which must be called first, against the
        /// rectangle minX..maxX by minZ..maxZ. The polygon is held as barycentric weights starting
        /// at the three corners, and each ClipAxis call cuts along one side. Pieces with fewer than
        /// three points, or with less than MinPieceArea of area, are dropped. The rest are
        /// fan-triangulated from the first point, so an n-point polygon gives n - 2 triangles.
        /// </summary>
        public void AddPieceInside(float minX, float minZ, float maxX, float maxZ)
        {
            _poly.Clear();
            _poly.Add(new Vector3(1f, 0f, 0f));
            _poly.Add(new Vector3(0f, 1f, 0f));
            _poly.Add(new Vector3(0f, 0f, 1f));
            ClipAxis(0, minX, 1f);
            ClipAxis(0, maxX, -1f);
            ClipAxis(2, minZ, 1f);
            ClipAxis(2, maxZ, -1f);
            if (_poly.Count < 3 || PolygonArea() < MinPieceArea)
            {
                return;
            }

            int first = AddInterpolated(_poly[0]);
            int previous = AddInterpolated(_poly[1]);
            for (int i = 2; i < _poly.Count; i++)
            {
                int current = AddInterpolated(_poly[i]);
                Keep(first, previous, current);
                previous = current;
            }
        }

        public void ApplyTo(Mesh mesh, Bounds bounds)
        {
            mesh.Clear();
            // 32-bit indices are used once the vertex count passes the 16-bit limit of 65535.
            mesh.indexFormat = _verts.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(_verts);
            // Each attribute is set only when its list matches the vertex count. If the source
            // mesh has no normals, AddInterpolated adds none, the list stays empty and the
            // attribute is skipped.
            if (_normals.Count == _verts.Count)
            {
                mesh.SetNormals(_normals);
            }

            if (_tangents.Count == _verts.Count)
            {
                mesh.SetTangents(_tangents);
            }

            if (_uv.Count == _verts.Count)
            {
                mesh.SetUVs(0, _uv);
            }

            if (_uv2.Count == _verts.Count)
            {
                mesh.SetUVs(1, _uv2);
            }

            if (_colors.Count == _verts.Count)
            {
                mesh.SetColors(_colors);
            }

            mesh.SetIndices(_indices, MeshTopology.Triangles, 0, true, 0);
            // Bounds are set last, replacing those that SetIndices computed, so the mesh keeps the
            // bounds the caller passed in.
            mesh.bounds = bounds;
        }

        /// <summary>
        /// Clips the polygon against one plane. A keepSign of 1 keeps points whose world coordinate
        /// is at least bound; -1 keeps those at most bound. When an edge crosses the plane, the
        /// crossing point is interpolated at currentSide / (currentSide - nextSide); with sides 2
        /// and -1 that is 2/3 of the way toward next.
        /// </summary>
        private void ClipAxis(int axis, float bound, float keepSign)
        {
            _scratch.Clear();
            int count = _poly.Count;
            for (int i = 0; i < count; i++)
            {
                Vector3 current = _poly[i];
                Vector3 next = _poly[(i + 1) % count];
                float currentSide = keepSign * (WorldCoord(current, axis) - bound);
                float nextSide = keepSign * (WorldCoord(next, axis) - bound);
                if (currentSide >= 0f)
                {
                    _scratch.Add(current);
                }

                if ((currentSide >= 0f) != (nextSide >= 0f))
                {
                    _scratch.Add(Vector3.Lerp(current, next, currentSide / (currentSide - nextSide)));
                }
            }

            _poly.Clear();
            _poly.AddRange(_scratch);
        }

        /// <summary>
        /// Turns barycentric weights into one world coordinate of the current triangle, where axis
        /// 0 is X and axis 2 is Z.
        /// </summary>
        private float WorldCoord(Vector3 bary, int axis)
        {
            return _worldVerts[_ia][axis] * bary.x
                   + _worldVerts[_ib][axis] * bary.y
                   + _worldVerts[_ic][axis] * bary.z;
        }

        /// <summary>
        /// Shoelace area in world XZ. For the triangle (0,0), (1,0), (0,1) the sum is 1, giving an
        /// area of 0.5.
        /// </summary>
        private float PolygonArea()
        {
            float twiceArea = 0f;
            for (int i = 0; i < _poly.Count; i++)
            {
                Vector3 current = _poly[i];
                Vector3 next = _poly[(i + 1) % _poly.Count];
                twiceArea += WorldCoord(current, 0) * WorldCoord(next, 2)
                             - WorldCoord(next, 0) * WorldCoord(current, 2);
            }

            return Mathf.Abs(twiceArea) * 0.5f;
        }

        private int AddInterpolated(Vector3 bary)
        {
            _verts.Add(Blend(_srcVerts[_ia], _srcVerts[_ib], _srcVerts[_ic], bary));
            if (_srcNormals.Length != 0)
            {
                // Blended normals are renormalized, because a weighted sum of unit vectors can be
                // shorter than unit length.
                _normals.Add(Blend(_srcNormals[_ia], _srcNormals[_ib], _srcNormals[_ic], bary).normalized);
            }

            if (_srcTangents.Length != 0)
            {
                // The tangent's xyz is blended, but w is copied from the first corner, since
                // blending would move w off the ±1 values Unity uses for handedness.
                Vector4 tangent = _srcTangents[_ia] * bary.x
                                  + _srcTangents[_ib] * bary.y
                                  + _srcTangents[_ic] * bary.z;
                _tangents.Add(new Vector4(tangent.x, tangent.y, tangent.z, _srcTangents[_ia].w));
            }

            if (_srcUv.Length != 0)
            {
                _uv.Add(_srcUv[_ia] * bary.x + _srcUv[_ib] * bary.y + _srcUv[_ic] * bary.z);
            }

            if (_srcUv2.Length != 0)
            {
                _uv2.Add(_srcUv2[_ia] * bary.x + _srcUv2[_ib] * bary.y + _srcUv2[_ic] * bary.z);
            }

            if (_srcColors.Length != 0)
            {
                _colors.Add(_srcColors[_ia] * bary.x + _srcColors[_ib] * bary.y + _srcColors[_ic] * bary.z);
            }

            return _verts.Count - 1;
        }

        private static Vector3 Blend(Vector3 a, Vector3 b, Vector3 c, Vector3 bary)
        {
            return a * bary.x + b * bary.y + c * bary.z;
        }
    }

    private struct MeshStats
    {
        public int DroppedDegenerate;
        public int OpenEdges;
        public int Analytic;
        public bool NormalsFromRenderMesh;
    }

    /// <summary>
    /// One byte per sample. Solid is 0, so a newly allocated grid reads as Solid.
    /// </summary>
    private enum PlaneSample : byte
    {
        Solid = 0,
        Lake = 1,
        Dug = 2,
    }

    private enum RimLinkResult
    {
        Added = 0,
        NoTop = 1,
        TopSnapY = 2,
        NoFloor = 3,
        NoBottom = 4,
        BottomSnapY = 5,
        Shallow = 6,
        Blocked = 7,
        Invalid = 8,
    }

    // --- Voxel authority wiring ----------------------------------------------

    private void ResetToZoneState(ChunkRenderData data, ZoneState state, VoxelZone zone)
    {
        // The chunk's dig history, underground paint and window are reset from the zone before any
        // voxel data is touched. The history then holds the same list object as state.Digs.
        _chunkDigHistory[data.ChunkKey] = state.Digs;
        SetUndergroundPaint(data.ChunkKey, state.UndergroundPaved);
        PlaceChunkWindow(data, WindowOf(state, data));
        // Chunk dig state is reset before either branch runs, so altered voxels and replayed digs
        // both start from a reset chunk.
        ResetChunkDigState(data);
        // Without replay, the stored altered voxels are applied directly and the zone is not
        // marked dirty. With replay, each dig is carved again in record order, and only then is
        // the zone marked dirty.
        if (!state.NeedsReplay)
        {
            state.ApplyAltered(data.Chunk);
            return;
        }

        foreach (DigRecord record in state.Digs)
        {
            CarveCrater(data, record);
        }

        zone.MarkDirty();
        DebugLog(
            $"[net] replayed {state.Digs.Count} digs for zone {data.ChunkKey}"
        );
    }

    /// <summary>
    /// Returns null when no chunk has the key. The chunk is allocated first, so EncodeAltered runs
    /// on an allocated chunk. A chunk with no digs gets an empty list, while missing underground
    /// paint stays null; Digs shares its list with _chunkDigHistory.
    /// </summary>
    public ZoneState CaptureZoneState(long chunkKey)
    {
        ChunkRenderData data = FindChunk(chunkKey);
        if (data == null)
        {
            return null;
        }

        EnsureChunkAllocated(data);
        _chunkDigHistory.TryGetValue(chunkKey, out List<DigRecord> digs);
        _undergroundPaved.TryGetValue(chunkKey, out Dictionary<int, byte> paved);

        return new ZoneState
        {
            TerrainHeight = data.TerrainHeight,
            Digs = digs ?? new List<DigRecord>(),
            UndergroundPaved = paved,
            Altered = ZoneState.EncodeAltered(data.Chunk),
        };
    }

    /// <summary>
    /// Reuses the zone registered for this chunk key, or else creates one at the chunk's zone
    /// centre. Returns null when creation fails or the new zone is not valid, and callers then drop
    /// the edit.
    /// </summary>
    private VoxelZone ZoneFor(ChunkRenderData data)
    {
        if (VoxelZone.TryGet(data.ChunkKey, out VoxelZone existing))
        {
            return existing;
        }

        VoxelZone created = VoxelZone.Create(ZoneCenterOf(data.ChunkKey, data.TerrainHeight));
        return created != null && created.IsValid ? created : null;
    }

    private void SubmitDig(ChunkRenderData data, DigRecord record)
    {
        VoxelZone zone = ZoneFor(data);
        if (zone == null)
        {
            return;
        }

        // The owner marks its zone dirty; any other peer sends the record to the zone instead. A
        // null zone drops the dig silently.
        if (zone.IsOwner)
        {
            zone.MarkDirty();
        }
        else
        {
            zone.SendDig(record);
        }
    }

    /// <summary>
    /// Works like SubmitDig for underground paint: the owner marks the zone dirty, and other peers
    /// send the position, radius and paint type.
    /// </summary>
    private void SubmitUndergroundPaint(ChunkRenderData data, Vector3 worldPos, float radius,
        TerrainModifier.PaintType type)
    {
        VoxelZone zone = ZoneFor(data);
        if (zone == null)
        {
            return;
        }

        if (zone.IsOwner)
        {
            zone.MarkDirty();
        }
        else
        {
            zone.SendUndergroundPaint(worldPos, radius, type);
        }
    }

    /// <summary>
    /// Returns false when the chunk is not built yet. Otherwise the dig is applied to the chunk
    /// first, and FinishDig runs after it.
    /// </summary>
    public bool TryApplyRemoteDig(long chunkKey, DigRecord record)
    {
        if (!TryGetBuiltChunk(chunkKey, out ChunkRenderData data))
        {
            return false;
        }

        ApplyDigToChunk(data, record);
        FinishDig(record);
        return true;
    }

    /// <summary>
    /// Returns false for an unbuilt chunk, like TryApplyRemoteDig; otherwise it returns whether
    /// PaintUndergroundInChunk succeeded.
    /// </summary>
    public bool TryApplyRemoteUndergroundPaint(long chunkKey, Vector3 worldPos, float radius,
        TerrainModifier.PaintType type)
    {
        if (!TryGetBuiltChunk(chunkKey, out ChunkRenderData data))
        {
            return false;
        }

        return PaintUndergroundInChunk(data, worldPos, radius, type);
    }

    /// <summary>
    /// The early returns before _persistenceLoaded is set leave the import to be retried on a later
    /// call. Past that point the flag stays set, even on clients and when nothing was saved.
    /// </summary>
    private void TryImportSidecar()
    {
        if (_persistenceLoaded)
        {
            return;
        }

        if (ZNet.instance == null || ZDOMan.instance == null)
        {
            return;
        }

        if (string.IsNullOrEmpty(ZNet.instance.GetWorldName()))
        {
            return;
        }

        _persistenceLoaded = true;
        // Only the server imports. Clients still end with the flag set, so they stop checking.
        if (!ZNet.instance.IsServer())
        {
            return;
        }

        Dictionary<long, ChunkPersistence> saved = TerraformPersistence.Load();
        if (saved == null)
        {
            return;
        }

        int imported = 0;
        foreach (KeyValuePair<long, ChunkPersistence> entry in saved)
        {
            ZoneState state = ZoneStateFromSidecar(entry.Value);
            // Entries with nothing to restore come back as null and are neither imported nor
            // counted.
            if (state != null)
            {
                VoxelZone.CreateDetached(ZoneCenterOf(entry.Key, state.TerrainHeight), state.Encode());
                imported++;
            }
        }

        // Set whenever the load returned data, even if no entry was imported, so the next save
        // retires the sidecar.
        _sidecarImported = true;
        TerraformPlugin.Log.LogInfo(
            $"Persistence: imported {imported} chunks from the sidecar save into world zones"
        );
    }

    /// <summary>
    /// Returns null when the entry has no digs and no full voxel data with altered bits. Partial
    /// voxel data is ignored, and without voxels Altered keeps its default.
    /// </summary>
    private static ZoneState ZoneStateFromSidecar(ChunkPersistence saved)
    {
        bool hasDigs = saved.Digs != null && saved.Digs.Count > 0;
        bool hasVoxels = saved.VoxelData != null && saved.VoxelDataIsFull && saved.AlteredBits != null;
        if (!hasDigs && !hasVoxels)
        {
            return null;
        }

        ZoneState state = new ZoneState
        {
            TerrainHeight = saved.TerrainHeight,
            Digs = saved.Digs ?? new List<DigRecord>(),
            UndergroundPaved = saved.UndergroundPaved,
        };
        if (hasVoxels)
        {
            // The saved voxels are decoded into a temporary chunk so they can be re-encoded in
            // ZoneState's altered form.
            VoxelChunk chunk = new VoxelChunk();
            chunk.RestoreAltered(VoxelChunk.DecodeFull(saved.VoxelData), saved.AlteredBits);
            state.Altered = ZoneState.EncodeAltered(chunk);
        }

        return state;
    }

    /// <summary>
    /// Placed water and dirty zones are saved before the sidecar is retired. The flag is then
    /// cleared, so retiring happens once per import.
    /// </summary>
    private void OnWorldSaveStarted()
    {
        PlacedWater.SaveAll();
        VoxelZone.SaveAllDirty();
        if (!_sidecarImported)
        {
            return;
        }

        TerraformPersistence.RetireImported();
        _sidecarImported = false;
    }
}

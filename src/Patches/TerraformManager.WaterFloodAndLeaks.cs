/*
 * Keeps water, navigation and leak streams in step with dug terrain. Edits are batched into one
 * padded navigation rectangle, and tiles are only re-marked once edits pause. Each zone's
 * water-level sample grid is classified into lake, solid and dug points, and dug points are
 * flood-filled to decide which are wet. Dry cells are cut out of a cloned water surface mesh, and
 * flood changes in other zones are queued so those zones get rebuilt. Separately, qualifying dig
 * records become leak openings for the stream solver, and its cells and falls drive a shared
 * stream mesh, effects, audio and a wet status on the local player.
 */
using System.Collections.Generic;
using Terraform.Voxel.Core;
using Terraform.Water;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace Terraform.Patches
{
    public partial class TerraformManager : MonoBehaviour
    {
        /// <summary>
        /// Removes every stored link that NavMesh still reports valid, then empties each per-key
        /// list and the dictionary itself, so a later rebuild starts with no rim links.
        /// </summary>
        private void RemoveAllRimLinks()
        {
            foreach (List<NavMeshLinkInstance> links in _rimLinks.Values)
            {
                for (int i = 0; i < links.Count; i++)
                {
                    if (NavMesh.IsLinkValid(links[i]))
                        NavMesh.RemoveLink(links[i]);
                }

                links.Clear();
            }

            _rimLinks.Clear();
        }

        /// <summary>
        /// Grows one pending rectangle padded by NavDirtyMargin on every side. The Rect's y axis
        /// holds world z. Each call restarts the debounce clock, so a run of edits is flushed once,
        /// NavDirtyDebounce seconds after the last one.
        /// </summary>
        private void MarkNavDirty(float minX, float minZ, float maxX, float maxZ)
        {
            Rect area = Rect.MinMaxRect(minX - NavDirtyMargin, minZ - NavDirtyMargin, maxX + NavDirtyMargin, maxZ + NavDirtyMargin);
            // Union with the existing area, e.g. pending (0,0)-(10,10) plus padded new
            // (5,-2)-(20,8) gives (0,-2)-(20,10). When nothing is pending, the stale previous
            // rectangle is replaced outright.
            _navDirtyArea = _navDirty ? Rect.MinMaxRect(
                Mathf.Min(_navDirtyArea.xMin, area.xMin), Mathf.Min(_navDirtyArea.yMin, area.yMin),
                Mathf.Max(_navDirtyArea.xMax, area.xMax), Mathf.Max(_navDirtyArea.yMax, area.yMax)) : area;
            _navDirty = true;
            _navDirtySince = Time.time;
        }

        private void FlushNavDirty()
        {
            if (!_navDirty || Time.time - _navDirtySince < NavDirtyDebounce)
                return;

            // The flag is cleared before the Pathfinding check, so a flush with no Pathfinding
            // instance discards the pending area.
            _navDirty = false;
            if (Pathfinding.instance == null)
                return;

            int updated = PathfindingTiles.MarkDirty(Pathfinding.instance, _navDirtyArea);
            if (VerboseLogs)
                DebugLog($"[navdirty] area=({_navDirtyArea.xMin:F0},{_navDirtyArea.yMin:F0})..({_navDirtyArea.xMax:F0},{_navDirtyArea.yMax:F0}) tiles={updated}");
        }

        /// <summary>
        /// Entries whose volume, surface filter or record is gone are gathered into a separate list
        /// first, because a dictionary cannot be modified while it is being enumerated. Their
        /// cloned meshes are destroyed as they are removed.
        /// </summary>
        private void ScanWaterVolumes()
        {
            List<int> stale = null;
            foreach (KeyValuePair<int, WaterRenderData> existing in _waters)
            {
                WaterRenderData entry = existing.Value;
                if (entry == null || entry.Volume == null || entry.SurfaceFilter == null)
                    (stale ?? (stale = new List<int>())).Add(existing.Key);
            }

            if (stale != null)
            {
                foreach (int id in stale)
                {
                    WaterRenderData entry = _waters[id];
                    if (entry?.ClonedMesh != null)
                        UnityEngine.Object.Destroy(entry.ClonedMesh);

                    _waters.Remove(id);
                }
            }

            foreach (WaterVolume volume in UnityEngine.Object.FindObjectsByType<WaterVolume>(FindObjectsSortMode.None))
            {
                if (volume.m_heightmap == null)
                    continue;

                int id = volume.m_heightmap.GetInstanceID();
                // Only volumes whose heightmap belongs to a tracked chunk are registered, keyed by
                // that heightmap's instance id. Already-registered volumes are skipped, so running
                // this scan repeatedly is cheap.
                if (_waters.ContainsKey(id) || !_chunks.TryGetValue(id, out ChunkRenderData chunk) || volume.m_waterSurface == null)
                    continue;

                MeshFilter filter = volume.m_waterSurface.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                    continue;

                Mesh original = filter.sharedMesh;
                // Cutting always reads from the untouched original and writes into this per-volume
                // clone, so repeated rebuilds do not compound, and other users of the shared mesh
                // are unaffected.
                Mesh clone = UnityEngine.Object.Instantiate(original);
                clone.name = original.name + "_TerraformClone";
                filter.sharedMesh = clone;

                Vector3 origin = chunk.MeshObject.transform.position;
                WaterRenderData data = new WaterRenderData
                {
                    Volume = volume,
                    Heightmap = volume.m_heightmap,
                    SurfaceFilter = filter,
                    OriginalSharedMesh = original,
                    ClonedMesh = clone,
                    ChunkKey = ChunkKey(Mathf.RoundToInt(origin.x), Mathf.RoundToInt(origin.z))
                };

                _waters[id] = data;
                DebugLog($"WaterRenderData -> {volume.gameObject.name} verts={clone.vertexCount} tris={clone.triangles.Length / 3}");
                // Cuts the new clone at once so water already over dry dug cells disappears at
                // registration.
                RebuildWaterMeshFromHoles(data);
            }
        }

        /// <summary>
        /// True only when digs exist nearby, the pre-dig ground height is known and lies above the
        /// given water surface, and the point is not connected open water. In short, water that
        /// would sit where ground used to be.
        /// </summary>
        public bool IsWaterUnderOriginalGround(Vector3 point, float waterSurface)
        {
            if (!HasDigsAround(point) || !OriginalHeight(point, out float originalHeight))
                return false;

            return originalHeight > waterSurface && !IsInOpenWater(point);
        }

        /// <summary>
        /// Rebuilds the clone from the original's first submesh, triangle by triangle, using the
        /// owning zone's DryWaterCells. Cells are indexed at two per world unit from the
        /// heightmap's min corner. For example, with width 64, scale 1 and position x 100, minX is
        /// 68, and a vertex at x 70.3 falls in cell floor(2.3*2) = 4.
        /// </summary>
        private void RebuildWaterMeshFromHoles(WaterRenderData data)
        {
            if (data == null)
                return;

            Mesh originalMesh = data.OriginalSharedMesh;
            Mesh cloned = data.ClonedMesh;
            MeshFilter filter = data.SurfaceFilter;
            Heightmap hm = data.Heightmap;
            if (originalMesh == null || cloned == null || filter == null || hm == null)
                return;

            WaterSurfaceCutter cutter = new WaterSurfaceCutter(originalMesh, filter.transform);

            int[] inds = originalMesh.GetIndices(0);
            float half = hm.m_width * hm.m_scale * 0.5f;
            Vector3 pos = hm.transform.position;
            float minX = pos.x - half;
            float minZ = pos.z - half;

            HashSet<(int, int)> dryCells = _chunks.TryGetValue(hm.GetInstanceID(), out ChunkRenderData dryOwner)
                ? dryOwner?.DryWaterCells
                : null;
            // Zones without a chunk record or dry data share the empty NoDryCells set, which keeps
            // every triangle and restores the full surface.
            if (dryCells == null)
                dryCells = NoDryCells;
            int punched = 0;

            for (int i = 0; i + 2 < inds.Length; i += 3)
            {
                int a = inds[i];
                int b = inds[i + 1];
                int c = inds[i + 2];

                if (dryCells.Count == 0)
                {
                    cutter.Keep(a, b, c);
                    continue;
                }

                Vector3 wa = cutter.WorldVertex(a);
                Vector3 wb = cutter.WorldVertex(b);
                Vector3 wc = cutter.WorldVertex(c);
                // The triangle's world bounding box becomes an inclusive cell range, and only
                // those cells are tested against the dry set.
                int minCX = Mathf.FloorToInt((Mathf.Min(wa.x, Mathf.Min(wb.x, wc.x)) - minX) * 2f);
                int maxCX = Mathf.FloorToInt((Mathf.Max(wa.x, Mathf.Max(wb.x, wc.x)) - minX) * 2f);
                int minCZ = Mathf.FloorToInt((Mathf.Min(wa.z, Mathf.Min(wb.z, wc.z)) - minZ) * 2f);
                int maxCZ = Mathf.FloorToInt((Mathf.Max(wa.z, Mathf.Max(wb.z, wc.z)) - minZ) * 2f);

                if (!AnyHoleInCellRange(dryCells, minCX, maxCX, minCZ, maxCZ))
                {
                    cutter.Keep(a, b, c);
                    continue;
                }

                punched++;
                // A clipped triangle is rebuilt from pieces. Each row contributes one rectangle
                // per run of non-dry cells, with the run end cx exclusive. For example, cells 3..7
                // with cell 5 dry give pieces covering cells 3..4 and 6..7.
                cutter.BeginTriangle(a, b, c);
                for (int cz = minCZ; cz <= maxCZ; cz++)
                {
                    float cellZ = minZ + cz * PlaneStep;
                    int cx = minCX;
                    while (cx <= maxCX)
                    {
                        if (dryCells.Contains((cx, cz)))
                        {
                            cx++;
                            continue;
                        }

                        int runStart = cx;
                        while (cx <= maxCX && !dryCells.Contains((cx, cz)))
                            cx++;

                        cutter.AddPieceInside(
                            minX + runStart * PlaneStep,
                            cellZ,
                            minX + cx * PlaneStep,
                            cellZ + PlaneStep);
                    }
                }
            }

            // The original mesh's bounds are passed along with the cut geometry, so a cut surface
            // keeps the original's bounds.
            cutter.ApplyTo(cloned, originalMesh.bounds);
            if (dryCells.Count > 0)
                DebugLog($"[water-punch] hm={hm.name} dry={dryCells.Count} clipped={punched} tris={cutter.TriangleCount}");
        }

        // Zone-sweep flood results changed waterness owned by a zone other than
        // the one being cut. The owning zone may already be clean, so its mesh
        // must be rebuilt even though no local terrain record exists. Recursion
        // settles here: this rebuild changes no flood state.
        private void PropagateFloodChanges()
        {
            if (_propagatingFlood || _floodChangedZones.Count == 0)
                return;

            _propagatingFlood = true;
            try
            {
                // A copy is iterated and the set is cleared first, because RebuildMesh may add
                // zones while the loop runs. The finally block then drops anything added during
                // the pass.
                List<int> zones = new List<int>(_floodChangedZones);
                _floodChangedZones.Clear();
                foreach (int zoneId in zones)
                {
                    if (_chunks.TryGetValue(zoneId, out ChunkRenderData owner) && owner != null)
                        RebuildMesh(owner);
                }
            }
            finally
            {
                _floodChangedZones.Clear();
                _propagatingFlood = false;
            }
        }

        /// <summary>
        /// Inclusive bounds on both axes, with cost proportional to the area of the range. Returns
        /// at the first hit.
        /// </summary>
        private static bool AnyHoleInCellRange(HashSet<(int x, int z)> holes, int minX, int maxX, int minZ, int maxZ)
        {
            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    if (holes.Contains((x, z)))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The point must be below sea level, which falls back to NavSeaLevel without a ZoneSystem.
        /// Its nearest plane sample must be recorded as flooded or classify as Lake. The column
        /// from the point up to the water level, probed every FloodColumnStep, must also be all
        /// voxel air.
        /// </summary>
        public bool IsInOpenWater(Vector3 point)
        {
            float waterY = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : NavSeaLevel;
            if (point.y >= waterY || !TryGetChunkAt(point, out ChunkRenderData data) || data.Heightmap == null)
                return false;

            int ix = Mathf.RoundToInt(point.x / PlaneStep);
            int iz = Mathf.RoundToInt(point.z / PlaneStep);
            long key = PlaneKey(ix, iz);
            if (!_floodedSamples.Contains(key) &&
                ClassifyPlanePoint(data, GetHeightsArray(data.Heightmap), ix * PlaneStep, iz * PlaneStep, waterY) != PlaneSample.Lake)
                return false;

            for (float y = point.y; y < waterY; y += FloodColumnStep)
            {
                if (!IsVoxelAir(new Vector3(point.x, y, point.z)))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Both fields are reset first, so a zone without dig history, mesh, heightmap or voxel
        /// chunk ends up with no wet mask and no dry cells. The plane origin is the zone position
        /// in plane units, rounded.
        /// </summary>
        private void RefreshWaterPlane(ChunkRenderData chunk)
        {
            chunk.WaterPlaneWet = null;
            chunk.DryWaterCells = null;
            if (chunk.MeshObject == null || chunk.Heightmap == null || chunk.Chunk == null ||
                !_chunkDigHistory.ContainsKey(chunk.ChunkKey))
                return;

            float waterY = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : NavSeaLevel;
            Vector3 origin = chunk.MeshObject.transform.position;
            int originX = Mathf.RoundToInt(origin.x / PlaneStep);
            int originZ = Mathf.RoundToInt(origin.z / PlaneStep);
            ClassifyZonePlane(chunk, originX, originZ, waterY);
            ResolveZoneFlood(originX, originZ, waterY);
            // _planeWet and _planeGrid are scratch buffers reused for the next zone, so the wet
            // mask is cloned before another refresh overwrites it.
            chunk.WaterPlaneWet = (bool[])_planeWet.Clone();
            chunk.DryWaterCells = CollectDryWaterCells();
        }

        /// <summary>
        /// Rounds a zone-local position to its nearest plane sample, clamped to 0..PlaneCells,
        /// because samples sit on cell corners. Without a wet mask it returns false.
        /// </summary>
        private static bool IsUnderWaterPlane(ChunkRenderData chunk, Vector3 local)
        {
            bool[] wet = chunk.WaterPlaneWet;
            if (wet == null)
                return false;

            int x = Mathf.Clamp(Mathf.RoundToInt(local.x / PlaneStep), 0, PlaneCells);
            int z = Mathf.Clamp(Mathf.RoundToInt(local.z / PlaneStep), 0, PlaneCells);
            return wet[z * PlaneSize + x];
        }

        /// <summary>
        /// A cell is dry when at least one of its four corner samples is Dug and none is wet. The
        /// corner bits pick the offsets: bit 0 is x and bit 1 is z, so corner 3 is (x+1, z+1). Dry
        /// sets are built only from the current scratch grids, so they must run after
        /// ResolveZoneFlood.
        /// </summary>
        private HashSet<(int, int)> CollectDryWaterCells()
        {
            HashSet<(int, int)> cells = new HashSet<(int, int)>();
            for (int z = 0; z < PlaneCells; z++)
            {
                for (int x = 0; x < PlaneCells; x++)
                {
                    bool dug = false;
                    bool wet = false;
                    for (int corner = 0; corner < 4; corner++)
                    {
                        int index = (z + (corner >> 1)) * PlaneSize + x + (corner & 1);
                        if (_planeWet[index])
                            wet = true;
                        else if (_planeGrid[index] == PlaneSample.Dug)
                            dug = true;
                    }

                    if (dug && !wet)
                        cells.Add((x, z));
                }
            }

            return cells;
        }

        /// <summary>
        /// Fills both scratch grids for the zone. Lake samples start wet, and every other sample
        /// starts dry until the flood pass decides Dug samples.
        /// </summary>
        private void ClassifyZonePlane(ChunkRenderData chunk, int originX, int originZ, float waterY)
        {
            List<float> heights = GetHeightsArray(chunk.Heightmap);
            for (int z = 0; z < PlaneSize; z++)
            {
                for (int x = 0; x < PlaneSize; x++)
                {
                    int index = z * PlaneSize + x;
                    _planeGrid[index] = ClassifyPlanePoint(chunk, heights, (originX + x) * PlaneStep, (originZ + z) * PlaneStep, waterY);
                    _planeWet[index] = _planeGrid[index] == PlaneSample.Lake;
                }
            }
        }

        /// <summary>
        /// The foreign-sample cache and visited set are reset once per zone, so samples from
        /// neighbouring zones are read fresh each refresh. Non-Dug samples lose any old flooded
        /// mark. Each not-yet-visited Dug sample starts one flood search, and the whole component
        /// it finds receives the same wet result.
        /// </summary>
        private void ResolveZoneFlood(int originX, int originZ, float waterY)
        {
            _foreignSamples.Clear();
            _floodVisited.Clear();
            for (int z = 0; z < PlaneSize; z++)
            {
                for (int x = 0; x < PlaneSize; x++)
                {
                    long key = PlaneKey(originX + x, originZ + z);
                    if (_planeGrid[z * PlaneSize + x] != PlaneSample.Dug)
                    {
                        _floodedSamples.Remove(key);
                    }
                    else if (!_floodVisited.Contains(key))
                    {
                        bool wet = FloodComponent(key, originX, originZ, waterY);
                        foreach (long member in _floodComponent)
                            StoreFlooded(member, wet, originX, originZ);
                    }
                }
            }
        }

        /// <summary>
        /// Breadth-first search over four-neighbour Dug samples, which may cross into other zones
        /// through SampleAt. The result is true if any neighbour is Lake. When the component
        /// reaches FloodSearchLimit the search returns false early. Only the samples dequeued so
        /// far are then in _floodComponent and get stored, while queued ones stay marked visited.
        /// </summary>
        private bool FloodComponent(long start, int originX, int originZ, float waterY)
        {
            bool Visit(int ix, int iz)
            {
                long key = PlaneKey(ix, iz);
                PlaneSample sample = SampleAt(ix, iz, originX, originZ, waterY);
                if (sample == PlaneSample.Lake)
                    return true;

                if (sample == PlaneSample.Dug && _floodVisited.Add(key))
                    _floodQueue.Enqueue(key);

                return false;
            }

            _floodComponent.Clear();
            _floodQueue.Clear();
            _floodVisited.Add(start);
            _floodQueue.Enqueue(start);
            bool reachesLake = false;
            while (_floodQueue.Count > 0)
            {
                long current = _floodQueue.Dequeue();
                _floodComponent.Add(current);
                if (_floodComponent.Count >= FloodSearchLimit)
                    return false;

                // Unpacks PlaneKey. The arithmetic shift restores a signed ix, and truncating to
                // int restores iz, e.g. ix -1 and iz -2 round-trip exactly.
                int ix = (int)(current >> 32);
                int iz = (int)current;
                // Non-short-circuit | makes all four neighbours get visited and queued even after
                // a lake is found, so the whole component is still explored.
                reachesLake |= Visit(ix + 1, iz) | Visit(ix - 1, iz) | Visit(ix, iz + 1) | Visit(ix, iz - 1);
            }

            return reachesLake;
        }

        /// <summary>
        /// Writes the result into the scratch mask when the sample is inside this zone, and mirrors
        /// it into the global _floodedSamples set. Only a real change outside the zone queues the
        /// owning zone for PropagateFloodChanges, since the current zone's own mesh is refreshed
        /// from the scratch mask.
        /// </summary>
        private void StoreFlooded(long key, bool wet, int originX, int originZ)
        {
            int ix = (int)(key >> 32);
            int iz = (int)key;
            int x = ix - originX;
            int z = iz - originZ;
            bool inside = x >= 0 && z >= 0 && x < PlaneSize && z < PlaneSize;
            if (inside)
                _planeWet[z * PlaneSize + x] = wet;

            bool changed = wet ? _floodedSamples.Add(key) : _floodedSamples.Remove(key);
            if (!changed || inside)
                return;

            if (TryGetChunkAt(new Vector3(ix * PlaneStep, 0f, iz * PlaneStep), out ChunkRenderData owner))
                _floodChangedZones.Add(owner.Heightmap.GetInstanceID());
        }

        /// <summary>
        /// Inside the zone the classified grid is reused. Outside, results are cached per
        /// ResolveZoneFlood pass. Points in a loaded chunk are classified normally, otherwise a
        /// point is Lake if its original ground lies below the water level and Solid if not.
        /// </summary>
        private PlaneSample SampleAt(int ix, int iz, int originX, int originZ, float waterY)
        {
            int x = ix - originX;
            int z = iz - originZ;
            if (x >= 0 && z >= 0 && x < PlaneSize && z < PlaneSize)
                return _planeGrid[z * PlaneSize + x];

            long key = PlaneKey(ix, iz);
            if (_foreignSamples.TryGetValue(key, out PlaneSample cached))
                return cached;

            Vector3 point = new Vector3(ix * PlaneStep, waterY, iz * PlaneStep);
            PlaneSample sample;
            if (TryGetChunkAt(point, out ChunkRenderData data) && data.Heightmap != null)
                sample = ClassifyPlanePoint(data, GetHeightsArray(data.Heightmap), point.x, point.z, waterY);
            else
                sample = OriginalHeight(point, out float ground) && ground < waterY ? PlaneSample.Lake : PlaneSample.Solid;

            _foreignSamples[key] = sample;
            return sample;
        }

        /// <summary>
        /// Voxel air has a positive SDF. Without a voxel chunk, or when the water level lies
        /// outside the chunk's local 0..64 height, only the heightmap decides. Solid voxels win.
        /// Air over ground that is above water, next to altered voxels, is Dug and needs flooding.
        /// Any other air counts as Lake.
        /// </summary>
        private static PlaneSample ClassifyPlanePoint(ChunkRenderData data, List<float> heights, float x, float z, float waterY)
        {
            bool belowWater = SampleHeightmapMeshYCached(data.Heightmap, heights, new Vector3(x, 0f, z), waterY) < waterY;
            if (data.Chunk == null)
                return belowWater ? PlaneSample.Lake : PlaneSample.Solid;

            Vector3 origin = data.MeshObject.transform.position;
            float lx = x - origin.x;
            float ly = waterY - origin.y;
            float lz = z - origin.z;
            if (ly < 0f || ly > 64f)
                return belowWater ? PlaneSample.Lake : PlaneSample.Solid;

            if (SampleSdfTri(data.Chunk, lx, ly, lz) <= 0f)
                return PlaneSample.Solid;

            if (!belowWater && HasAlteredNear(data.Chunk, lx, ly, lz))
                return PlaneSample.Dug;

            return PlaneSample.Lake;
        }

        /// <summary>
        /// Checks the four voxel columns around (lx, lz) from floor(ly)-1 to ceil(ly)+1, clamped to
        /// 0..64. For example, lx 3.4 and ly 10.2 test x 3..4 at heights 9..12.
        /// </summary>
        private static bool HasAlteredNear(VoxelChunk chunk, float lx, float ly, float lz)
        {
            int x0 = Mathf.Clamp(Mathf.FloorToInt(lx), 0, 64);
            int x1 = Mathf.Clamp(Mathf.CeilToInt(lx), 0, 64);
            int z0 = Mathf.Clamp(Mathf.FloorToInt(lz), 0, 64);
            int z1 = Mathf.Clamp(Mathf.CeilToInt(lz), 0, 64);
            int yMin = Mathf.Clamp(Mathf.FloorToInt(ly) - 1, 0, 64);
            int yMax = Mathf.Clamp(Mathf.CeilToInt(ly) + 1, 0, 64);
            for (int y = yMin; y <= yMax; y++)
            {
                if (chunk.IsAltered(x0, y, z0) || chunk.IsAltered(x1, y, z0) ||
                    chunk.IsAltered(x0, y, z1) || chunk.IsAltered(x1, y, z1))
                    return true;
            }

            return false;
        }

        private static long PlaneKey(int ix, int iz)
        {
            // ix fills the high 32 bits and iz the low 32 bits. Casting iz to uint keeps a
            // negative iz from sign-extending over ix.
            return ((long)ix << 32) | (uint)iz;
        }

        private void RefreshWaterLeaks()
        {
            float waterY = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : NavSeaLevel;
            CollectLeakOpenings(waterY);
            int signature = LeakSignature();
            // Openings are recollected every call, but the solver reruns only when streams were
            // marked dirty or the opening signature changed. The solve must precede the mesh,
            // fall, effect, anchor and audio refreshes that read its cells and falls.
            if (!_waterStreamsDirty && signature == _leakSignature)
                return;

            _waterStreamsDirty = false;
            _leakSignature = signature;
            _streamSolver.Clear();
            foreach (Vector3 opening in _leakOpenings)
                _streamSolver.AddSource(opening);

            _streamSolver.Solve();
            RebuildStreamMesh();
            RefreshFallEmitters();
            RefreshLeakTopVfx(waterY);
            RefreshLandingAnchors();
            RefreshStreamAudio();
            if (VerboseLogs)
                DebugLog($"[water-stream] openings={_leakOpenings.Count} cells={_streamSolver.Cells.Count} falls={_streamSolver.Falls.Count}");
        }

        /// <summary>
        /// Per-chunk opening lists are cached and reused until _waterStreamsDirty is set. That flag
        /// is cleared later in RefreshWaterLeaks, so a dirty pass recomputes every chunk here.
        /// </summary>
        private void CollectLeakOpenings(float waterY)
        {
            _leakOpenings.Clear();
            if (_waterStreamsDirty)
                _chunkLeakOpenings.Clear();

            foreach (KeyValuePair<int, ChunkRenderData> pair in _chunks)
            {
                ChunkRenderData data = pair.Value;
                if (data?.MeshObject == null || data.Heightmap == null)
                    continue;

                if (!_chunkLeakOpenings.TryGetValue(pair.Key, out List<Vector3> openings))
                {
                    openings = FindChunkLeakOpenings(data, waterY);
                    _chunkLeakOpenings[pair.Key] = openings;
                }

                _leakOpenings.AddRange(openings);
            }
        }

        /// <summary>
        /// Only tunnel and deepen digs qualify. The original ground must be below water, the dig
        /// must lie within 1.95 units of that ground vertically, and a passage must exist. The
        /// opening is placed at original ground height.
        /// </summary>
        private List<Vector3> FindChunkLeakOpenings(ChunkRenderData data, float waterY)
        {
            List<Vector3> openings = new List<Vector3>();
            Vector3 origin = data.MeshObject.transform.position;
            long key = ChunkKey(Mathf.RoundToInt(origin.x), Mathf.RoundToInt(origin.z));
            if (!_chunkDigHistory.TryGetValue(key, out List<DigRecord> digs))
                return openings;

            float reach = 1.95f;
            foreach (DigRecord dig in digs)
            {
                if (dig.Mode != DigMode.UndergroundTunnel && dig.Mode != DigMode.OpenHoleDeepen)
                    continue;

                if (OriginalHeight(dig.WorldPos, out float ground) && ground < waterY &&
                    Mathf.Abs(dig.WorldPos.y - ground) <= reach &&
                    OpensPassageUnderWater(dig.WorldPos, reach, waterY))
                {
                    openings.Add(new Vector3(dig.WorldPos.x, ground, dig.WorldPos.z));
                }
            }

            return openings;
        }

        /// <summary>
        /// Probes columns on a LeakColumnSpacing grid within reach plus margin. A roofed column has
        /// at least LeakRoofThickness of solid over an air run whose top is below water. An open
        /// column has air directly under a submerged bed within reach. The opening counts when the
        /// lowest open-run bottom is at most one probe step above the highest roofed top.
        /// </summary>
        private bool OpensPassageUnderWater(Vector3 center, float reach, float waterY)
        {
            float radius = reach + LeakCavityMargin;
            float bottomY = center.y - radius;
            float lowestOpenTop = float.PositiveInfinity;
            float highestRoofedTop = float.NegativeInfinity;
            int steps = Mathf.CeilToInt(radius / LeakColumnSpacing);
            for (int dz = -steps; dz <= steps; dz++)
            {
                for (int dx = -steps; dx <= steps; dx++)
                {
                    float ox = dx * LeakColumnSpacing;
                    float oz = dz * LeakColumnSpacing;
                    float distSq = ox * ox + oz * oz;
                    if (distSq > radius * radius)
                        continue;

                    Vector3 column = new Vector3(center.x + ox, center.y, center.z + oz);
                    if (!OriginalHeight(column, out float bedY) || !TryGetChunkAt(column, out ChunkRenderData data) ||
                        data.Chunk == null ||
                        !TryFindAirRunBelowBed(data, column, bedY, bottomY, out int roofSteps, out float runTop, out float runBottom))
                        continue;

                    if (roofSteps * LeakProbeStep >= LeakRoofThickness && runTop < waterY)
                        highestRoofedTop = Mathf.Max(highestRoofedTop, runTop);
                    else if (roofSteps == 0 && bedY < waterY && distSq <= reach * reach)
                        lowestOpenTop = Mathf.Min(lowestOpenTop, runBottom);
                }
            }

            // For example, an open bottom at -3.0 with a roofed top at -3.2 and a step of 0.25
            // passes. If either kind of column was never found, the infinities make this false.
            return lowestOpenTop <= highestRoofedTop + LeakProbeStep;
        }

        /// <summary>
        /// Steps down from the bed by LeakProbeStep to bottomY. Points outside the chunk count as
        /// solid. With step 0.25, solid at steps 1-2, air at 3-5 and solid at 6, roofSteps is 2,
        /// runTop is bed-0.75 and runBottom is bed-1.25. With no air at all the result is false.
        /// </summary>
        private static bool TryFindAirRunBelowBed(ChunkRenderData data, Vector3 column, float bedY, float bottomY,
            out int roofSteps, out float runTop, out float runBottom)
        {
            roofSteps = 0;
            runTop = runBottom = float.NegativeInfinity;
            int count = Mathf.FloorToInt((bedY - bottomY) / LeakProbeStep);
            for (int step = 1; step <= count; step++)
            {
                column.y = bedY - step * LeakProbeStep;
                bool air = TryGetLocalVoxelPos(data, column, out Vector3 local) &&
                           SampleSdfTri(data.Chunk, local.x, local.y, local.z) > 0f;
                if (float.IsNegativeInfinity(runTop))
                {
                    if (air)
                    {
                        roofSteps = step - 1;
                        runTop = runBottom = column.y;
                    }
                }
                else if (air)
                {
                    runBottom = column.y;
                }
                else
                {
                    return true;
                }
            }

            return !float.IsNegativeInfinity(runTop);
        }

        /// <summary>
        /// Order-dependent hash of the opening count and the quarter-unit-rounded coordinates.
        /// Equal signatures are treated as no change.
        /// </summary>
        private int LeakSignature()
        {
            int hash = _leakOpenings.Count;
            foreach (Vector3 opening in _leakOpenings)
            {
                hash = hash * 31 + Mathf.RoundToInt(opening.x * 4f);
                hash = hash * 31 + Mathf.RoundToInt(opening.y * 4f);
                hash = hash * 31 + Mathf.RoundToInt(opening.z * 4f);
            }

            return hash;
        }

        /// <summary>
        /// With neither cells nor falls the object is destroyed. Otherwise the mesh is built around
        /// the first cell's centre at its floored floor height. If there are falls but no cells,
        /// the default cell supplies that origin.
        /// </summary>
        private void RebuildStreamMesh()
        {
            if (_streamSolver.Cells.Count == 0 && _streamSolver.Falls.Count == 0)
            {
                DestroyStreamObject();
                return;
            }

            EnsureStreamObject();
            WaterStreamCell first = _streamSolver.Cells.Count > 0 ? _streamSolver.Cells[0] : default(WaterStreamCell);
            Vector3 origin = WaterStreamSolver.Center(first.X, first.Z, Mathf.Floor(first.FloorY));
            _streamObject.transform.position = origin;
            WaterStreamMesh.Build(_streamSolver, origin, _streamMesh);
        }

        private void EnsureStreamObject()
        {
            if (_streamObject != null)
                return;

            _streamObject = new GameObject("TerraformWaterStreams");
            _streamMesh = new Mesh { name = "TerraformWaterStreams" };
            _streamObject.AddComponent<MeshFilter>().sharedMesh = _streamMesh;
            _streamRenderer = _streamObject.AddComponent<MeshRenderer>();
            _streamRenderer.shadowCastingMode = ShadowCastingMode.Off;
            // The renderer stays disabled until UpdateWaterStreamMaterial finds a material to
            // assign.
            _streamRenderer.enabled = false;
        }

        private void UpdateWaterStreams()
        {
            UpdateWaterStreamMaterial();
            UpdateStreamAudioPosition();
            WetPlayerUnderFalls();
        }

        private void WetPlayerUnderFalls()
        {
            Player player = Player.m_localPlayer;
            if (player == null ||
                (_audibleFalls.Count == 0 && _streamSolver.Cells.Count == 0))
                return;

            // Throttled by accumulated deltaTime, and the timer only advances while there are
            // falls or stream cells.
            _wetCheckTimer += Time.deltaTime;
            if (_wetCheckTimer < WetCheckInterval)
                return;

            _wetCheckTimer = 0f;
            Vector3 point = player.transform.position;
            if (IsUnderFall(point) || IsInPool(point))
                player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
        }

        private bool IsInPool(Vector3 point)
        {
            int index = _streamSolver.FindCell(
                WaterStreamSolver.CellIndex(point.x),
                WaterStreamSolver.CellIndex(point.z),
                point.y);
            // Wet when inside a stream cell found for this position and height, and no more than
            // PoolWetHeight above that cell's floor.
            return index >= 0 && point.y <= _streamSolver.Cells[index].FloorY + PoolWetHeight;
        }

        private bool IsUnderFall(Vector3 point)
        {
            const float radius = 0.75f;
            foreach (WaterStreamFall fall in _audibleFalls)
            {
                // A fall counts from its top down to 0.3 below its bottom, within a 0.75
                // half-width square around the fall's column.
                if (point.y > fall.TopY || point.y < fall.BottomY - 0.3f)
                    continue;

                Vector3 center = WaterStreamSolver.Center(fall.X, fall.Z, point.y);
                if (Mathf.Abs(point.x - center.x) <= radius && Mathf.Abs(point.z - center.z) <= radius)
                    return true;
            }

            return false;
        }

        private void UpdateWaterStreamMaterial()
        {
            if (_streamRenderer == null)
                return;

            Material material = PlacedWater.UpdateSharedMaterial();
            if (material == null)
                return;

            // The shared material is assigned only when it differs, and the first successful
            // assignment turns the renderer on.
            if (_streamRenderer.sharedMaterial != material)
                _streamRenderer.sharedMaterial = material;
            if (!_streamRenderer.enabled)
                _streamRenderer.enabled = true;
        }

        private void DestroyStreamObject()
        {
            if (_streamObject != null)
                Destroy(_streamObject);

            // The mesh is a separate object from the GameObject, so it is destroyed on its own.
            // All references are cleared so EnsureStreamObject will recreate them.
            if (_streamMesh != null)
                Destroy(_streamMesh);

            _streamObject = null;
            _streamMesh = null;
            _streamRenderer = null;
        }
    }
}

/*
 * Answers position queries against the voxel chunks that replace parts of the heightmap terrain,
 * and rebuilds their meshes. Each query finds the chunk through Heightmap.FindHeightmap and
 * _chunks, which is keyed by heightmap instance id. It converts the world position into a 64-unit
 * cube anchored at the chunk's mesh object and samples the signed distance field trilinearly: a
 * positive value is air and a negative value is solid. A chunk's voxel field is allocated on the
 * first dig and seeded from the heightmap wherever no voxel is marked altered. A heights hash
 * taken at seed time lets ReseedDirtyChunks reseed only when the heights really changed.
 * BuildVoxelMesh runs marching cubes, colours vertices by corner biomes, picks a normal for each
 * vertex and sorts triangles into paint submeshes before uploading to the mesh and collider;
 * RebuildMesh wraps it with the water and flood updates.
 */
using System;
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using Terraform.Voxel.Core;
using Terraform.Voxel.Meshing;

namespace Terraform.Patches
{
    public partial class TerraformManager : MonoBehaviour
    {
        /// <summary>
        /// Pushes every recorded crater cell into the given heightmap. Each key in _craterCells is
        /// decoded to a global cell and mapped into this heightmap's cells, and SyncLodCell's
        /// results are ORed together. lod.Poke(false) then runs once, only if at least one cell
        /// changed, so a whole batch costs a single refresh. An empty set returns before any work.
        /// </summary>
        private void ApplyAllCratersToLod(Heightmap lod)
        {
            if (_craterCells.Count == 0)
            {
                return;
            }

            bool changed = false;
            foreach (var key in _craterCells)
            {
                DecodeCellKey(key, out int gx, out int gz);
                // The probe sits at the cell centre (+0.5 on x and z), so the world-to-cell
                // mapping cannot round onto an edge and pick the neighbouring cell.
                Vector3 probe = new Vector3(gx + 0.5f, 0f, gz + 0.5f);
                if (TryWorldToHeightmapCell(lod, probe, out int cx, out int cz))
                {
                    changed |= SyncLodCell(lod, cx, cz);
                }
            }

            if (changed)
            {
                lod.Poke(false);
            }
        }

        /// <summary>
        /// Returns the chunk-local cell rectangle a dig may touch: the footprint radius around
        /// dig.WorldPos, floored, shifted by the chunk origin rounded to whole cells, and padded by
        /// 2 cells on every side. Example with the origin at x 128, the dig at x 140.3 and a
        /// footprint of 3: minX = floor(137.3) - 128 - 2 = 7 and maxX = floor(143.3) - 128 + 2 =
        /// 17. The result is not clamped to 0..63 here.
        /// </summary>
        private static CellRect CellRectForDig(ChunkRenderData data, DigRecord dig)
        {
            Vector3 localOrigin = data.MeshObject.transform.position;
            int localOriginCellX = Mathf.RoundToInt(localOrigin.x);
            int localOriginCellZ = Mathf.RoundToInt(localOrigin.z);

            float footprint = DigFootprintRadius(dig);
            int minX = Mathf.FloorToInt(dig.WorldPos.x - footprint) - localOriginCellX - 2;
            int maxX = Mathf.FloorToInt(dig.WorldPos.x + footprint) - localOriginCellX + 2;
            int minZ = Mathf.FloorToInt(dig.WorldPos.z - footprint) - localOriginCellZ - 2;
            int maxZ = Mathf.FloorToInt(dig.WorldPos.z + footprint) - localOriginCellZ + 2;

            return new CellRect(minX, maxX, minZ, maxZ);
        }

        /// <summary>
        /// Horizontal reach of a dig by mode. Surface and Raise scale the radius by
        /// OuterRadiusMultiplier, Smooth and Level use the radius as is, and OpenHoleDeepen and
        /// every other mode use fixed reaches that ignore dig.Radius.
        /// </summary>
        private static float DigFootprintRadius(DigRecord dig)
        {
            switch (dig.Mode)
            {
                case DigMode.Surface:
                case DigMode.Raise:
                    return dig.Radius * OuterRadiusMultiplier;
                case DigMode.Smooth:
                case DigMode.Level:
                    return dig.Radius;
                case DigMode.OpenHoleDeepen:
                    return 2.95f;
                default:
                    return 1.45f;
            }

        }
        /// <summary>
        /// Returns true only when the heightmap under worldPos is registered in _chunks and its
        /// entry has a mesh object. When the entry exists but MeshObject is null, data is still set
        /// while the method returns false.
        /// </summary>
        private bool TryGetChunkAt(Vector3 worldPos, out ChunkRenderData data)
        {
            data = null;
            var hm = Heightmap.FindHeightmap(worldPos);
            if (hm == null || !_chunks.TryGetValue(hm.GetInstanceID(), out data))
            {
                return false;
            }

            return data?.MeshObject != null;
        }
        /// <summary>
        /// Floors the offset from the chunk origin into a cell index and accepts only 0..63 on both
        /// axes. Example with the origin at x 0: world x 63.99 gives cell 63, and world x 64.0
        /// gives cell 64, which is rejected.
        /// </summary>
        private static bool TryGetLocalCell(ChunkRenderData data, Vector3 worldPos, out int cx, out int cz)
        {
            Vector3 localOrigin = data.MeshObject.transform.position;
            cx = Mathf.FloorToInt(worldPos.x - localOrigin.x);
            cz = Mathf.FloorToInt(worldPos.z - localOrigin.z);
            return cx >= 0 && cz >= 0 && cx < 64 && cz < 64;
        }

        #region Globalterrain sampling overrides
        /// <summary>
        /// Samples the plain heightmap height, so any voxel edit at this position has no effect on
        /// the result.
        /// </summary>
        public bool OriginalHeight(Vector3 worldPos, out float height)
        {
            return Heightmap.GetHeight(worldPos, out height);
        }

        /// <summary>
        /// Cells are stored row-major (z * 64 + x). A position outside any chunk, or outside its
        /// 64x64 cells, counts as not replaced.
        /// </summary>
        public bool IsReplaced(Vector3 worldPos)
        {
            if (TryGetChunkAt(worldPos, out ChunkRenderData data) &&
                TryGetLocalCell(data, worldPos, out int cx, out int cz))
            {
                return data.CellReplaced[cz * 64 + cx];
            }

            return false;
        }

        /// <summary>
        /// Returns the walkable surface height. It returns heightmapY unchanged when there is no
        /// voxel field, when the heights are short, or when the column is not replaced. Otherwise
        /// it interpolates bilinearly between the four corner column tops of the cell. Example: xF
        /// 12.25 and zF 40.5 give cell (12, 40) with u 0.25 and w 0.5. At the far edge, xF 64 is
        /// kept in cell 63 with u 1.
        /// </summary>
        public float SurfaceHeight(Vector3 worldPos, float heightmapY)
        {
            if (!TryGetChunkAt(worldPos, out ChunkRenderData data) || data.Chunk == null)
            {
                return heightmapY;
            }

            Heightmap hm = data.Heightmap;
            List<float> heights = GetHeightsArray(hm);
            int stride = hm.m_width + 1;
            if (heights == null || heights.Count < stride * stride)
            {
                return heightmapY;
            }

            Vector3 localOrigin = data.MeshObject.transform.position;
            float xF = Mathf.Clamp(worldPos.x - localOrigin.x, 0f, 64f);
            float zF = Mathf.Clamp(worldPos.z - localOrigin.z, 0f, 64f);
            int cx = Mathf.Min((int)xF, 63);
            int cz = Mathf.Min((int)zF, 63);

            if (!data.CellReplaced[cz * 64 + cx])
            {
                return heightmapY;
            }

            float hmY = hm.transform.position.y;
            // Each corner starts from the heightmap lattice height (stride width + 1) plus the
            // heightmap's world Y, and ColumnTopY turns that into the column top it returns for
            // that corner.
            float CornerY(int vx, int vz) =>
                ColumnTopY(data, vx, vz, heights[vz * stride + vx] + hmY);

            float u = xF - cx;
            float w = zF - cz;
            float near = Mathf.Lerp(CornerY(cx, cz), CornerY(cx + 1, cz), u);
            float far = Mathf.Lerp(CornerY(cx, cz + 1), CornerY(cx + 1, cz + 1), u);
            return Mathf.Lerp(near, far, w);
        }

        /// <summary>
        /// Positions outside any chunk or voxel field count as not air, so callers treat unknown
        /// space as solid. A sample of exactly 0 also counts as not air.
        /// </summary>
        public bool IsVoxelAir(Vector3 pos)
        {
            if (!TryGetChunkAt(pos, out ChunkRenderData data) || data.Chunk == null)
            {
                return false;
            }

            if (!TryGetLocalVoxelPos(data, pos, out Vector3 local))
            {
                return false;
            }

            return SampleSdfTri(data.Chunk, local.x, local.y, local.z) > 0f;
        }

        /// <summary>
        /// Both ends are inclusive (0..64), unlike the 0..63 cell check, because the voxel lattice
        /// has 65 samples per axis.
        /// </summary>
        private static bool TryGetLocalVoxelPos(ChunkRenderData data, Vector3 worldPos, out Vector3 local)
        {
            local = worldPos - data.MeshObject.transform.position;
            return local.x >= 0f && local.x <= 64f &&
                   local.y >= 0f && local.y <= 64f &&
                   local.z >= 0f && local.z <= 64f;
        }

        // --------------------------------------------------------
        // Y-AWARE CAVE PASSAGE
        // --------------------------------------------------------

        private static bool HasSolidAbove(ChunkRenderData data, Vector3 local)
        {
            // Walks upward from just above local.y in SolidAboveScanStep increments, and any
            // negative sample means solid overhead. The search stays inside this chunk, so solid
            // in a chunk stacked above is not seen.
            for (float y = local.y + SolidAboveScanStep; y <= 64f; y += SolidAboveScanStep)
            {
                if (SampleSdfTri(data.Chunk, local.x, y, local.z) < 0f)
                {
                    return true;
                }
            }

            // A last sample at exactly y 64 covers the top face when the step sequence does not
            // land on it.
            return SampleSdfTri(data.Chunk, local.x, 64f, local.z) < 0f;
        }

        /// Steps upward from a buried position until the voxel field turns to air.
        public bool TryFindAirAbove(Vector3 pos, float maxRise, out float airY)
        {
            airY = pos.y;
            if (!TryGetChunkAt(pos, out ChunkRenderData data) || data.Chunk == null)
            {
                return false;
            }

            if (!TryGetLocalVoxelPos(data, pos, out Vector3 local))
            {
                return false;
            }

            // Only buried positions qualify. A sample above BuriedSdfMax returns false at once,
            // with airY left at pos.y.
            if (SampleSdfTri(data.Chunk, local.x, local.y, local.z) > BuriedSdfMax)
            {
                return false;
            }

            // The scan stops at maxRise or at the chunk top, whichever comes first. Example: with
            // a step of 0.25 and air first found on the third step, airY = pos.y + 0.75. If no air
            // is found, airY stays pos.y and the method returns false.
            for (float rise = AirScanStep; rise <= maxRise && local.y + rise <= 64f; rise += AirScanStep)
            {
                if (SampleSdfTri(data.Chunk, local.x, local.y + rise, local.z) > 0f)
                {
                    airY = pos.y + rise;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tests only XZ overlap between the square center ± halfSize and the bounds of each
        /// enabled chunk renderer; height is ignored. Because the comparisons are strict, edges
        /// that just touch count as an overlap.
        /// </summary>
        public bool HasVoxelGeometryNear(Vector3 center, float halfSize)
        {
            foreach (var data in _chunks.Values)
            {
                if (data?.Renderer == null ||
                    !data.Renderer.enabled)
                {
                    continue;
                }

                Bounds bounds = data.Renderer.bounds;
                if (bounds.max.x < center.x - halfSize ||
                    bounds.min.x > center.x + halfSize ||
                    bounds.max.z < center.z - halfSize ||
                    bounds.min.z > center.z + halfSize)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// A void only counts as a cavity when dug air sits under solid — not an open hole to the sky.
        /// </summary>
        public bool IsInCavity(Vector3 pos)
        {
            if (!TryGetChunkAt(pos, out ChunkRenderData data) || data.Chunk == null)
            {
                return false;
            }

            if (!TryGetLocalVoxelPos(data, pos, out Vector3 local))
            {
                return false;
            }

            // A sample of 0 or below is solid or exactly on the surface, and neither counts as a
            // cavity.
            if (SampleSdfTri(data.Chunk, local.x, local.y, local.z) <= 0f)
            {
                return false;
            }

            return HasSolidAbove(data, local);
        }

        /// <summary>
        /// True only for positions more than 1 unit below the vanilla height in a column the voxels
        /// have not replaced. This query needs no voxel field, only a registered chunk with a mesh
        /// object.
        /// </summary>
        public bool IsBelowNativeSurface(Vector3 pos)
        {
            if (!TryGetChunkAt(pos, out ChunkRenderData data) ||
                !TryGetLocalCell(data, pos, out int cx, out int cz) ||
                data.CellReplaced[cz * 64 + cx])
            {
                return false;
            }

            return OriginalHeight(pos, out float vanillaY) && pos.y < vanillaY - 1f;
        }

        /// <summary>
        /// Dug air below vanilla ground, or inside a sealed cavity.
        /// </summary>
        public bool IsInDugAir(Vector3 pos)
        {
            if (!TryGetChunkAt(pos, out ChunkRenderData data) || data.Chunk == null)
            {
                return false;
            }

            if (!TryGetLocalVoxelPos(data, pos, out Vector3 local))
            {
                return false;
            }

            // Same air test as IsInCavity, but the check below the vanilla surface comes first, so
            // an open pit below ground counts even with sky above it.
            if (SampleSdfTri(data.Chunk, local.x, local.y, local.z) <= 0f)
            {
                return false;
            }

            if (OriginalHeight(pos, out float vanillaY) && pos.y < vanillaY - 1f)
            {
                return true;
            }

            return HasSolidAbove(data, local);
        }

        /// <summary>
        /// The operation's sphere plus a 1-unit margin must lie inside the chunk's vertical span
        /// [base, base + 64]. Example with base 0: center y 10 and radius 3 span 6..14 and fit.
        /// Center y 62 and radius 2 reach 65 and are rejected.
        /// </summary>
        private bool OpFitsVerticalWindow(Vector3 center, float radius)
        {
            if (!TryGetChunkAt(center, out ChunkRenderData data))
            {
                return false;
            }

            float localBase = data.MeshObject.transform.position.y;
            float bottom = center.y - radius - 1f;
            float top = center.y + radius + 1f;
            return bottom >= localBase && top <= localBase + 64f;
        }

        #endregion

        /// <summary>
        /// Allocates the intact field the first time a cell is dug.
        /// </summary>
        private void EnsureChunkAllocated(ChunkRenderData data)
        {
            // Runs once per chunk: later calls see the allocated field and return, so seeding
            // happens only on first allocation.
            if (data.Chunk != null)
            {
                return;
            }

            data.Chunk = new VoxelChunk();
            SeedIntactVoxels(data);
        }

        /// <summary>
        /// Fills cells never touched by digging with the intact terrain field, so meshing can
        /// extend beyond the dug footprint and the silhouette stays seamless. Altered cells
        /// are kept — this never overwrites real edits.
        /// </summary>
        private void SeedIntactVoxels(ChunkRenderData data)
        {
            // On short or missing heights, the chunk stays allocated but unseeded.
            List<float> heights = GetHeightsArray(data.Heightmap);
            int stride = data.Heightmap.m_width + 1;
            if (heights == null || heights.Count < stride * stride)
            {
                return;
            }

            float hmY = data.Heightmap.transform.position.y;
            int baseY = Mathf.RoundToInt(data.MeshObject.transform.position.y);
            VoxelChunk chunk = data.Chunk;
            int seeded = 0;
            int preserved = 0;

            // Loops 0..64 inclusive on every axis to cover the full 65-sample lattice.
            for (int vz = 0; vz <= 64; vz++)
            {
                for (int vx = 0; vx <= 64; vx++)
                {
                    float natY = heights[vz * stride + vx] + hmY;
                    for (int vy = 0; vy <= 64; vy++)
                    {
                        if (chunk.IsAltered(vx, vy, vz))
                        {
                            preserved++;
                            continue;
                        }

                        // Signed distance to the natural surface: > 0 in air, < 0 inside rock.
                        float sdf = Mathf.Clamp(baseY + vy - natY, -1f, 1f);
                        // Example with baseY 0 and natY 10.4: vy 10 gives -0.4 and vy 11 gives
                        // 0.6, while vy 9 and below clamp to -1 and vy 12 and above clamp to 1.
                        // Only a voxel exactly on the surface takes SeedSurfaceValue.
                        if (sdf == 0f)
                        {
                            sdf = SeedSurfaceValue;
                        }

                        chunk.SetIntact(vx, vy, vz, sdf);
                        seeded++;
                    }
                }
            }

            // Stores the hash of the heights used for this seed, so ReseedDirtyChunks can tell
            // later whether they changed.
            data.SeededHeightsHash = ComputeHeightsHash(data.Heightmap);

            if (VerboseLogs)
            {
                DebugLog($"[seed] hm={data.Heightmap.gameObject.name} " +
                    $"intact={seeded} altered={preserved} reseeds={data.ReseedCount}");
            }
        }

        /// <summary>
        /// The heightmap can change after we build the cave, which invalidates intact voxels
        /// seeded from the old heights. Re-seed only the cells that were captured instead of
        /// dug, then remesh once.
        /// </summary>
        private void ReseedDirtyChunks()
        {
            // A null list means no heightmap was reported dirty.
            List<int> dirtyIds = HolePunchSystem.TakeHeightsDirty();
            if (dirtyIds == null)
            {
                return;
            }

            foreach (int hmId in dirtyIds)
            {
                // Skips ids with no chunk, no heightmap or no voxel field yet; such a field is
                // seeded from the then-current heights on its first dig. Entries with a pending
                // build in _pendingBuildHash are skipped as well.
                if (!_chunks.TryGetValue(hmId, out ChunkRenderData data) ||
                    data?.Heightmap == null ||
                    data.Chunk == null ||
                    _pendingBuildHash.ContainsKey(hmId))
                {
                    continue;
                }

                // The heights still match the seed, so the voxels stay valid and only the
                // underground masks, if present, are refreshed.
                if (ComputeHeightsHash(data.Heightmap) == data.SeededHeightsHash)
                {
                    if (data.UndergroundMask != null)
                    {
                        RefreshUndergroundMasks(data);
                    }

                    continue;
                }

                // Reseeding keeps altered voxels. Cell ownership is then recomputed over the whole
                // chunk before a single remesh.
                data.ReseedCount++;
                SeedIntactVoxels(data);
                RefreshCellOwnership(data, CellRect.Whole);
                RebuildMesh(data);
            }
        }

        // 64-bit FNV-1a over heights quantized to millionths.
        private static long ComputeHeightsHash(Heightmap hm)
        {
            List<float> heights = GetHeightsArray(hm);
            if (heights == null)
            {
                // A heightmap without heights hashes to 0.
                return 0;
            }

            long hash = unchecked((long)0xcbf29ce484222325UL);
            for (int i = 0; i < heights.Count; i++)
            {
                // Each height is truncated to whole millionths before mixing, so differences far
                // below that step usually leave the hash unchanged.
                long q = (long)(heights[i] * 1e6f);
                hash = unchecked((hash ^ q) * 1099511628211L);
            }

            return hash;
        }

        private void RebuildMesh(ChunkRenderData data)
        {
            // The water plane is refreshed before meshing, and the water mesh and flood
            // propagation run after the new voxel mesh is built.
            RefreshWaterPlane(data);
            BuildVoxelMesh(data);
            if (data.Heightmap != null && _waters.TryGetValue(data.Heightmap.GetInstanceID(), out WaterRenderData waterData))
            {
                RebuildWaterMeshFromHoles(waterData);
            }

            PropagateFloodChanges();
        }

        private void BuildVoxelMesh(ChunkRenderData data)
        {
            // The flag is set first, so the early-out paths below also mark water streams dirty.
            _waterStreamsDirty = true;
            Func<long, float> toMs = (long ticks) =>
                (float)(ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency);

            // Skip an empty chunk before fetching the heights.
            List<float> heights = data.Chunk != null ? GetHeightsArray(data.Heightmap) : null;
            int heightCount = PaintLatticeSize * PaintLatticeSize;
            // With no voxel field or too few heights, the chunk is emptied and hidden, and the
            // collider is detached so nothing stale stays solid.
            if (data.Chunk == null || heights == null || heights.Count < heightCount)
            {
                data.Mesh.Clear();
                SetChunkVisible(data, false);
                if (data.Collider != null)
                {
                    data.Collider.sharedMesh = null;
                }

                return;
            }

            Vector3 localOrigin = data.MeshObject.transform.position;

            // -------------------------------------------------------
            // Marching cubes
            // -------------------------------------------------------
            System.Diagnostics.Stopwatch stopwatch =
                VerboseLogs ? System.Diagnostics.Stopwatch.StartNew() : null;

            MeshingInput input = BuildMeshingInput(data, heights, localOrigin);
            MeshData meshData = MarchingCubesMesher.Build(data.Chunk, input);
            // Timing is read from the stopwatch only when VerboseLogs created one; otherwise the
            // value is 0.
            long mcDurationTicks = stopwatch?.ElapsedTicks ?? 0L;

            data.Mesh.Clear();
            // The mesh was already cleared above, so hiding the renderer and detaching the
            // collider leave nothing behind.
            if (meshData.Vertices.Count == 0)
            {
                SetChunkVisible(data, false);
                if (data.Collider != null)
                {
                    data.Collider.sharedMesh = null;
                }

                return;
            }

            // Corner order as used below: 0 is low x, low z; 1 is high x, low z; 2 is low x, high
            // z; 3 is high x, high z.
            BiomeSector[] corners = GetCornerBiomes(data.Heightmap);
            Color32 v00 = CornerBiomeColor(corners, 0);
            Color32 v10 = CornerBiomeColor(corners, 1);
            Color32 v01 = CornerBiomeColor(corners, 2);
            Color32 v11 = CornerBiomeColor(corners, 3);

            System.Diagnostics.Stopwatch vertStopwatch =
                VerboseLogs ? System.Diagnostics.Stopwatch.StartNew() : null;

            int vertexCount = meshData.Vertices.Count;
            Vector3[] verts = new Vector3[vertexCount];
            Vector2[] uvs = new Vector2[vertexCount];
            Color32[] colors = new Color32[vertexCount];
            MeshStats stats = default;
            for (int i = 0; i < vertexCount; i++)
            {
                Vertex3 v = meshData.Vertices[i];
                verts[i] = new Vector3(v.X, v.Y, v.Z);
                if (meshData.OnTerrainSurface[i])
                {
                    stats.Analytic++;
                }

                // UVs span the chunk from 0 to 1. SmoothStep eases the biome blend toward the
                // corners; for example, x 0.25 weights the far corner by 0.15625 rather than 0.25.
                float localX = v.X / 64f;
                float localZ = v.Z / 64f;
                uvs[i] = new Vector2(localX, localZ);

                float lerpX = Mathf.SmoothStep(0f, 1f, localX);
                float lerpZ = Mathf.SmoothStep(0f, 1f, localZ);
                Color32 top0 = Color32.Lerp(v00, v10, lerpX);
                Color32 top1 = Color32.Lerp(v01, v11, lerpX);
                colors[i] = Color32.Lerp(top0, top1, lerpZ);
            }

            long vertDurationTicks = vertStopwatch?.ElapsedTicks ?? 0L;

            // -------------------------------------------------------
            // Normals.
            // -------------------------------------------------------
            // Off-surface vertices use SDF normals; surface vertices sample the
            // heightmap normal by XZ, from the render-mesh lattice when available.
            stats.NormalsFromRenderMesh =
                TryBuildHeightmapNormalLookup(data.Heightmap);
            Vector3[] normals = BuildVertexNormals(
                data, heights, meshData, verts, localOrigin,
                stats.NormalsFromRenderMesh);

            // -------------------------------------------------------
            // Filter triangles and sort them into paint submeshes.
            // -------------------------------------------------------
            System.Diagnostics.Stopwatch filterStopwatch =
                VerboseLogs ? System.Diagnostics.Stopwatch.StartNew() : null;

            List<int> tris = meshData.Indices;
            SubmeshSorter sorter = new SubmeshSorter(data, CollectPaintedBands(data), tris.Count);
            // The loop steps one full index triple at a time, and a trailing partial triple is
            // ignored.
            for (int t = 0; t + 2 < tris.Count; t += 3)
            {
                int i0 = tris[t];
                int i1 = tris[t + 1];
                int i2 = tris[t + 2];

                // Triangles that repeat an index have no area and are counted, then dropped.
                if (IsCollapsedTriangle(i0, i1, i2))
                {
                    stats.DroppedDegenerate++;
                    continue;
                }

                // Bucket by centroid, lowest corner height and face normal.
                List<int> list = sorter.For(
                    (verts[i0] + verts[i1] + verts[i2]) / 3f,
                    Mathf.Min(verts[i0].y, Mathf.Min(verts[i1].y, verts[i2].y)),
                    (normals[i0] + normals[i1] + normals[i2]).normalized);

                list.Add(i0);
                list.Add(i1);
                list.Add(i2);
            }

            long filtDurationTicks = filterStopwatch?.ElapsedTicks ?? 0L;

            // Every triangle was filtered out: the mesh is already cleared, so the chunk is hidden
            // and the collider detached.
            if (sorter.IsEmpty)
            {
                SetChunkVisible(data, false);
                if (data.Collider != null)
                {
                    data.Collider.sharedMesh = null;
                }

                DebugLog($"[mesh] chunk={data.Heightmap?.gameObject.name} all triangles filtered, renderer disabled");
                return;
            }

            // 32-bit indices allow more than 65535 vertices. Vertices are assigned before the
            // submeshes reference them, and normals and UVs are set before RecalculateTangents,
            // which uses them.
            data.Mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            data.Mesh.vertices = verts;
            data.Mesh.uv = uvs;
            data.Mesh.colors32 = colors;
            sorter.ApplyTo(data);
            data.Mesh.normals = normals;
            data.Mesh.RecalculateTangents();
            data.Mesh.RecalculateBounds();
            MarkSurfaceSeamTexels(data, verts, meshData.OnTerrainSurface, sorter);

            SyncUndergroundMasks(data, sorter.PaintedBands);
            DebugLog($"[mesh] verts={verts.Length} surfaceTris={sorter.Surface.Count / 3} undergroundTris={sorter.UndergroundTriangleCount} paintBands={data.SubmeshPaintBands.Count}");

            // Clearing sharedMesh before assigning the same Mesh object again makes the collider
            // take up the rebuilt geometry.
            if (data.Collider != null)
            {
                data.Collider.sharedMesh = null;
                data.Collider.sharedMesh = data.Mesh;
            }

            TryApplyTerrainMaterial(data);
            SetChunkVisible(data, true);

            // Open-edge counting and the mesh diagnostics run only in verbose mode, because they
            // walk every triangle again.
            if (VerboseLogs)
            {
                DebugLog(
                    $"[perf] RebuildMesh mc={toMs(mcDurationTicks):F1}ms " +
                    $"samp={toMs(vertDurationTicks):F1}ms filt={toMs(filtDurationTicks):F1}ms " +
                    $"tris={sorter.Surface.Count / 3}");
                stats.OpenEdges = CountOpenEdges(meshData);
                LogMeshDiagnostics(data, verts, sorter.Surface, stats);
            }
        }

        /// <summary>
        /// Fills the reused data.SurfaceLocalY buffer with heights in chunk-local Y: each height
        /// plus the heightmap's world Y minus the chunk origin Y. Example: a heightmap at y 0, a
        /// chunk origin at y -32 and a height of 10 give 42. The caller has already checked that
        /// heights holds at least heightCount entries.
        /// </summary>
        private static MeshingInput BuildMeshingInput(
            ChunkRenderData data,
            List<float> heights,
            Vector3 localOrigin)
        {
            const int heightCount = PaintLatticeSize * PaintLatticeSize;
            float[] surfaceLocalY = data.SurfaceLocalY ?? (data.SurfaceLocalY = new float[heightCount]);
            float hmY = data.Heightmap.transform.position.y - localOrigin.y;
            for (int i = 0; i < heightCount; i++)
            {
                surfaceLocalY[i] = heights[i] + hmY;
            }

            return new MeshingInput(data.CellReplaced, surfaceLocalY);
        }

        /// <summary>
        /// Fills the shared static s_heightmapNormals grid from the heightmap's render mesh, so
        /// sampling must follow the build for the same heightmap. Vertex positions are centred on
        /// the heightmap and shifted by half the extent into lattice indices. Example with width 64
        /// and scale 1: x -32 maps to 0 and x 32 maps to 64. The method returns true only when
        /// every lattice slot received a usable normal.
        /// </summary>
        private static bool TryBuildHeightmapNormalLookup(Heightmap hm)
        {
            Mesh renderMesh = HeightmapRenderMesh(hm);
            if (renderMesh == null)
            {
                return false;
            }
            Vector3[] normals = renderMesh.normals;
            Vector3[] vertices = renderMesh.vertices;
            if (normals.Length == 0 || normals.Length != vertices.Length)
            {
                return false;
            }

            int n = PaintLatticeSize;
            float halfExtent = hm.m_width * hm.m_scale * 0.5f;
            float invScale = 1f / hm.m_scale;
            Array.Clear(s_heightmapNormals, 0, s_heightmapNormals.Length);

            int assigned = 0;
            for (int i = 0; i < vertices.Length; i++)
            {
                int x = Mathf.RoundToInt((vertices[i].x + halfExtent) * invScale);
                int z = Mathf.RoundToInt((vertices[i].z + halfExtent) * invScale);
                if (x >= 0 && z >= 0 && x < n && z < n)
                {
                    int idx = z * n + x;
                    // A slot is counted the first time it goes from empty to a usable normal.
                    // Later duplicates overwrite the slot but are not counted again.
                    if (s_heightmapNormals[idx].sqrMagnitude < 0.5f && normals[i].sqrMagnitude >= 0.5f)
                    {
                        assigned++;
                    }

                    s_heightmapNormals[idx] = normals[i];
                }
            }

            return assigned == n * n;
        }

        /// <summary>
        /// Interpolates the lattice normals bilinearly, in the same cell layout as SurfaceHeight. A
        /// result that cancels to near zero falls back to straight up.
        /// </summary>
        private static Vector3 SampleHeightmapNormalLookup(float x, float z)
        {
            const int n = PaintLatticeSize;
            x = Mathf.Clamp(x, 0f, 64f);
            z = Mathf.Clamp(z, 0f, 64f);
            int x0 = Mathf.Min((int)x, 63);
            int z0 = Mathf.Min((int)z, 63);
            float tx = x - x0;
            float tz = z - z0;
            Vector3 n00 = s_heightmapNormals[z0 * n + x0];
            Vector3 n10 = s_heightmapNormals[z0 * n + x0 + 1];
            Vector3 n01 = s_heightmapNormals[(z0 + 1) * n + x0];
            Vector3 n11 = s_heightmapNormals[(z0 + 1) * n + x0 + 1];
            Vector3 near = Vector3.Lerp(n00, n10, tx);
            Vector3 far = Vector3.Lerp(n01, n11, tx);
            Vector3 result = Vector3.Lerp(near, far, tz);
            if (result.sqrMagnitude <= 1e-6f)
            {
                return Vector3.up;
            }

            return result.normalized;
        }

        /// <summary>
        /// Vertices off the terrain surface take the SDF gradient. Surface vertices take the
        /// render-mesh lookup when it is complete, and otherwise a finite-difference normal from
        /// the heights, so the voxel surface shades like the neighbouring heightmap.
        /// </summary>
        private static Vector3[] BuildVertexNormals(
            ChunkRenderData data,
            List<float> heights,
            MeshData meshData,
            Vector3[] verts,
            Vector3 localOrigin,
            bool useRenderMeshNormals)
        {
            Vector3[] normals = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                Vector3 lp = verts[i];
                if (!meshData.OnTerrainSurface[i])
                {
                    normals[i] = ComputeSdfNormal(data.Chunk, lp.x, lp.y, lp.z);
                    continue;
                }

                normals[i] = useRenderMeshNormals
                    ? SampleHeightmapNormalLookup(lp.x, lp.z)
                    : SampleHeightmapMeshNormalCached(
                        data.Heightmap,
                        heights,
                        new Vector3(localOrigin.x + lp.x, 0f, localOrigin.z + lp.z),
                        Vector3.up);
            }

            return normals;
        }

        private static void SetChunkVisible(ChunkRenderData data, bool visible)
        {
            data.Renderer.enabled = visible;
            if (data.FillLight != null)
            {
                data.FillLight.enabled = visible;
            }
        }

        /// <summary>
        /// Fetches the heights on every call; loops should use the cached variant with a heights
        /// list they already hold.
        /// </summary>
        private static float SampleHeightmapMeshY(Heightmap hm, Vector3 worldXZ, float fallback) =>
            SampleHeightmapMeshYCached(hm, GetHeightsArray(hm), worldXZ, fallback);

        /// <summary>
        /// Maps world XZ into heightmap lattice coordinates, which are centred on the heightmap's
        /// transform, hence the half-width offset. It then interpolates over the triangle on its
        /// side of the u + v = 1 diagonal. Example: u 0.25 and v 0.25 give 0.5*h00 + 0.25*h01 +
        /// 0.25*h10.
        /// </summary>
        private static float SampleHeightmapMeshYCached(
            Heightmap hm,
            List<float> heights,
            Vector3 worldXZ,
            float fallback)
        {
            if (hm == null)
            {
                return fallback;
            }

            Vector3 pos = hm.transform.position;
            float invScale = 1f / hm.m_scale;
            float localX = Mathf.Clamp((worldXZ.x - pos.x) * invScale + hm.m_width * 0.5f, 0f, hm.m_width);
            float localZ = Mathf.Clamp((worldXZ.z - pos.z) * invScale + hm.m_width * 0.5f, 0f, hm.m_width);

            int x0 = Mathf.Min((int)localX, hm.m_width - 1);
            int z0 = Mathf.Min((int)localZ, hm.m_width - 1);
            float u = localX - x0;
            float v = localZ - z0;
            int stride = hm.m_width + 1;

            if (x0 < 0 || z0 < 0 || x0 + 1 >= stride || z0 + 1 >= stride)
            {
                return fallback;
            }

            if (heights == null || heights.Count < stride * stride)
            {
                return fallback;
            }

            float h00 = heights[z0 * stride + x0];
            float h10 = heights[z0 * stride + (x0 + 1)];
            float h01 = heights[(z0 + 1) * stride + x0];
            float h11 = heights[(z0 + 1) * stride + (x0 + 1)];

            float localY = u + v <= 1f
                ? (1f - u - v) * h00 + v * h01 + u * h10
                : (1f - v) * h10 + (1f - u) * h01 + (u + v - 1f) * h11;

            return localY + pos.y;
        }

        /// <summary>
        /// Uses a central difference one lattice step to each side. NaN is passed as the sample
        /// fallback, so any failed sample returns the caller's fallback rather than a partial
        /// normal.
        /// </summary>
        private static Vector3 SampleHeightmapMeshNormalCached(
            Heightmap hm,
            List<float> heights,
            Vector3 worldXZ,
            Vector3 fallback)
        {
            if (hm == null)
            {
                return fallback;
            }

            float step = hm.m_scale;
            float hL = SampleHeightmapMeshYCached(hm, heights, new Vector3(worldXZ.x - step, 0f, worldXZ.z), float.NaN);
            float hR = SampleHeightmapMeshYCached(hm, heights, new Vector3(worldXZ.x + step, 0f, worldXZ.z), float.NaN);
            float hD = SampleHeightmapMeshYCached(hm, heights, new Vector3(worldXZ.x, 0f, worldXZ.z - step), float.NaN);
            float hU = SampleHeightmapMeshYCached(hm, heights, new Vector3(worldXZ.x, 0f, worldXZ.z + step), float.NaN);

            if (float.IsNaN(hL) || float.IsNaN(hR) || float.IsNaN(hD) || float.IsNaN(hU))
            {
                return fallback;
            }

            // The gradient of the height samples forms an upward-facing normal; a flat area gives
            // (0, 2*step, 0), which normalises to straight up.
            Vector3 normal = new Vector3(hL - hR, 2f * step, hD - hU);
            if (normal.sqrMagnitude <= 1e-6f)
            {
                return fallback;
            }

            return normal.normalized;
        }

        private static float SampleSdfTri(VoxelChunk chunk, float x, float y, float z)
        {
            // Clamp into the 64x64x64 volume. Callers sometimes ask for points just
            // outside the chunk bounds (e.g. +/-1 to build a normal at the border).
            x = Mathf.Clamp(x, 0f, 64f);
            y = Mathf.Clamp(y, 0f, 64f);
            z = Mathf.Clamp(z, 0f, 64f);

            // Capping the lower index at 63 keeps the upper index at or below 64. Example: x 64
            // gives x0 63 and tx 1, which reads exactly the last lattice sample.
            int x0 = Mathf.Min((int)Mathf.Floor(x), 63);
            int y0 = Mathf.Min((int)Mathf.Floor(y), 63);
            int z0 = Mathf.Min((int)Mathf.Floor(z), 63);
            int x1 = x0 + 1;
            int y1 = y0 + 1;
            int z1 = z0 + 1;

            float tx = x - x0;
            float ty = y - y0;
            float tz = z - z0;

            float c000 = chunk.Get(x0, y0, z0).Value;
            float c100 = chunk.Get(x1, y0, z0).Value;
            float c010 = chunk.Get(x0, y1, z0).Value;
            float c110 = chunk.Get(x1, y1, z0).Value;
            float c001 = chunk.Get(x0, y0, z1).Value;
            float c101 = chunk.Get(x1, y0, z1).Value;
            float c011 = chunk.Get(x0, y1, z1).Value;
            float c111 = chunk.Get(x1, y1, z1).Value;

            float c00 = c000 * (1f - tx) + c100 * tx;
            float c10 = c010 * (1f - tx) + c110 * tx;
            float c01 = c001 * (1f - tx) + c101 * tx;
            float c11 = c011 * (1f - tx) + c111 * tx;

            float c0 = c00 * (1f - ty) + c10 * ty;
            float c1 = c01 * (1f - ty) + c11 * ty;

            return c0 * (1f - tz) + c1 * tz;
        }

        /// <summary>
        /// If the gradient vanishes, a near-up vector is used. A result with both x and z below
        /// 0.001 is nudged to 0.001 on each and normalised again.
        /// </summary>
        private static Vector3 ComputeSdfNormal(VoxelChunk chunk, float x, float y, float z)
        {
            // Central difference over +/-1; CentralSpanRatio rescales the gradient where
            // the sample span is clamped at the chunk border.
            float dx = (SampleSdfTri(chunk, x + 1f, y, z) - SampleSdfTri(chunk, x - 1f, y, z)) * CentralSpanRatio(x, 1f);
            float dy = (SampleSdfTri(chunk, x, y + 1f, z) - SampleSdfTri(chunk, x, y - 1f, z)) * CentralSpanRatio(y, 1f);
            float dz = (SampleSdfTri(chunk, x, y, z + 1f) - SampleSdfTri(chunk, x, y, z - 1f)) * CentralSpanRatio(z, 1f);

            Vector3 n = new Vector3(dx, dy, dz);
            if (n.sqrMagnitude < 1e-8f)
            {
                n = new Vector3(0.001f, 1f, 0.001f);
            }

            Vector3 result = n.normalized;

            if (Mathf.Abs(result.x) < 0.001f && Mathf.Abs(result.z) < 0.001f)
            {
                result.x = 0.001f;
                result.z = 0.001f;
                result.Normalize();
            }

            return result;
        }

        /// <summary>
        /// Example at the border, with c 0.5 and h 1: the span clamps to min(1.5, 64) - max(-0.5,
        /// 0) = 1.5, so the ratio is 2 / 1.5 ≈ 1.33. This restores the full-step scale of the
        /// difference.
        /// </summary>
        private static float CentralSpanRatio(float c, float h)
        {
            if (c - h >= 0f && c + h <= 64f)
            {
                return 1f;
            }

            float clampedSpan = Mathf.Min(c + h, 64f) - Mathf.Max(c - h, 0f);
            if (clampedSpan <= 1e-6f)
            {
                return 1f;
            }

            return (2f * h) / clampedSpan;
        }

        private static bool IsCollapsedTriangle(int i0, int i1, int i2) =>
            i0 == i1 || i1 == i2 || i0 == i2;

        /// <summary>
        /// Counts edges used by exactly one triangle, for diagnostics only. Edges touching a
        /// terrain-surface vertex, and edges with both ends on the chunk boundary, are excluded
        /// from the count.
        /// </summary>
        private static int CountOpenEdges(MeshData meshData)
        {
            List<int> tris = meshData.Indices;
            Dictionary<long, int> uses = new Dictionary<long, int>(tris.Count);
            for (int t = 0; t + 2 < tris.Count; t += 3)
            {
                int i0 = tris[t];
                int i1 = tris[t + 1];
                int i2 = tris[t + 2];
                if (IsCollapsedTriangle(i0, i1, i2))
                {
                    continue;
                }

                CountEdgeUse(i0, i1, uses);
                CountEdgeUse(i1, i2, uses);
                CountEdgeUse(i2, i0, uses);
            }

            int open = 0;
            foreach (var kv in uses)
            {
                if (kv.Value != 1)
                {
                    continue;
                }

                // Unpacks the ordered vertex pair from the upper and lower 32 bits of the key.
                int a = (int)(kv.Key >> 32);
                int b = (int)(kv.Key & uint.MaxValue);
                if (meshData.OnTerrainSurface[a] || meshData.OnTerrainSurface[b])
                {
                    continue;
                }

                if (IsOnChunkBorder(meshData.Vertices[a]) && IsOnChunkBorder(meshData.Vertices[b]))
                {
                    continue;
                }

                open++;
            }

            return open;
        }

        private static void CountEdgeUse(int a, int b, Dictionary<long, int> uses)
        {
            // Orders the pair so both directions of an edge share one key. The uint cast keeps the
            // low half from sign-extending into the high half.
            long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
            uses.TryGetValue(key, out int n);
            uses[key] = n + 1;
        }

        /// <summary>
        /// The comparisons are inclusive, so vertices exactly on a face of the 0..64 cube count as
        /// border vertices.
        /// </summary>
        private static bool IsOnChunkBorder(Vertex3 v) =>
            v.X <= 0f || v.X >= 64f ||
            v.Z <= 0f || v.Z >= 64f ||
            v.Y <= 0f || v.Y >= 64f;
    }
}

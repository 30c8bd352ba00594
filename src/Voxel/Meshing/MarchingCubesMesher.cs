using System;
using System.Collections.Generic;
using UnityEngine;
using Terraform.Voxel.Core;

namespace Terraform.Voxel.Meshing
{
    // Turns one voxel chunk into triangles.
    public static class MarchingCubesMesher
    {
        // Per-cell scratch, reused across the 262 144-cell scan.
        private static readonly float[] _vals = new float[8];
        /// <summary>
        /// This scratch is shared and static, so only one Build may run at a time.
        /// </summary>
        private static readonly Vertex3[] _edgeVerts = new Vertex3[12];
        private static readonly bool[] _edgeAnalytic = new bool[12];
        // Parallels _vals: which corners of the current cell are altered.
        private static readonly bool[] _cornerAltered = new bool[8];

        public static MeshData Build(VoxelChunk chunk, MeshingInput input)
        {
            var data = new MeshData();
            // Key: three 20-bit quantised coords packed into one long.
            var cache = new Dictionary<long, int>();

            // cells 0..63 cover samples 0..64
            for (int cz = 0; cz < VoxelChunk.SIZE; cz++)
                for (int cy = 0; cy < VoxelChunk.SIZE; cy++)
                    for (int cx = 0; cx < VoxelChunk.SIZE; cx++)
                        ProcessCell(chunk, input, cx, cy, cz, data, cache);

            return data;
        }

        private static void ProcessCell(VoxelChunk chunk, MeshingInput input, int cx, int cy, int cz, MeshData data, Dictionary<long, int> cache)
        {
            var corners = MarchingCubesTables.Corners;
            bool altered = false;

            for (int i = 0; i < 8; i++)
            {
                var (vx, vy, vz) = corners[i];
                // Corner samples up to 64 are inside the chunk. Get returns empty beyond that.
                _vals[i] = chunk.Get(cx + vx, cy + vy, cz + vz).Value;
                _cornerAltered[i] = chunk.IsAltered(cx + vx, cy + vy, cz + vz);
                altered |= _cornerAltered[i];
            }

            int cubeIndex = 0;
            for (int i = 0; i < 8; i++)
                if (_vals[i] < 0) cubeIndex |= 1 << i;

            int edgeMask = MarchingCubesTables.EdgeTable[cubeIndex];
            // All corners inside or all outside, so no surface crosses this cell.
            if (edgeMask == 0) return;
            // No corner of this cell is altered and its column is not marked as replaced: nothing to emit here.
            if (!altered && !input.CellReplaced[cz * VoxelChunk.SIZE + cx])
                return;

            var edges = MarchingCubesTables.Edges;
            for (int i = 0; i < 12; i++)
            {
                if ((edgeMask & (1 << i)) != 0)
                {
                    var (ca, cb) = edges[i];
                    // An edge between two unaltered corners takes its vertex from the analytic surface height.
                    bool pristine = !_cornerAltered[ca] && !_cornerAltered[cb];
                    _edgeAnalytic[i] = pristine;
                    _edgeVerts[i] = pristine
                        ? AnalyticEdgeVertex(input, cx, cy, cz, corners[ca], corners[cb])
                        : InterpolatedEdgeVertex(cx, cy, cz, corners[ca], corners[cb], _vals[ca], _vals[cb]);
                }
            }

            var tris = MarchingCubesTables.TriTable;
            for (int i = 0; tris[cubeIndex, i] != -1; i += 3)
            {
                int e0 = tris[cubeIndex, i];
                int e1 = tris[cubeIndex, i + 1];
                int e2 = tris[cubeIndex, i + 2];

                data.Indices.Add(GetOrAddVertex(_edgeVerts[e0], _edgeAnalytic[e0], data, cache));
                // Emitting e0, e2, e1 reverses the table's winding, which flips the side the
                // triangle faces.
                data.Indices.Add(GetOrAddVertex(_edgeVerts[e2], _edgeAnalytic[e2], data, cache));
                data.Indices.Add(GetOrAddVertex(_edgeVerts[e1], _edgeAnalytic[e1], data, cache));
            }
        }

        private static Vertex3 InterpolatedEdgeVertex(int cx, int cy, int cz, (int x, int y, int z) a, (int x, int y, int z) b, float valueA, float valueB)
        {
            // The edge mask picks only edges with one corner below zero and one at or above it, so
            // the divisor is never zero. For example, -0.5 and 1.5 give t = 0.25.
            float t = valueA / (valueA - valueB);

            // Round to avoid float drift between adjacent chunks.
            float x = (float)Math.Round((cx + a.x + t * (b.x - a.x)) * 100d) / 100f;
            float y = (float)Math.Round((cy + a.y + t * (b.y - a.y)) * 100d) / 100f;
            float z = (float)Math.Round((cz + a.z + t * (b.z - a.z)) * 100d) / 100f;

            return new Vertex3(x, y, z);
        }

        // The surface point of an edge between unaltered corners, from the analytic surface height of each column:
        //   a vertical edge sits on its column's surface height;
        //   a horizontal edge is placed where the surface crosses its height, interpolated between the endpoints' columns and
        //   clamped to the edge.
        private static Vertex3 AnalyticEdgeVertex(MeshingInput input, int cx, int cy, int cz, (int x, int y, int z) a, (int x, int y, int z) b)
        {
            int ix = cx + a.x, iz = cz + a.z;
            int jx = cx + b.x, jz = cz + b.z;
            if (ix == jx && iz == jz)
                return new Vertex3(ix, input.SurfaceLocalY[iz * (VoxelChunk.SIZE + 1) + ix], iz); // vertical edge on the column itself

            float y = cy + a.y; // both endpoints share this height (the edge runs along an x/z axis, not y)
            float ay = input.SurfaceLocalY[iz * (VoxelChunk.SIZE + 1) + ix];
            float range = input.SurfaceLocalY[jz * (VoxelChunk.SIZE + 1) + jx] - ay;
            // A flat surface between the columns falls back to the midpoint. For example, heights
            // 10 and 14 at y = 11 give t = 0.25.
            float t = Math.Abs(range) > 1e-6f ? (y - ay) / range : 0.5f;
            if (t < 0f) t = 0f; else if (t > 1f) t = 1f;

            return new Vertex3(ix + t * (jx - ix), y, iz + t * (jz - iz));
        }

        /// <summary>
        /// Vertices are shared by position rounded to 0.01. The first vertex at a position keeps
        /// its analytic flag.
        /// </summary>
        private static int GetOrAddVertex(Vertex3 v, bool analytic, MeshData data, Dictionary<long, int> cache)
        {
            const double scale = 100.0;
            // Twenty bits hold chunk-local coordinates × 100, up to 6 400. Negative values wrap
            // within the mask.
            long qx = (long)Math.Round(v.X * scale) & 0xFFFFF;
            long qy = (long)Math.Round(v.Y * scale) & 0xFFFFF;
            long qz = (long)Math.Round(v.Z * scale) & 0xFFFFF;
            long key = qx | (qy << 20) | (qz << 40);

            if (cache.TryGetValue(key, out int idx))
                return idx;

            idx = data.Vertices.Count;
            data.Vertices.Add(v);
            // OnTerrainSurface stays index-parallel to Vertices.
            data.OnTerrainSurface.Add(analytic);
            cache[key] = idx;
            return idx;
        }
    }
}

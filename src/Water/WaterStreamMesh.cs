using System.Collections.Generic;
using UnityEngine;

namespace Terraform.Water
{
    internal static class WaterStreamMesh
    {
        /// <summary>
        /// UVs are local x/z divided by 16, so the texture repeats every 16 units.
        /// </summary>
        private const float UvTile = 16f;

        // Corners not surrounded by water sit slightly below the mean floor, so the surface
        // edge tucks into the ground instead of floating above it.
        private const float EdgeSink = 0.03f;
        private const float CellSize = 0.5f;

        private static readonly List<Vector3> Vertices = new List<Vector3>();
        private static readonly List<Vector3> Normals = new List<Vector3>();
        private static readonly List<Vector2> Uvs = new List<Vector2>();
        private static readonly List<int> Triangles = new List<int>();

        /// <summary>
        /// One upward-facing quad per cell. Its corner heights are shared with the neighbouring
        /// cells on the same floor, so the surface stays continuous.
        /// </summary>
        public static void Build(WaterStreamSolver solver, Vector3 origin, Mesh mesh)
        {
            // The buffers are static and reused between builds, so Build must not run for two
            // meshes at once.
            Vertices.Clear(); Normals.Clear(); Uvs.Clear(); Triangles.Clear();

            for (int i = 0; i < solver.Cells.Count; i++)
                AddSurface(solver, solver.Cells[i], origin);

            mesh.Clear();
            // UInt32 indices lift the 65535-vertex limit of 16-bit indices.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(Vertices);
            mesh.SetNormals(Normals);
            mesh.SetUVs(0, Uvs);
            mesh.SetTriangles(Triangles, 0);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
        }

        private static void AddSurface(WaterStreamSolver solver, WaterStreamCell cell, Vector3 origin)
        {
            // Corners are relative to origin. For example, cell.X = 3 with origin.x = 1 gives left
            // 0.5 and right 1.0.
            float left = cell.X * WaterStreamSolver.CellSize - origin.x, right = left + WaterStreamSolver.CellSize;
            float back = cell.Z * WaterStreamSolver.CellSize - origin.z, front = back + WaterStreamSolver.CellSize;

            // Corner indices run from (X, Z) to (X+1, Z+1). Each corner is shared by the cells at
            // X-1..X and Z-1..Z.
            Vector3 localBackLeft = new Vector3(left, CornerHeight(solver, cell, cell.X, cell.Z) - origin.y, back);
            Vector3 localBackRight = new Vector3(right, CornerHeight(solver, cell, cell.X + 1, cell.Z) - origin.y, back);
            Vector3 localFrontRight = new Vector3(right, CornerHeight(solver, cell, cell.X + 1, cell.Z + 1) - origin.y, front);
            Vector3 localFrontLeft = new Vector3(left, CornerHeight(solver, cell, cell.X, cell.Z + 1) - origin.y, front);
            AddQuad(localBackLeft, localBackRight, localFrontRight, localFrontLeft, Vector3.up);
        }

        /// <summary>
        /// The height of grid corner (cornerX, cornerZ). When all four cells around it hold water
        /// on this floor, it is the mean of their water surfaces; otherwise it is the mean floor of
        /// the cells that do, sunk by EdgeSink.
        /// </summary>
        private static float CornerHeight(WaterStreamSolver solver, WaterStreamCell cell, int cornerX, int cornerZ)
        {
            float height = 0f, floor = 0f;
            int count = 0;
            for (int dz = -1; dz <= 0; dz++)
                for (int dx = -1; dx <= 0; dx++)
                {
                    // Matching the floor within one metre keeps cells on other floors of the same
                    // column out of the average.
                    int at = solver.FindCell(cornerX + dx, cornerZ + dz, cell.FloorY);
                    if (at < 0) continue;
                    WaterStreamCell filled = solver.Cells[at];
                    height += filled.FloorY + WaterStreamSolver.Depth(filled.Strength);
                    floor += filled.FloorY;
                    count++;
                }
            // Each of the cell's own corners includes the cell itself, so count is at least 1. For
            // example, two cells with floors 2.0 and 2.2 give 2.1 - 0.03 = 2.07.
            if (count != 4) return floor / count - EdgeSink;
            return height / 4f;
        }

        private static void AddQuad(Vector3 bottomLeft, Vector3 bottomRight, Vector3 topRight, Vector3 topLeft, Vector3 normal)
        {
            int first = Vertices.Count;
            AddVertex(bottomLeft, normal); AddVertex(bottomRight, normal); AddVertex(topRight, normal); AddVertex(topLeft, normal);
            // These triangles wind clockwise seen from above, which Unity treats as front-facing,
            // so the quad shows from above.
            Triangles.Add(first); Triangles.Add(first + 3); Triangles.Add(first + 2);
            Triangles.Add(first); Triangles.Add(first + 2); Triangles.Add(first + 1);
        }

        private static void AddVertex(Vector3 position, Vector3 normal)
        {
            Vertices.Add(position); Normals.Add(normal); Uvs.Add(new Vector2(position.x, position.z) / UvTile);
        }
    }
}

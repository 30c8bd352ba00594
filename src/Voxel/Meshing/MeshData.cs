/*
 * Holds a mesh under construction: vertex positions, a per-vertex surface flag list, and an index
 * list.
 */
using System.Collections.Generic;

namespace Terraform.Voxel.Meshing
{
    public readonly struct Vertex3
    {
        public readonly float X, Y, Z;
        public Vertex3(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public class MeshData
    {
        public readonly List<Vertex3> Vertices = new List<Vertex3>();
        public readonly List<bool> OnTerrainSurface = new List<bool>();
        public readonly List<int> Indices = new List<int>();

        /// <summary>
        /// Empties all three lists together, so a reused instance starts with no stale entries.
        /// </summary>
        public void Clear()
        {
            Vertices.Clear();
            OnTerrainSurface.Clear();
            Indices.Clear();
        }
    }
}

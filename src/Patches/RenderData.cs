/*
 * Plain data holders with no behaviour. ChunkRenderData ties one VoxelChunk to its Heightmap, the
 * generated mesh objects and cached per-chunk arrays and textures. WaterRenderData does the same
 * for a WaterVolume and its surface mesh.
 */
using System.Collections.Generic;
using UnityEngine;
using Terraform.Voxel.Core;

namespace Terraform.Patches
{
    public class ChunkRenderData
    {
        public VoxelChunk Chunk;
        public Heightmap Heightmap;
        public MeshCollider HeightmapCollider;
        public GameObject MeshObject;
        public MeshFilter Filter;
        public MeshRenderer Renderer;
        public MeshCollider Collider;
        public Light FillLight;
        public Mesh Mesh;
        public Texture2D UndergroundMask;
        public float TerrainHeight;
        public long ChunkKey;
        public long SeededHeightsHash;
        public int ReseedCount;
        public float[] SurfaceLocalY;
        public bool[] WaterPlaneWet;
        public HashSet<(int, int)> DryWaterCells;
        /// <summary>
        /// The readonly collections and arrays keep a fixed reference for the object's lifetime,
        /// but their contents can still be changed.
        /// </summary>
        public readonly Dictionary<int, Texture2D> PaintBandMasks = new Dictionary<int, Texture2D>();
        public readonly List<int> SubmeshPaintBands = new List<int>();
        /// <summary>
        /// These fixed arrays are allocated with every instance, so any index used on them must
        /// stay below 4096, or below 4225 for SurfaceSeamTexels.
        /// </summary>
        public readonly bool[] CellReplaced = new bool[4096];
        public readonly bool[] CellCrater = new bool[4096];
        public readonly bool[] SurfaceSeamTexels = new bool[4225];
    }

    public class WaterRenderData
    {
        public WaterVolume Volume;
        public Heightmap Heightmap;
        public MeshFilter SurfaceFilter;
        /// <summary>
        /// Holds the filter's mesh alongside ClonedMesh, so the two meshes can be told apart.
        /// </summary>
        public Mesh OriginalSharedMesh;
        public Mesh ClonedMesh;
        public long ChunkKey;
    }
}

/*
 * One test writes a single sample at (10,20,30) into an otherwise empty chunk. It meshes the chunk
 * with all-false and all-zero MeshingInput arrays, then checks each triangle's position, its
 * winding and how its edges pair up.
 */
using System.Collections.Generic;
using Terraform.Voxel.Core;
using Terraform.Voxel.Meshing;
using UnityEngine;
using Xunit;

namespace Terraform.Tests
{
    public class SmallClassTests
    {
        // One dug sample in solid ground meshes to a closed pocket around it, facing the air, and nothing elsewhere.
        [Fact]
        public void OneDugSampleMeshesToAClosedPocket()
        {
            var chunk = new VoxelChunk();
            chunk.Write(10, 20, 30, 1f);
            var input = new MeshingInput(new bool[64 * 64], new float[65 * 65]);
            MeshData mesh = MarchingCubesMesher.Build(chunk, input);

            Assert.NotEmpty(mesh.Indices);
            var sample = new Vector3(10f, 20f, 30f);
            var edges = new Dictionary<(int, int), int>();
            for (int t = 0; t < mesh.Indices.Count; t += 3)
            {
                Vector3[] v = new Vector3[3];
                for (int k = 0; k < 3; k++)
                {
                    Vertex3 p = mesh.Vertices[mesh.Indices[t + k]];
                    v[k] = new Vector3(p.X, p.Y, p.Z);
                    // A vertex farther than one unit from the sample would be geometry outside the
                    // pocket.
                    Assert.True(Vector3.Distance(v[k], sample) <= 1f);
                    int a = mesh.Indices[t + k], b = mesh.Indices[t + (k + 1) % 3];
                    // Each triangle adds its three directed edges in winding order, so a closed
                    // surface shows each edge once each way.
                    edges[(a, b)] = edges.TryGetValue((a, b), out int n) ? n + 1 : 1;
                }
                Vector3 centroid = (v[0] + v[1] + v[2]) / 3f;
                // The cross product follows the winding, so a positive dot with the
                // centroid-to-sample direction means the face points into the dug sample.
                Assert.True(Vector3.Dot(Vector3.Cross(v[1] - v[0], v[2] - v[0]), sample - centroid) > 0f);
            }
            // Closed: every directed edge is matched by exactly one edge the other way.
            foreach (KeyValuePair<(int, int), int> edge in edges)
                Assert.Equal(edge.Value, edges.TryGetValue((edge.Key.Item2, edge.Key.Item1), out int back) ? back : 0);
        }
    }
}

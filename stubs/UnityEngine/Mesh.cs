// Stand-in for Unity's Mesh and MeshFilter, not the real UnityEngine: a mesh keeps exactly the vertex data and submesh indices set on it; bounds, normals and tangents are computed from them.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32
    }
}

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Lines = 3
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector4[] _tangents = new Vector4[0];
        private Vector2[] _uv = new Vector2[0];
        private Vector2[] _uv2 = new Vector2[0];
        private Color[] _colors = new Color[0];
        private List<(int[] indices, MeshTopology topology)> _subMeshes = new List<(int[], MeshTopology)> { (new int[0], MeshTopology.Triangles) };
        // Grow on every change so colliders know to rebuild their caches.
        internal int Version;
        internal static int GlobalVersion;

        public Mesh()
        {
        }

        private void Changed()
        {
            Version++;
            GlobalVersion++;
        }

        /// <summary>
        /// Only stored: no 65535-vertex limit is applied for UInt16 here, unlike Unity, which
        /// refuses larger vertex arrays in that format.
        /// </summary>
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public Bounds bounds { get; set; }

        internal Vector3[] VerticesNoCopy => _vertices;

        public int vertexCount => _vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => SetVertices(value);
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            set => SetNormals(value);
        }

        public Vector4[] tangents
        {
            get => (Vector4[])_tangents.Clone();
            set => SetTangents(value);
        }

        public Vector2[] uv
        {
            get => (Vector2[])_uv.Clone();
            set => SetUVs(0, value);
        }

        public Vector2[] uv2
        {
            get => (Vector2[])_uv2.Clone();
            set => SetUVs(1, value);
        }

        public Color[] colors
        {
            get => (Color[])_colors.Clone();
            set => SetColors(value);
        }

        public Color32[] colors32
        {
            get
            {
                var result = new Color32[_colors.Length];
                for (int i = 0; i < result.Length; i++)
                {
                    Color c = _colors[i];
                    result[i] = new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
                }
                return result;
            }
            set => SetColors(value);
        }

        private static byte ToByte(float f)
        {
            return (byte)Mathf.Round(Mathf.Clamp01(f) * 255f);
        }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count < value)
                {
                    _subMeshes.Add((new int[0], MeshTopology.Triangles));
                }
                if (_subMeshes.Count > value)
                {
                    _subMeshes.RemoveRange(value, _subMeshes.Count - value);
                }
                Changed();
            }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var sub in _subMeshes)
                {
                    if (sub.topology == MeshTopology.Triangles)
                    {
                        all.AddRange(sub.indices);
                    }
                }
                return all.ToArray();
            }
            set
            {
                // Indices are not checked against the vertex count here, unlike SetIndices below
                // and unlike Unity, which rejects triangles that reference vertices out of range.
                _subMeshes = new List<(int[], MeshTopology)> { ((int[])value.Clone(), MeshTopology.Triangles) };
                RecalculateBounds();
            }
        }

        public void SetVertices(IList<Vector3> inVertices)
        {
            _vertices = ToArray(inVertices);
            RecalculateBounds();
        }

        /// <summary>
        /// No length check against the vertex count is made here or in the tangent and color
        /// setters; Unity reports an error when such an array's size differs from the vertex count.
        /// </summary>
        public void SetNormals(IList<Vector3> inNormals)
        {
            _normals = ToArray(inNormals);
        }

        public void SetTangents(IList<Vector4> inTangents)
        {
            _tangents = ToArray(inTangents);
        }

        /// <summary>
        /// Unity accepts uv channels 0 to 7; here any channel other than 0 or 1 throws.
        /// </summary>
        public void SetUVs(int channel, IList<Vector2> uvs)
        {
            if (channel == 0)
            {
                _uv = ToArray(uvs);
            }
            else if (channel == 1)
            {
                _uv2 = ToArray(uvs);
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(channel), "Only uv channels 0 and 1 are kept here");
            }
        }

        public void SetColors(IList<Color> inColors)
        {
            _colors = ToArray(inColors);
        }

        public void SetColors(IList<Color32> inColors)
        {
            _colors = new Color[inColors.Count];
            for (int i = 0; i < _colors.Length; i++)
            {
                Color32 c = inColors[i];
                _colors[i] = new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
            }
        }

        public void SetTriangles(IList<int> triangles, int submesh, bool calculateBounds = true)
        {
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds);
        }

        public void SetIndices(IList<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count)
            {
                throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            }
            var copy = new int[indices.Count];
            for (int i = 0; i < copy.Length; i++)
            {
                copy[i] = indices[i] + baseVertex;
                if ((uint)copy[i] >= (uint)_vertices.Length)
                {
                    throw new ArgumentException("Mesh.SetIndices: index " + copy[i] + " is out of bounds (vertexCount " + _vertices.Length + ")");
                }
            }
            _subMeshes[submesh] = (copy, topology);
            if (calculateBounds)
            {
                RecalculateBounds();
            }
            Changed();
        }

        public int[] GetIndices(int submesh)
        {
            return (int[])_subMeshes[submesh].indices.Clone();
        }

        internal int[] IndicesNoCopy(int submesh)
        {
            return _subMeshes[submesh].indices;
        }

        internal MeshTopology TopologyOf(int submesh)
        {
            return _subMeshes[submesh].topology;
        }

        public void Clear()
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _tangents = new Vector4[0];
            _uv = new Vector2[0];
            _uv2 = new Vector2[0];
            _colors = new Color[0];
            _subMeshes = new List<(int[], MeshTopology)> { (new int[0], MeshTopology.Triangles) };
            bounds = default;
            Changed();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
            }
            else
            {
                Vector3 min = _vertices[0], max = _vertices[0];
                foreach (Vector3 v in _vertices)
                {
                    min = VectorOps.Min(min, v);
                    max = VectorOps.Max(max, v);
                }
                bounds = new Bounds((min + max) * 0.5f, max - min);
            }
            Changed();
        }

        public void RecalculateNormals()
        {
            var sums = new Vector3[_vertices.Length];
            foreach (var sub in _subMeshes)
            {
                if (sub.topology != MeshTopology.Triangles)
                {
                    continue;
                }
                int[] t = sub.indices;
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 n = Vector3.Cross(_vertices[t[i + 1]] - _vertices[t[i]], _vertices[t[i + 2]] - _vertices[t[i]]);
                    sums[t[i]] += n;
                    sums[t[i + 1]] += n;
                    sums[t[i + 2]] += n;
                }
            }
            for (int i = 0; i < sums.Length; i++)
            {
                sums[i] = sums[i].normalized;
            }
            _normals = sums;
        }

        // A tangent per vertex perpendicular to its normal (no uv-based frame is needed here).
        public void RecalculateTangents()
        {
            // Unity derives tangents from the triangles and their uv layout; here each depends
            // only on its normal, and w is always 1.
            var result = new Vector4[_vertices.Length];
            for (int i = 0; i < result.Length; i++)
            {
                Vector3 n = i < _normals.Length ? _normals[i] : Vector3.up;
                Vector3 t = Vector3.Cross(n, Mathf.Abs(n.z) < 0.9f ? Vector3.forward : Vector3.right).normalized;
                result[i] = new Vector4(t.x, t.y, t.z, 1f);
            }
            _tangents = result;
        }

        internal override Object CloneAsset()
        {
            var copy = new Mesh
            {
                name = name,
                _vertices = _vertices,
                _normals = _normals,
                _tangents = _tangents,
                _uv = _uv,
                _uv2 = _uv2,
                _colors = _colors,
                indexFormat = indexFormat,
                bounds = bounds
            };
            // Arrays are replaced, never written in place, so sharing them is safe; the submesh list is not.
            copy._subMeshes = new List<(int[], MeshTopology)>(_subMeshes);
            return copy;
        }

        private static T[] ToArray<T>(IList<T> list)
        {
            var result = new T[list.Count];
            list.CopyTo(result, 0);
            return result;
        }

        internal static Mesh CreateUnitCube()
        {
            var mesh = new Mesh { name = "Cube" };
            var v = new List<Vector3>();
            var tris = new List<int>();
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            for (int a = 0; a < 3; a++)
            {
                for (int s = -1; s <= 1; s += 2)
                {
                    Vector3 n = axes[a] * s;
                    Vector3 u = axes[(a + 1) % 3], w = axes[(a + 2) % 3];
                    int start = v.Count;
                    v.Add((n - u - w) * 0.5f);
                    v.Add((n + u - w) * 0.5f);
                    v.Add((n + u + w) * 0.5f);
                    v.Add((n - u + w) * 0.5f);
                    if (s > 0)
                    {
                        tris.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
                    }
                    else
                    {
                        tris.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
                    }
                }
            }
            mesh.SetVertices(v);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh _mesh;

        public Mesh sharedMesh
        {
            get => _mesh;
            set => _mesh = value;
        }

        /// <summary>
        /// Only a setter exists here; Unity's MeshFilter.mesh also has a getter, which hands back
        /// an instance copy of the shared mesh.
        /// </summary>
        public Mesh mesh
        {
            set => _mesh = value;
        }
    }
}

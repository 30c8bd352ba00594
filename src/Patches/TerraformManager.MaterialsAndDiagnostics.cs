/*
 * Collects terrain diagnostics and applies materials for voxel terrain chunks. Mesh checks count
 * bad normals and tangents, degenerate and facing-classified triangles, and folds between
 * neighbouring triangles. Material code gives a chunk's renderer either the heightmap's material
 * instance or a magenta debug material, then copies the terrain renderer's property-block values
 * onto each submesh. The navmesh tools draw a lifted overlay of the current triangulation, group
 * nearby navmesh triangles into connected islands with union-find, and probe pathing between the
 * player and the nearest creature. All output goes to the plugin log, and a few static and
 * instance fields cache materials, the overlay object and a one-time dump flag.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace Terraform.Patches
{
    public partial class TerraformManager : MonoBehaviour
    {
        private static void LogMeshDiagnostics(ChunkRenderData data, Vector3[] verts, List<int> indices, MeshStats stats)
        {
            // Marks every vertex that some index uses, so normal and tangent checks skip vertices
            // that no triangle uses.
            bool[] referenced = new bool[verts.Length];
            for (int i = 0; i < indices.Count; i++)
            {
                referenced[indices[i]] = true;
            }
            Vector3[] normals = data.Mesh.normals;
            Vector4[] tangents = data.Mesh.tangents;
            int badNormals = 0;
            int badTangents = 0;
            // A normal or tangent with squared length below 0.5 (length under about 0.71) is
            // counted as bad, which catches zero vectors left where no normal was computed.
            // Tangents are only checked where the tangent array is long enough.
            for (int j = 0; j < normals.Length; j++)
            {
                if (referenced[j])
                {
                    if (normals[j].sqrMagnitude < 0.5f)
                    {
                        badNormals++;
                    }
                    if (j < tangents.Length && tangents[j].sqrMagnitude < 0.5f)
                    {
                        badTangents++;
                    }
                }
            }
            int triCount = indices.Count / 3;
            int degenerateTris = 0;
            int upTris = 0;
            int downTris = 0;
            int sideTris = 0;
            // Degenerate triangles keep the default zero vector here. A dot product with zero is
            // 0, so they can never count as a fold in CheckEdge.
            Vector3[] faceNormals = new Vector3[triCount];
            for (int k = 0; k < triCount; k++)
            {
                int v0 = indices[k * 3];
                int v1 = indices[k * 3 + 1];
                int v2 = indices[k * 3 + 2];
                Vector3 cross = Vector3.Cross(verts[v1] - verts[v0], verts[v2] - verts[v0]);
                // A cross-product squared length below 1e-6 means twice the triangle's area is
                // below 0.001, so the triangle is skipped as degenerate.
                if (cross.sqrMagnitude < 1E-06f)
                {
                    degenerateTris++;
                    continue;
                }
                Vector3 faceNormal = cross.normalized;
                faceNormals[k] = faceNormal;
                // A face normal with y above 0.5 lies within 60 degrees of straight up and counts
                // as up. Below -0.5 it counts as down, and anything between counts as side.
                if (faceNormal.y > 0.5f)
                {
                    upTris++;
                }
                else if (faceNormal.y < -0.5f)
                {
                    downTris++;
                }
                else
                {
                    sideTris++;
                }
            }
            // Maps each undirected edge to the first triangle seen on it. Each later triangle
            // sharing that edge is compared only against that first one.
            Dictionary<long, int> edgeFace = new Dictionary<long, int>(triCount * 3);
            int folds = 0;
            for (int l = 0; l < triCount; l++)
            {
                int v0 = indices[l * 3];
                int v1 = indices[l * 3 + 1];
                int v2 = indices[l * 3 + 2];
                CheckEdge(v0, v1, l, edgeFace, faceNormals, ref folds);
                CheckEdge(v1, v2, l, edgeFace, faceNormals, ref folds);
                CheckEdge(v2, v0, l, edgeFace, faceNormals, ref folds);
            }
            string hmName = ((data.Heightmap != null) ? data.Heightmap.gameObject.name : "?");
            // One log line per mesh, mixing values computed here with the MeshStats counters and
            // where the normals came from.
            TerraformPlugin.Log.LogInfo(string.Format("[mesh] hm={0} verts={1} tris={2} analytic={3} ", new object[4] { hmName, verts.Length, triCount, stats.Analytic }) + $"dropDegen={stats.DroppedDegenerate} open={stats.OpenEdges} " + "normals=" + (stats.NormalsFromRenderMesh ? "renderMesh" : "heights") + " " + $"up={upTris} down={downTris} side={sideTris} folds={folds} " + $"badNormals={badNormals} badTangents={badTangents} degenerateTris={degenerateTris}");
        }

        /// <summary>
        /// Counts a fold when two triangles sharing an edge face more than 120 degrees apart (dot
        /// below -0.5), as when a surface doubles back on itself.
        /// </summary>
        private static void CheckEdge(int a, int b, int faceIdx, Dictionary<long, int> edgeFace, Vector3[] faceNormals, ref int folds)
        {
            // Packs the smaller vertex index into the high 32 bits and the larger into the low 32.
            // Edge (5,3) and edge (3,5) both give (3<<32)|5, so both directions map to one key.
            long key = ((a < b) ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a);
            int otherFace;
            if (edgeFace.TryGetValue(key, out otherFace))
            {
                if (Vector3.Dot(faceNormals[faceIdx], faceNormals[otherFace]) < -0.5f)
                {
                    folds++;
                }
            }
            else
            {
                edgeFace[key] = faceIdx;
            }
        }

        /// <summary>
        /// Converts a world position to a heightmap cell, treating the transform position as the
        /// centre of a square m_width*m_scale wide. With m_width 64, m_scale 1 and centre x 100,
        /// the origin is 68, so world x 70.5 maps to floor(2.5) = 2. Returns false when either cell
        /// coordinate falls outside 0..m_width-1, but x and z are still set.
        /// </summary>
        private static bool TryWorldToHeightmapCell(Heightmap hm, Vector3 worldPos, out int x, out int z)
        {
            float halfSize = hm.m_width * hm.m_scale * 0.5f;
            Vector3 center = hm.transform.position;
            x = Mathf.FloorToInt((worldPos.x - (center.x - halfSize)) / hm.m_scale);
            z = Mathf.FloorToInt((worldPos.z - (center.z - halfSize)) / hm.m_scale);
            return x >= 0 && z >= 0 && x < hm.m_width && z < hm.m_width;
        }

        /// <summary>
        /// Reports whether any cell flagged as crater, in any non-LOD chunk, lies inside the square
        /// box of half-size radius*OuterRadiusMultiplier around the dig point.
        /// </summary>
        private bool DigTouchesCrater(Vector3 worldPos, float radius)
        {
            float outerRadius = radius * OuterRadiusMultiplier;
            // The box edges are floored to whole world units. For x 10.3 with outer radius 2, the
            // box spans 8..12.
            int worldMinX = Mathf.FloorToInt(worldPos.x - outerRadius);
            int worldMaxX = Mathf.FloorToInt(worldPos.x + outerRadius);
            int worldMinZ = Mathf.FloorToInt(worldPos.z - outerRadius);
            int worldMaxZ = Mathf.FloorToInt(worldPos.z + outerRadius);
            foreach (ChunkRenderData data in _chunks.Values)
            {
                Heightmap hm = data?.Heightmap;
                // Heightmaps whose object name contains "lodMesh" are skipped, as are chunks with
                // no data or heightmap.
                if (hm == null || hm.gameObject.name.Contains("lodMesh"))
                {
                    continue;
                }
                float halfSize = hm.m_width * hm.m_scale * 0.5f;
                Vector3 center = hm.transform.position;
                // Quick per-axis rejection: a chunk is scanned only when, on both X and Z, the dig
                // centre is within halfSize plus the outer radius of the chunk centre.
                if (!(Mathf.Abs(worldPos.x - center.x) > halfSize + outerRadius) && !(Mathf.Abs(worldPos.z - center.z) > halfSize + outerRadius))
                {
                    float originX = center.x - halfSize;
                    float originZ = center.z - halfSize;
                    int cellMinX = Mathf.FloorToInt((worldMinX - originX) / hm.m_scale);
                    int cellMaxX = Mathf.FloorToInt((worldMaxX - originX) / hm.m_scale);
                    int cellMinZ = Mathf.FloorToInt((worldMinZ - originZ) / hm.m_scale);
                    int cellMaxZ = Mathf.FloorToInt((worldMaxZ - originZ) / hm.m_scale);
                    for (int i = cellMinZ; i <= cellMaxZ; i++)
                    {
                        for (int j = cellMinX; j <= cellMaxX; j++)
                        {
                            // Cell ranges can run past the chunk, so each cell is bounds-checked
                            // before CellCrater is read. CellCrater is indexed with a row stride
                            // of 64, and the method returns at the first flagged cell.
                            if (j >= 0 && i >= 0 && j < hm.m_width && i < hm.m_width && data.CellCrater[i * 64 + j])
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Logs the shader, render queue, every shader property value and the keywords of the first
        /// heightmap material that exists, once per process.
        /// </summary>
        private static void DumpMaterialOnce(Heightmap hm)
        {
            if (_materialDumped)
            {
                return;
            }
            Material material = hm.m_material;
            if (material == null || material.shader == null)
            {
                return;
            }
            // The flag is set only after the null checks pass, so a heightmap without a material
            // or shader does not use up the single dump.
            _materialDumped = true;
            DebugLog($"[mat] shader={material.shader.name} renderQueue={material.renderQueue}");
            int propertyCount = material.shader.GetPropertyCount();
            for (int i = 0; i < propertyCount; i++)
            {
                string propertyName = material.shader.GetPropertyName(i);
                ShaderPropertyType propertyType = material.shader.GetPropertyType(i);
                string valueText = "?";
                // Any getter that throws leaves the value as "?", and the property is still
                // logged.
                try
                {
                    switch (propertyType)
                    {
                        case ShaderPropertyType.Float:
                        case ShaderPropertyType.Range:
                            valueText = material.GetFloat(propertyName).ToString("F2");
                            break;
                        case ShaderPropertyType.Int:
                            valueText = material.GetInt(propertyName).ToString();
                            break;
                        case ShaderPropertyType.Color:
                            valueText = material.GetColor(propertyName).ToString();
                            break;
                        case ShaderPropertyType.Vector:
                            valueText = material.GetVector(propertyName).ToString();
                            break;
                        case ShaderPropertyType.Texture:
                            {
                                Texture texture = material.GetTexture(propertyName);
                                valueText = ((texture == null) ? "null" : (texture.name + " (" + texture.GetType().Name + ")"));
                                break;
                            }
                    }
                }
                catch
                {
                }
                DebugLog($"[mat]   {propertyType} {propertyName} = {valueText}");
            }
            string[] shaderKeywords = material.shaderKeywords;
            foreach (string keyword in shaderKeywords)
            {
                DebugLog("[mat]   keyword " + keyword);
            }
        }

        /// <summary>
        /// Chooses and applies the chunk renderer's material. Nothing happens without a renderer.
        /// In debug-magenta mode the magenta material replaces everything and the terrain
        /// properties are not mirrored.
        /// </summary>
        private static void TryApplyTerrainMaterial(ChunkRenderData data)
        {
            if (data.Renderer == null)
            {
                return;
            }
            if (Instance != null && Instance._debugMagenta)
            {
                Material debugMaterial = Instance.GetOrCreateDebugMaterial();
                if (debugMaterial != null)
                {
                    SetVoxelMaterial(data, debugMaterial);
                }
                return;
            }
            if (data.Heightmap == null)
            {
                return;
            }
            // The reflection setup must run before the private material field is read. Without it,
            // _materialInstanceField can be null and the method returns without changing anything.
            EnsureHeightmapReflection();
            Material material = _materialInstanceField?.GetValue(data.Heightmap) as Material;
            if (material == null)
            {
                return;
            }
            SetVoxelMaterial(data, material);
            // The water level comes from the terrain material itself and is passed on so the
            // water-shaded submesh matches it.
            MirrorTerrainRendererProperties(data, material.GetFloat(WaterLevelId));
        }

        /// <summary>
        /// Fills one slot per submesh with the same material, since sharedMaterials needs an entry
        /// for each submesh to render all of them.
        /// </summary>
        private static void SetVoxelMaterial(ChunkRenderData data, Material material)
        {
            Material[] materials = new Material[data.Mesh.subMeshCount];
            for (int i = 0; i < materials.Length; i++)
            {
                materials[i] = material;
            }
            data.Renderer.sharedMaterials = materials;
        }

        /// <summary>
        /// Starts from the terrain renderer's current property block so the chunk picks up the same
        /// per-renderer values, then sets per-submesh overrides. The block is a single static
        /// instance that is changed between calls.
        /// </summary>
        private static void MirrorTerrainRendererProperties(ChunkRenderData data, float waterLevel)
        {
            MeshRenderer terrainRenderer = data.Heightmap.GetComponent<MeshRenderer>();
            if (terrainRenderer == null)
            {
                return;
            }
            if (_terrainRendererProperties == null)
            {
                _terrainRendererProperties = new MaterialPropertyBlock();
            }
            terrainRenderer.GetPropertyBlock(_terrainRendererProperties);
            _terrainRendererProperties.SetFloat(WaterLevelId, waterLevel);
            // Order matters: the real water level is set just before the water-shaded submesh
            // call, then replaced with DryWaterLevel before the surface submesh call.
            data.Renderer.SetPropertyBlock(_terrainRendererProperties, WaterShadedSubmesh);
            _terrainRendererProperties.SetFloat(WaterLevelId, DryWaterLevel);
            data.Renderer.SetPropertyBlock(_terrainRendererProperties, SurfaceSubmesh);
            // The underground mask is applied only when present. Its texture stays in the shared
            // block and is also sent with a band call unless that band sets its own mask.
            if (data.UndergroundMask != null)
            {
                _terrainRendererProperties.SetTexture(ClearedMaskTexId, data.UndergroundMask);
                data.Renderer.SetPropertyBlock(_terrainRendererProperties, UndergroundSubmesh);
            }
            // Band submeshes follow FirstPaintBandSubmesh in SubmeshPaintBands order. A band with
            // no mask in PaintBandMasks gets no per-submesh block.
            for (int i = 0; i < data.SubmeshPaintBands.Count; i++)
            {
                if (data.PaintBandMasks.TryGetValue(data.SubmeshPaintBands[i], out var bandMask))
                {
                    _terrainRendererProperties.SetTexture(ClearedMaskTexId, bandMask);
                    data.Renderer.SetPropertyBlock(_terrainRendererProperties, FirstPaintBandSubmesh + i);
                }
            }
        }
        /// <summary>
        /// Cached after first success. If no listed shader is found it returns null without
        /// caching, so later calls search again.
        /// </summary>
        private Material GetOrCreateDebugMaterial()
        {
            if (_debugMaterial != null)
            {
                return _debugMaterial;
            }
            // Tries several built-in shaders in turn and uses the first that Shader.Find returns.
            Shader shader = Shader.Find("Unlit/Color") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Diffuse") ?? Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                return null;
            }
            _debugMaterial = new Material(shader)
            {
                name = "TerraformVoxelDebugMagenta",
                color = Color.magenta
            };
            // Some of the fallback shaders read colour from the _Color property, so it is set
            // there as well when the shader has it.
            if (_debugMaterial.HasProperty("_Color"))
            {
                _debugMaterial.SetColor("_Color", Color.magenta);
            }
            return _debugMaterial;
        }

        /// <summary>
        /// Flips the overlay state. When turned off, the runtime mesh is destroyed explicitly
        /// before its GameObject and the reference is cleared so a later toggle rebuilds both.
        /// </summary>
        private void ToggleNavOverlay()
        {
            _navOverlayOn = !_navOverlayOn;
            if (_navOverlayOn)
            {
                RefreshNavOverlay();
            }
            else if (_navOverlay != null)
            {
                UnityEngine.Object.Destroy(_navOverlay.GetComponent<MeshFilter>().sharedMesh);
                UnityEngine.Object.Destroy(_navOverlay);
                _navOverlay = null;
            }
            TerraformPlugin.Log.LogInfo($"[navoverlay] {_navOverlayOn}");
        }

        /// <summary>
        /// Rebuilds the overlay mesh from a fresh navmesh triangulation on each call. It does
        /// nothing while the overlay is off or the triangulation has no vertices, which leaves any
        /// previous mesh in place.
        /// </summary>
        private void RefreshNavOverlay()
        {
            if (!_navOverlayOn)
            {
                return;
            }
            NavMeshTriangulation navMeshTriangulation = NavMesh.CalculateTriangulation();
            if (navMeshTriangulation.vertices == null || navMeshTriangulation.vertices.Length == 0)
            {
                return;
            }
            // The overlay GameObject is created lazily on first use with a non-shadowing renderer,
            // and it is reused afterwards.
            if (_navOverlay == null)
            {
                _navOverlay = new GameObject("TerraformNavOverlay");
                _navOverlay.AddComponent<MeshFilter>();
                MeshRenderer meshRenderer = _navOverlay.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterial = GetNavOverlayMaterial();
                meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
                meshRenderer.receiveShadows = false;
            }
            Vector3[] liftedVerts = new Vector3[navMeshTriangulation.vertices.Length];
            for (int i = 0; i < liftedVerts.Length; i++)
            {
                // Each vertex is raised 0.15 units so the overlay draws above the ground it
                // covers.
                liftedVerts[i] = navMeshTriangulation.vertices[i] + Vector3.up * 0.15f;
            }
            Mesh mesh = new Mesh
            {
                name = "TerraformNavOverlay",
                indexFormat = IndexFormat.UInt32
            };
            mesh.SetVertices(liftedVerts);
            mesh.SetTriangles(navMeshTriangulation.indices, 0);
            mesh.RecalculateNormals();
            MeshFilter filter = _navOverlay.GetComponent<MeshFilter>();
            // The previous overlay mesh is destroyed before it is replaced, so repeated refreshes
            // do not pile up meshes.
            if (filter.sharedMesh != null)
            {
                UnityEngine.Object.Destroy(filter.sharedMesh);
            }
            filter.sharedMesh = mesh;
        }

        /// <summary>
        /// Cached translucent green material (alpha 0.45) for the overlay, set both through the
        /// colour property and through _Color when the shader has it.
        /// </summary>
        private Material GetNavOverlayMaterial()
        {
            if (_navOverlayMat != null)
            {
                return _navOverlayMat;
            }
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Hidden/Internal-Colored");
            _navOverlayMat = new Material(shader)
            {
                name = "TerraformNavOverlayMat",
                color = new Color(0.15f, 1f, 0.3f, 0.45f)
            };
            if (_navOverlayMat.HasProperty("_Color"))
            {
                _navOverlayMat.SetColor("_Color", new Color(0.15f, 1f, 0.3f, 0.45f));
            }
            return _navOverlayMat;
        }

        // Union-find over triangle indices (path-halving find).
        private static int Uf_Find(int[] parent, int i)
        {
            // Path halving: each step points the node at its grandparent before moving up, so
            // later finds on the same chain get shorter.
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        /// <summary>
        /// Links the first root under the second, with no rank or size balancing. Calling it with
        /// two members of the same set does nothing.
        /// </summary>
        private static void Uf_Union(int[] parent, int a, int b)
        {
            int ra = Uf_Find(parent, a), rb = Uf_Find(parent, b);
            if (ra != rb) parent[ra] = rb;
        }

        // NavMesh connectivity near the player. Unions triangles that share an
        // edge, then reports islands for those whose centroid is within 25u. If the
        // player and the creature sit in different islands, that is the fragmentation.
        private void MeasureNavMeshFragmentation()
        {
            // Only the local player is used. Without one, the method logs and stops.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                TerraformPlugin.Log.LogInfo("[navfrag] no player");
                return;
            }
            Vector3 playerPos = player.transform.position;
            NavMeshTriangulation triangulation = NavMesh.CalculateTriangulation();
            Vector3[] vertices = triangulation.vertices;
            int[] indices = triangulation.indices;
            int nextId = 0;
            // Welding maps vertex positions to shared ids, so triangles whose edges meet at the
            // same position share welded ids and count as connected even when their raw vertex
            // indices differ.
            Dictionary<long, int> weld = new Dictionary<long, int>();
            int WeldVertex(Vector3 v)
            {
                // Each coordinate is rounded to hundredths and its low 21 bits are packed into one
                // long key. For example x = 12.341 becomes 1234, so points within about 0.005
                // units on every axis weld together.
                long key = (((long)Mathf.RoundToInt(v.x * 100f) & 0x1FFFFFL) << 42) | (((long)Mathf.RoundToInt(v.y * 100f) & 0x1FFFFFL) << 21) | ((long)Mathf.RoundToInt(v.z * 100f) & 0x1FFFFFL);
                if (!weld.TryGetValue(key, out int id))
                {
                    id = nextId++;
                    weld[key] = id;
                }
                return id;
            }
            List<int> weldedIndices = new List<int>();
            List<Vector3> centroids = new List<Vector3>();
            // Only triangles whose centroid is within 25 units of the player on the XZ plane are
            // kept (625 is 25 squared). Height is ignored.
            for (int i = 0; i * 3 + 2 < indices.Length; i++)
            {
                int v0 = indices[i * 3];
                int v1 = indices[i * 3 + 1];
                int v2 = indices[i * 3 + 2];
                Vector3 centroid = (vertices[v0] + vertices[v1] + vertices[v2]) / 3f;
                float dx = centroid.x - playerPos.x;
                float dz = centroid.z - playerPos.z;
                if (!(dx * dx + dz * dz > 625f))
                {
                    weldedIndices.Add(WeldVertex(vertices[v0]));
                    weldedIndices.Add(WeldVertex(vertices[v1]));
                    weldedIndices.Add(WeldVertex(vertices[v2]));
                    centroids.Add(centroid);
                }
            }
            int count = centroids.Count;
            if (count == 0)
            {
                TerraformPlugin.Log.LogInfo("[navfrag] no navmesh triangles within 25u");
                return;
            }
            int[] parent = new int[count];
            for (int j = 0; j < count; j++)
            {
                parent[j] = j;
            }
            // Edges are keyed on welded ids, so any triangle that shares a welded edge with an
            // earlier triangle joins its set.
            Dictionary<long, int> edgeTri = new Dictionary<long, int>(count * 3);
            for (int k = 0; k < count; k++)
            {
                int v0 = weldedIndices[k * 3];
                int v1 = weldedIndices[k * 3 + 1];
                int v2 = weldedIndices[k * 3 + 2];
                LinkEdge(edgeTri, parent, v0, v1, k);
                LinkEdge(edgeTri, parent, v1, v2, k);
                LinkEdge(edgeTri, parent, v2, v0, k);
            }
            Dictionary<int, int> compCount = new Dictionary<int, int>();
            Dictionary<int, float> compMinY = new Dictionary<int, float>();
            Dictionary<int, float> compMaxY = new Dictionary<int, float>();
            // Groups triangles by root, recording each island's size and the lowest and highest
            // centroid Y.
            for (int l = 0; l < count; l++)
            {
                int root = Uf_Find(parent, l);
                float y = centroids[l].y;
                if (!compCount.ContainsKey(root))
                {
                    compCount[root] = 1;
                    compMinY[root] = y;
                    compMaxY[root] = y;
                }
                else
                {
                    compCount[root]++;
                    compMinY[root] = Mathf.Min(compMinY[root], y);
                    compMaxY[root] = Mathf.Max(compMaxY[root], y);
                }
            }
            // The player's island is the one holding the triangle whose centroid is nearest in 3D.
            // With at least one triangle kept, this always finds one.
            int playerTri = NearestTri(centroids, playerPos);
            int playerIsland = ((playerTri >= 0) ? Uf_Find(parent, playerTri) : (-1));
            Character creature = null;
            float creatureDistSq = float.MaxValue;
            // The creature is the nearest character that is not a Player, searched across all
            // characters with no distance limit. Its nearest centroid can therefore be far away.
            List<Character> allCharacters = Character.GetAllCharacters();
            for (int m = 0; m < allCharacters.Count; m++)
            {
                Character candidate = allCharacters[m];
                if (candidate != null && candidate != player && !(candidate is Player))
                {
                    float sqrMagnitude = (candidate.transform.position - playerPos).sqrMagnitude;
                    if (sqrMagnitude < creatureDistSq)
                    {
                        creatureDistSq = sqrMagnitude;
                        creature = candidate;
                    }
                }
            }
            int creatureIsland = -1;
            if (creature != null)
            {
                int creatureTri = NearestTri(centroids, creature.transform.position);
                creatureIsland = ((creatureTri >= 0) ? Uf_Find(parent, creatureTri) : (-1));
            }
            TerraformPlugin.Log.LogInfo($"[navfrag] within 25u: {count} triangles → {compCount.Count} ISLANDS  (playerIslandTris={((playerIsland >= 0) ? compCount[playerIsland] : 0)})");
            List<int> islandsBySize = new List<int>(compCount.Keys);
            // Islands are sorted largest first and at most eight are logged. An island holding
            // both player and creature is tagged only as PLAYER.
            islandsBySize.Sort((int a, int b) => compCount[b].CompareTo(compCount[a]));
            for (int n = 0; n < islandsBySize.Count && n < 8; n++)
            {
                int island = islandsBySize[n];
                string tag = ((island == playerIsland) ? " [PLAYER]" : ((island == creatureIsland) ? " [CREATURE]" : ""));
                TerraformPlugin.Log.LogInfo($"[navfrag]   island {n}: {compCount[island]} tris  Y={compMinY[island]:F2}..{compMaxY[island]:F2}{tag}");
            }
            if (creature != null)
            {
                string sameIsland = ((playerIsland >= 0 && playerIsland == creatureIsland) ? "YES" : "NO");
                TerraformPlugin.Log.LogInfo($"[navfrag] player & creature same island? {sameIsland}  (creature dist={Mathf.Sqrt(creatureDistSq):F1})");
            }
        }

        /// <summary>
        /// Keys an undirected edge as smaller id × 1,000,000 plus larger id, so edge (7,3) becomes
        /// 3000007. The first triangle on an edge is stored, and each later one is unioned with it.
        /// </summary>
        private static void LinkEdge(Dictionary<long, int> edge, int[] parent, int a, int b, int tri)
        {
            long key = ((a < b) ? ((long)a * 1000000L + b) : ((long)b * 1000000L + a));
            if (edge.TryGetValue(key, out var otherTri))
            {
                Uf_Union(parent, tri, otherTri);
            }
            else
            {
                edge[key] = tri;
            }
        }

        /// <summary>
        /// Returns the index of the closest centroid by full 3D distance, or -1 for an empty list.
        /// Ties keep the earlier index.
        /// </summary>
        private static int NearestTri(List<Vector3> cent, Vector3 p)
        {
            int result = -1;
            float bestDistSq = float.MaxValue;
            for (int i = 0; i < cent.Count; i++)
            {
                float sqrMagnitude = (cent[i] - p).sqrMagnitude;
                if (sqrMagnitude < bestDistSq)
                {
                    bestDistSq = sqrMagnitude;
                    result = i;
                }
            }
            return result;
        }
        // Does the player even sit on the navmesh? Logs the player's height against the
        // terrain, compares GetPath vs HavePath, and counts nearby navmesh
        // vertices and their Y-spread.
        private void ProbeNavMeshAtPlayer()
        {
            // Without a local player, the method logs and stops.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                TerraformPlugin.Log.LogInfo("[navprobe] no player");
                return;
            }
            Vector3 playerPos = player.transform.position;
            // Terrain height comes from the heightmap, and the voxel top comes from a probe at the
            // player's XZ starting at height 6000. Both are logged against the player's Y.
            Heightmap.GetHeight(playerPos, out var terrainY);
            Vector3 probeTop = playerPos;
            probeTop.y = 6000f;
            float voxelTopY = VoxelGroundProbe.VoxelTopY(probeTop);
            TerraformPlugin.Log.LogInfo($"[navprobe] playerY={playerPos.y:F2} terrainY={terrainY:F2} voxelTopY={voxelTopY:F2} " + $"belowTerrainBy={terrainY - playerPos.y:F2}");
            Pathfinding pathfinding = Pathfinding.instance;
            if (pathfinding == null)
            {
                TerraformPlugin.Log.LogInfo("[navprobe] no Pathfinding instance");
                return;
            }
            // The facing direction is flattened to the horizontal plane before stepping 4 units
            // ahead. If the player faces straight up or down, normalized gives zero and the target
            // equals the player position.
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            forward = forward.normalized;
            Vector3 aheadPos = playerPos + forward * 4f;
            bool havePath = pathfinding.HavePath(playerPos, aheadPos, Pathfinding.AgentType.Humanoid);
            TerraformPlugin.Log.LogInfo($"[navprobe] HavePath(pp→fwd4)={havePath}");
            Character creature = null;
            float creatureDistSq = float.MaxValue;
            List<Character> allCharacters = Character.GetAllCharacters();
            for (int i = 0; i < allCharacters.Count; i++)
            {
                Character candidate = allCharacters[i];
                if (candidate != null && candidate != player && !(candidate is Player))
                {
                    float sqrMagnitude = (candidate.transform.position - playerPos).sqrMagnitude;
                    if (sqrMagnitude < creatureDistSq)
                    {
                        creatureDistSq = sqrMagnitude;
                        creature = candidate;
                    }
                }
            }
            if (creature != null)
            {
                Vector3 creaturePos = creature.transform.position;
                Pathfinding.AgentType pathAgentType = Pathfinding.AgentType.Humanoid;
                bool alerted = false;
                int aiPathCount = -1;
                bool lastFindPathResult = false;
                string targetName = "?";
                // Private AI fields are read by reflection. If any read fails, a warning is logged
                // and the defaults set above stay in the output (Humanoid agent, -1 path count,
                // "?" target).
                BaseAI baseAI = creature.GetComponent<BaseAI>();
                if (baseAI != null)
                {
                    try
                    {
                        alerted = baseAI.IsAlerted();
                        pathAgentType = (Pathfinding.AgentType)AccessTools.Field(typeof(BaseAI), "m_pathAgentType").GetValue(baseAI);
                        List<Vector3> aiPath = AccessTools.Field(typeof(BaseAI), "m_path").GetValue(baseAI) as List<Vector3>;
                        aiPathCount = ((aiPath != null) ? aiPath.Count : (-1));
                        lastFindPathResult = (bool)AccessTools.Field(typeof(BaseAI), "m_lastFindPathResult").GetValue(baseAI);
                        MonsterAI monsterAI = creature.GetComponent<MonsterAI>();
                        if (monsterAI != null)
                        {
                            Character target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature").GetValue(monsterAI) as Character;
                            targetName = ((target == null) ? "null" : target.name);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        TerraformPlugin.Log.LogWarning("[navprobe] AI reflect: " + ex.Message);
                    }
                }
                List<Vector3> probePath = new List<Vector3>();
                // Asks for a path from the creature to the player using the creature's own agent
                // type. The first and last corners show how far the path snapped at each end.
                bool gotPath = pathfinding.GetPath(creaturePos, playerPos, probePath, pathAgentType, false, true, false);
                float lastCornerDistToPlayer = ((probePath.Count > 0) ? Vector3.Distance(probePath[probePath.Count - 1], playerPos) : (-1f));
                float startSnapDist = ((probePath.Count > 0) ? Vector3.Distance(probePath[0], creaturePos) : (-1f));
                int agentId = 0;
                try
                {
                    // The navmesh agent id comes from a private Pathfinding method. If the call
                    // fails, the id stays 0.
                    agentId = (int)AccessTools.Method(typeof(Pathfinding), "GetAgentID").Invoke(pathfinding, new object[1] { pathAgentType });
                }
                catch
                {
                }
                NavMeshQueryFilter filter = new NavMeshQueryFilter
                {
                    agentTypeID = agentId,
                    areaMask = -1
                };
                // Samples within 2 units across all areas (mask -1) to check whether each position
                // has navmesh coverage for that agent. A miss is logged as distance -1.
                bool playerOnNav = NavMesh.SamplePosition(playerPos, out var playerHit, 2f, filter);
                bool creatureOnNav = NavMesh.SamplePosition(creaturePos, out var creatureHit, 2f, filter);
                TerraformPlugin.Log.LogInfo($"[navprobe] creature='{creature.name}' dist={Mathf.Sqrt(creatureDistSq):F1} agent={pathAgentType} grounded={creature.IsOnGround()} " + $"alerted={alerted} target={targetName} aiPathCount={aiPathCount} aiLastPathOk={lastFindPathResult}");
                TerraformPlugin.Log.LogInfo($"[navprobe]   probe GetPath(creature→player)={gotPath} corners={probePath.Count} startSnapDist={startSnapDist:F2} lastCornerDistToPlayer={lastCornerDistToPlayer:F2}");
                TerraformPlugin.Log.LogInfo($"[navprobe]   navCoverage@player={playerOnNav} (dist={(playerOnNav ? Vector3.Distance(playerHit.position, playerPos) : (-1f)):F2})  @creature={creatureOnNav} (dist={(creatureOnNav ? Vector3.Distance(creatureHit.position, creaturePos) : (-1f)):F2})  [agentId={agentId}]");
                VoxelGroundProbe.NearestGroundY(playerPos, out var groundY);
                // The raised flag is true when the player's Y is below the ground height reported
                // by the voxel probe.
                TerraformPlugin.Log.LogInfo($"[navprobe]   GroundHeight@player={groundY:F2} playerY={playerPos.y:F2} raised={playerPos.y < groundY}");
                if (probePath.Count > 0)
                {
                    TerraformPlugin.Log.LogInfo("[navprobe]   playerPos=" + playerPos.ToString("F2") + " creaturePos=" + creaturePos.ToString("F2") + " pathFirst=" + probePath[0].ToString("F2") + " pathLast=" + probePath[probePath.Count - 1].ToString("F2"));
                }
            }
            else
            {
                TerraformPlugin.Log.LogInfo("[navprobe] no nearby creature");
            }
            NavMeshTriangulation triangulation = NavMesh.CalculateTriangulation();
            List<float> bandY = new List<float>();
            List<int> bandVerts = new List<int>();
            int nearVerts = 0;
            // Gathers navmesh vertices within 4 units of the player on the XZ plane (16 is 4
            // squared) and groups them into height bands.
            for (int j = 0; j < triangulation.vertices.Length; j++)
            {
                Vector3 vert = triangulation.vertices[j];
                float dx = vert.x - playerPos.x;
                float dz = vert.z - playerPos.z;
                if (!(dx * dx + dz * dz > 16f))
                {
                    nearVerts++;
                    int band = -1;
                    for (int k = 0; k < bandY.Count; k++)
                    {
                        // A vertex joins the first band whose running mean Y is within 1.5 units,
                        // otherwise it starts a new band. Bands are matched greedily in creation
                        // order.
                        if (Mathf.Abs(bandY[k] - vert.y) < 1.5f)
                        {
                            band = k;
                            break;
                        }
                    }
                    if (band < 0)
                    {
                        bandY.Add(vert.y);
                        bandVerts.Add(1);
                        continue;
                    }
                    // Updates the band's running mean: a band at Y 10 with 2 vertices that takes a
                    // vertex at Y 11 moves to (10·2 + 11)/3 ≈ 10.33.
                    bandY[band] = (bandY[band] * bandVerts[band] + vert.y) / (bandVerts[band] + 1);
                    bandVerts[band]++;
                }
            }
            TerraformPlugin.Log.LogInfo($"[navprobe] navmesh verts within 4u XZ: {nearVerts} → {bandY.Count} Y-band(s)");
            for (int l = 0; l < bandY.Count; l++)
            {
                TerraformPlugin.Log.LogInfo($"[navprobe]   band Y≈{bandY[l]:F2}  ({bandVerts[l]} verts)");
            }
            TerraformPlugin.Log.LogInfo("[navprobe] (poked tiles; if 0 bands, wait ~1s and press again)");
        }
    }
}

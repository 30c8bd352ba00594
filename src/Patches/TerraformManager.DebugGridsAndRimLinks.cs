/*
 * Provides debug tools for the terrain chunks and builds one-way navmesh links that let agents
 * drop from a hole's lip to the floor below. The debug tools log details for the triangle under
 * the crosshair, toggle heightmap rendering and chunk material overrides, and draw line grids,
 * replaced-cell crosses and translucent perimeter walls parented to each heightmap. Grids and
 * walls are stored by heightmap instance ID and are always cleared before being rebuilt. For each
 * navmesh tile, RebuildRimLinks first removes that tile's old links, then walks every
 * collision-hole cell inside the tile and tries a link from each neighbouring rim cell down into
 * the hole. A per-pass cache of hole surface heights is shared by TryGetLipY and
 * TryGetHoleSurfaceY, and it is reset at the start of each rebuild.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Terraform.Patches
{
    public partial class TerraformManager : MonoBehaviour
    {
        #region Debug Viz

        /// <summary>
        /// Casts from the camera along its forward direction for up to 200m against the piece and
        /// terrain layers. It then dumps the hit triangle's vertices, attributes and facing to the
        /// log, plus the paint-mask colour if the hit object's parent carries a Heightmap.
        /// </summary>
        private void InspectTriangleAtCrosshair()
        {
            if (GameCamera.instance == null)
            {
                TerraformPlugin.Log.LogInfo("[inspect] no camera");
                return;
            }
            var t = GameCamera.instance.transform;
            var mask = LayerMask.GetMask("piece", "terrain");
            if (!Physics.Raycast(t.position, t.forward, out var hit, 200f, mask))
            {
                TerraformPlugin.Log.LogInfo("[inspect] no hit");
                return;
            }
            // Only a MeshCollider gives a usable triangleIndex and mesh. Any other collider is
            // logged by name and the method stops.
            var mc = hit.collider as MeshCollider;
            if (mc == null || mc.sharedMesh == null)
            {
                TerraformPlugin.Log.LogInfo($"[inspect] hit {hit.collider?.gameObject.name} (not a MeshCollider)");
                return;
            }
            var go = mc.gameObject;
            var mesh = mc.sharedMesh;
            int tri = hit.triangleIndex;
            if (tri < 0)
            {
                TerraformPlugin.Log.LogInfo($"[inspect] hit {go.name} but no triangleIndex");
                return;
            }
            var tris = mesh.triangles;
            // Each triangle owns three consecutive index slots. For example, tri 5 reads slots 15,
            // 16 and 17, so the array needs at least 18 entries.
            if (tri * 3 + 2 >= tris.Length)
            {
                TerraformPlugin.Log.LogWarning("[inspect] tri index out of range");
                return;
            }
            int i0 = tris[tri * 3], i1 = tris[tri * 3 + 1], i2 = tris[tri * 3 + 2];
            var verts = mesh.vertices;
            var normals = mesh.normals;
            var uvs = mesh.uv;
            var colors = mesh.colors32;
            var tangents = mesh.tangents;
            var v0 = verts[i0]; var v1 = verts[i1]; var v2 = verts[i2];
            // Local vertices are converted to world space so they can be compared with hit.point
            // in the log.
            var w0 = go.transform.TransformPoint(v0);
            var w1 = go.transform.TransformPoint(v1);
            var w2 = go.transform.TransformPoint(v2);
            // Face normal from intended CW winding (v0,v1,v2) in local space
            var faceN = Vector3.Cross(v1 - v0, v2 - v0).normalized;
            // The face normal and the direction to the camera are both in world space, so the sign
            // of their dot product says which side of the triangle faces the viewer.
            var faceNWorld = go.transform.TransformDirection(faceN);
            var viewToCam = (t.position - hit.point).normalized;
            float facing = Vector3.Dot(faceNWorld, viewToCam);
            TerraformPlugin.Log.LogInfo($"[inspect] hit {go.name} tri#{tri} mat={go.GetComponent<MeshRenderer>()?.sharedMaterial?.shader?.name}");
            TerraformPlugin.Log.LogInfo($"[inspect]   hitWorld={hit.point:F2}  hitNormal={hit.normal:F2}");
            TerraformPlugin.Log.LogInfo($"[inspect]   v0 local={v0:F2} world={w0:F2}");
            TerraformPlugin.Log.LogInfo($"[inspect]   v1 local={v1:F2} world={w1:F2}");
            TerraformPlugin.Log.LogInfo($"[inspect]   v2 local={v2:F2} world={w2:F2}");
            // Each normal is printed with its squared length. A value far from 1 shows that the
            // normal is not unit length.
            if (i0 < normals.Length) TerraformPlugin.Log.LogInfo($"[inspect]   n0={normals[i0]:F3} |n0|²={normals[i0].sqrMagnitude:F4}");
            if (i1 < normals.Length) TerraformPlugin.Log.LogInfo($"[inspect]   n1={normals[i1]:F3} |n1|²={normals[i1].sqrMagnitude:F4}");
            if (i2 < normals.Length) TerraformPlugin.Log.LogInfo($"[inspect]   n2={normals[i2]:F3} |n2|²={normals[i2].sqrMagnitude:F4}");
            if (i0 < uvs.Length) TerraformPlugin.Log.LogInfo($"[inspect]   uv0={uvs[i0]} uv1={uvs[i1]} uv2={uvs[i2]}");
            if (i0 < colors.Length) TerraformPlugin.Log.LogInfo($"[inspect]   c0={colors[i0]} c1={colors[i1]} c2={colors[i2]}");
            if (i0 < tangents.Length) TerraformPlugin.Log.LogInfo($"[inspect]   t0={tangents[i0]:F3} t1={tangents[i1]:F3} t2={tangents[i2]:F3}");
            TerraformPlugin.Log.LogInfo($"[inspect]   faceN(local)={faceN:F3} faceN(world)={faceNWorld:F3}");
            TerraformPlugin.Log.LogInfo($"[inspect]   dot(faceN, viewToCam)={facing:F3}  → {(facing > 0 ? "FRONT face (visible)" : "BACK face (would be culled if Cull Back)")}");
            // Also read paintMask at triangle UVs
            var heightmap = go.transform.parent?.gameObject?.GetComponent<Heightmap>();
            if (heightmap != null)
            {
                // Makes sure the reflected field handles are set up before _paintMaskField is
                // read.
                EnsureHeightmapReflection();
                var paintMask = _paintMaskField?.GetValue(heightmap) as Texture2D;
                if (paintMask != null)
                {
                    // GetPixelBilinear can throw, for example on a texture without CPU read
                    // access. Any exception is logged here rather than being allowed to abort the
                    // inspect.
                    try
                    {
                        var c0 = paintMask.GetPixelBilinear(uvs[i0].x, uvs[i0].y);
                        var c1 = paintMask.GetPixelBilinear(uvs[i1].x, uvs[i1].y);
                        var c2 = paintMask.GetPixelBilinear(uvs[i2].x, uvs[i2].y);
                        TerraformPlugin.Log.LogInfo($"[inspect]   paintMask uv0={c0} uv1={c1} uv2={c2}  (R=Dirt G=Cultivate B=Paved)");
                    }
                    catch (Exception e) { TerraformPlugin.Log.LogInfo($"[inspect]   paintMask not readable: {e.Message}"); }
                }
                else TerraformPlugin.Log.LogInfo($"[inspect]   paintMask null on heightmap");
            }
        }

        /// <summary>
        /// Flips the hide flag and applies the new state to every Heightmap in the scene, including
        /// LOD ones. The count therefore reports all heightmaps found, not only the changed ones.
        /// </summary>
        private void ToggleHideHeightmaps()
        {
            _debugHideHeightmaps = !_debugHideHeightmaps;
            // The reflected field handle is created lazily on first use and then kept in a member
            // field.
            if (_renderMeshField == null) _renderMeshField = AccessTools.Field(typeof(Heightmap), "m_renderMesh");
            int count = 0;
            foreach (var hm in FindObjectsByType<Heightmap>(FindObjectsSortMode.None))
            {
                if (_debugHideHeightmaps)
                {
                    // Null the render mesh reference. Heightmap still exists (so Physics, nav,
                    // GetHeight, FindHeightmap all keep working) but the renderer has no mesh to
                    // draw. The MeshRenderer component stays so we can flip it back on later.
                    _renderMeshField.SetValue(hm, null);
                    count++;
                }
                else
                {
                    // Trigger vanilla rebuild
                    hm.Poke(false);
                    count++;
                }
            }
            TerraformPlugin.Log.LogInfo($"[debug] hide-heightmaps={_debugHideHeightmaps} ({count} heightmaps)");
        }

        /// <summary>
        /// Swaps every tracked chunk between its heightmap's material instance and a copy of it
        /// with normal mapping and displacement turned off. Chunks with no renderer, no heightmap
        /// or no material instance are skipped and are not counted.
        /// </summary>
        private void ToggleDebugNoNormalMap()
        {
            _debugNoNormalMap = !_debugNoNormalMap;
            EnsureHeightmapReflection();
            int count = 0;
            foreach (var kvp in _chunks)
            {
                var cd = kvp.Value;
                if (cd == null || cd.Renderer == null || cd.Heightmap == null) continue;
                var origMat = _materialInstanceField?.GetValue(cd.Heightmap) as Material;
                if (origMat == null) continue;
                if (_debugNoNormalMap)
                {
                    // Works on a copy, so the heightmap's own material stays untouched and can be
                    // put back when the flag is switched off. A new copy is made each time the
                    // flag is switched on.
                    var mat = new Material(origMat);
                    mat.DisableKeyword("_NORMALMAP");
                    // Zero out displacement and bump scale.
                    if (mat.HasProperty("_Displacement")) mat.SetFloat("_Displacement", 0f);
                    if (mat.HasProperty("_BumpScale")) mat.SetFloat("_BumpScale", 0f);
                    SetVoxelMaterial(cd, mat);
                }
                else
                {
                    SetVoxelMaterial(cd, origMat);
                }
                count++;
            }
            TerraformPlugin.Log.LogInfo($"[debug] no-normal-map={_debugNoNormalMap} ({count} chunks)");
        }

        /// <summary>
        /// Flips the flag before the loop, then reapplies the terrain material on every chunk that
        /// has a renderer so the change takes effect at once.
        /// </summary>
        private void ToggleDebugMagenta()
        {
            _debugMagenta = !_debugMagenta;
            int count = 0;
            foreach (var kvp in _chunks)
            {
                var cd = kvp.Value;
                if (cd == null || cd.Renderer == null) continue;
                TryApplyTerrainMaterial(cd);
                count++;
            }
            TerraformPlugin.Log.LogInfo($"[debug] magenta={_debugMagenta} ({count} chunks)");
        }

        /// <summary>
        /// Rebuilds the grid overlays from scratch. Old overlays are destroyed first, so a
        /// heightmap that disappeared or lost its heights leaves nothing behind.
        /// </summary>
        private void RefreshDebugGrids()
        {
            ClearDebugGrids();
            foreach (var hm in FindObjectsByType<Heightmap>(FindObjectsSortMode.None))
            {
                // Heightmaps whose object name contains "lodMesh" are skipped here, and the same
                // check appears in the chunk walls and in TryGetLipY.
                if (hm.gameObject.name.Contains("lodMesh")) continue;
                var heights = GetHeightsArray(hm);
                if (heights == null || heights.Count == 0) continue;
                // The key is the heightmap's instance ID, the same key AddReplacedCellMarks uses
                // to look up _chunks.
                _debugGrids[hm.GetInstanceID()] = BuildHeightmapGrid(hm, heights);
            }
        }

        private void ClearDebugGrids()
        {
            foreach (var go in _debugGrids.Values)
            {
                if (go == null) continue;
                // Meshes and materials created with new are not freed when their GameObject is
                // destroyed. They are destroyed explicitly, including those of the child cross
                // overlay.
                foreach (var mf in go.GetComponentsInChildren<MeshFilter>()) Destroy(mf.sharedMesh);
                foreach (var mr in go.GetComponentsInChildren<MeshRenderer>()) Destroy(mr.sharedMaterial);
                Destroy(go);
            }
            _debugGrids.Clear();
        }

        /// <summary>
        /// Builds a line-topology mesh that traces every heightmap sample as a square lattice,
        /// centred on the heightmap's transform. It also adds the replaced-cell crosses as a child
        /// object.
        /// </summary>
        private GameObject BuildHeightmapGrid(Heightmap hm, List<float> heights)
        {
            // A heightmap of width W has W+1 samples per side. For example, width 64 gives 65 by
            // 65 = 4225 vertices.
            int verts = hm.m_width + 1;
            float scale = hm.m_scale;
            float offset = hm.m_width * 0.5f;
            float worldY = hm.transform.position.y;

            var positions = new Vector3[verts * verts];
            for (int z = 0; z < verts; z++)
            {
                for (int x = 0; x < verts; x++)
                {
                    int idx = z * verts + x;
                    float h = heights[idx];
                    // Samples are centred on the parent, so with width 64 and scale 1, x = 0 lands
                    // at local -32 and x = 64 at +32. Heights are treated as world-space:
                    // subtracting the transform's Y gives a local height, and 0.05m is added to
                    // lift the lines off the surface.
                    positions[idx] = new Vector3((x - offset) * scale, h - worldY + 0.05f, (z - offset) * scale);
                }
            }

            // Each row has verts-1 horizontal segments and each column has verts-1 vertical ones,
            // at 2 indices per segment. That gives exactly 4*(verts-1)*verts indices, which this
            // capacity reserves.
            var indices = new List<int>((verts - 1) * verts * 4);
            for (int z = 0; z < verts; z++)
            {
                for (int x = 0; x < verts; x++)
                {
                    int i = z * verts + x;
                    // The right neighbour is linked only when it exists, and the neighbour one row
                    // up (i + verts) only when that row exists. This keeps every index inside
                    // positions.
                    if (x < verts - 1) { indices.Add(i); indices.Add(i + 1); }
                    if (z < verts - 1) { indices.Add(i); indices.Add(i + verts); }
                }
            }

            // 32-bit indices let the grid exceed 65535 vertices if a heightmap is wide enough.
            var mesh = new Mesh { name = "TerraformDebugGrid", indexFormat = IndexFormat.UInt32 };
            mesh.vertices = positions;
            mesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
            mesh.RecalculateBounds();

            var go = new GameObject("TerraformDebugGrid");
            go.transform.SetParent(hm.transform, false);
            go.transform.localPosition = Vector3.zero;
            var mf = go.AddComponent<MeshFilter>();
            mf.mesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // Tries each shader name in turn and uses the first one Shader.Find returns.
            var mat = new Material(Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"));
            mat.color = new Color(0.2f, 0.6f, 1f, 1f);
            // Turning off depth writes and culling keeps the thin lines visible from both sides
            // without hiding the terrain behind them.
            mat.SetInt("_ZWrite", 0);
            mat.SetInt("_Cull", (int)CullMode.Off);
            mr.material = mat;

            AddReplacedCellMarks(go, hm, heights);

            return go;
        }

        // Mark every cell this chunk has flagged as replaced with an orange cross, drawn
        // just above the cyan grid so the distinction is obvious.
        private void AddReplacedCellMarks(GameObject grid, Heightmap hm, List<float> heights)
        {
            // Nothing is drawn for heightmaps with no chunk data under the same instance ID.
            if (!_chunks.TryGetValue(hm.GetInstanceID(), out var cd) || cd == null) return;
            int verts = hm.m_width + 1;
            float offset = hm.m_width * 0.5f;
            float worldY = hm.transform.position.y;
            var positions = new List<Vector3>();
            var indices = new List<int>();
            for (int z = 0; z < hm.m_width; z++)
            {
                for (int x = 0; x < hm.m_width; x++)
                {
                    // CellReplaced is indexed with a row stride of 64, independent of hm.m_width.
                    if (!cd.CellReplaced[z * 64 + x]) continue;
                    int baseIdx = positions.Count;
                    // Four corners are pushed in the order (x,z), (x+1,z), (x,z+1), (x+1,z+1),
                    // which become baseIdx+0 to baseIdx+3.
                    for (int dz = 0; dz <= 1; dz++)
                        for (int dx = 0; dx <= 1; dx++)
                        {
                            float h = heights[(z + dz) * verts + (x + dx)];
                            positions.Add(new Vector3((x + dx - offset) * hm.m_scale, h - worldY + 0.06f, (z + dz - offset) * hm.m_scale));
                        }
                    // With lines topology these four indices form two diagonals: corner 0 to
                    // corner 3, and corner 1 to corner 2. Together they draw an X across the cell.
                    indices.Add(baseIdx); indices.Add(baseIdx + 3); indices.Add(baseIdx + 1);
                    indices.Add(baseIdx + 2);
                }
            }
            // If no cell is flagged, no mesh or object is created.
            if (positions.Count == 0) return;
            var mesh = new Mesh { name = "TerraformDebugReplaced" };
            mesh.SetVertices(positions);
            mesh.SetIndices(indices, MeshTopology.Lines, 0);
            mesh.RecalculateBounds();
            var quad = new GameObject("TerraformDebugReplaced");
            // Parenting under the grid lets ClearDebugGrids find this mesh and material through
            // GetComponentsInChildren.
            quad.transform.SetParent(grid.transform, false);
            quad.AddComponent<MeshFilter>().mesh = mesh;
            var mat = new Material(Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"));
            mat.color = new Color(1f, 0.5f, 0.1f, 1f);
            mat.SetInt("_ZWrite", 0);
            mat.SetInt("_Cull", (int)CullMode.Off);
            quad.AddComponent<MeshRenderer>().material = mat;
        }

        // Red translucent wall around every chunk's perimeter: from 32m below the lowest heightmap
        // cell to 16m above the highest. Lets us see which terrain geometry belongs to each chunk.
        private void RefreshDebugChunkWalls()
        {
            // Same clear-then-rebuild pass as the grids, with the same skip rules for LOD
            // heightmaps and empty height arrays.
            ClearDebugChunkWalls();
            foreach (var hm in FindObjectsByType<Heightmap>(FindObjectsSortMode.None))
            {
                if (hm.gameObject.name.Contains("lodMesh")) continue;
                var heights = GetHeightsArray(hm);
                if (heights == null || heights.Count == 0) continue;
                _debugChunkWalls[hm.GetInstanceID()] = BuildChunkWall(hm, heights);
            }
        }

        private void ClearDebugChunkWalls()
        {
            // Only the GameObjects are destroyed here. The wall material is shared and kept in
            // _debugChunkWallMaterial for reuse.
            foreach (var go in _debugChunkWalls.Values)
                if (go != null) Destroy(go);
            _debugChunkWalls.Clear();
        }

        /// <summary>
        /// Creates the translucent red material once and returns the cached instance after that, so
        /// every wall shares one material.
        /// </summary>
        private Material GetOrCreateChunkWallMaterial()
        {
            if (_debugChunkWallMaterial != null) return _debugChunkWallMaterial;
            // "Sprites/Default" is a standard unlit pass that respects vertex color and supports
            // alpha blending + culling overrides.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default") ?? Shader.Find("Hidden/Internal-Colored");
            _debugChunkWallMaterial = new Material(shader);
            _debugChunkWallMaterial.color = new Color(1f, 0f, 0f, 0.3f);
            // Standard alpha blending (source alpha, one minus source alpha) together with depth
            // writes off and render queue 3000 draws the walls as transparent geometry after
            // opaque terrain.
            _debugChunkWallMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _debugChunkWallMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _debugChunkWallMaterial.SetInt("_Cull", (int)CullMode.Off);
            _debugChunkWallMaterial.SetInt("_ZWrite", 0);
            _debugChunkWallMaterial.renderQueue = 3000;
            return _debugChunkWallMaterial;
        }

        /// <summary>
        /// Builds four vertical quads around the heightmap's square footprint, from 32m below its
        /// lowest sample to 16m above its highest.
        /// </summary>
        private GameObject BuildChunkWall(Heightmap hm, List<float> heights)
        {
            float cellSize = hm.m_scale;
            // Half the footprint in metres. For example, width 64 and scale 1 give ±32 on both
            // axes.
            float half = hm.m_width * 0.5f * cellSize;
            // Symmetric footprint matching the heightmap's actual world bounds.
            float footMinX = -half;
            float footMaxX = half;
            float footMinZ = -half;
            float footMaxZ = half;

            // Scans every sample for the lowest and highest height. The result is always valid
            // because callers never pass an empty list.
            float minHm = float.MaxValue;
            float maxHm = float.MinValue;
            for (int i = 0; i < heights.Count; i++)
            {
                if (heights[i] < minHm) minHm = heights[i];
                if (heights[i] > maxHm) maxHm = heights[i];
            }
            float worldY = hm.transform.position.y;
            // Converts the world-space extremes into heights relative to the heightmap's
            // transform, since the wall is a child with zero local offset.
            float chunkBottomLocal = minHm - 32f - worldY;
            float chunkTopLocal = maxHm + 16f - worldY;

            // 16 verts, 4 per wall face: west (minX), east (maxX), south (minZ), north (maxZ).
            var v = new Vector3[16];
            // Vertices 0 to 3 span the west face along Z, and 4 to 7 span the east face.
            v[0] = new Vector3(footMinX, chunkBottomLocal, footMinZ);
            v[1] = new Vector3(footMinX, chunkTopLocal, footMinZ);
            v[2] = new Vector3(footMinX, chunkTopLocal, footMaxZ);
            v[3] = new Vector3(footMinX, chunkBottomLocal, footMaxZ);
            v[4] = new Vector3(footMaxX, chunkBottomLocal, footMinZ);
            v[5] = new Vector3(footMaxX, chunkTopLocal, footMinZ);
            v[6] = new Vector3(footMaxX, chunkTopLocal, footMaxZ);
            v[7] = new Vector3(footMaxX, chunkBottomLocal, footMaxZ);
            // West = minX, East = maxX, South = minZ, North = maxZ
            v[8]  = new Vector3(footMinX, chunkBottomLocal, footMinZ);
            v[9]  = new Vector3(footMinX, chunkTopLocal,    footMinZ);
            v[10] = new Vector3(footMaxX, chunkTopLocal,    footMinZ);
            v[11] = new Vector3(footMaxX, chunkBottomLocal, footMinZ);
            v[12] = new Vector3(footMinX, chunkBottomLocal, footMaxZ);
            v[13] = new Vector3(footMinX, chunkTopLocal,    footMaxZ);
            v[14] = new Vector3(footMaxX, chunkTopLocal,    footMaxZ);
            v[15] = new Vector3(footMaxX, chunkBottomLocal, footMaxZ);

            // 24 indices: 4 faces * 6 (2 tris each).
            var indices = new int[24];
            int k = 0;
            for (int face = 0; face < 4; face++)
            {
                int b = face * 4;
                // Each face's quad (b, b+1, b+2, b+3) is split into triangles b,b+1,b+2 and
                // b,b+2,b+3. Culling is off in the material, so winding does not matter.
                indices[k++] = b; indices[k++] = b + 1; indices[k++] = b + 2;
                indices[k++] = b; indices[k++] = b + 2; indices[k++] = b + 3;
            }

            var mesh = new Mesh { name = "TerraformDebugChunkWall", indexFormat = IndexFormat.UInt32 };
            mesh.vertices = v;
            mesh.triangles = indices;
            mesh.RecalculateBounds();

            var go = new GameObject("TerraformDebugChunkWall");
            go.transform.SetParent(hm.transform, false);
            go.transform.localPosition = Vector3.zero;
            var mf = go.AddComponent<MeshFilter>();
            mf.mesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = GetOrCreateChunkWallMaterial();
            // Shadow casting and receiving are turned off for the wall renderer.
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        #endregion

        #region NavMesh Rim Links

        /// <summary>
        /// Rebuilds every rim link for one navmesh tile. Only chunks with collision holes that
        /// overlap tileArea are visited, and the outcome of each rim attempt is counted in
        /// RimLinkResultCounts.
        /// </summary>
        public void RebuildRimLinks(Vector3Int tileId, Rect tileArea, NavMeshQueryFilter filter, float agentRadius)
        {
            // Removing first keeps repeated rebuilds of the same tile from piling up links. The
            // emptied list stays in _rimLinks and is reused below.
            RemoveRimLinks(tileId); // targeted remove+rebuild
            if (_chunks == null || Pathfinding.instance == null) return;
            int blockMask = Pathfinding.instance.m_layers.value;
            List<NavMeshLinkInstance> links = null;
            int edges = 0;
            // Counts and the hole-height cache cover one pass only. They must be reset here, or
            // results from an earlier tile would leak into this one.
            System.Array.Clear(RimLinkResultCounts, 0, RimLinkResultCounts.Length);
            _holeSurfaceY.Clear(); // cached per pass

            foreach (var data in _chunks.Values)
            {
                var hm = data?.Heightmap;
                if (hm == null) continue;
                if (!HolePunchSystem.TryGetCollisionHoles(hm, out var holeCells)) continue;
                if (holeCells.Count == 0) continue;

                float mapHalf = hm.m_width * hm.m_scale * 0.5f;
                var mapPos = hm.transform.position;
                // Chunk footprint vs. tile area.
                if (mapPos.x + mapHalf <= tileArea.xMin || mapPos.x - mapHalf >= tileArea.xMax ||
                    mapPos.z + mapHalf <= tileArea.yMin || mapPos.z - mapHalf >= tileArea.yMax)
                    continue;

                float cellSize = hm.m_scale;
                foreach (var cell in holeCells)
                {
                    // Converts a hole cell index to the world centre of that cell. For example,
                    // width 64, scale 1 and mapPos.x 100 put cell 0 at 100 - 32 + 0.5 = 68.5.
                    var holeCell = new Vector3(
                        mapPos.x - mapHalf + (cell.Item1 + 0.5f) * cellSize, 0f,
                        mapPos.z - mapHalf + (cell.Item2 + 0.5f) * cellSize);
                    if (!tileArea.Contains(new Vector2(holeCell.x, holeCell.z))) continue;
                    // A hole cell with no voxel floor under it is skipped before any of its
                    // neighbours are probed.
                    if (!TryGetHoleSurfaceY(holeCell, blockMask, out float surfaceY)) continue;

                    // Rim cells: cells adjacent to the hole cell = the hole's lip.
                    for (int i = 0; i < RimNeighbours.Length; i++)
                    {
                        var rim = new Vector3(
                            holeCell.x + RimNeighbours[i].x * cellSize, 0f,
                            holeCell.z + RimNeighbours[i].y * cellSize);
                        if (!TryGetLipY(hm, rim, blockMask, out rim.y)) continue;
                        edges++;
                        // Rims that are too shallow are counted here, before TryAddRimLink runs.
                        // This saves its navmesh sampling and raycasts.
                        if (rim.y - surfaceY < RimLinkMinDrop)
                        {
                            RimLinkResultCounts[(int)RimLinkResult.Shallow]++;
                            continue;
                        }

                        var result = TryAddRimLink(holeCell, rim, filter, agentRadius, blockMask,
                            out var link);
                        RimLinkResultCounts[(int)result]++;
                        if (result != RimLinkResult.Added) continue;
                        // The list is found or created only when the first link is added. Reading
                        // back the list that RemoveRimLinks emptied reuses it instead of
                        // allocating a new one.
                        if (links == null && !_rimLinks.TryGetValue(tileId, out links))
                        {
                            links = new List<NavMeshLinkInstance>();
                            _rimLinks[tileId] = links;
                        }
                        links.Add(link);
                    }
                }
            }
            // The log labels read the counts by position, so they follow the numeric order of
            // RimLinkResult. Added must be index 0 and Invalid index 8.
            if (VerboseLogs && edges > 0)
            {
                var c = RimLinkResultCounts;
                DebugLog($"[navlinks] tile={tileId} agentTypeID={filter.agentTypeID} edges={edges} added={c[0]} " +
                          $"noTop={c[1]} topSnapY={c[2]} " +
                          $"noFloor={c[3]} noBottom={c[4]} " +
                          $"bottomSnapY={c[5]} shallow={c[6]} " +
                          $"blocked={c[7]} invalid={c[8]}");
            }
        }

        /// <summary>
        /// Tries to place one downward link from the rim into the hole. It returns the first check
        /// that fails, or Added with the created link.
        /// </summary>
        private static RimLinkResult TryAddRimLink(Vector3 holeCell, Vector3 rim,
            NavMeshQueryFilter filter, float agentRadius, int blockMask, out NavMeshLinkInstance link)
        {
            link = default;
            // 1. Top: snap the rim point onto the navmesh.
            if (!NavMesh.SamplePosition(rim, out var top, agentRadius + RimLinkTopSampleSlack, filter)) return RimLinkResult.NoTop;
            // If the navmesh point is too far vertically from the rim height, it lies on another
            // level and is rejected.
            if (Mathf.Abs(top.position.y - rim.y) > RimLinkMaxSnapY) return RimLinkResult.TopSnapY; // snapped to a different level
            // 2. Bottom: raycast down just inside the hole to find the floor.
            var inside = new Vector3(holeCell.x - rim.x, 0f, holeCell.z - rim.z);
            float halfCell = inside.magnitude * 0.5f;
            if (!TryFindLanding(rim, inside.normalized, halfCell, blockMask, out var landing))
                return RimLinkResult.NoFloor;
            // 3. Bottom: snap onto its navmesh.
            if (!NavMesh.SamplePosition(landing, out var bottom, RimLinkFloorSample, filter)) return RimLinkResult.NoBottom;
            if (Mathf.Abs(bottom.position.y - landing.y) > RimLinkMaxSnapY) return RimLinkResult.BottomSnapY; // snapped to a different level
            // 4. The drop must be deep enough and clear of obstacles.
            if (top.position.y - bottom.position.y < RimLinkMinDrop) return RimLinkResult.Shallow;
            if (!HasDropClearance(top.position, landing, blockMask)) return RimLinkResult.Blocked;
            // The link is one-way, from top to bottom, so agents can drop into the hole but are
            // not routed back out through it.
            link = NavMesh.AddLink(new NavMeshLinkData {
                startPosition = top.position,
                endPosition = bottom.position,
                width = RimLinkWidth,
                costModifier = RimLinkCost,
                bidirectional = false,
                agentTypeID = filter.agentTypeID,
                area = 2
            });
            // A link the navmesh did not accept is reported as Invalid. It is not added to the
            // tile's list, so RemoveRimLinks never sees it.
            if (!NavMesh.IsLinkValid(link))
                return RimLinkResult.Invalid;
            return RimLinkResult.Added;
        }

        // Progressively further toward the hole center; stop at the first up-facing voxel hit = floor.
        private static bool TryFindLanding(Vector3 rim, Vector3 inward, float halfCell,
            int blockMask, out Vector3 landing)
        {
            // Up to 3 steps of 0.5m inward past the half-cell offset.
            for (int step = 1; step <= RimLinkLandingColumns; step++)
            {
                var origin = rim + inward * (halfCell + step * RimLinkLandingStep);
                // Every probe starts a fixed height above the rim, not above the previous hit, so
                // all columns are compared against the same top.
                origin.y = rim.y + RimLinkFloorProbeUp;
                // A hit counts as floor only if it is a voxel hit and its normal is more upward
                // than RimLinkMinFloorNormalY. Other hits make the loop move further inward.
                if (Physics.Raycast(origin, Vector3.down, out var hit, RimLinkFloorProbe, blockMask, QueryTriggerInteraction.Ignore)
                    && VoxelGroundProbe.IsVoxelHit(hit) && hit.normal.y > RimLinkMinFloorNormalY)
                {
                    landing = hit.point;
                    return true;
                }
            }
            landing = default;
            return false;
        }

        // Clear line from 1m above the top point to the same height above the landing.
        private static bool HasDropClearance(Vector3 top, Vector3 landing, int blockMask)
        {
            var from = top + Vector3.up * RimLinkClearance;
            var to = new Vector3(landing.x, from.y, landing.z);
            // Linecast returns true on any hit, so clearance means no blocking collider lies
            // between the two points at that height.
            return !Physics.Linecast(from, to, blockMask, QueryTriggerInteraction.Ignore);
        }

        private static bool OpensToSurface(DigMode mode)
        {
            // Only the Surface and OpenHoleDeepen modes count as digs that open to the surface.
            return mode == DigMode.Surface || mode == DigMode.OpenHoleDeepen;
        }

        // True when a surface-opening dig at or below y=29 reaches into the tile.
        public bool IsTileOverCaveBelowSeaLevel(Vector3 tileCenter, float tileSize)
        {
            // Each dig is compared with the tile by axis, measured as distance past the tile's
            // edge. For example, tileSize 8 at x = 0 and a dig at x = 6 gives 6 - 4 = 2, which
            // overlaps on that axis when the radius is above 2.
            float halfTile = tileSize * 0.5f;
            foreach (var digs in _chunkDigHistory.Values)
            {
                for (int i = 0; i < digs.Count; i++)
                {
                    var dig = digs[i];
                    // Digs with a world Y above 29, or in a mode that does not open to the
                    // surface, are ignored.
                    if (dig.WorldPos.y > 29f || !OpensToSurface(dig.Mode)) continue;
                    float dx = Mathf.Abs(dig.WorldPos.x - tileCenter.x) - halfTile;
                    float dz = Mathf.Abs(dig.WorldPos.z - tileCenter.z) - halfTile;
                    // Both axes must be within the radius, so the test covers a square around the
                    // dig rather than a circle.
                    if (dx < dig.Radius && dz < dig.Radius) return true;
                }
            }
            return false;
        }

        // True when a carving dig's outer radius (plus 2m) reaches into the tile.
        public bool IsTileOverCarvingDig(Vector3 tileCenter, float tileSize)
        {
            float halfTile = tileSize * 0.5f;
            foreach (var digs in _chunkDigHistory.Values)
            {
                for (int i = 0; i < digs.Count; i++)
                {
                    var dig = digs[i];
                    if (!IsCarvingMode(dig.Mode)) continue;
                    // The reach is the dig's outer radius plus a 2m margin, applied per axis with
                    // the same past-the-edge distance as the cave check.
                    float reach = dig.Radius * OuterRadiusMultiplier + 2f;
                    if (Mathf.Abs(dig.WorldPos.x - tileCenter.x) - halfTile < reach &&
                        Mathf.Abs(dig.WorldPos.z - tileCenter.z) - halfTile < reach)
                        return true;
                }
            }
            return false;
        }

        // Lip height at a rim cell: collision holes use the voxel surface, other cells the heightmap.
        private bool TryGetLipY(Heightmap hm, Vector3 cellCenter, int blockMask, out float y)
        {
            // y stays 0 if the method returns false.
            y = 0f;
            var target = hm;
            // The cell can lie outside this heightmap; fall back to the chunk that owns it.
            if (!TryWorldToHeightmapCell(target, cellCenter, out int fx, out int fz))
            {
                // When the rim cell lies past this chunk's edge, the chunk that actually contains
                // it is used instead. LOD heightmaps are rejected the same way as elsewhere.
                target = Heightmap.FindHeightmap(cellCenter);
                if (target == null || target.gameObject.name.Contains("lodMesh")) return false;
                if (!TryWorldToHeightmapCell(target, cellCenter, out fx, out fz)) return false;
            }
            // Collision holes: the heightmap height does not match the carved surface.
            if (HolePunchSystem.IsCollisionHole(target, fx, fz))
                return TryGetHoleSurfaceY(cellCenter, blockMask, out y);
            return Heightmap.GetHeight(cellCenter, out y);
        }

        // Per-pass cache: several hole cells share each rim neighbour, and every miss runs a physics raycast.
        private bool TryGetHoleSurfaceY(Vector3 cellCenter, int blockMask, out float y)
        {
            // The cache key is the floored world X and Z, so points in the same 1m column share
            // one entry.
            var key = new Vector2Int(Mathf.FloorToInt(cellCenter.x), Mathf.FloorToInt(cellCenter.z));
            // A cached NaN marks an earlier miss, so failed probes are not raycast again during
            // the same pass.
            if (_holeSurfaceY.TryGetValue(key, out y)) return !float.IsNaN(y);
            y = float.NaN;
            // The ray starts 1m above SurfaceHeight at this point and reaches 64m down. It accepts
            // only a voxel hit whose normal has an upward component above 0.5.
            if (Heightmap.GetHeight(cellCenter, out float terrainY)
                && Physics.Raycast(new Vector3(cellCenter.x, SurfaceHeight(cellCenter, terrainY) + 1f, cellCenter.z),
                    Vector3.down, out var hit, 64f, blockMask, QueryTriggerInteraction.Ignore)
                && VoxelGroundProbe.IsVoxelHit(hit) && hit.normal.y > 0.5f)
                y = hit.point.y;
            _holeSurfaceY[key] = y;
            return !float.IsNaN(y);
        }

        /// <summary>
        /// Removes the tile's links that are still valid and empties the list. The list itself
        /// stays in _rimLinks, and RebuildRimLinks fills it again on the next rebuild.
        /// </summary>
        public void RemoveRimLinks(Vector3Int tileId)
        {
            if (!_rimLinks.TryGetValue(tileId, out var links)) return;
            for (int i = 0; i < links.Count; i++)
            {
                if (NavMesh.IsLinkValid(links[i]))
                    NavMesh.RemoveLink(links[i]);
            }
            links.Clear();
        }

        #endregion
    }
}

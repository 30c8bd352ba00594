/*
 * Keeps per-heightmap sets of punched cells and strips the triangles covering them from the
 * terrain's render and collision meshes after each vanilla rebuild. Cells live in two dictionaries
 * keyed by Heightmap instance ID: every hole goes into the render set, and holes punched with
 * collision also go into the collision set. Two Harmony postfixes run FilterHoleTriangles on the
 * freshly rebuilt meshes, so a change to the sets only shows up at that heightmap's next rebuild.
 * The render postfix also records the heightmap in a dirty set that TakeHeightsDirty drains.
 */
using System.Collections.Generic;
using HarmonyLib;
using System.Linq;
using Terraform.Configs;
using UnityEngine;

namespace Terraform.Patches
{
    public static class HolePunchSystem
    {
        /// Heightmap instance IDs whose render mesh was rebuilt. Pure bookkeeping:
        /// recording never alters any rebuild behavior.
        private static readonly HashSet<int> _heightsDirty = new HashSet<int>();

        internal static void MarkHeightsDirty(Heightmap hm)
        {
            _heightsDirty.Add(hm.GetInstanceID());
        }

        /// <summary>
        /// Hands back each recorded ID once: it returns null rather than an empty list when nothing
        /// is pending, and otherwise copies the IDs and empties the set, so a later call only sees
        /// rebuilds made after this one.
        /// </summary>
        internal static List<int> TakeHeightsDirty()
        {
            if (_heightsDirty.Count == 0)
            {
                return null;
            }

            List<int> dirty = new List<int>(_heightsDirty);
            _heightsDirty.Clear();
            return dirty;
        }
        // Maps Heightmap instance ID → set of hole cell indices.
        // Hole (x,y) covers render-mesh quad (x,y), which spans vertices (x..x+1, y..y+1).
        // Vertex 0,0 is at origin - half the terrain width.
        private static readonly Dictionary<int, HashSet<(int, int)>> _holes =
            new Dictionary<int, HashSet<(int, int)>>();

        // Holes that also carry the physics collider overlay.
        // Non-collidable holes are render-only.
        private static readonly Dictionary<int, HashSet<(int, int)>> _collisionHoles =
            new Dictionary<int, HashSet<(int, int)>>();

        /// Punch a hole. affectsCollision: true carves the physics collider too;
        /// false is render-only.
        public static void PunchHole(Heightmap hm, int cellX, int cellY, bool affectsCollision = true)
        {
            // Sets are created lazily per heightmap, and adding a cell that is already present
            // changes nothing, so repeated punches of one cell are idempotent.
            int id = hm.GetInstanceID();
            if (!_holes.TryGetValue(id, out HashSet<(int, int)> set))
            {
                _holes[id] = set = new HashSet<(int, int)>();
            }

            set.Add((cellX, cellY));

            // Render-only punches stop here; a cell already in the collision set from an earlier
            // punch stays there.
            if (!affectsCollision)
            {
                return;
            }

            if (!_collisionHoles.TryGetValue(id, out HashSet<(int, int)> colSet))
            {
                _collisionHoles[id] = colSet = new HashSet<(int, int)>();
            }

            colSet.Add((cellX, cellY));
        }

        public static void SetCell(Heightmap hm, int cellX, int cellY, bool replaced)
        {
            // replaced=false clears the cell from both the render and the collision holes.
            if (replaced)
            {
                PunchHole(hm, cellX, cellY, affectsCollision: true);
                return;
            }

            // Removal leaves the per-heightmap sets in place even when they become empty, so
            // TryGetHoles still returns true for that heightmap and the filter then returns early
            // on the empty set.
            int id = hm.GetInstanceID();
            if (_holes.TryGetValue(id, out HashSet<(int, int)> holes))
            {
                holes.Remove((cellX, cellY));
            }

            if (_collisionHoles.TryGetValue(id, out HashSet<(int, int)> colHoles))
            {
                colHoles.Remove((cellX, cellY));
            }
        }

        /// <summary>
        /// Takes a raw instance ID rather than a Heightmap, and drops the render set, the collision
        /// set and the dirty mark for it in one step.
        /// </summary>
        public static void Clear(int heightmapId)
        {
            _holes.Remove(heightmapId);
            _collisionHoles.Remove(heightmapId);
            _heightsDirty.Remove(heightmapId);
        }

        public static bool IsHole(Heightmap hm, int cellX, int cellY)
        {
            return _holes.TryGetValue(hm.GetInstanceID(), out var set)
                && set.Contains((cellX, cellY));
        }

        public static bool IsCollisionHole(Heightmap hm, int cellX, int cellY)
        {
            return _collisionHoles.TryGetValue(hm.GetInstanceID(), out var set)
                && set.Contains((cellX, cellY));
        }

        public static IEnumerable<(int x, int y)> GetHoles(Heightmap hm)
        {
            // Returns the stored set itself, not a copy, so enumerating it while PunchHole or
            // SetCell change the same heightmap throws.
            return _holes.TryGetValue(hm.GetInstanceID(), out HashSet<(int, int)> set)
                ? set : Enumerable.Empty<(int, int)>();
        }

        public static bool TryGetHoles(Heightmap hm, out HashSet<(int, int)> holes)
        {
            return _holes.TryGetValue(hm.GetInstanceID(), out holes);
        }

        public static bool TryGetCollisionHoles(Heightmap hm, out HashSet<(int, int)> holes)
        {
            return _collisionHoles.TryGetValue(hm.GetInstanceID(), out holes);
        }

        /// Drop triangles whose quad center falls inside a punched hole. Shared by the
        /// render and collider rebuild patches so the two GPU meshes can't drift apart.
        internal static void FilterHoleTriangles(Heightmap hm, Mesh mesh, HashSet<(int, int)> holes)
        {
            // holes must be non-null; an empty set or a mesh with no vertices leaves the mesh
            // untouched.
            if (mesh == null)
            {
                return;
            }

            if (holes.Count == 0)
            {
                return;
            }

            int[] indices = mesh.GetIndices(0);
            Vector3[] verts = mesh.vertices;
            if (verts.Length == 0)
            {
                return;
            }

            // Shifting by halfWidth and dividing by scale maps a local position to its cell. With
            // m_width 64 and m_scale 1, halfWidth is 32, so a centroid at x -31.4, z 5.6 gives
            // floor(0.6) = 0 and floor(37.6) = 37, which is cell (0, 37).
            float halfWidth = hm.m_width * hm.m_scale * 0.5f;
            float invScale = 1f / hm.m_scale;

            List<int> kept = new List<int>(indices.Length);
            int dropped = 0;
            int keptTris = 0;
            // Indices are read in triples from submesh 0, and a trailing incomplete triple is
            // skipped. The centroid is used rather than a vertex because vertices sit on cell
            // borders, while both triangles of a quad have centroids strictly inside it, at one
            // and two thirds across.
            for (int t = 0; t + 2 < indices.Length; t += 3)
            {
                int i0 = indices[t], i1 = indices[t + 1], i2 = indices[t + 2];

                Vector3 v0 = verts[i0];
                Vector3 v1 = verts[i1];
                Vector3 v2 = verts[i2];

                float cx = (v0.x + v1.x + v2.x) * (1f / 3f);
                float cz = (v0.z + v1.z + v2.z) * (1f / 3f);

                int cellX = Mathf.FloorToInt((cx + halfWidth) * invScale);
                int cellY = Mathf.FloorToInt((cz + halfWidth) * invScale);

                if (holes.Contains((cellX, cellY)))
                {
                    dropped++;
                    continue;
                }

                kept.Add(i0);
                kept.Add(i1);
                kept.Add(i2);
                keptTris++;
            }

            // Only the index buffer is replaced; the vertex array keeps every vertex, including
            // the ones no kept triangle references any more.
            mesh.SetIndices(kept.ToArray(), MeshTopology.Triangles, 0);

            // Debug only: logs the hole and triangle counts and the mesh's x extent, which can be
            // compared with plus or minus halfWidth to check the cell mapping.
            if (ModConfig.DebugMode != null && ModConfig.DebugMode.Value)
            {
                int holeN = 0;
                foreach (var h in holes)
                {
                    holeN++;
                }

                float minX = float.MaxValue, maxX = float.MinValue;
                for (int i = 0; i < verts.Length; i++)
                {
                    if (verts[i].x < minX)
                    {
                        minX = verts[i].x;
                    }

                    if (verts[i].x > maxX)
                    {
                        maxX = verts[i].x;
                    }
                }

                TerraformPlugin.Log.LogInfo(
                    $"[punch-filter] hm={hm.gameObject.name} mesh={mesh.name} holes={holeN} dropped={dropped} kept={keptTris} vertX=[{minX:F1},{maxX:F1}]");
            }
        }

    }

    [HarmonyPatch(typeof(Heightmap), "RebuildCollisionMesh")]
    public static class Heightmap_RebuildCollisionMesh_Patch
    {
        /// <summary>
        /// Only collision holes are filtered here, so render-only holes keep their collider. The
        /// filtered mesh is assigned back to the collider so that it uses the reduced triangles.
        /// </summary>
        private static void Postfix(Heightmap __instance, Mesh ___m_collisionMesh, MeshCollider ___m_collider)
        {
            if (!HolePunchSystem.TryGetCollisionHoles(__instance, out HashSet<(int, int)> holes))
            {
                return;
            }

            HolePunchSystem.FilterHoleTriangles(__instance, ___m_collisionMesh, holes);
            if (___m_collider != null)
            {
                ___m_collider.sharedMesh = ___m_collisionMesh;
            }
        }
    }

    [HarmonyPatch(typeof(Heightmap), "RebuildRenderMesh")]
    public static class Heightmap_RebuildRenderMesh_Patch
    {
        /// <summary>
        /// The dirty mark is recorded before the hole lookup, so every render rebuild is noted,
        /// including those of heightmaps without holes.
        /// </summary>
        private static void Postfix(Heightmap __instance, Mesh ___m_renderMesh)
        {
            HolePunchSystem.MarkHeightsDirty(__instance);

            if (!HolePunchSystem.TryGetHoles(__instance, out HashSet<(int, int)> holes))
            {
                return;
            }

            HolePunchSystem.FilterHoleTriangles(__instance, ___m_renderMesh, holes);
        }
    }
}

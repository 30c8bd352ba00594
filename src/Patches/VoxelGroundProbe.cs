/*
 * Works out ground height from both the heightmap terrain and the dig's voxel mesh colliders, and
 * uses Harmony patches to put that result into the game's ground queries and navmesh builds. Both
 * ZoneSystem.GetGroundHeight overloads skip the original and answer from NearestGroundY only when
 * TerraformManager reports digs around the point; everywhere else the game's own code runs. The
 * BuildTile patch changes Pathfinding settings in its prefix and puts them back in its postfix,
 * keeping the old values in static fields in between. The SnapToNavMesh patch rewrites a float
 * constant in the method's IL.
 */
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Terraform.Patches
{
    /// <summary>
    /// Ground probing that takes the dig's voxel meshes into account as well as the terrain.
    /// </summary>
    internal static class VoxelGroundProbe
    {
        // Name of the GameObject that carries the voxel mesh colliders.
        private const string VoxelMeshObjectName = "TerraformVoxels";

        /// <summary>
        /// Layer masks, looked up lazily on first access by name ("piece", "terrain") and cached
        /// after that.
        /// </summary>
        private static int s_pieceMask;
        private static int s_terrainMask;
        private static bool s_init;
        // Hit buffer for the downward voxel probe.
        private static readonly RaycastHit[] s_hits = new RaycastHit[64];
        // Height above the query point from which the voxel probe starts.
        private const float GroundProbeUp = 1.5f;

        public static int PieceMask { get { Init(); return s_pieceMask; } }
        public static int TerrainMask { get { Init(); return s_terrainMask; } }
        public static int TerrainAndPieceMask { get { return TerrainMask | PieceMask; } }

        private static void Init()
        {
            if (s_init)
                return;
            s_pieceMask = LayerMask.GetMask("piece");
            s_terrainMask = LayerMask.GetMask("terrain");
            s_init = true;
        }

        /// <summary>
        /// A hit counts as voxel only when it has a collider whose GameObject name matches exactly;
        /// a hit with no collider gives false.
        /// </summary>
        public static bool IsVoxelHit(RaycastHit hit)
        {
            return hit.collider != null
                && hit.collider.gameObject.name == VoxelMeshObjectName;
        }

        /// <summary>
        /// Casts 10000 m straight down on the piece mask and returns the highest voxel hit's Y, or
        /// negative infinity when there is none. Only the first 64 hits fit the shared buffer,
        /// which NearestGroundY also writes over.
        /// </summary>
        public static float VoxelTopY(Vector3 originAt6000)
        {
            float top = float.NegativeInfinity;
            int n = Physics.RaycastNonAlloc(originAt6000, Vector3.down, s_hits, 10000f, PieceMask);
            for (int j = 0; j < n; j++)
                if (IsVoxelHit(s_hits[j]) && s_hits[j].point.y > top)
                    top = s_hits[j].point.y;
            return top;
        }

        // The ground height closest to p.y: the terrain, unless p lies in a replaced cell, and
        // every voxel surface below p.y + GroundProbeUp. Falls back to the terrain when no voxel
        // surface is found.
        public static bool NearestGroundY(Vector3 p, out float result)
        {
            float wanted = p.y;
            bool found = false;
            float bestY = 0f;
            float bestDelta = float.MaxValue;
            TerraformManager tm = TerraformManager.Instance;
            // Inside a replaced cell the heightmap is not offered as a candidate, so a voxel
            // surface can win even when it is farther from p.y.
            bool inReplacedCell = tm != null && tm.IsReplaced(p);

            bool hasTerrain = Heightmap.GetHeight(p, out float tH);
            if (hasTerrain && !inReplacedCell)
            {
                found = true;
                bestY = tH;
                bestDelta = Mathf.Abs(tH - wanted);
            }

            bool hasVoxel = false;
            Vector3 vo = p;
            vo.y = p.y + GroundProbeUp;
            // Starting 1.5 m above p lets surfaces just above the query point count. Example: p.y
            // = 10, terrain at 14 (delta 4), voxel hits at 11.4 and 2; 11.4 has the smallest delta
            // (1.4) and is returned.
            int n = Physics.RaycastNonAlloc(vo, Vector3.down, s_hits, 10000f, PieceMask);
            for (int j = 0; j < n; j++)
            {
                if (!IsVoxelHit(s_hits[j]))
                    continue;
                // Set for any voxel hit, even one that loses to the terrain, so the fallback below
                // is skipped once a voxel surface exists.
                hasVoxel = true;
                float d = Mathf.Abs(s_hits[j].point.y - wanted);
                if (d < bestDelta)
                {
                    bestDelta = d;
                    bestY = s_hits[j].point.y;
                    found = true;
                }
            }

            // This can only happen in a replaced cell with no voxel surface below, and there the
            // terrain height is used after all. With neither terrain nor voxel, the method returns
            // false and result is 0.
            if (!found && hasTerrain && !hasVoxel)
            {
                found = true;
                bestY = tH;
            }

            result = bestY;
            return found;
        }
    }

    /// <summary>
    /// Near digs, the ground height comes from the voxel-aware probe.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "GetGroundHeight", new System.Type[] { typeof(Vector3) })]
    public static class ZoneSystem_GetGroundHeight_Patch
    {
        private static bool Prefix(Vector3 p, ref float __result)
        {
            TerraformManager tm = TerraformManager.Instance;
            if (tm == null || !tm.HasDigsAround(p))
                return true;
            // Returning false skips the original. If no ground is found, the query height itself
            // is returned as the ground.
            __result = VoxelGroundProbe.NearestGroundY(p, out float y) ? y : p.y;
            return false;
        }
    }

    /// <summary>
    /// TargetMethod selects the overload with an out float, which the attribute form above cannot
    /// name by a parameter list alone.
    /// </summary>
    [HarmonyPatch]
    public static class ZoneSystem_GetGroundHeight_Out_Patch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(ZoneSystem), "GetGroundHeight",
                new System.Type[] { typeof(Vector3), typeof(float).MakeByRefType() });
        }

        private static bool Prefix(Vector3 p, ref float height, ref bool __result)
        {
            TerraformManager tm = TerraformManager.Instance;
            if (tm == null || !tm.HasDigsAround(p))
                return true;
            // On failure the out height is set to 0 and false is returned, and the original still
            // does not run.
            if (VoxelGroundProbe.NearestGroundY(p, out float y))
            {
                height = y;
                __result = true;
            }
            else
            {
                height = 0f;
                __result = false;
            }
            return false;
        }
    }

    /// <summary>
    /// Replaces the constant 30 in Pathfinding.SnapToNavMesh with -10000.
    /// </summary>
    [HarmonyPatch]
    public static class Pathfinding_SnapToNavMesh_SeaLevel_Patch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Pathfinding), "SnapToNavMesh");
        }

        /// <summary>
        /// Every ldc.r4 whose operand is approximately 30 is swapped for ldc.r4 -10000. All other
        /// instructions pass through unchanged.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldc_R4
                    && instruction.operand is float f
                    && Mathf.Approximately(f, 30f))
                {
                    yield return new CodeInstruction(OpCodes.Ldc_R4, -10000f);
                    continue;
                }
                yield return instruction;
            }
        }
    }

    /// <summary>
    /// While a navmesh tile is built, water layers are ignored for tiles over a cave below sea
    /// level, and the minimum region area is lowered for tiles over a carving dig. Both settings
    /// are restored after the build.
    /// </summary>
    [HarmonyPatch(typeof(Pathfinding), "BuildTile")]
    public static class Pathfinding_BuildTile_SkipWaterOverCave_Patch
    {
        private const float DigTileMinRegionArea = 0f;

        /// <summary>
        /// State shared between Prefix and Postfix of the same BuildTile call. It is static, so it
        /// holds only one build's values at a time.
        /// </summary>
        private static LayerMask _stashedWaterLayers;
        private static bool _didStash;
        private static int _stashedRegionAgent;
        private static float _stashedMinRegionArea;
        private static bool _didStashRegion;

        private static void Prefix(Pathfinding __instance, object tile)
        {
            // The flags are cleared first, so a Postfix that follows an early return here restores
            // nothing.
            _didStash = false;
            _didStashRegion = false;
            if (TerraformManager.Instance == null || tile == null)
                return;

            Vector3 center = PathfindingTiles.CenterOf(tile);
            if (TerraformManager.Instance.IsTileOverCaveBelowSeaLevel(center, __instance.m_tileSize))
            {
                _stashedWaterLayers = __instance.m_waterLayers;
                __instance.m_waterLayers = 0;
                _didStash = true;
            }

            if (TerraformManager.Instance.IsTileOverCarvingDig(center, __instance.m_tileSize))
            {
                // The mesh agent index is taken from the z component of the tile's id.
                int meshAgent = PathfindingTiles.IdOf(tile).z;
                // The old minimum region area comes back through the out parameter. It is kept
                // only when the set succeeded, so the Postfix never writes back a value that was
                // never read.
                if (PathfindingTiles.TrySetMinRegionArea(__instance, meshAgent,
                        DigTileMinRegionArea, out _stashedMinRegionArea))
                {
                    _stashedRegionAgent = meshAgent;
                    _didStashRegion = true;
                }
            }
        }

        private static void Postfix(Pathfinding __instance)
        {
            // Each setting is restored only if the Prefix changed it, and its flag is then
            // cleared.
            if (_didStash)
            {
                __instance.m_waterLayers = _stashedWaterLayers;
                _didStash = false;
            }
            if (_didStashRegion)
            {
                PathfindingTiles.TrySetMinRegionArea(__instance, _stashedRegionAgent,
                    _stashedMinRegionArea, out float _);
                _didStashRegion = false;
            }
        }
    }
}

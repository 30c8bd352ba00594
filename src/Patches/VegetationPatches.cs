/*
 * Lets clutter grow on stacked ground such as voxel surfaces above the terrain. For a patch near
 * voxel geometry, the GenerateVegPatch prefix doubles the clutter amount and sets the shared
 * LayerSlots to 2. The GetGroundInfo replacement then hashes each candidate point to a slot and
 * places it on that ground layer if the layer exists. The finalizer restores both values after
 * each patch.
 */
using HarmonyLib;
using UnityEngine;
using static System.Reflection.BindingFlags;

namespace Terraform.Patches
{
    [HarmonyPatch(typeof(ClutterSystem), "GenerateVegPatch")]
    public static class ClutterSystem_GenerateVegPatch_Patch
    {
        internal static int LayerSlots = 1;
        private const int LayeredGroundSlots = 2;

        /// <summary>
        /// __state carries the original amount scale to the finalizer. The patch centre is patchID
        /// times size; for example, patchID (3, -2) with size 32 checks around (96, 0, -64) within
        /// a radius of 16.
        /// </summary>
        private static void Prefix(ClutterSystem __instance, Vector2Int patchID, float size, out float __state)
        {
            __state = __instance.m_amountScale;

            TerraformManager manager = TerraformManager.Instance;
            Vector3 patchCenter = new Vector3(patchID.x * size, 0f, patchID.y * size);
            if (manager == null || !manager.HasVoxelGeometryNear(patchCenter, size / 2f))
            {
                return;
            }

            LayerSlots = LayeredGroundSlots;
            __instance.m_amountScale = __state * LayeredGroundSlots;
        }

        /// <summary>
        /// A Harmony finalizer runs even when the original throws, so the doubled scale and slot
        /// count never carry over into the next patch.
        /// </summary>
        private static void Finalizer(ClutterSystem __instance, float __state)
        {
            __instance.m_amountScale = __state;
            LayerSlots = 1;
        }
    }

    [HarmonyPatch(typeof(ClutterSystem), "GetGroundInfo")]
    public static class ClutterSystem_GetGroundInfo_Patch
    {
        private const float LayerStepDown = 0.05f;
        private const int MaxGroundLayers = 4;
        private const int MaxLayerCasts = 8;
        private static readonly RaycastHit[] GroundLayers = new RaycastHit[MaxGroundLayers];

        /// <summary>
        /// Always returns false, which replaces the original; the outputs are preset so that every
        /// early exit reports no ground. In a doubled patch, points hashed to slot 1 where only one
        /// layer exists get no clutter, which offsets the doubled amount.
        /// </summary>
        private static bool Prefix(
            Vector3 p, out Vector3 point, out Vector3 normal, out Heightmap hmap, out Heightmap.Biome biome, ref bool __result)
        {
            point = p;
            normal = Vector3.up;
            hmap = null;
            biome = Heightmap.Biome.Meadows;
            __result = false;

            int layers = CollectGroundLayers(p + Vector3.up * 500f);
            int index = LayerIndex(p, ClutterSystem_GenerateVegPatch_Patch.LayerSlots);
            if (index >= layers)
            {
                return false;
            }

            RaycastHit hit = GroundLayers[index];
            // Voxel ground below the water level gets no clutter, while terrain below water is
            // still passed through.
            if (IsVoxel(hit)
                && ZoneSystem.instance != null
                && hit.point.y < ZoneSystem.instance.m_waterLevel)
            {
                return false;
            }

            point = hit.point;
            normal = hit.normal;
            hmap = GroundOwner(hit);
            biome = hmap.GetBiome(point);
            __result = true;
            return false;
        }

        private static int CollectGroundLayers(Vector3 origin)
        {
            if (!Physics.Raycast(
                origin, Vector3.down, out RaycastHit hit, 1000f, VoxelGroundProbe.TerrainAndPieceMask))
            {
                return 0;
            }

            // When the top hit is neither terrain nor a voxel surface, for example a building
            // piece, a terrain-only cast supplies a single layer from the heightmap beneath it.
            if (hit.collider.GetComponent<Heightmap>() == null && !IsVoxel(hit))
            {
                if (!Physics.Raycast(
                    origin, Vector3.down, out RaycastHit terrainHit, 1000f, VoxelGroundProbe.TerrainMask))
                {
                    return 0;
                }

                if (terrainHit.collider.GetComponent<Heightmap>() == null)
                {
                    return 0;
                }

                GroundLayers[0] = terrainHit;
                return 1;
            }

            int count = 0;
            // Walks down through the stack, recasting 0.05 below each hit. The first hit is always
            // kept, and later ones only if they count as grass ground. The walk stops at four
            // layers, at the terrain itself, at a missed cast, or after eight casts. Results go
            // into a static buffer that is overwritten on each call.
            for (int pass = 0; pass < MaxLayerCasts; pass++)
            {
                if (pass == 0 || IsCoveredGrassGround(hit))
                {
                    GroundLayers[count++] = hit;
                }

                if (count == MaxGroundLayers
                    || hit.collider.GetComponent<Heightmap>() != null
                    || !Physics.Raycast(
                        hit.point + Vector3.down * LayerStepDown,
                        Vector3.down,
                        out hit,
                        1000f,
                        VoxelGroundProbe.TerrainAndPieceMask))
                {
                    break;
                }
            }

            return count;
        }

        private static bool IsVoxel(RaycastHit hit)
        {
            VoxelSurface surface = hit.collider.GetComponent<VoxelSurface>();
            return surface != null && surface.Owner != null;
        }

        private static bool IsCoveredGrassGround(RaycastHit hit)
        {
            if (hit.collider.GetComponent<Heightmap>() != null)
            {
                return true;
            }

            // A voxel surface counts only where no terrain height is available or where it lies no
            // more than 1 below that height. With terrain at 20, a hit at 19.5 is kept and a hit
            // at 15 is not.
            return IsVoxel(hit)
                && (!Heightmap.GetHeight(hit.point, out float height)
                    || hit.point.y >= height - 1f);
        }

        private static Heightmap GroundOwner(RaycastHit hit)
        {
            Heightmap terrain = hit.collider.GetComponent<Heightmap>();
            return terrain != null
                ? terrain
                : hit.collider.GetComponent<VoxelSurface>().Owner;
        }

        private static int LayerIndex(Vector3 p, int slots)
        {
            if (slots <= 1)
            {
                return 0;
            }

            int hash = Mathf.FloorToInt(p.x * 97.13f) * 73856093
                ^ Mathf.FloorToInt(p.z * 89.71f) * 19349663;
            // Masking off the sign bit keeps the modulo non-negative. The index depends only on
            // the floored, scaled x and z, so the same point always picks the same layer.
            return (hash & int.MaxValue) % slots;
        }
    }
}

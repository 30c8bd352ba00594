/*
 * Makes WaterVolume.GetWaterSurface report the out-of-volume sentinel at points where the
 * manager's dig, cavity and ground checks say the water should not show.
 */
using HarmonyLib;
using UnityEngine;

namespace Terraform.Patches
{
    [HarmonyPatch(typeof(WaterVolume), "GetWaterSurface")]
    public static class WaterVolume_GetWaterSurface_Patch
    {
        /// Sentinel WaterVolume.GetWaterSurface returns for a point outside the detected volume.
        private const float NoWaterSentinel = -10000f;

        private static bool Prefix(Vector3 point, ref float __result)
        {
            TerraformManager manager = TerraformManager.Instance;
            if (manager == null || !manager.HasDigsAround(point))
            {
                return true;
            }

            if (manager.IsInOpenWater(point) || !manager.IsPlayerInVoxelCavity(point))
            {
                return true;
            }

            __result = NoWaterSentinel;
            return false;
        }

        /// <summary>
        /// Harmony runs the postfix even when the prefix skipped the original, so a sentinel result
        /// is left as it is. Otherwise, the result becomes the sentinel when
        /// IsWaterUnderOriginalGround holds for the point and the surface height.
        /// </summary>
        private static void Postfix(Vector3 point, ref float __result)
        {
            if (__result <= NoWaterSentinel)
            {
                return;
            }

            TerraformManager manager = TerraformManager.Instance;
            if (manager == null || !manager.IsWaterUnderOriginalGround(point, __result))
            {
                return;
            }

            __result = NoWaterSentinel;
        }
    }
}

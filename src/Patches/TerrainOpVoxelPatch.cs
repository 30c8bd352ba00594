/*
 * Wraps TerrainOp.Awake. The prefix asks the manager to begin a voxel pass for the op's position
 * and settings before the original runs. The postfix then finishes that pass using the state
 * Harmony carries over from the prefix.
 */
using HarmonyLib;
using Terraform.Voxel;

namespace Terraform.Patches
{
    [HarmonyPatch(typeof(TerrainOp), "Awake")]
    public static class TerrainOp_Awake_Patch
    {
        static void Prefix(TerrainOp __instance, out TerraformManager.TerrainOpVoxelPass __state)
        {
            // The default state has Any false, so the postfix does nothing when terrain ops are
            // disabled or no manager exists.
            __state = default(TerraformManager.TerrainOpVoxelPass);
            if (TerrainOp.m_forceDisableTerrainOps)
                return;

            var tm = TerraformManager.Instance;
            if (tm == null)
                return;

            __state = tm.BeginTerrainOp(__instance.transform.position, __instance.m_settings);
        }

        static void Postfix(TerrainOp __instance, TerraformManager.TerrainOpVoxelPass __state)
        {
            if (!__state.Any)
                return;

            var tm = TerraformManager.Instance;
            if (tm == null)
                return;

            tm.FinishTerrainOp(__instance.m_settings, __state);
        }
    }
}

using HarmonyLib;
using UnityEngine;

namespace Terraform.Patches
{
    /// <summary>
    /// Replaces the attack with the bucket's fill/pour action while the local player
    /// holds a bucket.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class WaterBucketAttackPatch
    {
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            if (!WaterBucket.HandleAttack(__instance, secondaryAttack))
            {
                return true;
            }

            // Skipping the original also prevents vanilla attack effects.
            __result = true;
            return false;
        }
    }
}

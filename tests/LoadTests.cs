/*
 * Two tests each build a TestWorld, which loads the plug-in, and then inspect the process-wide
 * state it leaves behind: Harmony's patch registry, the bound config, ObjectDB, ZNetScene and the
 * scene's VoxelSurface objects. The first test collects the declaring type of every patch owned by
 * the plug-in's ModGuid. It then requires each type in the plug-in assembly that carries a
 * HarmonyPatch attribute to be among them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Terraform.Patches;
using Xunit;

namespace Terraform.Tests
{
    public class LoadTests
    {
        // Loading as BepInEx does binds the config and applies every patch class in src/.
        [Fact]
        public void PluginLoadAppliesEveryPatchClass()
        {
            using var test = new TestWorld();
            Assert.Contains("Terraform 0.1.0 loaded.", test.Log);
            Assert.Equal(2f, test.World.Plugin.Config["Digging", "BrushSize"].BoxedValue);

            var applied = new HashSet<Type>();
            foreach (MethodBase target in Harmony.GetAllPatchedMethods())
            {
                HarmonyLib.Patches info = Harmony.GetPatchInfo(target);
                // All four patch kinds are scanned, so a class that only transpiles or finalizes
                // still counts, while patches owned by other mods are skipped.
                foreach (Patch patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                    if (patch.owner == TerraformPlugin.ModGuid) applied.Add(patch.PatchMethod.DeclaringType);
            }
            Type[] patchClasses = typeof(TerraformPlugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToArray();
            // If no class carried the attribute, Assert.All below would pass with nothing to
            // check.
            Assert.NotEmpty(patchClasses);
            Assert.All(patchClasses, t => Assert.Contains(t, applied));
        }

        // The world start registers the bucket, its recipe, the zone and placed-water prefabs, and builds a chunk per zone.
        [Fact]
        public void WorldStartRegistersItemsAndBuildsChunks()
        {
            using var test = new TestWorld();
            Assert.Contains("TerraformManager spawned.", test.Log);
            Assert.NotNull(TerraformManager.Instance);
            Assert.Contains(ObjectDB.instance.m_items, i => i.name == WaterBucket.ItemName);
            // Single also fails if the recipe was registered more than once.
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_tfm_water_bucket");
            Assert.Equal("forge", recipe.m_craftingStation.name);
            Assert.Equal(new[] { ("FineWood", 6), ("Tin", 2) }, recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
            Assert.NotNull(ZNetScene.instance.GetPrefab("tfm_voxel_zone"));
            Assert.NotNull(ZNetScene.instance.GetPrefab("tfm_placed_water"));
            Assert.Equal(4, UnityEngine.Object.FindObjectsByType<VoxelSurface>(UnityEngine.FindObjectsSortMode.None).Length);
        }
    }
}

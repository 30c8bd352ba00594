/*
 * Loads the custom item prefabs from the asset bundle once, then adds them to the game's item and
 * prefab lists through Harmony prefixes on ObjectDB.Awake, ObjectDB.CopyOtherDB and
 * ZNetScene.Awake. Every path uses the same cached Prefabs list, so the same GameObject instances
 * end up in every list. The ObjectDB path also adds a forge recipe for the water bucket and then
 * calls DirtPaintOp.Register. The ZNetScene path first swaps mock materials for loaded ones, then
 * adds the prefabs, then registers PlacedWater and VoxelZone.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Terraform.Assets;
using Terraform.Network;
using Terraform.Water;
using UnityEngine;

namespace Terraform.Patches
{
    /// <summary>
    /// Registers our custom item prefabs into the game's ObjectDB and ZNetScene so that vanilla systems
    /// that resolve items by prefab — most importantly inventory serialization and chest
    /// storage — can find them.
    /// </summary>
    public static class CustomItems
    {
        /// <summary>
        /// A bundle material whose name has this prefix is replaced by the loaded material whose
        /// name is the rest of that name.
        /// </summary>
        private const string MockMaterialPrefix = "JVLmock_";

        private static readonly string[] ItemPrefabNames = { "tfm_water_bucket" };

        /// <summary>
        /// Built on first access and never rebuilt, so a prefab that failed to load stays missing
        /// until the process restarts.
        /// </summary>
        private static List<GameObject> _prefabs;
        /// <summary>
        /// Makes ResolveMockMaterials run at most once per process.
        /// </summary>
        private static bool _mocksResolved;

        public static List<GameObject> Prefabs
        {
            get
            {
                if (_prefabs != null)
                {
                    return _prefabs;
                }

                _prefabs = new List<GameObject>();
                foreach (string name in ItemPrefabNames)
                {
                    GameObject prefab = TerraformBundle.Load<GameObject>(name);
                    // A name missing from the bundle is skipped without a log entry.
                    if (prefab == null)
                    {
                        continue;
                    }

                    // A prefab whose scripts didn't load must not reach the game as an item:
                    // callers dereference GetComponent<ItemDrop>().m_itemData as non-null.
                    if (!HasItemData(prefab))
                    {
                        TerraformPlugin.Log.LogError($"[items] '{name}' has no usable ItemDrop data in the bundle (scripts missing or stale at bundle build); not registered");
                        continue;
                    }

                    // Configure only changes the prefab named as the bucket and returns early for
                    // any other prefab.
                    WaterBucket.Configure(prefab);
                    _prefabs.Add(prefab);
                }

                return _prefabs;
            }
        }

        private static bool HasItemData(GameObject prefab)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            // Needs the ItemDrop component, its item data and that data's shared part; Configure
            // writes to the shared part.
            return drop != null && drop.m_itemData?.m_shared != null;
        }

        public static void AddMissing(List<GameObject> target)
        {
            foreach (GameObject prefab in Prefabs)
            {
                // The Contains check keeps the list free of duplicates when several patches
                // register into the same list.
                if (!target.Contains(prefab))
                {
                    target.Add(prefab);
                }
            }
        }

        public static void Register(ObjectDB db)
        {
            // An empty item list counts as uninitialized, so neither the items nor the recipe are
            // added on this call.
            if (db == null || db.m_items.Count == 0)
            {
                return; // not yet initialized
            }

            // Items are added before the recipe because AddWaterBucketRecipe looks the bucket up
            // in db.m_items.
            AddMissing(db.m_items);
            AddWaterBucketRecipe(db);
            DirtPaintOp.Register(db);
        }

        // Water bucket from vanilla materials (FineWood + Tin at the forge). Only adds one
        // when the item prefab exists and no such recipe is registered yet.
        private static void AddWaterBucketRecipe(ObjectDB db)
        {
            // The name check makes repeated Register calls on the same database add the recipe
            // only once.
            if (db.m_recipes.Exists(recipe =>
                    recipe != null && recipe.name == "Recipe_tfm_water_bucket"))
            {
                return;
            }

            ItemDrop bucket = FindItem(db, "tfm_water_bucket");
            if (bucket == null)
            {
                return;
            }

            ItemDrop fineWood = FindItem(db, "FineWood");
            ItemDrop tin = FindItem(db, "Tin");
            // The forge is found only through a recipe that already uses it, so a database with no
            // forge recipe skips the bucket recipe.
            CraftingStation forge = FindStation(db, "forge");
            if (fineWood == null || tin == null || forge == null)
            {
                TerraformPlugin.Log.LogError($"[items] water bucket recipe skipped: FineWood={fineWood != null} Tin={tin != null} forge={forge != null}");
                return;
            }

            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_tfm_water_bucket";
            recipe.m_item = bucket;
            recipe.m_craftingStation = forge;
            recipe.m_repairStation = forge;
            // The station level is fixed at 1, and m_amountPerLevel 0 keeps the cost the same at
            // every quality level.
            recipe.m_minStationLevel = 1;
            recipe.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = fineWood, m_amount = 6, m_amountPerLevel = 0 },
                new Piece.Requirement { m_resItem = tin, m_amount = 2, m_amountPerLevel = 0 }
            };
            db.m_recipes.Add(recipe);
        }

        private static ItemDrop FindItem(ObjectDB db, string name)
        {
            // Items are matched by exact GameObject name, and null entries in the list are
            // ignored.
            GameObject item = db.m_items.Find(i => i != null && i.name == name);
            return item != null ? item.GetComponent<ItemDrop>() : null;
        }

        private static CraftingStation FindStation(ObjectDB db, string name)
        {
            foreach (Recipe recipe in db.m_recipes)
            {
                if (recipe != null && recipe.m_craftingStation != null && recipe.m_craftingStation.name == name)
                {
                    return recipe.m_craftingStation;
                }
            }

            return null;
        }

        // Swaps the bundle's mock materials for the loaded vanilla materials of the same name.
        public static void ResolveMockMaterials()
        {
            if (_mocksResolved)
            {
                return;
            }

            // The flag is set before any work is done, so a failed lookup is not retried later.
            _mocksResolved = true;

            var vanilla = new Dictionary<string, Material>();
            // FindObjectsOfTypeAll also returns loaded assets that are not in a scene; when two
            // materials share a name, the later one overwrites the earlier one.
            foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (!material.name.StartsWith(MockMaterialPrefix))
                {
                    vanilla[material.name] = material;
                }
            }

            foreach (GameObject prefab in Prefabs)
            {
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    Material[] shared = renderer.sharedMaterials;
                    for (int i = 0; i < shared.Length; i++)
                    {
                        if (shared[i] == null || !shared[i].name.StartsWith(MockMaterialPrefix))
                        {
                            continue;
                        }

                        // The prefix is stripped to get the name to look up; for example,
                        // JVLmock_Foo looks up Foo.
                        string source = shared[i].name.Substring(MockMaterialPrefix.Length);
                        if (vanilla.TryGetValue(source, out Material vanillaMaterial))
                        {
                            shared[i] = vanillaMaterial;
                        }
                        else
                        {
                            // A mock with no match keeps its mock material, and a warning is
                            // logged.
                            TerraformPlugin.Log.LogWarning($"[items] no vanilla material '{source}' for {prefab.name}/{renderer.name}");
                        }
                    }

                    // Unity's sharedMaterials getter returns a copy of the array, so the edited
                    // array has to be assigned back.
                    renderer.sharedMaterials = shared;
                }
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class ZNetScene_Awake_RegisterItems_Patch
    {
        private static void Prefix(ZNetScene __instance)
        {
            // Runs before the original Awake, so materials are swapped and prefabs added before
            // the scene reads its prefab list.
            CustomItems.ResolveMockMaterials();
            CustomItems.AddMissing(__instance.m_prefabs);
            PlacedWater.Register(__instance);
            VoxelZone.Register(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_RegisterItems_Patch
    {
        private static void Prefix(ObjectDB __instance)
        {
            // Uses the same guard as the CopyOtherDB prefix; an empty item list at this point adds
            // nothing.
            CustomItems.Register(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    public static class ObjectDB_CopyOtherDB_RegisterItems_Patch
    {
        private static void Prefix(ObjectDB other)
        {
            // Registers into the source database before the original copy runs, so the copy can
            // carry the custom items and the recipe.
            CustomItems.Register(other);
        }
    }
}

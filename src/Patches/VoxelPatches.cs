using HarmonyLib;
using UnityEngine;

namespace Terraform.Patches
{
    [HarmonyPatch(typeof(Attack), "SpawnOnHitTerrain")]
    public static class Attack_SpawnOnHitTerrain_Patch
    {
        // Returns false to skip the original: for the local player's pickaxe hit on terrain,
        // run PerformDigAt plus the rock-break effects ourselves and return null (the original
        // spawn is skipped). All other callers fall through to the original.
        private static bool Prefix(Vector3 hitPoint, Character character, ItemDrop.ItemData weapon, ref GameObject __result)
        {
            if (weapon is null || weapon.m_shared.m_skillType != Skills.SkillType.Pickaxes)
            {
                return true;
            }

            TerraformManager tm = TerraformManager.Instance;
            if (tm == null || character == null || character != Player.m_localPlayer)
            {
                return true;
            }

            // Digging unavailable: fall through to the original; no tile is removed.
            if (tm.DiggingUnavailable())
            {
                return true;
            }

            if (tm.PerformDigAt(hitPoint))
            {
                PickaxeEffectFx.PlayRockBreakEffects(hitPoint, Quaternion.identity);
            }

            __result = null;
            return false;
        }
    }

    /// Minimal IDestructible so the pickaxe hit calls our Damage() override. We keep the
    /// mesh and avoid the vanilla ZNetView.Destroy path entirely.
    public class VoxelMeshDestructible : MonoBehaviour, IDestructible
    {
        public void Damage(HitData hit)
        {
            if (hit is null || hit.m_skill != Skills.SkillType.Pickaxes)
            {
                return; // only handle pickaxe-skilled hits
            }

            TerraformManager tm = TerraformManager.Instance;
            if (tm == null)
            {
                return;
            }

            // Only the local player's own swing digs; the effects play together with the dig.
            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker != Player.m_localPlayer)
            {
                return;
            }

            if (!tm.PerformDigAt(hit.m_point))
            {
                return;
            }

            Humanoid humanoid = attacker as Humanoid;
            Quaternion rot = PickaxeEffectFx.RotationFromDir(hit.m_dir);

            // Weapon and attack terrain effects at the hit point.
            PickaxeEffectFx.PlayWeaponAndAttackTerrainEffects(humanoid, hit.m_point, rot);

            // Same rock-break visuals as a voxel-mesh dig.
            PickaxeEffectFx.PlayRockBreakEffects(hit.m_point, rot);
        }

        public DestructibleType GetDestructibleType()
        {
            return DestructibleType.Default;
        }
    }

    /// Tag component on synthetic terrain/slice heightmap pieces and the GameObjects that hold
    /// their generated mesh. Holds a reference back to the Heightmap so we can route queries
    /// without a hash-based lookup.
    public class VoxelSurface : MonoBehaviour
    {
        public Heightmap Owner;
    }
}

/*
 * Plays the terrain-hit effects used for pickaxe digging. These are the weapon's and the current
 * attack's hit-terrain effects, plus a particle-and-sound pair instantiated from prefabs looked up
 * by name. The reflection field and the prefabs are cached in static fields on first use.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace Terraform.Patches
{
    internal static class PickaxeEffectFx
    {
        private const string VfxPlaceDiggName = "vfx_Place_digg";
        private const string SfxRockDestroyedName = "sfx_rock_destroyed";
        private static FieldInfo _humanoidCurrentAttackField;
        private static GameObject _vfxPlaceDigg;
        private static GameObject _sfxRockDestroyed;

        public static Quaternion RotationFromDir(Vector3 dir)
        {
            // A near-zero direction, shorter than 0.01, falls back to identity, because
            // LookRotation has no defined facing for a zero vector.
            return dir.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(dir, Vector3.up)
                : Quaternion.identity;
        }

        /// Weapon hit-terrain and current-attack hit-terrain effects.
        public static void PlayWeaponAndAttackTerrainEffects(Humanoid humanoid, Vector3 point, Quaternion rot)
        {
            if (humanoid == null)
            {
                return;
            }

            humanoid.GetCurrentWeapon()?.m_shared.m_hitTerrainEffect.Create(point, rot);
            // The private m_currentAttack field is resolved once. If it cannot be found, the
            // attack effect is skipped and the weapon effect still plays.
            if (_humanoidCurrentAttackField == null)
            {
                _humanoidCurrentAttackField = AccessTools.Field(typeof(Humanoid), "m_currentAttack");
            }

            Attack attack = _humanoidCurrentAttackField?.GetValue(humanoid) as Attack;
            attack?.m_hitTerrainEffect.Create(point, rot);
        }

        /// vfx_Place_digg particle burst plus sfx_rock_destroyed — same visuals as voxel-mesh
        /// dig (PerformDigAt) and pickaxe hits on vanilla terrain.
        public static void PlayRockBreakEffects(Vector3 point, Quaternion rot)
        {
            if (ZNetScene.instance == null)
            {
                return;
            }

            // A failed prefab lookup leaves the cache null, so it is retried on the next call.
            // Each spawned instance is destroyed after five seconds.
            if (_vfxPlaceDigg == null)
            {
                _vfxPlaceDigg = ZNetScene.instance.GetPrefab(VfxPlaceDiggName);
            }

            if (_sfxRockDestroyed == null)
            {
                _sfxRockDestroyed = ZNetScene.instance.GetPrefab(SfxRockDestroyedName);
            }

            if (_vfxPlaceDigg)
            {
                Object.Destroy(Object.Instantiate(_vfxPlaceDigg, point, rot), 5f);
            }

            if (_sfxRockDestroyed)
            {
                Object.Destroy(Object.Instantiate(_sfxRockDestroyed, point, rot), 5f);
            }
        }
    }
}

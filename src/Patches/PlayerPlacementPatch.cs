/*
 * Two Harmony postfixes on Player adapt building placement to voxel terrain. After the game's
 * piece ray test reports a hit, the hit point and normal go to the TerraformManager. When the game
 * found no heightmap, a second camera raycast that lands on the same point supplies the owner of
 * the VoxelSurface it struck. After the placement ghost updates, local-player ground pieces are
 * moved and tilted onto a surface pose from the manager. Horizontal particle rings on that ghost
 * are converted once so they follow the tilt.
 */
using HarmonyLib;
using UnityEngine;
using Terraform.Voxel;

namespace Terraform.Patches
{
    [HarmonyPatch(typeof(Player), "PieceRayTest")]
    public static class Player_PieceRayTest_Patch
    {
        private const float PlaceRayDistance = 50f;
        private const float SameHitTolerance = 0.0001f;

        /// <summary>
        /// __result is the original's return value; the ref parameters are its out values, so
        /// assigning heightmap here changes what the caller of PieceRayTest receives.
        /// </summary>
        static void Postfix(bool __result, ref Vector3 point, ref Vector3 normal, ref Heightmap heightmap)
        {
            if (!__result)
                return;

            var tm = TerraformManager.Instance;
            if (tm == null)
                return;

            // This runs before the heightmap check, so the surface is recorded for every
            // successful hit, including hits on ordinary terrain.
            tm.RecordPlacementSurface(point, normal);
            if (heightmap != null)
                return;

            var surface = VoxelSurfaceUnderCrosshair(point);
            if (surface != null)
                heightmap = surface.Owner;
        }

        private static VoxelSurface VoxelSurfaceUnderCrosshair(Vector3 vanillaHitPoint)
        {
            if (GameCamera.instance == null)
                return null;

            var cam = GameCamera.instance.transform;
            RaycastHit hit;
            if (!Physics.Raycast(cam.position, cam.forward, out hit, PlaceRayDistance, VoxelGroundProbe.PieceMask))
                return null;

            // The tolerance is compared with a squared distance, so hits up to 0.01 units apart
            // (the square root of 0.0001) count as the same point; a farther hit means the camera
            // ray struck something other than what the game found.
            if ((hit.point - vanillaHitPoint).sqrMagnitude > SameHitTolerance)
                return null;

            // A collider without a VoxelSurface yields null, and Postfix then leaves heightmap
            // null.
            return hit.collider.GetComponent<VoxelSurface>();
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    public static class Player_UpdatePlacementGhost_Patch
    {
        /// <summary>
        /// Reads the Player's private m_placementGhost field without reflection on every call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        /// <summary>
        /// Last ghost whose rings were converted; a different ghost object triggers a fresh
        /// conversion.
        /// </summary>
        private static GameObject _alignedGhost;

        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
                return;

            var tm = TerraformManager.Instance;
            if (tm == null)
                return;

            var ghost = PlacementGhost.Invoke(__instance);
            if (ghost == null || !ghost.activeSelf)
                return;

            var piece = ghost.GetComponent<Piece>();
            if (piece == null || !piece.m_groundPiece)
                return;

            var ghostTransform = ghost.transform;
            Vector3 point, normal;
            if (!TryGetSurfacePose(tm, ghost, out point, out normal))
                return;

            ghostTransform.position = point;
            // The tilt is multiplied on the left, so it is applied in world space on top of the
            // ghost's existing rotation; a normal of straight up gives the identity and leaves the
            // rotation unchanged.
            ghostTransform.rotation = Quaternion.FromToRotation(Vector3.up, normal) * ghostTransform.rotation;
            AlignRingsToTransform(ghost);
        }

        private static void AlignRingsToTransform(GameObject ghost)
        {
            // After conversion the renderers are no longer HorizontalBillboard, so scanning again
            // would find nothing; this check skips that scan.
            if (_alignedGhost == ghost)
                return;

            _alignedGhost = ghost;
            var ghostTransform = ghost.transform;
            foreach (var renderer in ghost.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                if (renderer.renderMode != ParticleSystemRenderMode.HorizontalBillboard)
                    continue;

                var particles = renderer.GetComponent<ParticleSystem>();
                if (particles == null)
                    continue;

                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.alignment = ParticleSystemRenderSpace.Local;
                FaceQuadsAlongGhostUp(particles, ghostTransform);
            }
        }

        private static void FaceQuadsAlongGhostUp(ParticleSystem particles, Transform ghostTransform)
        {
            // Inverse(ghost) * particle rotation is the particle system's rotation relative to the
            // ghost; applying its inverse to up gives the ghost's up axis in the particle system's
            // local space.
            var localUp = Quaternion.Inverse(Quaternion.Inverse(ghostTransform.rotation) * particles.transform.rotation) * Vector3.up;
            // The result is converted to radians because the startRotation values use radians
            // rather than degrees.
            var euler = Quaternion.FromToRotation(Vector3.forward, localUp).eulerAngles * Mathf.Deg2Rad;
            var main = particles.main;
            main.startRotation3D = true;
            main.startRotationX = euler.x;
            main.startRotationY = euler.y;
            main.startRotationZ = euler.z;
            // Particles already emitted keep their old start rotation, so they are cleared and the
            // system restarted with the new values.
            particles.Clear(true);
            particles.Play(true);
        }

        private static bool TryGetSurfacePose(TerraformManager manager, GameObject ghost, out Vector3 point, out Vector3 normal)
        {
            var position = ghost.transform.position;
            var op = ghost.GetComponent<TerrainOp>();
            // Ghosts without a TerrainOp, or whose settings IsVoxelRaise rejects, use the
            // surface-aligned query instead.
            if (op != null && TerraformManager.IsVoxelRaise(op.m_settings))
                return manager.TryGetPlacementSurface(position, out point, out normal);

            return manager.TryGetSurfaceAlignedPlacement(position, out point, out normal);
        }
    }
}

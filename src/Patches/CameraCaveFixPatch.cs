using HarmonyLib;
using UnityEngine;

namespace Terraform.Patches
{
    /// <summary>
    /// Runs after the game's ZNetScene wakes. DontDestroyOnLoad keeps the manager object alive
    /// across scene loads.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class ZNetScene_Awake_Patch
    {
        private static void Postfix()
        {
            GameObject go = new GameObject("TerraformManager");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<TerraformManager>();
            TerraformPlugin.Log.LogInfo("TerraformManager spawned.");
        }
    }

    [HarmonyPatch(typeof(Character), "UnderWorldCheck")]
    public static class Character_UnderWorldCheck_Patch
    {
        /// <summary>
        /// Returning true runs the game's UnderWorldCheck and returning false skips it. Without a
        /// manager or nearby digs, the game's check always runs.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            TerraformManager tm = TerraformManager.Instance;
            if (tm == null)
                return true;

            Vector3 pos = __instance.transform.position;
            if (!tm.HasDigsAround(pos))
                return true;
            return !tm.ShouldSuppressUnderWorldCheck(pos);
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateNearClipping")]
    public static class GameCamera_UpdateNearClipping_Patch
    {
        private static void Postfix(GameCamera __instance, Vector3 camPos, Camera ___m_camera)
        {
            if (___m_camera == null)
                return;
            // Only a near plane the game raised above the minimum can be lowered, so one already
            // at the minimum is left alone.
            if (___m_camera.nearClipPlane <= __instance.m_nearClipPlaneMin)
                return;

            TerraformManager tm = TerraformManager.Instance;
            if (tm == null || !tm.HasDigsAround(camPos))
                return;

            // Near digs, fall back to the minimum near plane whenever camera-blocking geometry lies
            // within reach of the largest near plane's corners.
            float reach = NearPlaneCornerReach(___m_camera, __instance.m_nearClipPlaneMax);
            if (!Physics.CheckSphere(camPos, reach, __instance.m_blockCameraMask))
                return;

            // The near plane drops to the minimum only when blocking geometry was found within the
            // corner reach.
            ___m_camera.nearClipPlane = __instance.m_nearClipPlaneMin;
        }

        /// <summary>
        /// The distance from the eye to the corners of a near clip plane at the given distance:
        /// nearPlane * sqrt(1 + tan(vFov/2)^2 * (1 + aspect^2)).
        /// </summary>
        private static float NearPlaneCornerReach(Camera camera, float nearPlane)
        {
            // For example, a 60° field of view gives halfV = tan 30° ≈ 0.577. With aspect 16/9 the
            // root is sqrt(1 + 0.333 * 4.16) ≈ 1.545, so a 0.5 near plane reaches about 0.77.
            float halfV = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            return nearPlane * Mathf.Sqrt(1f + halfV * halfV * (1f + camera.aspect * camera.aspect));
        }
    }

    [HarmonyPatch(typeof(GameCamera), "GetOffsetedEyePos")]
    public static class GameCamera_GetOffsetedEyePos_Patch
    {
        private static void Postfix(GameCamera __instance, ref Vector3 __result)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.m_eye == null)
                return;

            TerraformManager tm = TerraformManager.Instance;
            if (tm == null || !tm.HasDigsAround(__result))
                return;

            // Pull the camera in front of anything a sphere of the camera's ray width hits on the
            // way from the eye to the camera position.
            Vector3 eye = player.m_eye.position;
            Vector3 delta = __result - eye;
            float distance = delta.magnitude;
            // This keeps dir from dividing by a near-zero length when the camera sits at the eye.
            if (distance < 0.0001f)
                return;
            Vector3 dir = delta / distance;
            if (!Physics.SphereCast(eye, __instance.m_raycastWidth, dir, out RaycastHit hit, distance, __instance.m_blockCameraMask))
                return;

            // hit.distance is how far the sphere's centre travelled before touching, so the camera
            // keeps m_raycastWidth clear of the surface.
            __result = eye + dir * hit.distance;
        }
    }

    /// <summary>
    /// Near digs, a fireplace the game judged blocked is checked again: it stays blocked only if
    /// solid geometry lies just above it or its smoke spawner reports itself blocked.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace), "CheckUnderTerrain")]
    public static class Fireplace_CheckUnderTerrain_Patch
    {
        private const float CeilingCheckDistance = 0.5f;

        /// <summary>
        /// The accessor reads and writes the private m_blocked field of the given instance, so
        /// assigning through it changes the fire's state.
        /// </summary>
        private static readonly AccessTools.FieldRef<Fireplace, bool> Blocked =
            AccessTools.FieldRefAccess<Fireplace, bool>("m_blocked");

        /// <summary>
        /// The static m_solidRayMask is read on every call, so the ray uses the field's current
        /// value.
        /// </summary>
        private static readonly AccessTools.FieldRef<int> SolidRayMask =
            AccessTools.StaticFieldRefAccess<int>(AccessTools.Field(typeof(Fireplace), "m_solidRayMask"));

        private static void Postfix(Fireplace __instance)
        {
            // This runs after the game's check has set m_blocked. Only fires it judged blocked are
            // reconsidered, and fires with the cover check disabled are left as they are.
            if (!Blocked(__instance) || __instance.m_disableCoverCheck)
                return;

            TerraformManager tm = TerraformManager.Instance;
            if (tm == null)
                return;

            Vector3 position = __instance.transform.position;
            if (!tm.HasDigsAround(position))
                return;

            // This overwrites the game's verdict, so it can unblock a fire but never newly blocks
            // one that was clear.
            Blocked(__instance) = IsCoveredBySolid(__instance, position) || IsSmokeBlocked(__instance);
        }

        /// <summary>A short upward ray from the fire's cover check offset, with the game's solid mask.</summary>
        private static bool IsCoveredBySolid(Fireplace fireplace, Vector3 position)
        {
            return Physics.Raycast(position + Vector3.up * fireplace.m_coverCheckOffset,
                Vector3.up, CeilingCheckDistance, SolidRayMask());
        }

        /// <summary>Whether the fire's smoke spawner reports itself blocked.</summary>
        private static bool IsSmokeBlocked(Fireplace fireplace)
        {
            return fireplace.m_smokeSpawner != null && fireplace.m_smokeSpawner.IsBlocked();
        }
    }

    [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
    public static class Game_FindSpawnPoint_Patch
    {
        // The game may raise the spawn point above the logout point to the ground it finds there,
        // which over a dig puts the player on top of the terrain above it. Remember the logout
        // point, then restore its height when a dig is near.
        private static Vector3 _capturedLogoutPoint;
        private static bool _hadLogoutPoint;

        private static void Prefix(Game __instance)
        {
            // Resetting the flag first means a profile without a logout point never reuses a point
            // captured by an earlier call.
            _hadLogoutPoint = false;
            System.Reflection.FieldInfo fi = AccessTools.Field(typeof(Game), "m_playerProfile");
            if (fi == null)
                return;
            PlayerProfile profile = fi.GetValue(__instance) as PlayerProfile;
            if (profile == null)
                return;
            if (!profile.HaveLogoutPoint())
                return;
            _capturedLogoutPoint = profile.GetLogoutPoint();
            _hadLogoutPoint = true;
        }

        private static void Postfix(ref Vector3 point, bool __result)
        {
            // A false result means no spawn point was found, and the point is left untouched.
            if (!__result)
                return;
            if (!_hadLogoutPoint)
                return;
            if (TerraformManager.Instance == null)
                return;
            // Only undo a raise at the logout point's own X/Z that lifted it more than 1.5 m.
            if (point.x != _capturedLogoutPoint.x || point.z != _capturedLogoutPoint.z)
                return;
            if (point.y <= _capturedLogoutPoint.y + 1.5f)
                return;
            // A dig must lie within 4 of the logout X/Z for the height to be restored.
            if (!TerraformManager.Instance.HasDigNearXZ(
                    _capturedLogoutPoint.x, _capturedLogoutPoint.z,
                    4f))
                return;
            point.y = _capturedLogoutPoint.y;
            TerraformPlugin.Log.LogInfo($"Spawn: restored cave Y={point.y:F2} (vanilla had bumped to terrain)");
        }
    }
}

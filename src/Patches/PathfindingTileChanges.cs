/*
 * Reaches into Pathfinding's private tile and agent-settings types through reflection and keeps
 * the manager's rim links in step with the vanilla navmesh links. PathfindingTiles resolves the
 * private fields once in static initialisers and wraps them in small getters and setters. The
 * RebuildLinks postfix rebuilds a tile's rim links for its agent type, or removes them when that
 * agent cannot walk. The ClearLinks postfix removes them whenever the vanilla links are cleared.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Terraform.Configs;
using UnityEngine;
using UnityEngine.AI;

namespace Terraform.Patches
{
    internal static class PathfindingTiles
    {
        private const float DirtyBuildTime = -1000f;
        public static readonly Type TileType = AccessTools.Inner(typeof(Pathfinding), "NavMeshTile");
        private static readonly Type SettingsType = AccessTools.Inner(typeof(Pathfinding), "AgentSettings");

        private static readonly FieldInfo TilesField = AccessTools.Field(typeof(Pathfinding), "m_tiles");
        private static readonly FieldInfo AgentSettingsField = AccessTools.Field(typeof(Pathfinding), "m_agentSettings");

        private static readonly FieldInfo TileIdField = AccessTools.Field(TileType, "m_tile");
        private static readonly FieldInfo CenterField = AccessTools.Field(TileType, "m_center");
        private static readonly FieldInfo BuildTimeField = AccessTools.Field(TileType, "m_buildTime");

        private static readonly FieldInfo BuildField = AccessTools.Field(SettingsType, "m_build");
        private static readonly FieldInfo CanWalkField = AccessTools.Field(SettingsType, "m_canWalk");
        private static readonly FieldInfo AreaMaskField = AccessTools.Field(SettingsType, "m_areaMask");

        /// <summary>
        /// Boxed once so that MarkDirty writes the same object into every tile instead of boxing
        /// the float on each SetValue.
        /// </summary>
        private static readonly object DirtyBuildTimeBoxed = DirtyBuildTime;

        public static Vector3Int IdOf(object tile)
        {
            return (Vector3Int)TileIdField.GetValue(tile);
        }

        public static Vector3 CenterOf(object tile)
        {
            return (Vector3)CenterField.GetValue(tile);
        }

        /// <summary>
        /// The Rect's x and y hold world x and z. For tileSize 64 and centre (100, 0, 200), the
        /// area is x 68..132 and z 168..232.
        /// </summary>
        public static Rect AreaOf(object tile, float tileSize)
        {
            Vector3 center = CenterOf(tile);
            float half = tileSize * 0.5f;
            return new Rect(center.x - half, center.z - half, tileSize, tileSize);
        }

        /// <summary>
        /// The outputs keep their defaults and false is returned when the index is out of range,
        /// the slot is null, or the agent's can-walk flag is false. The filter combines the build
        /// settings' agent type ID with the agent's area mask.
        /// </summary>
        public static bool TryGetWalkingAgent(Pathfinding pf, int agentType, out NavMeshQueryFilter filter, out float radius)
        {
            filter = default;
            radius = 0f;

            IList settings = (IList)AgentSettingsField.GetValue(pf);
            if (agentType < 0 || agentType >= settings.Count)
            {
                return false;
            }

            object agentSettings = settings[agentType];
            if (agentSettings == null || !(bool)CanWalkField.GetValue(agentSettings))
            {
                return false;
            }

            NavMeshBuildSettings build = (NavMeshBuildSettings)BuildField.GetValue(agentSettings);
            filter = new NavMeshQueryFilter { agentTypeID = build.agentTypeID, areaMask = (int)AreaMaskField.GetValue(agentSettings) };
            radius = build.agentRadius;
            return true;
        }

        public static bool TrySetMinRegionArea(Pathfinding pf, int agentType, float value, out float previous)
        {
            previous = 0f;

            IList settings = (IList)AgentSettingsField.GetValue(pf);
            if (agentType < 0 || agentType >= settings.Count)
            {
                return false;
            }

            object agentSettings = settings[agentType];
            if (agentSettings == null)
            {
                return false;
            }

            // NavMeshBuildSettings is a struct, so GetValue yields a copy, and the edited copy
            // must be written back with SetValue or the change is lost. The old value comes back
            // through previous so that a caller can restore it.
            NavMeshBuildSettings build = (NavMeshBuildSettings)BuildField.GetValue(agentSettings);
            previous = build.minRegionArea;
            build.minRegionArea = value;
            BuildField.SetValue(agentSettings, build);
            return true;
        }

        public static int MarkDirty(Pathfinding pf, Rect area)
        {
            IDictionary tiles = (IDictionary)TilesField.GetValue(pf);
            float half = pf.m_tileSize * 0.5f;
            int marked = 0;

            foreach (object tile in tiles.Values)
            {
                Vector3 center = CenterOf(tile);
                // The comparisons are strict, so a tile that only touches the area along an edge
                // is not marked. With tile size 64, a tile centred at x 100 spans 68..132; an area
                // starting at xMin 132 gives 132 > 132, which is false, so that tile is skipped.
                bool overlaps = center.x + half > area.xMin && center.x - half < area.xMax &&
                                center.z + half > area.yMin && center.z - half < area.yMax;
                if (!overlaps)
                {
                    continue;
                }

                BuildTimeField.SetValue(tile, DirtyBuildTimeBoxed);
                marked++;
            }

            return marked;
        }
    }

    [HarmonyPatch(typeof(Pathfinding), "RebuildLinks")]
    public static class Pathfinding_RebuildLinks_RimLinks_Patch
    {
        private static void Postfix(Pathfinding __instance, object tile)
        {
            TerraformManager tm = TerraformManager.Instance;
            if (tm == null || tile == null)
            {
                return;
            }

            try
            {
                // The tile ID's z component serves as the index into the agent settings list.
                Vector3Int tileId = PathfindingTiles.IdOf(tile);

                if (!PathfindingTiles.TryGetWalkingAgent(__instance, tileId.z, out NavMeshQueryFilter filter, out float radius))
                {
                    tm.RemoveRimLinks(tileId);
                    return;
                }

                tm.RebuildRimLinks(
                    tileId,
                    PathfindingTiles.AreaOf(tile, __instance.m_tileSize),
                    filter,
                    radius);
            }
            catch (Exception err)
            {
                // Failures are logged instead of rethrown, so they do not propagate out of the
                // postfix into the vanilla RebuildLinks call.
                TerraformPlugin.Log.LogWarning($"[navlinks] RebuildLinks postfix failed: {err.Message}");
            }
        }
    }

    [HarmonyPatch]
    public static class Pathfinding_ClearLinks_RimLinks_Patch
    {
        /// <summary>
        /// The target is resolved by reflection because its parameter type is private to
        /// Pathfinding; this selects the ClearLinks overload that takes exactly one tile argument.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Pathfinding), "ClearLinks", new[] { PathfindingTiles.TileType });
        }

        private static void Postfix(object tile)
        {
            TerraformManager tm = TerraformManager.Instance;
            if (tm == null || tile == null)
            {
                return;
            }

            try
            {
                tm.RemoveRimLinks(PathfindingTiles.IdOf(tile));
            }
            catch (Exception err)
            {
                TerraformPlugin.Log.LogWarning($"[navlinks] ClearLinks postfix failed: {err.Message}");
            }
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Terraform.Patches;
using UnityEngine;
using Xunit;

namespace Terraform.Tests
{
    public class CaveAndDebugTests
    {
        // A crater dug and deepened by the pickaxe, with the player standing on its floor (about 1.5 m below the terrain).
        private static TestWorld DugWorld()
        {
            var test = new TestWorld();
            test.Run("equip pickaxe", "goto 20 40.5 20", "aim 22 38 20", "attack", "wait 1", "attack", "wait 1", "goto 22 39.5 20", "wait 1");
            return test;
        }

        // The game puts a player sunk more than 1 m under the terrain back on top, but not one in a dig.
        [Fact]
        public void UnderWorldCheckSparesPlayersInDigs()
        {
            using TestWorld test = DugWorld();
            Transform player = test.World.Player.transform;
            Heightmap.GetHeight(player.position, out float terrain);
            // A 1.2 m margin keeps the player clearly past the 1 m limit, so staying down there
            // shows the check let the dig through.
            Assert.True(player.position.y < terrain - 1.2f, $"player at {player.position.y} over terrain {terrain}");

            // (30, 36, 30) is about 8 m from the crater and below the terrain, so here the check
            // must lift the player onto it.
            test.Run("goto 30 36 30", "wait 0.5");
            Heightmap.GetHeight(player.position, out terrain);
            Assert.Equal(terrain, player.position.y, 0.05f);
        }

        // A fire the game judged blocked under the original surface burns on a dig's floor, unless solid lies just above.
        [Fact]
        public void FireplaceUnderADigIsCheckedAgainstTheSolidAbove()
        {
            using TestWorld test = DugWorld();
            // Half a metre off the player's feet keeps the fire on the dug floor but clear of the
            // player's own body.
            Vector3 floor = test.World.Player.transform.position + Vector3.right * 0.5f;
            Fireplace open = new GameObject("fire_pit").AddComponent<Fireplace>();
            open.transform.position = floor;
            Fireplace roofed = new GameObject("fire_pit").AddComponent<Fireplace>();
            roofed.transform.position = floor - Vector3.right;
            GameObject roof = GameObject.CreatePrimitive(PrimitiveType.Cube);
            roof.layer = LayerMask.NameToLayer("piece");
            // The roof sits 1.2 m above the second fire on the piece layer, which is the "solid
            // just above" that keeps it blocked.
            roof.transform.position = roofed.transform.position + Vector3.up * 1.2f;
            test.Run("wait 0.1");
            Assert.False(open.IsBlocked());
            Assert.True(roofed.IsBlocked());
        }

        // F4 digs at the crosshair only once Debug.DebugMode is on.
        [Fact]
        public void F4DigsOnlyInDebugMode()
        {
            using var test = new TestWorld(debug: false);
            test.Run("aim 14 40 8", "key F4");
            Assert.False(TerraformManager.Instance.HasDigsAround(Vector3.zero));

            test.Run("config Debug.DebugMode true", "key F4");
            Assert.True(TerraformManager.Instance.HasDigNearXZ(11.5f, 8f));

            // F10's probe finds the voxel surface under a building piece.
            GameObject roof = GameObject.CreatePrimitive(PrimitiveType.Cube);
            roof.layer = LayerMask.NameToLayer("piece");
            roof.transform.position = test.World.Player.transform.position + Vector3.up * 3f;
            test.Run("key F10");
            // Two decimals and a trailing space must follow, and the value must lie from 40 up to
            // just under 50.
            Assert.Matches(@"voxelTopY=4\d\.\d\d ", test.Log);
        }

        // Near digs the ground is the voxel floor over a dug cell (even from far above it), the terrain over an undug
        // cell, and the terrain where no voxel surface lies below the point; both overloads agree.
        [Fact]
        public void GroundHeightChoosesVoxelFloorOrTerrain()
        {
            using TestWorld test = DugWorld();
            float floor = test.World.Player.transform.position.y;
            // Points: high above the dug cell (voxel floor even from 45 m), an undug neighbour,
            // and a point below the dug floor with no voxel surface under it.
            foreach ((Vector3 p, bool voxel) in new[] { (new Vector3(22f, 45f, 20f), true), (new Vector3(24f, 39.5f, 20f), false), (new Vector3(22f, 36f, 20f), false) })
            {
                Heightmap.GetHeight(p, out float terrain);
                float expected = voxel ? floor : terrain;
                Assert.Equal(expected, ZoneSystem.instance.GetGroundHeight(p), 0.05f);
                // The out overload must report success and also give the same height.
                Assert.True(ZoneSystem.instance.GetGroundHeight(p, out float height));
                Assert.Equal(expected, height, 0.05f);
            }
        }

        // A logout point under the ground is raised onto it at respawn, unless a dig lies within 4 m of it.
        [Fact]
        public void RespawnKeepsLogoutHeightOnlyNearDigs()
        {
            using TestWorld test = DugWorld();
            // (23, 36, 20) is about 1 m from the dig, so its under-ground height survives to two
            // decimals.
            Assert.Equal(36f, Respawn(test, new Vector3(23f, 36f, 20f)).y, 2);

            Vector3 far = Respawn(test, new Vector3(30f, 36f, 20f));
            Heightmap.GetHeight(far, out float terrain);
            Assert.Equal(terrain, far.y, 2);
        }

        /// <summary>
        /// Sets the logout point, requests an immediate respawn and lets it run before the player's
        /// position is read.
        /// </summary>
        private static Vector3 Respawn(TestWorld test, Vector3 logoutPoint)
        {
            Game.instance.GetPlayerProfile().SetLogoutPoint(logoutPoint);
            Game.instance.RequestRespawn(0f);
            test.Run("wait 0.05");
            return test.World.Player.transform.position;
        }

        // Each grass point takes one ground layer by a hash of its position: the top one with one slot, and with two
        // slots either, never an index outside them (negative coordinates included).
        [Fact]
        public void ClutterLayerIndexStaysWithinSlots()
        {
            // LayerIndex is not public, so it is looked up by name and invoked as a static method
            // with a null target.
            MethodInfo layerIndex = AccessTools.Method(typeof(ClutterSystem_GetGroundInfo_Patch), "LayerIndex");
            var seen = new HashSet<int>();
            for (float x = -20f; x < 20f; x += 0.7f)
            {
                // With one slot every point, including those with negative x or z, must get layer
                // 0.
                Assert.Equal(0, (int)layerIndex.Invoke(null, new object[] { new Vector3(x, 0f, -x), 1 }));
                // The z = -0.3x line mixes signs and magnitudes, and the set must end up exactly
                // {0, 1}: both slots are used and no index falls outside them.
                seen.Add((int)layerIndex.Invoke(null, new object[] { new Vector3(x, 0f, -0.3f * x), 2 }));
            }
            Assert.Equal(new[] { 0, 1 }, seen.OrderBy(i => i));
        }
    }
}

using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Terraform.Digging;
using Terraform.Patches;
using Terraform.Voxel.Core;
using UnityEngine;
using Xunit;

namespace Terraform.Tests
{
    public class DiggingTests
    {
        private static RaycastHit Down(float x, float z)
        {
            // Cast from 80 m down over 100 m, so any ground down to -20 m is hit, and a miss fails
            // the test.
            Assert.True(Physics.Raycast(new Vector3(x, 80f, z), Vector3.down, out RaycastHit hit, 100f));
            return hit;
        }

        /// <summary>
        /// Stone counts as the sum of stack sizes over every stone drop in the scene, not as the
        /// number of drops.
        /// </summary>
        private static int Stones() => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => d.m_itemData.m_shared.m_name == "Stone").Sum(d => d.m_itemData.m_stack);

        /// <summary>
        /// Dig modes in log order, so a test can assert the exact sequence of digs.
        /// </summary>
        private static string[] Modes(string log) => Regex.Matches(log, @"Dig world=\S+ mode=(\w+)").Select(m => m.Groups[1].Value).ToArray();

        // The pickaxe opens a crater (heightmap holes, voxel mesh and collider, dirt paint, effects, stone), a swing
        // into it deepens it through the voxel mesh's IDestructible, and a dig over a zone border changes both chunks.
        [Fact]
        public void PickaxeDigsCraterThenDeepensIt()
        {
            using var test = new TestWorld();
            Heightmap hm = Heightmap.FindHeightmap(new Vector3(10f, 0f, 10f));
            // m_collisionMesh is private and is read by reflection. The same mesh object is
            // checked after the dig.
            Mesh collision = AccessTools.FieldRefAccess<Heightmap, Mesh>("m_collisionMesh")(hm);
            // Measured before the dig, so the drop below can be compared against the untouched
            // ground.
            float oldGround = Down(11.6f, 11.6f).point.y;
            test.Run("equip pickaxe", "goto 10 40.5 10", "aim 12 40.5 12", "attack");

            RaycastHit floor = Down(11.6f, 11.6f);
            Assert.NotNull(floor.collider.GetComponent<VoxelSurface>());
            Assert.True(floor.point.y < oldGround - 0.5f);
            Assert.True(floor.collider.GetComponent<MeshCollider>().sharedMesh.triangles.Length > 0);
            // An unbroken 64 by 64 grid at two triangles per cell holds 64 * 64 * 6 indices. Fewer
            // indices means cells were punched out.
            Assert.True(collision.triangles.Length < 64 * 64 * 6);
            Assert.True(hm.GetComponent<MeshFilter>().sharedMesh.triangles.Length < 64 * 64 * 6);
            Texture2D paint = AccessTools.FieldRefAccess<Heightmap, Texture2D>("m_paintMask")(hm);
            Assert.Contains(paint.GetPixels32(), p => p.r == 255);
            // Unity's Instantiate appends "(Clone)", so this finds a spawned instance of the
            // effect rather than the prefab.
            Assert.Contains(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "vfx_Place_digg(Clone)");
            int stones = Stones();
            Assert.True(stones > 0);

            Player player = test.World.Player;
            // The eye ray must reach the voxel mesh's destructible within 6 m. Otherwise the next
            // swing would not go through it and no OpenHoleDeepen would appear.
            Assert.True(Physics.Raycast(player.m_eye.position, player.m_lookDir, out RaycastHit aimed, 6f));
            Assert.NotNull(aimed.collider.GetComponent<VoxelMeshDestructible>());
            test.Run("wait 1", "attack");

            // The chunk in the cell-rect test spans x from -32 to 32, so a dig aimed at 32.3
            // straddles the border and logs one Surface per chunk.
            test.Run("wait 1", "goto 30 40.5 10", "aim 32.3 40 10", "attack");
            Assert.Equal(new[] { "Surface", "OpenHoleDeepen", "Surface", "Surface" }, Modes(test.Log));
            Assert.Contains("[carve-surface] hm=Terrain (1,0)", test.Log);
        }

        // Hoe ops go through the TerrainOp.Awake patch: raise grows a voxel mound on the aimed surface the ghost
        // recorded, level and smooth work the voxel field, and paint in a tunnel goes onto its underground surfaces.
        [Fact]
        public void HoeRaisesLevelsSmoothsAndPaintsUnderground()
        {
            using var test = new TestWorld();
            TerraformManager tm = TerraformManager.Instance;
            float oldGround = Down(12.3f, 12.3f).point.y;
            test.Run("equip hoe", "goto 10 40.5 10", "aim 13 40.5 13", "hoe raise");
            // Coordinates are parsed with the invariant culture so that a comma-decimal locale
            // cannot misread the log.
            Match raise = Regex.Match(test.Log, @"Dig world=\((\S+),(\S+),(\S+)\) mode=Raise");
            Assert.True(raise.Success);
            var at = new Vector3(float.Parse(raise.Groups[1].Value, CultureInfo.InvariantCulture), 0f, float.Parse(raise.Groups[3].Value, CultureInfo.InvariantCulture));
            Assert.True(tm.TryGetPlacementSurface(at, out _, out _));
            RaycastHit mound = Down(at.x, at.z);
            Assert.NotNull(mound.collider.GetComponent<VoxelSurface>());
            Assert.True(mound.point.y > oldGround);
            // A pickaxe dig into the mound sinks it about as deep as one into fresh ground, not once per shared corner.
            test.Run("equip pickaxe", "aim 13 41 13", "attack", "wait 1", "equip hoe");
            // The 2 m bound fails if the dig is applied once per chunk sharing the corner, which
            // would sink the mound several times over.
            Assert.True(Down(at.x, at.z).point.y > mound.point.y - 2f);

            test.Run("aim 20 40.5 12", "hoe level", "hoe smooth");
            Assert.Equal(new[] { "Raise", "Surface", "Level", "Smooth" }, Modes(test.Log));

            // The dig at 35 m opens a tunnel. The ray from 35.5 m over 3 m then finds its floor
            // and not the terrain.
            Assert.True(tm.PerformDigAt(new Vector3(20f, 35f, 20f)));
            RaycastHit tunnelFloor = Physics.Raycast(new Vector3(20f, 35.5f, 20f), Vector3.down, out RaycastHit f, 3f) ? f : default;
            Assert.NotNull(tunnelFloor.collider);
            Mesh voxels = tunnelFloor.collider.GetComponent<MeshFilter>().sharedMesh;
            int submeshes = voxels.subMeshCount;
            // Placing the road prefab paints the tunnel floor, and the paint shows up as an extra
            // submesh on the voxel mesh.
            Object.Instantiate(test.World.Prefab("paved_road"), tunnelFloor.point, Quaternion.identity);
            Assert.True(voxels.subMeshCount > submeshes);

            Vector3 feet = test.World.Player.transform.position;
            Assert.True(tm.PerformRaiseAt(feet));
            Assert.True(test.World.Player.transform.position.y > feet.y);
            Object.Instantiate(test.World.Prefab("raise"), new Vector3(0f, 75f, 0f), Quaternion.identity);
            Assert.Contains("[route] window: raise left to vanilla", test.Log);
        }

        private static float ExampleGround(float x, float z) => Terraform.Example.ExampleWorld.GroundHeight(x, z);

        // Only cells whose footprint reaches the shrunk outer radius are punched; a dig's cell rect clips to the chunk.
        [Fact]
        public void PunchedMaskAndCellRectClipToTheChunk()
        {
            // Arguments are the cell range, the centre and the radius. With centre (5, 5) and
            // radius 2, cells 2 and 7 come no nearer than 2 and stay whole, while cell (6, 6)
            // comes within about 1.41 and is punched.
            var mask = (bool[,])AccessTools.Method(typeof(TerraformManager), "BuildPunchedCellMask")
                .Invoke(null, new object[] { 0, 9, 0, 9, new Vector3(5f, 0f, 5f), 2f });
            Assert.True(mask[5, 5] && mask[3, 5] && mask[6, 5] && mask[6, 6]);
            Assert.False(mask[7, 5] || mask[2, 5] || mask[7, 6]);

            var chunk = new ChunkRenderData { MeshObject = new GameObject("chunk") };
            // The chunk spans x and z from -32 to 32. A radius 2 dig at (31.5, -31) reaches past
            // its +x and -z edges.
            chunk.MeshObject.transform.position = new Vector3(-32f, 8f, -32f);
            var edge = (CellRect)AccessTools.Method(typeof(TerraformManager), "CellRectForDig").Invoke(null, new object[]
            {
                chunk, new DigRecord { WorldPos = new Vector3(31.5f, 40f, -31f), Radius = 2f, Mode = DigMode.Surface }
            });
            // Clipped at the last cell index 63 and at 0, while the unclipped sides stay near the
            // dig.
            Assert.Equal((63, 0), (edge.MaxX, edge.MinZ));
            Assert.True(edge.MinX > 50 && edge.MaxZ < 10);
            Object.Destroy(chunk.MeshObject);
        }

        // No heightmap, a foreign ward and a no-build location refuse the dig; a non-pickaxe weapon or another character
        // leave the hit to the game's own op.
        [Fact]
        public void DigRefusalsAndFallThroughs()
        {
            using var test = new TestWorld();
            TerraformManager tm = TerraformManager.Instance;
            Player player = test.World.Player;
            ItemDrop.ItemData pickaxe = test.World.Prefab("PickaxeAntler").GetComponent<ItemDrop>().m_itemData;
            var point = new Vector3(-20f, ExampleGround(-20f, -20f), -20f);

            Assert.False(tm.PerformDigAt(new Vector3(300f, 40f, 300f)));
            GameObject ward = new GameObject("ward");
            // Components added to an inactive object do not run Awake until it is activated, so
            // the owner ID is in place before the ward starts.
            ward.SetActive(false);
            ward.transform.position = point;
            // The owner ID is not the local player's, which makes this a foreign ward.
            ward.AddComponent<PrivateArea>().m_ownerID = 12345L;
            ward.SetActive(true);
            Assert.False(tm.PerformDigAt(point));
            Object.Destroy(ward);
            GameObject location = new GameObject("location");
            location.transform.position = point;
            location.AddComponent<Location>();
            Assert.False(tm.PerformDigAt(point));
            Object.Destroy(location);
            // With the ward and the location gone, the same point can be dug.
            Assert.True(tm.PerformDigAt(point));

            // Null means the dig took the hit; a non-null result is the game's own terrain op.
            Assert.Null(Attack.SpawnOnHitTerrain(point, player, pickaxe));
            // The weapon has the pickaxe's attack data but fresh shared data otherwise, so it is
            // not taken for a pickaxe.
            var otherSkill = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_attack = pickaxe.m_shared.m_attack } };
            Assert.NotNull(Attack.SpawnOnHitTerrain(point, player, otherSkill));
            GameObject other = new GameObject("other");
            Assert.NotNull(Attack.SpawnOnHitTerrain(point, other.AddComponent<Character>(), pickaxe));
        }

        // Writes mark altered bits (not within epsilon, not out of bounds), SetIntact clears them, removed solidity is
        // counted inside the chunk's own cells only, and WriteAltered/ReadAltered carry exactly the altered samples.
        [Fact]
        public void VoxelChunkAlteredBitsRoundTrip()
        {
            var chunk = new VoxelChunk();
            // A write within AlteredEpsilon of -1 reports no change and marks nothing.
            Assert.False(chunk.Write(1, 2, 3, -1f + VoxelChunk.AlteredEpsilon / 2f));
            // Index 65 is out of range while 64 is accepted: each axis holds samples 0 through 64.
            Assert.False(chunk.Write(65, 0, 0, 1f));
            Assert.True(chunk.Write(1, 2, 3, 1f));
            Assert.True(chunk.Write(64, 0, 0, 0.25f));
            Assert.True(chunk.Write(40, 64, 63, 0f));
            // SetIntact writes without marking, so (5, 5, 5) must not count as altered.
            chunk.SetIntact(5, 5, 5, 0.5f);
            Assert.True(chunk.IsAltered(1, 2, 3));
            Assert.False(chunk.IsAltered(5, 5, 5));
            // Samples on index 64 lie outside the chunk's own cells and add nothing. Taking the
            // count resets it, so the second take is 0.
            Assert.Equal(1.5f, chunk.TakeSolidRemoved(), 4);
            Assert.Equal(0f, chunk.TakeSolidRemoved());

            var stream = new MemoryStream();
            chunk.WriteAltered(new BinaryWriter(stream));
            var copy = new VoxelChunk();
            stream.Position = 0;
            copy.ReadAltered(new BinaryReader(stream));
            // Only the three written samples are carried; the intact one is neither written nor
            // restored as altered.
            Assert.Equal(3, copy.CountAltered());
            Assert.Equal(1f, copy.Get(1, 2, 3).Value);
            Assert.Equal(0.25f, copy.Get(64, 0, 0).Value);
            Assert.Equal(0f, copy.Get(40, 64, 63).Value);
            Assert.False(copy.IsAltered(5, 5, 5));
        }

        // Over several digs the player's custom data carries the fraction; ground a hoe level fills back is a debt (the
        // balance goes below 0) that a later dig repays: stones dropped plus the balance left match the volume removed,
        // less the volume filled, at the configured rate; a rate of 0 drops nothing and keeps the balance.
        [Fact]
        public void StoneBalanceCarriesOverDigsInCustomData()
        {
            using var test = new TestWorld();
            TerraformManager tm = TerraformManager.Instance;
            test.Run("config Digging.StonePerCubicMeter 0.3");
            var crater = new Vector3(-20f, ExampleGround(-20f, -20f), -20f);
            // Three digs 10 m apart each remove volume and add to one running balance.
            foreach (float x in new[] { -20f, -10f, 0f })
                Assert.True(tm.PerformDigAt(new Vector3(x, ExampleGround(x, -20f), -20f)));
            // The road prefab levels the crater back up, which puts the balance below 0 before the
            // next dig.
            Object.Instantiate(test.World.Prefab("mud_road"), crater, Quaternion.identity);
            Assert.True(StoneYield.ReadBalance(test.World.Player.m_customData["Terraform.StoneBalance"]) < 0f);
            Assert.True(tm.PerformDigAt(crater));
            float removed = Regex.Matches(test.Log, @"\[stone\] mode=\w+ removed=(\S+)m3")
                .Sum(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
            float balance = StoneYield.ReadBalance(test.World.Player.m_customData["Terraform.StoneBalance"]);
            // After the repaying dig the balance is again a fraction from 0 to 1; whole stones
            // leave as drops.
            Assert.InRange(balance, 0f, 1f);
            Assert.Equal(removed * 0.3f, Stones() + balance, 1);

            int stones = Stones();
            test.Run("config Digging.StonePerCubicMeter 0");
            Assert.True(tm.PerformDigAt(new Vector3(20f, ExampleGround(20f, -20f), -20f)));
            // At a rate of 0 the dig drops nothing, and the balance keeps its old value exactly.
            Assert.Equal(stones, Stones());
            Assert.Equal(balance, StoneYield.ReadBalance(test.World.Player.m_customData["Terraform.StoneBalance"]));
        }

        // Underground paint blends each lattice point toward its target; reaching 0 removes the point.
        [Fact]
        public void BlendLatticePointMovesTowardTarget()
        {
            // The parameters are the lattice map, the point key, the target value and the blend
            // amount. The result tells whether the map changed.
            var blend = AccessTools.MethodDelegate<System.Func<Dictionary<int, byte>, int, float, float, bool>>(
                AccessTools.Method(typeof(TerraformManager), "BlendLatticePoint"));
            var paved = new Dictionary<int, byte>();
            // Half of the way from 0 to 255 is 127.5, which rounds to 128.
            Assert.True(blend(paved, 7, 255f, 0.5f));
            Assert.Equal(128, paved[7]);
            Assert.True(blend(paved, 7, 255f, 1f));
            Assert.Equal(255, paved[7]);
            // Already at its target, the point is left as it is and false is returned.
            Assert.False(blend(paved, 7, 255f, 1f));
            // An absent point blended toward 0 stays absent and reports no change.
            Assert.False(blend(paved, 8, 0f, 1f));
            Assert.True(blend(paved, 7, 0f, 1f));
            Assert.Empty(paved);
        }
    }
}

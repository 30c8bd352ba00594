/*
 * Scripted player commands in a TestWorld dig a dry shaft on the lake shore and a tunnel from its
 * floor toward the lake bed, and the tests check the log, water surfaces, stream meshes and
 * effects, the wet status, the flooded plane samples and the nav mesh tiles and rim links that
 * follow. Shaft must run before Tunnel, and Tunnel's first ten commands leave it dry while the
 * rest open it under the lake. The stream solver is also tested alone on hand-built ground
 * colliders: Ground builds the surface, Solve adds sources then solves once, and Strength reads
 * the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Terraform.Example;
using Terraform.Patches;
using Terraform.Water;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace Terraform.Tests
{
    public class LeakAndNavTests
    {
        // A dry shaft on the lake's shore at x=42, dug from the surface (~35 m) down to ~25.8 m.
        private static IEnumerable<string> Shaft()
        {
            // The first swing, from x=39 at the surface, breaks in at x=42; each of the eight loop
            // rounds (y from 35 down to 28) then stands one metre lower and aims almost straight
            // down.
            yield return "equip pickaxe";
            foreach (string line in new[] { "goto 39 40 0", "aim 42 34 0", "attack", "wait 1" }) yield return line;
            for (int y = 35; y >= 28; y--)
                foreach (string line in new[] { $"goto 42 {y} 0", "aim 42.1 15 0", "attack", "wait 1" }) yield return line;
        }

        // From the shaft's floor sideways toward the lake until the tunnel opens under the lake bed.
        private static readonly string[] Tunnel =
        {
            "aim 48 25.5 0", "attack", "wait 1", "aim 48 25.5 0", "attack", "wait 1",
            "goto 44.5 26.5 0", "aim 50 26 0", "attack", "wait 1",
            "goto 45.5 26.5 0", "aim 51 26 0", "attack", "wait 1",
            "goto 46.5 26.5 0", "aim 51 27 0", "attack", "wait 1"
        };

        /// <summary>
        /// Reads a field of any visibility by name on the runtime type; a wrong name or type makes
        /// the test throw instead of failing an assert.
        /// </summary>
        private static T Field<T>(object owner, string name) => (T)AccessTools.Field(owner.GetType(), name).GetValue(owner);

        /// <summary>
        /// Returns the first active object with exactly this name, or null, so a missing effect
        /// shows up as an exception at the following GetComponent.
        /// </summary>
        private static GameObject Named(string name) =>
            UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.gameObject).FirstOrDefault(go => go.name == name);

        [Fact]
        public void TunnelUnderTheLakeLeaksIntoStreamsAndFalls()
        {
            using var t = new TestWorld();
            t.Run(Shaft().ToArray());
            // Ten commands are the first three swings from the shaft's floor, which stop short of
            // the lake bed.
            t.Run(Tunnel.Take(10).ToArray());
            Player player = t.World.Player;
            // No sort order is asked for, so this reads the lake only while the world holds a
            // single WaterVolume.
            WaterVolume lake = UnityEngine.Object.FindObjectsByType<WaterVolume>(FindObjectsSortMode.None)[0];
            // The dry shaft under the sea level cuts the lake's surface and holds no water.
            Assert.Contains("[water-punch]", t.Log);
            // -10000 is what the volume reports where it holds no water, here inside the shaft's
            // punched-out cut.
            Assert.Equal(-10000f, lake.GetWaterSurface(new Vector3(42f, 27f, 0f)));
            Assert.Equal(30f, lake.GetWaterSurface(new Vector3(64f, 25f, 0f)));
            Assert.False(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));

            t.Run(Tunnel.Skip(10).ToArray());
            // Only the last stream report counts; Skip(1) drops group 0, the whole match, so
            // openings, cells and falls must each be non-zero.
            Match leak = Regex.Matches(t.Log, @"\[water-stream\] openings=(\d+) cells=(\d+) falls=(\d+)").Last();
            Assert.All(leak.Groups.Values.Skip(1), g => Assert.NotEqual("0", g.Value));

            MeshRenderer stream = Named("TerraformWaterStreams").GetComponent<MeshRenderer>();
            Assert.True(stream.enabled);
            Assert.Same(lake.m_waterSurface.sharedMaterial, stream.sharedMaterial);
            Assert.NotEmpty(stream.GetComponent<MeshFilter>().sharedMesh.triangles);
            Assert.NotNull(Named("TerraformStreamFall").GetComponent<ParticleSystem>());
            Assert.NotNull(Named("LandingFoam"));
            Assert.NotNull(Named("TerraformLeakSplash"));
            AudioSource audio = Named("TerraformStreamAudio").GetComponent<AudioSource>();
            Assert.True(audio.loop);
            Assert.Equal("rain_waterfall", audio.clip.name);

            // The chunk sorts the dry shaft's walls to the dry submesh and the flooded bed to the water-shaded one.
            MeshFilter chunk = UnityEngine.Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None)
                .First(f => f.name == "TerraformVoxels" && f.sharedMesh.subMeshCount > 2);
            // Vertices are in the chunk's local space, so the world water level is shifted by the
            // chunk's height: a level of 30 with the chunk at y=16 gives 14.
            float waterY = ExampleWorld.WaterLevel - chunk.transform.position.y;
            Vector3[] vertices = chunk.sharedMesh.vertices;
            Assert.Contains(chunk.sharedMesh.GetIndices(0), i => vertices[i].y < waterY - 1f);
            Assert.Contains(chunk.sharedMesh.GetIndices(2), i => vertices[i].y < waterY - 1f);

            WaterStreamSolver solver = Field<WaterStreamSolver>(TerraformManager.Instance, "_streamSolver");
            // The tallest fall gives the most room to stand under its water.
            WaterStreamFall fall = solver.Falls.OrderByDescending(f => f.TopY - f.BottomY).First();
            // Standing 0.3 m above the fall's bottom at its cell centre puts the player in the
            // falling stream, which must make them wet within a second.
            Vector3 under = WaterStreamSolver.Center(fall.X, fall.Z, fall.BottomY + 0.3f);
            t.Run($"goto {under.x} {under.y} {under.z}", "wait 1");
            Assert.True(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));
        }

        // A ground collider of 0.5 m cells at the given heights (NaN: no ground), for the stream solver's rays.
        private static GameObject Ground(int sizeX, int sizeZ, Func<int, int, float> height)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int z = 0; z < sizeZ; z++)
                for (int x = 0; x < sizeX; x++)
                {
                    float y = height(x, z);
                    // A NaN cell adds nothing, leaving a gap the rays fall through.
                    if (float.IsNaN(y)) continue;
                    int i = vertices.Count;
                    // Each cell gets its own four corners, so neighbouring cells at different
                    // heights meet in an open step, not a wall; the ledge case uses this for its 2
                    // m drop.
                    foreach ((int dx, int dz) in new[] { (0, 0), (1, 0), (1, 1), (0, 1) })
                        vertices.Add(new Vector3((x + dx) * WaterStreamSolver.CellSize, y, (z + dz) * WaterStreamSolver.CellSize));
                    // Wound clockwise seen from above, so both triangles of the quad face upward.
                    triangles.AddRange(new[] { i, i + 3, i + 2, i, i + 2, i + 1 });
                }
            var mesh = new Mesh();
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            var go = new GameObject("ground") { layer = LayerMask.NameToLayer("terrain") };
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        private static WaterStreamSolver Solve(params Vector3[] sources)
        {
            var solver = new WaterStreamSolver();
            // Every source must be added before the single Solve call.
            foreach (Vector3 source in sources) solver.AddSource(source);
            solver.Solve();
            return solver;
        }

        private static int Strength(WaterStreamSolver solver, int x, int z, float floor)
        {
            int index = solver.FindCell(x, z, floor);
            // A negative index means no cell at that column and floor, read as strength 0 just
            // like a spent stream.
            return index < 0 ? 0 : solver.Cells[index].Strength;
        }

        [Fact]
        public void StreamSolverSpreadsLosesStrengthAndFalls()
        {
            // Flat ground: one strength lost per cell, in every direction when no descent is near.
            GameObject flat = Ground(40, 40, (x, z) => 0f);
            WaterStreamSolver solver = Solve(WaterStreamSolver.Center(20, 20, 0f));
            // From strength 8 at the source each cell costs one: three cells away gives 5, seven
            // gives 1, eight gives 0.
            Assert.Equal(new[] { 8, 5, 1, 0 }, new[] { Strength(solver, 20, 20, 0f), Strength(solver, 23, 20, 0f), Strength(solver, 20, 13, 0f), Strength(solver, 20, 28, 0f) });
            // Cells of strength 1 or more form a diamond of radius 7 around the source: 2·7·8+1 =
            // 113 cells.
            Assert.Equal(113, solver.Cells.Count);
            Assert.Empty(solver.Falls);

            // Sources far enough apart to fill more cells than the cap allows.
            var sources = new List<Vector3>();
            // A 7×7 grid spaced 15 cells apart keeps the radius-7 diamonds from touching; 49·113 =
            // 5537 cells would exceed the 4096 cap, and the 112-cell ground covers the farthest
            // source at 98 plus its reach.
            for (int i = 0; i < 49; i++) sources.Add(WaterStreamSolver.Center(8 + i % 7 * 15, 8 + i / 7 * 15, 0f));
            UnityEngine.Object.Destroy(flat);
            flat = Ground(112, 112, (x, z) => 0f);
            Assert.Equal(4096, Solve(sources.ToArray()).Cells.Count);
            UnityEngine.Object.Destroy(flat);

            // Downhill keeps the strength.
            GameObject ramp = Ground(10, 3, (x, z) => -0.3f * x);
            solver = Solve(WaterStreamSolver.Center(0, 1, 0f));
            // At x=9 the ramp lies at -0.3·9 = -2.7, and the stream still holds its full 8.
            Assert.Equal(8, Strength(solver, 9, 1, -2.7f));
            UnityEngine.Object.Destroy(ramp);

            // Level ground heads for the nearest descent only; the 2 m drop falls and restarts at full strength.
            GameObject ledge = Ground(16, 3, (x, z) => x < 12 ? 0f : -2f);
            solver = Solve(WaterStreamSolver.Center(9, 1, 0f));
            // The source at x=9 spends one per cell toward the edge at x=12 (7, then 6) and sends
            // nothing back or sideways; below the drop it restarts at 8.
            Assert.Equal(new[] { 7, 6, 0, 0, 8 }, new[] { Strength(solver, 10, 1, 0f), Strength(solver, 11, 1, 0f), Strength(solver, 8, 1, 0f), Strength(solver, 9, 0, 0f), Strength(solver, 12, 1, -2f) });
            WaterStreamFall fall = Assert.Single(solver.Falls);
            Assert.Equal((12, 1, -2f), (fall.X, fall.Z, fall.BottomY));
            // The fall's top is tied to the strength 6 of the last cell above the edge.
            Assert.Equal(WaterStreamSolver.Depth(6), fall.TopY, 4);
            UnityEngine.Object.Destroy(ledge);
        }

        // Samples of the water plane: open lake, solid shore, a dug crater joined to the lake, a dry shaft.
        [Fact]
        public void PlaneSamplesFloodOnlyWhereTheDigMeetsTheLake()
        {
            using var t = new TestWorld();
            t.Run(Shaft().ToArray());
            // Four swings from the shore at z=-12 dig down and outward toward the lake, so this
            // crater, unlike the shaft, meets the open water.
            t.Run("goto 46 36 -12", "aim 49 31 -12", "attack", "wait 1", "goto 47.5 34 -12", "aim 49 25 -12", "attack", "wait 1",
                "goto 48.5 33 -12", "aim 49 22 -12", "attack", "wait 1", "goto 49 32 -12", "aim 49.2 20 -12", "attack", "wait 1");
            TerraformManager tm = TerraformManager.Instance;
            // The points are, in order, open lake, solid shore, the joined crater and the dry
            // shaft.
            Assert.True(tm.IsInOpenWater(new Vector3(64f, 25f, 0f)));
            Assert.False(tm.IsInOpenWater(new Vector3(40f, 29f, 5f)));
            Assert.True(tm.IsInOpenWater(new Vector3(49f, 29.5f, -12f)));
            Assert.False(tm.IsInOpenWater(new Vector3(42f, 29f, 0f)));
        }

        [Fact]
        public void RimLinksRejectShallowDropsAndMissingFloors()
        {
            using var t = new TestWorld();
            t.Run("equip pickaxe", "aim 10 38 10", "attack", "wait 1", "attack", "wait 1", "aim 10 37 10", "attack", "wait 2");
            Pathfinding pf = Pathfinding.instance;
            IList agents = Field<IList>(pf, "m_agentSettings");
            // The first agent's build settings must carry a minimum region area of 4.
            Assert.Equal(4f, Field<NavMeshBuildSettings>(agents[0], "m_build").minRegionArea);

            MethodInfo tryAdd = AccessTools.Method(typeof(TerraformManager), "TryAddRimLink");
            var filter = new NavMeshQueryFilter { agentTypeID = 0, areaMask = -1 };
            string Result(Vector3 hole, Vector3 rim) =>
                tryAdd.Invoke(null, new object[] { hole, rim, filter, 0.4f, pf.m_layers.value, null }).ToString();
            Assert.True(Physics.Raycast(new Vector3(9.2f, 45f, 9.2f), Vector3.down, out RaycastHit floor, 20f, pf.m_layers.value));
            // A hole point 0.5 m beside the crater floor at the same height is too shallow a drop
            // for a link.
            Assert.Equal("Shallow", Result(floor.point + new Vector3(0.5f, 0f, 0f), floor.point));
            Vector3 lawn = new Vector3(20f, ExampleWorld.GroundHeight(20f, 20f), 20f);
            // On undug lawn, one metre aside, there is no pit floor below the hole point.
            Assert.Equal("NoFloor", Result(lawn + new Vector3(1f, 0f, 0f), lawn));
        }

        [Fact]
        public void DigsRebuildNavTilesWithRimLinksBelowSeaLevel()
        {
            using var t = new TestWorld();
            t.Run(Shaft().Concat(Tunnel.Take(6)).ToArray());
            t.Run("wait 2");
            // One dirty tile must be rebuilt, and tile (1, 0, 0) must gain at least one rim link.
            Assert.Matches(@"\[navdirty\] area=.* tiles=1", t.Log);
            Assert.Matches(@"\[navlinks\] tile=\(1, 0, 0\) .* added=[1-9]", t.Log);
            List<NavMeshLinkInstance> links = Field<Dictionary<Vector3Int, List<NavMeshLinkInstance>>>(TerraformManager.Instance, "_rimLinks")[new Vector3Int(1, 0, 0)];
            Assert.NotEmpty(links);
            Assert.All(links, l => Assert.True(NavMesh.IsLinkValid(l)));

            // The shaft's floor lies below the 30 m sea level, under the lake's surface: the snap reaches it only without
            // the clamp, and the tile walks it only with the water layers set aside over the cave.
            Assert.True(Pathfinding.instance.HavePath(new Vector3(42.5f, 25.9f, 0.5f), new Vector3(44.5f, 25.9f, 0.5f), Pathfinding.AgentType.Humanoid));

            // The copy keeps the link instances for the check after the tile goes, apart from the
            // manager's own list.
            List<NavMeshLinkInstance> kept = links.ToList();
            // Removing the tile covering x=64 must also invalidate every rim link it held.
            Pathfinding.instance.RemoveTile(new Vector3(64f, 0f, 0f), Pathfinding.AgentType.Humanoid);
            Assert.All(kept, l => Assert.False(NavMesh.IsLinkValid(l)));
        }
    }
}

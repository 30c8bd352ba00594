using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Terraform.Network;
using Terraform.Patches;
using Terraform.Voxel.Core;
using UnityEngine;
using Xunit;

namespace Terraform.Tests
{
    public class SharingTests
    {
        /// <summary>
        /// Keys come from ChunkKeyOfZone so these tests don't depend on how a key is packed.
        /// </summary>
        private static readonly long Chunk00 = TerraformManager.ChunkKeyOfZone(0, 0);
        private static readonly long Chunk01 = TerraformManager.ChunkKeyOfZone(0, 1);

        private static byte[] LiveAltered(long chunkKey) => TerraformManager.Instance.CaptureZoneState(chunkKey).Altered;

        private static VoxelZone Zone(long chunkKey)
        {
            Assert.True(VoxelZone.TryGet(chunkKey, out VoxelZone zone));
            return zone;
        }

        // A dig's zone is flushed by the world save and the reloaded chunk is rebuilt from it with the same voxels.
        [Fact]
        public void DigSurvivesSaveAndReload()
        {
            using var test = new TestWorld();
            test.Run("equip pickaxe", "aim 12 40 12", "attack");
            // Before the save the dig lives only in memory; the zone's stored state appears only
            // once the world save flushes it.
            Assert.Null(Zone(Chunk00).ReadState());
            test.Run("save");
            ZoneState saved = Zone(Chunk00).ReadState();
            Assert.NotNull(saved);
            Assert.Single(saved.Digs);
            Assert.Equal(LiveAltered(Chunk00), saved.Altered);

            test.Run("reload");
            // fromZone=True shows the chunk was rebuilt from the zone state rather than
            // regenerated, at the same height of 40.
            Assert.Contains("Terrain (0,0) terrainH=40.0 fromZone=True", test.Log);
            Assert.Equal(saved.Altered, LiveAltered(Chunk00));
        }

        /// <summary>
        /// Writes a payload by hand and compresses it as Decode expects, so malformed input can be
        /// fed in.
        /// </summary>
        private static byte[] Compressed(Action<BinaryWriter> write)
        {
            using var buffer = new MemoryStream();
            using (var writer = new BinaryWriter(buffer)) write(writer);
            return Utils.Compress(buffer.ToArray());
        }

        /// <summary>
        /// The normal has length 2 so normalisation on the wire shows as (0,1,0); Square and Height
        /// are non-default so their round trip is checked.
        /// </summary>
        private static readonly DigRecord Dig = new DigRecord
        {
            WorldPos = new Vector3(10f, 40f, 12f), Normal = new Vector3(0f, 2f, 0f), Radius = 2f, Mode = DigMode.UndergroundTunnel, Square = true, Height = 1.5f
        };

        // The zone state's wire form carries digs (normal normalised), paint and altered samples.
        [Fact]
        public void ZoneStateWireFormAndRefusals()
        {
            var chunk = new VoxelChunk();
            chunk.Write(3, 4, 5, 0.25f);
            chunk.Write(60, 2, 1, 1f);
            var state = new ZoneState
            {
                TerrainHeight = 41f, Digs = new List<DigRecord> { Dig }, UndergroundPaved = new Dictionary<int, byte> { [7] = 255 },
                Altered = ZoneState.EncodeAltered(chunk)
            };
            ZoneState back = ZoneState.Decode(state.Encode());
            Assert.Equal(41f, back.TerrainHeight);
            Assert.Equal(new Vector3(0f, 1f, 0f), back.Digs.Single().Normal); // the normal travels normalised
            Assert.Equal((Dig.WorldPos, Dig.Mode, Dig.Square, Dig.Height), (back.Digs[0].WorldPos, back.Digs[0].Mode, back.Digs[0].Square, back.Digs[0].Height));
            Assert.True(back.SamePaintAs(state.UndergroundPaved));
            Assert.True(back.SameVoxelsAs(chunk));

            // Refused: a newer version, a negative or oversized dig count, a negative paved count, a truncated altered block.
            Assert.Throws<InvalidDataException>(() => ZoneState.Decode(Compressed(w => w.Write((byte)2))));
            Assert.Throws<InvalidDataException>(() => ZoneState.Decode(Compressed(w => { w.Write((byte)1); w.Write(40f); w.Write(-1); })));
            // A count of 1000 with no dig data after it runs out of stream before any size check
            // fails.
            Assert.Throws<EndOfStreamException>(() => ZoneState.Decode(Compressed(w => { w.Write((byte)1); w.Write(40f); w.Write(1000); })));
            Assert.Throws<InvalidDataException>(() => ZoneState.Decode(Compressed(w => { w.Write((byte)1); w.Write(40f); w.Write(0); w.Write(-3); })));
            // The altered flag is set and its length says 10 bytes, but only 4 follow.
            Assert.Throws<EndOfStreamException>(() => ZoneState.Decode(Compressed(w => { w.Write((byte)1); w.Write(40f); w.Write(0); w.Write(0); w.Write(true); w.Write(10); w.Write(new byte[4]); })));
        }

        // Two zones for one chunk: the first by ZDO id keeps it, the other hands over its digs and goes.
        [Fact]
        public void TwoZonesForOneChunkResolveToOne()
        {
            // Precedes orders by UserID first, then by ID, so (4,99) comes before (5,1).
            Assert.True(VoxelZone.Precedes(new ZDOID(5L, 9u), new ZDOID(5L, 10u)));
            Assert.False(VoxelZone.Precedes(new ZDOID(5L, 10u), new ZDOID(5L, 9u)));
            Assert.True(VoxelZone.Precedes(new ZDOID(4L, 99u), new ZDOID(5L, 1u)));
            Assert.False(VoxelZone.Precedes(new ZDOID(6L, 1u), new ZDOID(5L, 99u)));

            using var test = new TestWorld();
            test.Run("equip pickaxe", "aim 12 40 12", "attack", "save");
            VoxelZone first = Zone(Chunk00);
            var other = new ZoneState { TerrainHeight = 40f, Digs = new List<DigRecord> { Dig } };
            // A second zone at the same chunk carrying one dig; after the wait the first keeps its
            // place and holds 1 + 1 = 2 digs.
            VoxelZone.CreateDetached(first.transform.position, other.Encode());
            test.Run("wait 1");
            Assert.Same(first, Zone(Chunk00));
            Assert.Single(UnityEngine.Object.FindObjectsByType<VoxelZone>(FindObjectsSortMode.None), z => z.ChunkKey == Chunk00);
            Assert.Equal(2, first.ReadState().Digs.Count);

            // A losing instance whose chunk is not built yet hands over the digs it queued as well.
            test.World.ReloadZones();
            test.Run("wait 0.05");
            first = Zone(Chunk00);
            VoxelZone.CreateDetached(first.transform.position, other.Encode());
            test.Run("wait 0.05");
            UnityEngine.Object.FindObjectsByType<VoxelZone>(FindObjectsSortMode.None).Single(z => z.ChunkKey == Chunk00 && z != first).SendDig(Dig);
            test.Run("wait 3");
            Assert.Equal(4, first.ReadState().Digs.Count);

            // So does one that loses with a dig not saved yet, to a rival whose id comes first.
            test.Run("aim 14 40 9", "attack");
            ZDO rival = VoxelZone.CreateDetached(first.transform.position, other.Encode());
            rival.m_uid = new ZDOID(rival.m_uid.UserID - 1, rival.m_uid.ID);
            test.Run("wait 3");
            Assert.Equal(6, Zone(Chunk00).ReadState().Digs.Count);
        }

        // A non-owner's dig is not written by it; the owner applies digs sent to it, queueing them until the chunk is built.
        [Fact]
        public void NonOwnerDigsGoToTheOwner()
        {
            using var test = new TestWorld();
            test.Run("equip pickaxe", "aim 12 40 12", "attack", "save");
            VoxelZone zone = Zone(Chunk00);
            // Handing ownership to the server peer makes this peer a non-owner, so its dig at
            // (20,40,20) is not written and only the first dig stays.
            zone.GetComponent<ZNetView>().GetZDO().SetOwner(ZNet.ServerPeerID);
            test.Run("aim 20 40 20", "attack", "wait 1", "save");
            Assert.Single(zone.ReadState().Digs);

            test.World.ReloadZones();
            test.Run("wait 0.05");
            zone = Zone(Chunk00);
            // Taking ownership back right after the reload means the sent dig arrives before the
            // chunk is built and must be queued.
            zone.GetComponent<ZNetView>().GetZDO().SetOwner(ZDOMan.GetSessionID());
            zone.SendDig(Dig);
            test.Run("wait 3");
            Assert.Equal(2, zone.ReadState().Digs.Count);
            zone.SendUndergroundPaint(Dig.WorldPos, 2f, TerrainModifier.PaintType.Paved);
            test.Run("wait 1");
            Assert.NotNull(zone.ReadState().UndergroundPaved);
        }

        // A legacy sidecar as an older Terraform wrote it (the format is in TerraformPersistence's top comment).
        private static void WriteSidecar(string path, params (long Key, DigRecord[] Digs, VoxelChunk Voxels)[] chunks)
        {
            using var writer = new BinaryWriter(File.Create(path));
            // Layout: magic "TFSC", version 1, chunk count; per chunk: key, terrain height, digs,
            // a paved count of 0, a voxels flag, then the full and altered blocks, each with a
            // length prefix of -1 when absent.
            writer.Write("TFSC".ToCharArray());
            writer.Write(1);
            writer.Write(chunks.Length);
            foreach ((long key, DigRecord[] digs, VoxelChunk voxels) in chunks)
            {
                writer.Write(key);
                writer.Write(40f);
                writer.Write(digs.Length);
                foreach (DigRecord dig in digs) ZoneState.WriteDig(writer, dig);
                writer.Write(0);
                writer.Write(voxels != null);
                foreach (byte[] block in new[] { voxels?.SerializeFull(), voxels?.SerializeAltered() })
                {
                    writer.Write(block?.Length ?? -1);
                    if (block != null) writer.Write(block);
                }
            }
        }

        // The sidecar's chunks become zones on start (voxels as saved, or digs replayed) and the file is retired on save.
        [Fact]
        public void SidecarIsImportedIntoZonesOnce()
        {
            string folder = Path.Combine(Path.GetTempPath(), "terraform-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string sidecar = Path.Combine(folder, "Example.terraform");
            var voxels = new VoxelChunk();
            for (int y = 30; y < 34; y++) voxels.Write(42, y, 42, 1f);
            var dig01 = new DigRecord { WorldPos = new Vector3(10f, 39.5f, 70f), Normal = Vector3.up, Radius = 2f, Mode = DigMode.Surface };
            // Chunk00 carries voxels and loads them as saved; Chunk01 has none, so its four digs
            // must be replayed.
            WriteSidecar(sidecar, (Chunk00, new[] { Dig }, voxels), (Chunk01, new[] { dig01, dig01, dig01, dig01 }, null));

            using var test = new TestWorld(folder: folder);
            Assert.Contains("imported 2 chunks from the sidecar", test.Log);
            Assert.Equal(ZoneState.EncodeAltered(voxels), Zone(Chunk00).ReadState().Altered);
            Assert.Equal(ZoneState.EncodeAltered(voxels), LiveAltered(Chunk00));
            Assert.Contains($"[net] replayed 4 digs for zone {Chunk01}", test.Log);
            ZoneState replayed = Zone(Chunk01).ReadState();
            Assert.Equal(4, replayed.Digs.Count(d => d.WorldPos == dig01.WorldPos));
            Assert.Equal(LiveAltered(Chunk01), replayed.Altered);

            test.Run("save");
            // The file is renamed to .imported rather than read again on the next start.
            Assert.False(File.Exists(sidecar));
            Assert.True(File.Exists(sidecar + ".imported"));
        }

        // Server and single-player host answer from their config; a client digs only on word from a Terraform server,
        // leaving the hit to the game's own op until then; a server answers a hello with its version and settings.
        [Fact]
        public void ServerSyncClientStates()
        {
            using var test = new TestWorld();
            Assert.True(ServerSync.ServerRunsTerraform);
            Assert.Equal(2f, ServerSync.BrushSize);

            // Clearing m_isServer makes this peer a client that has not yet heard from a server.
            ZNet.instance.m_isServer = false;
            test.Run("equip pickaxe", "aim 12 40 12", "attack");
            Assert.Contains("Voxel digging is disabled: the server does not run Terraform 0.1.0.", test.Log);
            Assert.False(VoxelZone.TryGet(Chunk00, out _));
            Assert.False(TerraformManager.Instance.PerformDigAt(new Vector3(12f, 40f, 12f)));
            // Only the game's own TerrainComp exists, so the hit went to the game's terrain op.
            Assert.Single(UnityEngine.Object.FindObjectsByType<TerrainComp>(FindObjectsSortMode.None));
            Assert.Equal(2f, ServerSync.BrushSize);
            // A reply naming an older version leaves digging off.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZDOMan.GetSessionID(), "tfm_SyncSettings", "0.0.9", 3f, 1f);
            Assert.False(ServerSync.ServerRunsTerraform);
            // Sent to everybody rather than to this peer, even a matching version is not accepted.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "tfm_SyncSettings", TerraformPlugin.Version, 3f, 1f);
            Assert.False(ServerSync.ServerRunsTerraform);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZDOMan.GetSessionID(), "tfm_SyncSettings", TerraformPlugin.Version, 3f, 1f);
            Assert.True(ServerSync.ServerRunsTerraform);
            Assert.Equal((3f, 1f), (ServerSync.BrushSize, ServerSync.StonePerCubicMeter));

            // A dedicated server's new session: no local player reads the settings, yet a client's hello is answered.
            UnityEngine.Object.Destroy(test.World.Player.gameObject);
            ZNet.StartServer("Example", test.World.SaveFolder);
            test.Run("wait 0.05");
            (string, float, float) answer = default;
            // Registering the client side of the reply captures what the server answers.
            ZRoutedRpc.instance.Register<string, float, float>("tfm_SyncSettings", (_, v, b, s) => answer = (v, b, s));
            ZRoutedRpc.instance.InvokeRoutedRPC("tfm_SyncHello", "0.0.9");
            Assert.Contains("runs Terraform 0.0.9, the server 0.1.0", test.Log);
            // The server answers from its own config (2 and 0.4), not from the 3 and 1 a client
            // was sent earlier.
            Assert.Equal((TerraformPlugin.Version, 2f, 0.4f), answer);
        }
    }
}

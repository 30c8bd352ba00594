using System;
using System.Collections.Generic;
using System.IO;
using Terraform.Network;
using Terraform.Patches;

namespace Terraform.Persistence
{
    // One chunk as an older Terraform saved it beside the world.
    public sealed class ChunkPersistence
    {
        public float TerrainHeight;
        public List<DigRecord> Digs = new List<DigRecord>();
        public Dictionary<int, byte> UndergroundPaved;
        // VoxelChunk.SerializeFull floats when VoxelDataIsFull, else one quantised byte per sample.
        public byte[] VoxelData;
        public bool VoxelDataIsFull;
        // VoxelChunk.SerializeAltered bit words.
        public byte[] AlteredBits;
    }

    // The legacy sidecar save, "<world>.terraform" beside the world's "<world>.db", which zones on the world's ZDOs have
    // replaced. It is read once and imported into zones, then moved aside. Little-endian BinaryWriter form:
    //   "TFSC" magic, int version (1), int chunk count, then per chunk:
    //   long key, float TerrainHeight,
    //   int dig count, each dig as ZoneState.WriteDig,
    //   int paved count, each as int key + byte value,
    //   bool VoxelDataIsFull, int VoxelData length (-1 for none) + bytes,
    //   int AlteredBits length (-1 for none) + bytes.
    public static class TerraformPersistence
    {
        private static readonly byte[] Magic = { (byte)'T', (byte)'F', (byte)'S', (byte)'C' };
        private const int FormatVersion = 1;
        // Smallest chunk encoding, used to reject counts the rest of the file cannot hold.
        private const int MinChunkSize = sizeof(long) + sizeof(float) + 2 * sizeof(int) + sizeof(bool) + 2 * sizeof(int);

        private static string SidecarPath()
        {
            string db = ZNet.instance != null ? ZNet.GetWorld()?.GetDBPath() : null;
            return string.IsNullOrEmpty(db) ? null : Path.ChangeExtension(db, ".terraform");
        }

        public static Dictionary<long, ChunkPersistence> Load()
        {
            string path = SidecarPath();
            if (path == null || !File.Exists(path)) return null;

            try
            {
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    byte[] magic = reader.ReadBytes(Magic.Length);
                    if (!magic.AsSpan().SequenceEqual(Magic))
                        throw new InvalidDataException("not a Terraform sidecar");
                    int version = reader.ReadInt32();
                    if (version > FormatVersion || version < 1)
                        throw new InvalidDataException($"version {version} is not readable by this Terraform (up to {FormatVersion})");

                    int count = ReadCount(reader, MinChunkSize, "chunk");
                    var chunks = new Dictionary<long, ChunkPersistence>(count);
                    for (int i = 0; i < count; i++)
                    {
                        long key = reader.ReadInt64();
                        // Digs and paint in ZoneState's own form, with its count checks.
                        var chunk = new ChunkPersistence
                        {
                            TerrainHeight = reader.ReadSingle(),
                            Digs = ZoneState.ReadDigs(reader),
                            UndergroundPaved = ZoneState.ReadPaved(reader),
                        };
                        chunk.VoxelDataIsFull = reader.ReadBoolean();
                        chunk.VoxelData = ReadBlock(reader);
                        chunk.AlteredBits = ReadBlock(reader);
                        chunks[key] = chunk;
                    }
                    TerraformPlugin.Log.LogInfo($"[persist] read {chunks.Count} chunks from {path}");
                    return chunks;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
            {
                TerraformPlugin.Log.LogError($"[persist] sidecar {path} unreadable, not imported: {ex.Message}");
                return null;
            }
        }

        // Moves an imported sidecar aside so the next start does not import it again over the zones.
        public static void RetireImported()
        {
            string path = SidecarPath();
            if (path == null || !File.Exists(path)) return;

            string retired = path + ".imported";
            try
            {
                File.Move(path, retired, true);
                TerraformPlugin.Log.LogInfo($"[persist] sidecar imported into zones, moved to {retired}");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                TerraformPlugin.Log.LogError($"[persist] could not move sidecar {path} aside: {ex.Message}");
            }
        }

        private static int ReadCount(BinaryReader reader, int itemSize, string what)
        {
            int count = reader.ReadInt32();
            if (count < 0) throw new InvalidDataException($"{what} count {count} is negative");
            if (count > Remaining(reader) / itemSize) throw new InvalidDataException($"{what} count {count} is larger than the file");
            return count;
        }

        private static byte[] ReadBlock(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length == -1) return null;
            if (length < 0) throw new InvalidDataException($"block length {length} is negative");
            if (length > Remaining(reader)) throw new InvalidDataException($"block length {length} is larger than the file");
            return reader.ReadBytes(length);
        }

        private static long Remaining(BinaryReader reader)
        {
            return reader.BaseStream.Length - reader.BaseStream.Position;
        }
    }
}

using System;
using System.IO;

namespace Terraform.Voxel.Core
{
    /// <summary>
    /// A negative value is inside, as the mesher's &lt; 0 test shows. Positive is outside, and the
    /// surface lies at zero.
    /// </summary>
    public struct VoxelCell
    {
        public float Value; // signed distance

        public static readonly VoxelCell Empty = new VoxelCell { Value = 1f };
        public static readonly VoxelCell Solid = new VoxelCell { Value = -1f };
    }

    public class VoxelChunk
    {
        public const int SIZE = 64; // 64x64x64 chunk
        /// <summary>
        /// 65³ = 274 625 samples, so the 64 cells on each axis have corner samples 0..64.
        /// </summary>
        public const int TOTAL = 274625; // 65*65*65 (one dimension more than cells)
        public const float AlteredEpsilon = 0.001f; // smaller than any 8-bit quantisation step, larger than float noise

        /// <summary>
        /// (274 625 + 63) / 64 = 4 292 words. The last word holds a single used bit.
        /// </summary>
        private const int AlteredWords = (TOTAL + 63) / 64;

        private readonly VoxelCell[] _voxels;
        // One bit per sample: true once the sample no longer matches the world's base noise.
        private readonly ulong[] _altered;
        // Solidity removed by writes within the chunk's own x/z cells since the last TakeSolidRemoved.
        private float _solidRemoved;

        public VoxelChunk()
        {
            _voxels = new VoxelCell[TOTAL];
            _altered = new ulong[AlteredWords];

            // For a fresh chunk with no reference: treat everything as solid
            for (int i = 0; i < TOTAL; i++)
            {
                _voxels[i] = VoxelCell.Solid;
            }
        }

        public VoxelCell Get(int x, int y, int z)
        {
            // Reads outside the chunk see empty space, not solid.
            if (OutOfBounds(x, y, z)) return VoxelCell.Empty;
            return _voxels[Index(x, y, z)];
        }

        public bool IsAltered(int x, int y, int z)
        {
            if (OutOfBounds(x, y, z)) return false;
            return GetBit(Index(x, y, z));
        }

        public bool Write(int x, int y, int z, float value)
        {
            if (OutOfBounds(x, y, z)) return false;

            int i = Index(x, y, z);
            float old = _voxels[i].Value;
            // A change within AlteredEpsilon leaves the value, the bit and the solidity total
            // untouched and returns false.
            if (Math.Abs(value - old) <= AlteredEpsilon) return false;

            _voxels[i].Value = value;
            SetBit(i);
            // Samples at x or z = 64 are left out, so only the chunk's own 64×64 columns count.
            if (x < SIZE && z < SIZE) _solidRemoved += Solidity(old) - Solidity(value);
            return true;
        }

        public float TakeSolidRemoved()
        {
            float removed = _solidRemoved;
            _solidRemoved = 0f;
            return removed;
        }

        // How solid a sample is: 1 at value -1 and below, 0 at value 1 and above, linear in between.
        private static float Solidity(float value)
        {
            // For example, value 0 gives 0.5, so a write going from -1 to 1 removes 1.
            return Math.Max(0f, Math.Min(1f, 0.5f - 0.5f * value));
        }

        // Places a value as the world's own, clearing its altered bit.
        public void SetIntact(int x, int y, int z, float value)
        {
            if (OutOfBounds(x, y, z)) return;

            int i = Index(x, y, z);
            _voxels[i].Value = value;
            ClearBit(i);
        }

        public bool HasAnyAltered()
        {
            for (int i = 0; i < AlteredWords; i++)
                if (_altered[i] != 0UL) return true;
            return false;
        }

        // Popcount over the altered-bit words.
        public int CountAltered()
        {
            int count = 0;
            for (int i = 0; i < AlteredWords; i++)
            {
                ulong word = _altered[i];
                while (word != 0UL)
                {
                    // Clears the lowest set bit, so the loop runs once per altered sample.
                    word &= word - 1UL;
                    count++;
                }
            }
            return count;
        }

        // A float per sample.
        public byte[] SerializeFull()
        {
            byte[] output = new byte[TOTAL * sizeof(float)];
            Buffer.BlockCopy(ToFloatArray(), 0, output, 0, output.Length);
            return output;
        }

        public byte[] SerializeAltered()
        {
            // 34 336 bytes, exactly AlteredWords × 8, so the whole bit array.
            byte[] output = new byte[((TOTAL + 7) / 8 + 7) / 8 * 8]; // the bit words, little-endian in index order
            Buffer.BlockCopy(_altered, 0, output, 0, output.Length);
            return output;
        }

        // The altered-sample count, then per altered sample the gap from the previous altered index as a 7-bit varint (the word
        // walk yields the indices sorted), followed by its float value.
        public void WriteAltered(BinaryWriter writer)
        {
            writer.Write(CountAltered());
            int previous = -1;
            for (int word = 0; word < AlteredWords; word++)
            {
                ulong bits = _altered[word];
                while (bits != 0UL)
                {
                    int bit = TrailingZeroCount(bits);
                    bits &= bits - 1UL;
                    int index = (word << 6) + bit;
                    // For example, indices 5 and 9 give gaps 5 and 3. Adjacent indices give 0, a
                    // single byte.
                    WriteVarUInt(writer, (uint)(index - previous - 1));
                    writer.Write(_voxels[index].Value);
                    previous = index;
                }
            }
        }

        /// <summary>
        /// Adds to the existing bits and never clears samples missing from the stream.
        /// </summary>
        public void ReadAltered(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            int previous = -1;
            for (int i = 0; i < count; i++)
            {
                int index = previous + 1 + (int)ReadVarUInt(reader);
                float value = reader.ReadSingle();
                // A huge gap cast to int can come out negative, so both bounds are checked.
                if (index < 0 || index >= TOTAL)
                    throw new InvalidDataException($"altered voxel index {index} out of range");
                _voxels[index].Value = value;
                SetBit(index);
                previous = index;
            }
        }

        public static void WriteVarUInt(BinaryWriter writer, uint value)
        {
            // For example, 300 becomes 0xAC 0x02: the low 7 bits with the continue flag, then the
            // rest.
            while (value >= 0x80) { writer.Write((byte)(value | 0x80)); value >>= 7; }
            writer.Write((byte)value);
        }

        public static uint ReadVarUInt(BinaryReader reader)
        {
            uint value = 0;
            // Five bytes carry 35 bits, enough for a uint. A sixth continuation byte is rejected.
            for (int shift = 0; shift < 35; shift += 7)
            {
                byte b = reader.ReadByte();
                value |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return value;
            }
            throw new InvalidDataException("varint too long");
        }

        private static int TrailingZeroCount(ulong bits)
        {
            int count = 0;
            // The caller must pass a non-zero word, or this never ends.
            while ((bits & 1UL) == 0UL) { bits >>= 1; count++; }
            return count;
        }

        public static float[] DecodeFull(byte[] data)
        {
            // Short data decodes fewer samples. Any excess beyond TOTAL is ignored.
            int count = Math.Min(data.Length / sizeof(float), TOTAL);
            float[] voxels = new float[count];
            Buffer.BlockCopy(data, 0, voxels, 0, count * sizeof(float));
            return voxels;
        }

        // One byte per sample, mapped onto -1..1.
        public static float[] DecodeQuantized(byte[] data)
        {
            int count = Math.Min(data.Length, TOTAL);
            float[] voxels = new float[count];
            for (int i = 0; i < count; i++)
                voxels[i] = (data[i] / 127.5f) - 1f;
            return voxels;
        }

        // Takes the saved value of every sample whose bit is set in the saved altered bits.
        public void RestoreAltered(float[] saved, byte[] alteredBits)
        {
            // alteredBits must cover every index in saved, or bits[i >> 6] runs past its end.
            int words = Math.Min(alteredBits.Length / 8, AlteredWords);
            ulong[] bits = new ulong[words];
            Buffer.BlockCopy(alteredBits, 0, bits, 0, words * 8);
            for (int i = 0; i < saved.Length; i++)
            {
                if ((bits[i >> 6] & (1UL << (i & 63))) != 0UL)
                {
                    _voxels[i].Value = saved[i];
                    SetBit(i);
                }
            }
        }

        // Saves without altered bits: every saved value that differs from the current one counts as altered, except values at
        // the solid floor.
        public void RestoreLegacy(float[] saved)
        {
            for (int i = 0; i < saved.Length; i++)
            {
                float savedValue = saved[i];
                if (savedValue <= -0.99999f) continue;
                if (Math.Abs(savedValue - _voxels[i].Value) <= AlteredEpsilon) continue;

                _voxels[i].Value = savedValue;
                SetBit(i);
            }
        }

        private float[] ToFloatArray()
        {
            float[] voxels = new float[TOTAL];
            for (int i = 0; i < TOTAL; i++)
                voxels[i] = _voxels[i].Value;
            return voxels;
        }

        private bool GetBit(int i)
        {
            return (_altered[i >> 6] & (1UL << (i & 63))) != 0UL;
        }

        private void SetBit(int i)
        {
            _altered[i >> 6] |= 1UL << (i & 63);
        }

        private void ClearBit(int i)
        {
            _altered[i >> 6] &= ~(1UL << (i & 63));
        }

        private static int Index(int x, int y, int z)
        {
            // x varies fastest. For example, (1, 2, 3) gives 1 + 65 × (2 + 65 × 3) = 12 806.
            return x + (SIZE + 1) * (y + (SIZE + 1) * z);
        }

        private static bool OutOfBounds(int x, int y, int z)
        {
            // The upper bound is inclusive: 64 is a valid sample.
            return x < 0 || y < 0 || z < 0
                || x > SIZE || y > SIZE || z > SIZE;
        }
    }
}

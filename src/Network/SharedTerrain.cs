/*
 * Syncs per-chunk terrain edits through networked objects. ZoneState is one chunk's edits (surface
 * height, dig list, underground paint and, optionally, the altered voxel samples), versioned and
 * compressed into one byte array stored on a zone ZDO under StateKey. VoxelZone is the networked
 * component for one chunk. Any peer sends digs and paint by RPC, but only the owner applies them
 * through TerraformManager; it then marks itself dirty and, after a short delay, captures and
 * writes the state back. Every instance watches the ZDO's data revision and tells the manager when
 * the state changed. A static map keeps one zone per chunk key, and a losing duplicate forwards
 * its digs to the winner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Terraform.Patches;
using Terraform.Voxel.Core;
using Terraform.Voxel.Meshing;

namespace Terraform.Network
{
    // The synced state of one chunk's zone.
    public sealed class ZoneState
    {
        /// <summary>
        /// Decode rejects only versions above this one, so payloads at this version or older are
        /// read with the current layout.
        /// </summary>
        private const byte FormatVersion = 1;
        // Bytes per dig on the wire: position, normal, radius, mode, square flag, height.
        private const int DigWireSize = 3 * sizeof(float) + 3 * sizeof(float) + sizeof(float) + sizeof(byte) + sizeof(bool) + sizeof(float);
        // Bytes per paved entry on the wire: key and value.
        private const int PavedWireSize = sizeof(int) + sizeof(byte);

        public float TerrainHeight;
        public List<DigRecord> Digs = new List<DigRecord>();
        /// <summary>
        /// Null counts as empty: ReadPaved returns null for a zero count, and SamePaintAs treats
        /// null and empty alike.
        /// </summary>
        public Dictionary<int, byte> UndergroundPaved;
        // The chunk's altered samples in VoxelChunk.WriteAltered form; null when not captured.
        public byte[] Altered;

        // Without altered samples the voxels have to be rebuilt by replaying the digs.
        public bool NeedsReplay => Altered == null;

        /// <summary>
        /// Produces the byte form held in Altered; SameVoxelsAs also uses it to compare.
        /// </summary>
        public static byte[] EncodeAltered(VoxelChunk chunk)
        {
            using (var buffer = new MemoryStream())
            using (var writer = new BinaryWriter(buffer))
            {
                chunk.WriteAltered(writer);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// ReadAltered only sets the listed samples and their bits; samples already altered in the
        /// chunk but absent here keep their values. Altered must be set.
        /// </summary>
        public void ApplyAltered(VoxelChunk chunk)
        {
            using (var reader = new BinaryReader(new MemoryStream(Altered)))
                chunk.ReadAltered(reader);
        }

        /// <summary>
        /// Compares by re-encoding the chunk. WriteAltered walks the bits in index order, so the
        /// same altered set with the same values gives identical bytes. Returns false when either
        /// side is missing.
        /// </summary>
        public bool SameVoxelsAs(VoxelChunk chunk)
        {
            return Altered != null && chunk != null && BytesEqual(Altered, EncodeAltered(chunk));
        }

        /// <summary>
        /// Counts are compared first, with null as zero. With equal counts, every key present with
        /// an equal value means a match, so {5:1} against {5:2} is false.
        /// </summary>
        public bool SamePaintAs(Dictionary<int, byte> paved)
        {
            int a = UndergroundPaved?.Count ?? 0;
            if (a != (paved?.Count ?? 0)) return false;
            if (a == 0) return true;
            foreach (KeyValuePair<int, byte> kv in UndergroundPaved)
            {
                if (!paved.TryGetValue(kv.Key, out byte value) || value != kv.Value) return false;
            }
            return true;
        }

        /// <summary>
        /// Layout: version byte, height, dig count and digs, paved count and entries, a presence
        /// flag, then length-prefixed altered bytes. Decode reads in exactly this order.
        /// </summary>
        public byte[] Encode()
        {
            using (var buffer = new MemoryStream())
            using (var writer = new BinaryWriter(buffer))
            {
                writer.Write(FormatVersion);
                writer.Write(TerrainHeight);
                WriteDigs(writer, Digs);
                WritePaved(writer, UndergroundPaved);
                writer.Write(Altered != null);
                if (Altered != null)
                {
                    writer.Write(Altered.Length);
                    writer.Write(Altered);
                }
                return Utils.Compress(buffer.ToArray());
            }
        }

        public static ZoneState Decode(byte[] compressed)
        {
            using (var reader = new BinaryReader(new MemoryStream(Utils.Decompress(compressed))))
            {
                byte version = reader.ReadByte();
                if (version > FormatVersion)
                    throw new InvalidDataException($"zone state version {version} is newer than {FormatVersion}");

                var state = new ZoneState
                {
                    TerrainHeight = reader.ReadSingle(),
                    Digs = ReadDigs(reader),
                    UndergroundPaved = ReadPaved(reader)
                };
                if (reader.ReadBoolean())
                {
                    int length = reader.ReadInt32();
                    if (length < 0) throw new InvalidDataException($"altered length {length} is negative");
                    // The length is checked against the bytes left before reading, so a corrupt
                    // length fails immediately.
                    if (length > RemainingBytes(reader)) throw new EndOfStreamException();
                    state.Altered = reader.ReadBytes(length);
                    // ReadBytes stops short at end-of-stream; a short read must be an error, not a silently truncated edit.
                    if (state.Altered.Length != length) throw new EndOfStreamException();
                }
                return state;
            }
        }

        // ---------- Wire form of one dig ----------
        public static void WriteDig(BinaryWriter writer, DigRecord dig)
        {
            // Normalise the normal; a degenerate one falls back to up.
            Vector3 normal = dig.Normal.sqrMagnitude > 0.001f ? dig.Normal.normalized : Vector3.up;
            // Field order must match ReadDig. Each dig takes DigWireSize bytes: 12 + 12 + 4 + 1 +
            // 1 + 4 = 34.
            writer.Write(dig.WorldPos.x);
            writer.Write(dig.WorldPos.y);
            writer.Write(dig.WorldPos.z);
            writer.Write(normal.x);
            writer.Write(normal.y);
            writer.Write(normal.z);
            writer.Write(dig.Radius);
            writer.Write((byte)dig.Mode);
            writer.Write(dig.Square);
            writer.Write(dig.Height);
        }

        public static DigRecord ReadDig(BinaryReader reader)
        {
            return new DigRecord
            {
                WorldPos = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                Normal = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                Radius = reader.ReadSingle(),
                Mode = (DigMode)reader.ReadByte(),
                Square = reader.ReadBoolean(),
                Height = reader.ReadSingle()
            };
        }

        private static void WriteDigs(BinaryWriter writer, List<DigRecord> digs)
        {
            // A null list is written as count zero and decodes as an empty list, not null.
            writer.Write(digs?.Count ?? 0);
            if (digs == null) return;
            foreach (DigRecord dig in digs) WriteDig(writer, dig);
        }

        internal static List<DigRecord> ReadDigs(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0) throw new InvalidDataException($"dig count {count} is negative");
            // Bounds the count by the bytes left: with 340 bytes remaining, at most 10 digs pass.
            // This is only an upper bound, since the paved and altered sections follow.
            if (count > RemainingBytes(reader) / DigWireSize) throw new EndOfStreamException();
            var digs = new List<DigRecord>(count);
            for (int i = 0; i < count; i++) digs.Add(ReadDig(reader));
            return digs;
        }

        private static void WritePaved(BinaryWriter writer, Dictionary<int, byte> paved)
        {
            writer.Write(paved?.Count ?? 0);
            if (paved == null) return;
            foreach (KeyValuePair<int, byte> kv in paved)
            {
                writer.Write(kv.Key);
                writer.Write(kv.Value);
            }
        }

        internal static Dictionary<int, byte> ReadPaved(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            // A zero count yields null rather than an empty dictionary, matching the null-as-empty
            // rule for UndergroundPaved.
            if (count == 0) return null;
            if (count < 0) throw new InvalidDataException($"paved count {count} is negative");
            // Each entry is 5 bytes (int key, byte value).
            if (count > RemainingBytes(reader) / PavedWireSize) throw new EndOfStreamException();
            var paved = new Dictionary<int, byte>(count);
            // A repeated key overwrites the earlier entry through the indexer instead of throwing.
            for (int i = 0; i < count; i++) paved[reader.ReadInt32()] = reader.ReadByte();
            return paved;
        }

        private static long RemainingBytes(BinaryReader reader)
        {
            // Relies on a seekable stream; Decode reads from a MemoryStream.
            return reader.BaseStream.Length - reader.BaseStream.Position;
        }

        private static bool BytesEqual(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }
    }

    // One networked instance per modified chunk, carrying its zone state.
    public sealed class VoxelZone : MonoBehaviour
    {
        public const string PrefabName = "tfm_voxel_zone";
        /// <summary>
        /// Both values are stable hashes, so every peer computes the same prefab hash and state
        /// key.
        /// </summary>
        public static readonly int StateKey = "tfm_zone_state".GetStableHashCode();

        private const string DigRpc = "tfm_ApplyDig";
        private const string PaintRpc = "tfm_PaintUnderground";
        /// <summary>
        /// Seconds from the first MarkDirty to the earliest save. Later marks do not push the
        /// deadline back, so a burst of edits saves once.
        /// </summary>
        private const float SaveDelay = 0.25f;

        public static int PrefabHash => PrefabName.GetStableHashCode();

        /// <summary>
        /// Maps a chunk key to the instance that won Claim. Entries can go stale, so TryGet also
        /// rechecks the instance and its view.
        /// </summary>
        private static readonly Dictionary<long, VoxelZone> Zones = new Dictionary<long, VoxelZone>();
        private static GameObject _prefab;

        private ZNetView _view;
        /// <summary>
        /// The last DataRevision seen or written by this instance; Update compares against it to
        /// detect outside changes.
        /// </summary>
        private uint _revision;
        private bool _dirty;
        private float _saveAt;
        /// <summary>
        /// Set on the losing instance by Claim; Update acts on it.
        /// </summary>
        private bool _retire;
        /// <summary>
        /// Digs the owner could not apply yet, kept in arrival order.
        /// </summary>
        private readonly List<DigRecord> _queuedDigs = new List<DigRecord>();

        public long ChunkKey { get; private set; }

        public bool IsValid => _view != null && _view.IsValid();

        public bool IsOwner => IsValid && _view.IsOwner();

        /// <summary>
        /// The prefab is built once, persistent and distant. Each call only adds it to the scene's
        /// prefab list if it is missing.
        /// </summary>
        public static void Register(ZNetScene scene)
        {
            if (_prefab == null)
            {
                // The prefab lives under an inactive holder so the template itself never runs.
                var holder = new GameObject("TerraformZonePrefabs");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);

                _prefab = new GameObject(PrefabName);
                _prefab.transform.SetParent(holder.transform, false);

                var view = _prefab.AddComponent<ZNetView>();
                view.m_persistent = true;
                view.m_distant = true;
                _prefab.AddComponent<VoxelZone>();
            }

            if (!scene.m_prefabs.Contains(_prefab)) scene.m_prefabs.Add(_prefab);
        }

        public static bool TryGet(long chunkKey, out VoxelZone zone)
        {
            return Zones.TryGetValue(chunkKey, out zone) && zone != null && zone.IsValid;
        }

        /// <summary>
        /// Needs Register to have run first, since it clones _prefab.
        /// </summary>
        public static VoxelZone Create(Vector3 zoneCenter)
        {
            GameObject instance = UnityEngine.Object.Instantiate(_prefab, zoneCenter, Quaternion.identity);
            return instance.GetComponent<VoxelZone>();
        }

        // A zone ZDO carrying the given state, without instantiating the object.
        public static ZDO CreateDetached(Vector3 zoneCenter, byte[] state)
        {
            // The ZDO gets the same prefab hash and persistent and distant flags as the registered
            // prefab, with the state already set.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(zoneCenter, PrefabHash);
            zdo.Persistent = true;
            zdo.Type = ZDO.ObjectType.Default;
            zdo.Distant = true;
            zdo.SetPrefab(PrefabHash);
            zdo.Set(StateKey, state);
            return zdo;
        }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            // Without a valid view the instance takes no part in syncing: no key, no RPCs, no
            // claim.
            if (!IsValid) return;

            // The chunk key comes from the zone containing the object's position, so the object
            // must already sit at its zone centre.
            Vector2s zone = ZoneSystem.GetZone(transform.position);
            ChunkKey = TerraformManager.ChunkKeyOfZone(zone.x, zone.y);
            _view.Register<ZPackage>(DigRpc, RPC_ApplyDig);
            _view.Register<ZPackage>(PaintRpc, RPC_PaintUnderground);

            Claim();
            // The current revision is taken here so Update does not report the same data again;
            // the notification below covers it.
            _revision = _view.GetZDO().DataRevision;
            TerraformManager.Instance?.OnZoneStateChanged(this);
        }

        // Two valid instances for one chunk: the one whose ZDO id comes first keeps it, the other retires.
        private void Claim()
        {
            // An empty or stale slot is taken outright.
            if (!Zones.TryGetValue(ChunkKey, out VoxelZone existing) || existing == null || !existing.IsValid)
            {
                Zones[ChunkKey] = this;
                return;
            }

            // Precedes depends only on the two ZDO ids, so every peer picks the same winner
            // regardless of which instance woke first.
            VoxelZone winner = Precedes(_view.GetZDO().m_uid, existing._view.GetZDO().m_uid) ? this : existing;
            VoxelZone loser = winner == this ? existing : this;
            Zones[ChunkKey] = winner;
            loser.SaveIfDirty(); // before the winner's state replaces its digs here
            // Retiring is deferred to Update, which performs it once this peer owns the loser.
            loser._retire = true;
        }

        // Orders ZDO ids by user id, then by id.
        internal static bool Precedes(ZDOID a, ZDOID b)
        {
            // User id decides first. For example, (user 5, id 9) precedes (user 7, id 1); within
            // user 5, id 3 precedes id 9.
            return a.UserID == b.UserID ? a.ID < b.ID : a.UserID < b.UserID;
        }

        private void OnDestroy()
        {
            // The entry is removed only if it still points here, so destroying a loser does not
            // evict the winner.
            if (Zones.TryGetValue(ChunkKey, out VoxelZone zone) && zone == this) Zones.Remove(ChunkKey);
        }

        private void Update()
        {
            if (!IsValid) return;
            // A retiring instance skips change detection and saving.
            if (_retire) { Retire(); return; }

            ZDO zdo = _view.GetZDO();
            // A revision other than the remembered one means the data was written elsewhere, so
            // the manager re-reads it.
            if (zdo.DataRevision != _revision)
            {
                _revision = zdo.DataRevision;
                TerraformManager.Instance?.OnZoneStateChanged(this);
            }

            // Only the owner writes. Elsewhere the flag stays set until this peer owns the zone.
            if (_dirty && Time.time >= _saveAt && _view.IsOwner()) Save();
        }

        // The owner of a losing instance hands its digs, saved and queued, to the winner and destroys itself.
        private void Retire()
        {
            // Non-owners return; Update keeps calling until this peer gains ownership.
            if (!_view.IsOwner()) return;
            ZoneState state = ReadState();
            if (TryGet(ChunkKey, out VoxelZone winner) && winner != this)
            {
                // Saved and queued digs are resent as RPCs to the winner. If no valid winner
                // exists, they are dropped with the object.
                if (state != null) foreach (DigRecord dig in state.Digs) winner.SendDig(dig);
                foreach (DigRecord dig in _queuedDigs) winner.SendDig(dig);
            }
            ZNetScene.instance.Destroy(gameObject);
        }

        public ZoneState ReadState()
        {
            // Invalid view, missing data and undecodable data (which is logged) all return null.
            if (!IsValid) return null;
            byte[] data = _view.GetZDO().GetByteArray(StateKey);
            if (data == null) return null;
            try { return ZoneState.Decode(data); }
            catch (Exception ex)
            {
                TerraformPlugin.Log.LogError($"[net] zone {ChunkKey} state unreadable: {ex.Message}");
                return null;
            }
        }

        // ---------- Synced mutations (owner side) ----------
        public void MarkDirty()
        {
            // The deadline is set only on the clean-to-dirty transition.
            if (!_dirty) _saveAt = Time.time + SaveDelay;
            _dirty = true;
        }

        public void SaveIfDirty()
        {
            if (_dirty && IsOwner) Save();
        }

        // Writes the captured zone state to the ZDO; the new revision is remembered so Update doesn't treat our own write as a
        // remote change.
        private void Save()
        {
            // The flag is cleared first, so a null capture does not retry until the next
            // MarkDirty.
            _dirty = false;
            ZoneState state = TerraformManager.Instance?.CaptureZoneState(ChunkKey);
            if (state == null) return;
            ZDO zdo = _view.GetZDO();
            zdo.Set(StateKey, state.Encode());
            _revision = zdo.DataRevision;
        }

        // ---------- Edit transport (any peer) ----------
        public void SendDig(DigRecord dig)
        {
            // Uses the same dig wire form as the stored state, so the handler decodes it with
            // ReadDig.
            using (var buffer = new MemoryStream())
            using (var writer = new BinaryWriter(buffer))
            {
                ZoneState.WriteDig(writer, dig);
                _view.InvokeRPC(DigRpc, new ZPackage(buffer.ToArray()));
            }
        }

        public void SendUndergroundPaint(Vector3 worldPos, float radius, TerrainModifier.PaintType type)
        {
            var pkg = new ZPackage();
            // Write order must match the reads in RPC_PaintUnderground.
            pkg.Write(worldPos);
            pkg.Write(radius);
            pkg.Write((int)type);
            _view.InvokeRPC(PaintRpc, pkg);
        }

        private void RPC_ApplyDig(long sender, ZPackage pkg)
        {
            // Only the owner applies edits; other peers ignore the call.
            if (!_view.IsOwner()) return;
            DigRecord dig;
            using (var reader = new BinaryReader(new MemoryStream(pkg.GetArray()))) dig = ZoneState.ReadDig(reader);

            TerraformManager manager = TerraformManager.Instance;
            bool applied = manager != null && manager.TryApplyRemoteDig(ChunkKey, dig);
            if (!applied) { _queuedDigs.Add(dig); return; } // retried by FlushQueuedDigs
            MarkDirty();
        }

        private void RPC_PaintUnderground(long sender, ZPackage pkg)
        {
            if (!_view.IsOwner()) return;
            Vector3 worldPos = pkg.ReadVector3();
            float radius = pkg.ReadSingle();
            TerrainModifier.PaintType type = (TerrainModifier.PaintType)pkg.ReadInt();

            TerraformManager manager = TerraformManager.Instance;
            bool applied = manager != null && manager.TryApplyRemoteUndergroundPaint(ChunkKey, worldPos, radius, type);
            // Unlike digs, paint that cannot be applied is dropped, not queued.
            if (!applied) return;
            MarkDirty();
        }

        public void FlushQueuedDigs()
        {
            if (_queuedDigs.Count == 0 || !IsOwner) return;
            TerraformManager manager = TerraformManager.Instance;
            if (manager == null) return;

            int applied = 0;
            while (applied < _queuedDigs.Count && manager.TryApplyRemoteDig(ChunkKey, _queuedDigs[applied])) applied++;
            _queuedDigs.RemoveRange(0, applied);
            if (applied > 0) MarkDirty();
        }

        public static void SaveAllDirty()
        {
            // Null entries are skipped, and SaveIfDirty does nothing on non-owners.
            foreach (VoxelZone zone in Zones.Values) zone?.SaveIfDirty();
        }
    }
}

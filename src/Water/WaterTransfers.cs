/*
 * WaterTransfers keeps a list of receipts on a volume's ZDO as one byte array: an int count, then
 * a long nonce and a float moved amount per receipt. BucketLedger runs on the server. Clients
 * report buckets with the hello RPC and ask for pours and fills with the begin RPC. A non-natural
 * request reserves an amount, gets a fresh nonce and is sent to the area through PlacedWater. Tick
 * then polls the area's ZDO for a receipt with that nonce, changes the bucket by the moved amount,
 * and sends an ack until the receipt is gone. All state is saved as a compressed package on a
 * persistent ledger ZDO.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Terraform.Water
{
    // Receipts of applied liquid transfers, stored on a volume's ZDO and keyed by nonce.
    public static class WaterTransfers
    {
        private static readonly int ReceiptsKey = "tfm_water_receipts".GetStableHashCode();
        /// <summary>
        /// One shared generator, locked on each use because System.Random is not thread-safe.
        /// </summary>
        private static readonly System.Random NonceSource = new System.Random();
        private const int MaxReceipts = 256;

        /// <summary>
        /// Fills a long with 8 random bytes, so a nonce can be any value, negative or zero
        /// included; collisions are not checked.
        /// </summary>
        public static long NewNonce()
        {
            var bytes = new byte[8];
            lock (NonceSource) NonceSource.NextBytes(bytes);
            return BitConverter.ToInt64(bytes, 0);
        }

        /// <summary>
        /// Scans linearly and reports the first matching receipt; with no match, moved is 0.
        /// </summary>
        public static bool TryGetReceipt(ZDO zdo, long nonce, out float moved)
        {
            var receipts = ReadReceipts(zdo);
            for (var i = 0; i < receipts.Count; i++)
            {
                if (receipts[i].nonce != nonce) continue;
                moved = receipts[i].moved;
                return true;
            }
            moved = 0f;
            return false;
        }

        /// <summary>
        /// Receipts are appended, so index 0 is the oldest; at 256 entries one is dropped before
        /// the add, which keeps the count at 256.
        /// </summary>
        public static void AddReceipt(ZDO zdo, long nonce, float moved)
        {
            var receipts = ReadReceipts(zdo);
            if (receipts.Count >= MaxReceipts)
            {
                TerraformPlugin.Log.LogError($"[water] Receipt log full on {zdo.m_uid}; dropping the oldest unacknowledged receipt");
                receipts.RemoveAt(0);
            }
            receipts.Add((nonce, moved));
            WriteReceipts(zdo, receipts);
        }

        public static void RemoveReceipt(ZDO zdo, long nonce)
        {
            var receipts = ReadReceipts(zdo);
            // Removes every receipt with the nonce, and writes back only if one was found, so an
            // unknown nonce leaves the ZDO untouched.
            if (receipts.RemoveAll(r => r.nonce == nonce) > 0) WriteReceipts(zdo, receipts);
        }

        public static bool HasReceipts(ZDO zdo)
        {
            var raw = zdo?.GetByteArray(ReceiptsKey);
            // An array that holds only the count, as written after the last receipt is removed, is
            // not longer than sizeof(int) and counts as having no receipts.
            return raw != null && raw.Length > sizeof(int);
        }

        private static List<(long nonce, float moved)> ReadReceipts(ZDO zdo)
        {
            var receipts = new List<(long nonce, float moved)>();
            var raw = zdo?.GetByteArray(ReceiptsKey);
            // A missing or empty array reads as no receipts.
            if (raw == null || raw.Length == 0) return receipts;
            var package = new ZPackage(raw);
            var count = package.ReadInt();
            for (var i = 0; i < count; i++) receipts.Add((package.ReadLong(), package.ReadSingle()));
            return receipts;
        }

        private static void WriteReceipts(ZDO zdo, List<(long nonce, float moved)> receipts)
        {
            var package = new ZPackage();
            package.Write(receipts.Count);
            foreach (var (nonce, moved) in receipts)
            {
                package.Write(nonce);
                package.Write(moved);
            }
            // The whole list is written again on every change.
            zdo.Set(ReceiptsKey, package.GetArray());
        }
    }

    // The server's authoritative record of every bucket's water and of the transfers between
    // buckets and placed water that are still open.
    public static class BucketLedger
    {
        public const string HelloRpc = "tfm_BucketHello";
        public const string BeginRpc = "tfm_BucketBegin";
        public const string StateRpc = "tfm_BucketState";
        /// <summary>
        /// Read accepts only this version.
        /// </summary>
        private const int FormatVersion = 1;
        private const string LedgerPrefab = "tfm_bucket_ledger";
        /// <summary>
        /// Tick does its work at most once every 0.25 s, about four passes a second.
        /// </summary>
        private const float TickInterval = 0.25f;
        /// <summary>
        /// A transfer or ack that has gone unconfirmed for 2 s is sent again.
        /// </summary>
        private const float ResendInterval = 2f;
        // Seconds a transfer's area may stay unloaded before the transfer is settled as moving nothing.
        private const float MissingAreaGrace = 5f;
        private static readonly Vector3 LedgerPosition = new Vector3(0f, 0f, -100000f);
        private static readonly int LedgerKey = "tfm_bucket_ledger_data".GetStableHashCode();

        /// <summary>
        /// Gives FindLedger access to the manager's private dictionary of every known object.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> ObjectsById =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

        /// <summary>
        /// Registration and loading are tied to a specific RPC and object manager instance, so a
        /// new instance of either triggers them again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        private static ZDOMan _loadedFor;
        private static ZDO _ledger;
        /// <summary>
        /// The server's water amount for each bucket id.
        /// </summary>
        private static readonly Dictionary<long, float> Buckets = new Dictionary<long, float>();
        private static readonly List<Pending> Transfers = new List<Pending>();
        private static readonly List<Settled> Acks = new List<Settled>();
        /// <summary>
        /// The session that last sent a hello or begin for a bucket; Notify sends state only there.
        /// </summary>
        private static readonly Dictionary<long, long> Holders = new Dictionary<long, long>();
        /// <summary>
        /// Keyed by nonce and shared by transfers and acks.
        /// </summary>
        private static readonly Dictionary<long, float> LastSent = new Dictionary<long, float>();
        private static readonly Dictionary<long, float> MissingSince = new Dictionary<long, float>();
        private static bool _dirty;
        private static float _nextTick;

        /// <summary>
        /// An open transfer: Pour means bucket to area, and Amount is what is reserved from the
        /// bucket until the transfer settles.
        /// </summary>
        private sealed class Pending
        {
            public long Nonce;
            public long Bucket;
            public bool Pour;
            public float Amount;
            public ZDOID Area;
            public Vector3 Point;
        }

        // A settled transfer whose receipt must still be removed once the area has confirmed it.
        private sealed class Settled
        {
            public long Nonce;
            public ZDOID Area;
        }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Tick calls this on every pass; it does nothing unless the RPC instance is new.
        /// </summary>
        public static void EnsureRegistered()
        {
            var routed = ZRoutedRpc.instance;
            if (routed == null || ReferenceEquals(routed, _registeredOn)) return;
            _registeredOn = routed;
            routed.Register<long, float>(HelloRpc, RPC_Hello);
            routed.Register<long, int, ZDOID, Vector3>(BeginRpc, RPC_Begin);
            routed.Register<long, float, float, int>(StateRpc, Patches.WaterBucket.RPC_State);
        }

        public static void Tick()
        {
            EnsureRegistered();
            // Clients only register the RPCs; the rest needs a server with an object manager and a
            // world name.
            if (!IsServer || ZDOMan.instance == null || string.IsNullOrEmpty(ZNet.instance.GetWorldName())) return;
            EnsureLoaded();
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + TickInterval;

            // The predicates have side effects: a resolved transfer changes its bucket and adds an
            // ack, and that ack is checked in the same pass below.
            Transfers.RemoveAll(TryResolve);
            Acks.RemoveAll(TryCloseAck);
            if (_dirty) Save();
        }

        private static void EnsureLoaded()
        {
            if (ReferenceEquals(_loadedFor, ZDOMan.instance)) return;
            _loadedFor = ZDOMan.instance;
            Buckets.Clear();
            Transfers.Clear();
            Acks.Clear();
            Holders.Clear();
            LastSent.Clear();
            MissingSince.Clear();
            _ledger = FindLedger() ?? CreateLedger();
            // Claims the ledger for this session if nobody owns it.
            if (!_ledger.HasOwner()) _ledger.SetOwner(ZDOMan.GetSessionID());
            // A newly created ledger has no data, so all collections stay empty.
            Read(_ledger.GetByteArray(LedgerKey));
        }

        // Looks the ledger up among all known objects by its prefab hash.
        private static ZDO FindLedger()
        {
            var prefab = LedgerPrefab.GetStableHashCode();
            foreach (var zdo in ObjectsById(ZDOMan.instance).Values)
                if (zdo.GetPrefab() == prefab) return zdo;
            return null;
        }

        private static ZDO CreateLedger()
        {
            var zdo = ZDOMan.instance.CreateNewZDO(LedgerPosition, LedgerPrefab.GetStableHashCode());
            zdo.Persistent = true;
            zdo.SetPrefab(LedgerPrefab.GetStableHashCode());
            return zdo;
        }

        private static void Read(byte[] raw)
        {
            if (raw == null) return;
            var package = new ZPackage(Utils.Decompress(raw));
            var version = package.ReadInt();
            // With a version mismatch everything stays empty, and the next save writes the current
            // format over the old data.
            if (version != FormatVersion)
            {
                TerraformPlugin.Log.LogError($"[water] Bucket ledger version {version} is not supported; starting empty");
                return;
            }
            var buckets = package.ReadInt();
            // If a bucket id appears twice, the later value wins.
            for (var i = 0; i < buckets; i++) Buckets[package.ReadLong()] = package.ReadSingle();
            var transfers = package.ReadInt();
            for (var i = 0; i < transfers; i++)
                Transfers.Add(new Pending
                {
                    Nonce = package.ReadLong(),
                    Bucket = package.ReadLong(),
                    Pour = package.ReadBool(),
                    Amount = package.ReadSingle(),
                    Area = package.ReadZDOID(),
                    Point = package.ReadVector3(),
                });
            var acks = package.ReadInt();
            for (var i = 0; i < acks; i++) Acks.Add(new Settled { Nonce = package.ReadLong(), Area = package.ReadZDOID() });
        }

        private static void Save()
        {
            _dirty = false;
            var package = new ZPackage();
            package.Write(FormatVersion);
            package.Write(Buckets.Count);
            foreach (var bucket in Buckets) { package.Write(bucket.Key); package.Write(bucket.Value); }
            package.Write(Transfers.Count);
            foreach (var p in Transfers)
            {
                package.Write(p.Nonce);
                package.Write(p.Bucket);
                package.Write(p.Pour);
                package.Write(p.Amount);
                package.Write(p.Area);
                package.Write(p.Point);
            }
            package.Write(Acks.Count);
            foreach (var a in Acks) { package.Write(a.Nonce); package.Write(a.Area); }
            _ledger.Set(LedgerKey, Utils.Compress(package.GetArray()));
        }

        /// <summary>
        /// Sums the amounts of open transfers for the bucket that run in the same direction.
        /// </summary>
        private static float Reserved(long bucket, bool pour)
        {
            float total = 0;
            foreach (var pending in Transfers)
                if (pending.Bucket == bucket && pending.Pour == pour) total += pending.Amount;
            return total;
        }

        /// <summary>
        /// Only the first report of a bucket is taken; later reports change only the holder, so the
        /// server's amount stays authoritative.
        /// </summary>
        private static void RPC_Hello(long sender, long bucket, float clientAmount)
        {
            if (!IsServer) return;
            EnsureLoaded();
            Holders[bucket] = sender;
            if (!Buckets.ContainsKey(bucket))
            {
                // The first report of a bucket seeds it, clamped to the bucket's capacity.
                Buckets[bucket] = Mathf.Clamp(clientAmount, 0f, BucketWaterMath.Capacity);
                _dirty = true;
            }
            Notify(bucket, BucketOutcome.Synced);
        }

        private static void RPC_Begin(long sender, long bucket, int action, ZDOID area, Vector3 point)
        {
            if (!IsServer) return;
            EnsureLoaded();
            Holders[bucket] = sender;
            // Without a hello there is no amount for the bucket, so no transfer is opened.
            if (!Buckets.TryGetValue(bucket, out var has)) { Notify(bucket, BucketOutcome.Synced); return; }

            // The request always asks for everything available. With 6 held, Capacity 10 and a 3
            // fill pending, a fill gets 10 - 6 - 3 = 1. With a 2 pour pending, a pour gets 6 - 2 =
            // 4.
            var pour = action == (int)BucketAction.Pour || action == (int)BucketAction.NaturalPour;
            var amount = pour
                ? has - Reserved(bucket, true)
                : BucketWaterMath.Capacity - has - Reserved(bucket, false);
            // Anything at or below 0.001 is treated as nothing to move.
            if (amount <= 0.001f)
            {
                Notify(bucket, pour ? BucketOutcome.Empty : BucketOutcome.Full);
                return;
            }

            switch ((BucketAction)action)
            {
                // Natural pours and fills change the bucket right away, with no area, receipt or
                // transfer.
                case BucketAction.NaturalPour:
                    Change(bucket, -amount, BucketOutcome.Poured);
                    break;
                case BucketAction.NaturalFill:
                    Change(bucket, amount, BucketOutcome.Filled);
                    break;
                default:
                    // The bucket is not changed yet; the entry in Transfers reserves the amount so
                    // later requests cannot claim it again.
                    var transfer = new Pending { Nonce = WaterTransfers.NewNonce(), Bucket = bucket, Pour = pour, Amount = amount, Area = area, Point = point };
                    Transfers.Add(transfer);
                    _dirty = true;
                    Send(transfer);
                    break;
            }
        }

        private static void Change(long bucket, float delta, BucketOutcome outcome)
        {
            // The result is kept within 0 and Capacity.
            Buckets[bucket] = Mathf.Clamp(Buckets[bucket] + delta, 0f, BucketWaterMath.Capacity);
            _dirty = true;
            Notify(bucket, outcome);
        }

        private static void Send(Pending transfer)
        {
            // LastSent is set only when the send succeeds; without it, the next TryResolve sends
            // again.
            if (PlacedWater.SendTransfer(transfer.Area, transfer.Nonce, transfer.Pour, transfer.Point, transfer.Amount))
                LastSent[transfer.Nonce] = Time.time;
        }

        private static void SendAck(Settled ack)
        {
            if (PlacedWater.SendAck(ack.Area, ack.Nonce)) LastSent[ack.Nonce] = Time.time;
        }

        // Removes the transfer once the authoritative level is settled, freeing its bucket.
        private static bool TryResolve(Pending transfer)
        {
            var zdo = ZDOMan.instance.GetZDO(transfer.Area);
            if (zdo == null)
            {
                // Area not loaded: wait out the grace period before giving up on it.
                if (!MissingSince.TryGetValue(transfer.Nonce, out var since)) { MissingSince[transfer.Nonce] = Time.time; return false; }
                if (Time.time - since < MissingAreaGrace) return false;
                // Settled as moving nothing.
                Settle(transfer, 0f);
                return true;
            }
            // The area is loaded, so a later miss starts a new grace period.
            MissingSince.Remove(transfer.Nonce);

            if (WaterTransfers.TryGetReceipt(zdo, transfer.Nonce, out var moved))
            {
                Settle(transfer, moved);
                // The receipt must be removed too, or every settled transfer leaves one behind forever.
                var ack = new Settled { Nonce = transfer.Nonce, Area = transfer.Area };
                Acks.Add(ack);
                SendAck(ack);
                return true;
            }
            // No receipt yet: the transfer is sent again if it was never sent or 2 s have passed.
            if (!LastSent.TryGetValue(transfer.Nonce, out var sent) || Time.time - sent >= ResendInterval) Send(transfer);
            return false;
        }

        private static void Settle(Pending transfer, float moved)
        {
            MissingSince.Remove(transfer.Nonce);
            LastSent.Remove(transfer.Nonce);
            // The bucket changes by exactly what was moved; moving nothing reports its own outcome.
            var outcome = transfer.Pour
                ? (moved > 0f ? BucketOutcome.Poured : BucketOutcome.NowhereToSettle)
                : (moved > 0f ? BucketOutcome.Filled : BucketOutcome.NoWater);
            // With 6 held and 4 reserved for a pour that moved 2.5, the bucket goes to 3.5, and
            // the unused 1.5 is freed once the transfer leaves the list. A bucket missing from
            // Buckets is not changed and gets no notice.
            if (Buckets.ContainsKey(transfer.Bucket)) Change(transfer.Bucket, transfer.Pour ? -moved : moved, outcome);
            _dirty = true;
        }

        private static bool TryCloseAck(Settled ack)
        {
            var zdo = ZDOMan.instance.GetZDO(ack.Area);
            // A missing receipt counts as confirmation, so the ack is closed.
            if (zdo == null || !WaterTransfers.TryGetReceipt(zdo, ack.Nonce, out _))
            {
                // Gone with the area, or already removed by an earlier copy of this request.
                LastSent.Remove(ack.Nonce);
                _dirty = true;
                return true;
            }
            // The receipt is still there, so the ack is sent again every 2 s until it disappears.
            if (!LastSent.TryGetValue(ack.Nonce, out var sent) || Time.time - sent >= ResendInterval) SendAck(ack);
            return false;
        }

        private static void Notify(long bucket, BucketOutcome outcome)
        {
            // Nothing is sent unless the bucket has both a holder and a stored amount.
            if (!Holders.TryGetValue(bucket, out var holder) || !Buckets.TryGetValue(bucket, out var level)) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(holder, StateRpc, bucket, level, BucketWaterMath.Capacity, (int)outcome);
        }

        // Whether a routed call came from the server; on the server itself, from its own session.
        public static bool IsFromServer(long sender)
        {
            if (ZNet.instance == null) return false;
            // On the server, calls from its own session count as coming from the server.
            if (ZNet.instance.IsServer()) return sender == ZDOMan.GetSessionID();
            var server = ZNet.instance.GetServerPeer();
            return server != null && sender == server.m_uid;
        }
    }
}

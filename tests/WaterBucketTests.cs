using System.Linq;
using Terraform.Example;
using Terraform.Patches;
using Terraform.Water;
using UnityEngine;
using Xunit;

namespace Terraform.Tests
{
    public class WaterBucketTests
    {
        /// <summary>
        /// An id no loaded object has, standing for an area that never answers.
        /// </summary>
        private static readonly ZDOID Unloaded = new ZDOID(999, 1);

        private static Vector3 Ground(float x, float z) => new Vector3(x, ExampleWorld.GroundHeight(x, z), z);

        private static LiquidVolume MakeVolume(Vector3 at) => Object.Instantiate(
            ZNetScene.instance.GetPrefab(PlacedWater.PrefabName), at, Quaternion.identity).GetComponent<LiquidVolume>();

        private static void Begin(long bucket, BucketAction action, ZDOID area, Vector3 point) =>
            ZRoutedRpc.instance.InvokeRoutedRPC(BucketLedger.BeginRpc, bucket, (int)action, area, point);

        // Fill at the lake, pour into a dug crater, the placed water floats stones, keeps its level over a reload,
        // wets the player standing in it, and can be collected again.
        [Fact]
        public void BucketFillsAtTheLakePoursIntoACraterAndCollectsAgain()
        {
            using var test = new TestWorld();
            // Two hits make the crater; the bucket is then filled at the lake.
            test.Run("equip pickaxe", "aim 11 40 8", "attack", "wait 1", "attack", "wait 1",
                "equip bucket", "wait 3", "goto 50 30.5 0", "aim 56 29 0", "attack", "wait 1");
            Assert.Equal("Bucket: 100% full", test.World.Messages.Last());

            test.Run("goto 8 41 8", "wait 1", "aim 11.5 38.5 8", "attack2", "wait 3");
            Vector3 at = Object.FindObjectsByType<PlacedWater>(FindObjectsSortMode.None).Single().transform.position;
            float level = PlacedWater.GetLevel(at);
            // The placed water stands between 0.5 and 3 units above its object's position.
            Assert.InRange(level, at.y + 0.5f, at.y + 3f);
            Assert.Equal("Bucket: 0% full", test.World.Messages.Last());
            // The stone the dig dropped in the crater floats at the placed water's level.
            Assert.Equal(level, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Min(d => d.transform.position.y), 2);

            test.Run("save", "reload", "goto 11.5 39 8", "wait 1");
            Assert.Equal(level, PlacedWater.GetLevel(at), 2);
            Assert.Equal(level, test.World.Player.GetLiquidLevel(), 2);

            test.Run("goto 8 41 8", "wait 1", "aim 11.5 38.5 8", "attack", "wait 3");
            // Collecting lowers the level by more than 0.5.
            Assert.True(PlacedWater.GetLevel(at) < level - 0.5f);
            ItemDrop.ItemData bucket = test.World.Player.GetInventory().GetAllItems().Single(WaterBucket.IsBucket);
            Assert.True(WaterBucket.Fill(bucket) > 0.5f);
            Assert.EndsWith($"Water: {Mathf.RoundToInt(WaterBucket.Fill(bucket) * 100f)}%", bucket.GetTooltip());
        }

        // The ledger reserves what open transfers move, settles a transfer from its area's receipt and acks the receipt
        // away; an area that stays unloaded past the grace settles as moving nothing. Capacity follows the config.
        [Fact]
        public void LedgerReservesSettlesFromReceiptsAndGivesUpOnUnloadedAreas()
        {
            using var test = new TestWorld();
            // A capacity of 2 set through config is what the ledger reserves against.
            test.Run("config Water.BucketCapacity 2", "equip bucket", "wait 1");
            ItemDrop.ItemData bucket = test.World.Player.GetInventory().GetAllItems().Single(WaterBucket.IsBucket);
            long id = long.Parse(bucket.m_customData["Terraform.BucketId"]);
            Vector3 p = Ground(8f, 8f);
            // A natural fill needs no area, hence ZDOID.None.
            Begin(id, BucketAction.NaturalFill, ZDOID.None, p);
            Assert.Equal("Bucket: 100% full", test.World.Messages.Last());

            Begin(id, BucketAction.Pour, Unloaded, p);
            // The first pour reserved the whole fill, so the second finds the bucket empty.
            Begin(id, BucketAction.Pour, Unloaded, p);
            Assert.Equal("The bucket is empty.", test.World.Messages.Last());
            // At 4 s the unloaded area's transfer is still open; by 6 s the grace has passed and
            // it settles as moving nothing, so the bucket is full again.
            test.World.Wait(4f);
            Assert.Equal("The bucket is empty.", test.World.Messages.Last());
            test.World.Wait(2f);
            Assert.Equal("The water has nowhere to settle here.", test.World.Messages.Last());
            Assert.Equal(1f, WaterBucket.Fill(bucket));

            LiquidVolume volume = MakeVolume(p);
            ZDO area = volume.GetComponent<ZNetView>().GetZDO();
            Begin(id, BucketAction.Pour, area.m_uid, p);
            Assert.True(WaterTransfers.HasReceipts(area));
            Assert.Equal(8f, volume.m_depth.Sum(), 3);
            // Within half a second the receipt is acked away and the transfer settles.
            test.World.Wait(0.5f);
            Assert.False(WaterTransfers.HasReceipts(area));
            Assert.Equal("Bucket: 0% full", test.World.Messages.Last());
        }

        // The area's owner applies a transfer once per nonce, even after its receipt was acked away; a collect moves
        // no more than is there; the receipt log keeps the newest receipts.
        [Fact]
        public void TransfersApplyOncePerNonceAndTheReceiptLogKeepsTheNewest()
        {
            using var test = new TestWorld();
            Vector3 p = Ground(8f, 8f);
            LiquidVolume volume = MakeVolume(p);
            ZDO area = volume.GetComponent<ZNetView>().GetZDO();
            // A send to an area that is not loaded returns false.
            Assert.False(PlacedWater.SendTransfer(Unloaded, 1, true, p, 4f));
            Assert.False(PlacedWater.SendAck(Unloaded, 1));
            Assert.True(PlacedWater.SendTransfer(area.m_uid, 1, true, p, 4f));
            // A repeat of nonce 1 is ignored, so the depth stays at 4.
            PlacedWater.SendTransfer(area.m_uid, 1, true, p, 4f);
            Assert.Equal(4f, volume.m_depth.Sum(), 3);
            Assert.True(PlacedWater.SendAck(area.m_uid, 1));
            Assert.False(WaterTransfers.TryGetReceipt(area, 1, out _));
            // Even with its receipt acked away, nonce 1 is still not applied twice.
            PlacedWater.SendTransfer(area.m_uid, 1, true, p, 4f);
            Assert.Equal(4f, volume.m_depth.Sum(), 3);

            // A collect of 10 from 4 moves only 4 and leaves the volume empty.
            PlacedWater.SendTransfer(area.m_uid, 2, false, p, 10f);
            Assert.True(WaterTransfers.TryGetReceipt(area, 2, out float moved));
            Assert.Equal(4f, moved, 3);
            Assert.Equal(0f, volume.m_depth.Sum(), 3);

            // Nonces 3..258 add 256 receipts; nonce 2 is dropped while 3 and 258 stay, so the log
            // holds the newest 256.
            for (long nonce = 3; nonce < 3 + 256; nonce++) WaterTransfers.AddReceipt(area, nonce, 1f);
            Assert.False(WaterTransfers.TryGetReceipt(area, 2, out _));
            Assert.True(WaterTransfers.TryGetReceipt(area, 3, out _));
            Assert.True(WaterTransfers.TryGetReceipt(area, 258, out _));
        }

        // Pour goes into the placed volume covering the target, else into natural water, else nowhere on dry ground;
        // collect takes from placed water that holds some, else from natural water.
        [Fact]
        public void PlansChoosePlacedNaturalOrNowhere()
        {
            using var test = new TestWorld();
            Vector3 p = Ground(8f, 8f);
            ZDOID area = MakeVolume(p).GetComponent<ZNetView>().GetZDO().m_uid;
            Assert.True(PlacedWater.TryPlanPour(p, out BucketAction action, out ZDOID planned));
            Assert.Equal((BucketAction.Pour, area), (action, planned));
            // An empty placed volume offers nothing to collect, and there is no natural water
            // here.
            Assert.False(PlacedWater.TryPlanCollect(p, out _, out _));
            PlacedWater.SendTransfer(area, 1, true, p, 4f);
            Assert.True(PlacedWater.TryPlanCollect(p, out action, out planned));
            Assert.Equal((BucketAction.Collect, area), (action, planned));

            // A point in the example world's lake.
            Vector3 lake = new Vector3(64f, 25f, 0f);
            Assert.True(PlacedWater.TryPlanPour(lake, out action, out planned));
            Assert.Equal((BucketAction.NaturalPour, ZDOID.None), (action, planned));
            Assert.True(PlacedWater.TryPlanCollect(lake, out action, out _));
            Assert.Equal(BucketAction.NaturalFill, action);

            Vector3 dry = Ground(20f, 20f);
            Assert.False(PlacedWater.TryPlanPour(dry, out _, out _));
            Assert.False(PlacedWater.TryPlanCollect(dry, out _, out _));
            // Planning never creates placed water; only the volume made above exists.
            Assert.Single(Object.FindObjectsByType<PlacedWater>(FindObjectsSortMode.None));
        }

        // The bucket's amount and capacity come from its custom data: unreadable, NaN and infinite values fall back,
        // negatives count as empty, and the fill is clamped to full.
        [Fact]
        public void BucketAmountsParseWithFallbacks()
        {
            var item = new ItemDrop.ItemData();
            Assert.Equal(0f, WaterBucket.Fill(item));
            item.m_customData["Terraform.WaterAmount"] = "4";
            // Without a capacity entry the default BucketWaterMath.Capacity divides the amount.
            Assert.Equal(4f / BucketWaterMath.Capacity, WaterBucket.Fill(item), 4);
            item.m_customData["Terraform.WaterCapacity"] = "8";
            // 4 / 8 = 0.5.
            Assert.Equal(0.5f, WaterBucket.Fill(item), 4);
            item.m_customData["Terraform.WaterAmount"] = "20";
            // 20 of 8 clamps to full.
            Assert.Equal(1f, WaterBucket.Fill(item));
            foreach (string bad in new[] { "x", "NaN", "Infinity", "-3" })
            {
                item.m_customData["Terraform.WaterAmount"] = bad;
                Assert.False(WaterBucket.HasWater(item));
            }
            item.m_customData["Terraform.WaterAmount"] = "4";
            // A zero capacity gives an empty fill instead of a division by zero.
            item.m_customData["Terraform.WaterCapacity"] = "0";
            Assert.Equal(0f, WaterBucket.Fill(item));
        }
    }
}

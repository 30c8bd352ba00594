/*
 * Handles the water bucket item. It configures the bucket prefab once, then replaces the local
 * player's attacks with fill and pour actions that the server decides. Per-bucket state (water
 * amount, capacity and a nonzero id) lives in the item's custom data as invariant-culture strings.
 * A client only acts with a bucket whose id the server has confirmed. SyncPeriodically sends
 * hellos for unconfirmed ids, and RPC_State writes the server's amount and capacity, confirms the
 * id and reports the outcome. The icon variant and a bool on the player's ZDO reflect the water so
 * inventories and other clients can show it. The Harmony patches at the end raise floating and
 * character liquid levels to the placed water level.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Terraform.Assets;
using Terraform.Configs;
using Terraform.Water;
using UnityEngine;

namespace Terraform.Patches
{
    /// <summary>
    /// Adapts the bucket item prefab instead of inventing another model/inventory object.
    /// The same physical item keeps vanilla equipment, display and inventory
    /// semantics while Terraform owns its two actions: fill from water,
    /// then pour at an aimed spot.
    /// </summary>
    internal static class WaterBucket
    {
        /// <summary>
        /// Compared with the drop prefab's name in IsBucket and with the prefab name in Configure.
        /// </summary>
        public const string ItemName = "tfm_water_bucket";

        /// <summary>
        /// Reads the Humanoid field m_rightItem by name; that is the item HandleAttack and
        /// PublishHeldWater treat as the held bucket.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");

        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Animation =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

        /// <summary>
        /// Inventory.Changed is called by reflection, with the arguments true and false, after item
        /// data is rewritten.
        /// </summary>
        private static readonly MethodInfo InventoryChanged =
            AccessTools.Method(typeof(Inventory), "Changed");

        /// <summary>
        /// Custom-data key for the water amount; its value is written by WriteNumber and read back
        /// by ReadNumber.
        /// </summary>
        private const string AmountKey = "Terraform.WaterAmount";
        private const float EquipDuration = 0.2f;
        /// <summary>
        /// Compared squared against the distance from the eye, so 8 becomes 64.
        /// </summary>
        private const float Reach = 8f;
        private const float AimDistance = 50f;
        private const string CapacityKey = "Terraform.WaterCapacity";
        private const string IdKey = "Terraform.BucketId";
        private const float SyncInterval = 0.5f; // wait between polls of the local buckets
        private const float HelloInterval = 2f;  // an unanswered hello is resent after this

        /// <summary>
        /// Bucket ids the server has answered in the current session; cleared when the session id
        /// changes.
        /// </summary>
        private static readonly HashSet<long> Confirmed = new HashSet<long>();
        /// <summary>
        /// Time of the last hello for each id, used to resend hellos every HelloInterval.
        /// </summary>
        private static readonly Dictionary<long, float> LastHello = new Dictionary<long, float>();
        /// <summary>
        /// Last aimed point for each id, kept so ShowTransfer can place effects once the server
        /// replies.
        /// </summary>
        private static readonly Dictionary<long, Vector3> LastTarget = new Dictionary<long, Vector3>();
        private static readonly int HeldWaterHash = "Terraform.HeldBucketWater".GetStableHashCode();

        /// <summary>
        /// The session id seen last; _nextUse spaces attack handling and _nextSync spaces polling.
        /// </summary>
        private static long _session;
        private static float _nextUse;
        private static float _nextSync;

        private const string EmptyIconName = "bucketEmptySprite";
        private const string WaterSurfaceName = "WaterSurface";
        /// <summary>
        /// After AddEmptyIcon, icon 1 is the original full-bucket icon.
        /// </summary>
        private const int FullVariant = 1;

        /// <summary>
        /// Set only when the empty sprite loaded, and without it every bucket stays on variant 0.
        /// </summary>
        private static bool _hasEmptyIcon;

        public static bool IsBucket(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab != null && item.m_dropPrefab.name == ItemName;
        }

        public static bool HasWater(ItemDrop.ItemData item)
        {
            // Amounts at or below 0.001 count as empty, so a small leftover does not show the
            // bucket as full.
            return Amount(item) > 0.001f;
        }

        /// <summary>Whether the player's held bucket has water, read from the player's synced state object.</summary>
        public static bool HeldBucketHasWater(ZDO zdo)
        {
            // Returns false when the player's ZDO has never had the value set.
            return zdo.GetBool(HeldWaterHash, false);
        }

        // Turns the bucket prefab into a single, non-wearing tool with an empty/full icon pair,
        // the hanging hold and the water surface visual.
        public static void Configure(GameObject prefab)
        {
            if (prefab.name != ItemName)
            {
                return;
            }

            // CustomItems only passes prefabs whose ItemDrop has shared data, so this chain does
            // not hit null.
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            shared.m_maxStackSize = 1;
            shared.m_useDurability = false;
            shared.m_equipDuration = EquipDuration;
            AddEmptyIcon(shared);
            AddHangingHold(prefab);
            AddWaterVisual(prefab);

            shared.m_name = "Water bucket";
            shared.m_description = "Primary attack fills the bucket from water. Secondary attack pours it out; the water falls to the ground below the spot you aim at.";
        }

        /// <summary>
        /// Puts the empty icon first so variant 0 shows an empty bucket and
        /// variant 1 the original, full one.
        /// </summary>
        private static void AddEmptyIcon(ItemDrop.ItemData.SharedData shared)
        {
            // With no icons there is nothing to pair, so _hasEmptyIcon stays false.
            if (shared.m_icons == null || shared.m_icons.Length == 0)
            {
                return;
            }

            Sprite empty = TerraformBundle.Load<Sprite>(EmptyIconName);
            if (empty == null)
            {
                return;
            }

            // The array becomes the empty sprite followed by the first original icon, and any
            // later original icons are dropped.
            shared.m_icons = new[] { empty, shared.m_icons[0] };
            _hasEmptyIcon = true;
        }

        /// <summary>
        /// Binds the water surface renderer under the attach child to a visual that
        /// shows it only while the bucket holds water.
        /// </summary>
        private static void AddWaterVisual(GameObject prefab)
        {
            Transform attach = prefab.transform.Find("attach");
            // The existing-component check stops a second call from adding a second visual to the
            // same prefab.
            if (attach == null || attach.GetComponent<BucketWaterVisual>() != null)
            {
                return;
            }

            // The search is recursive and includes inactive children.
            Transform surface = FindChild(attach, WaterSurfaceName);
            Renderer water = surface != null ? surface.GetComponent<Renderer>() : null;
            if (water == null)
            {
                TerraformPlugin.Log.LogError($"[items] {prefab.name} has no '{WaterSurfaceName}' renderer under 'attach'; water visual skipped");
                return;
            }

            attach.gameObject.AddComponent<BucketWaterVisual>().Water = water;
        }

        private static Transform FindChild(Transform root, string name)
        {
            foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
            {
                if (transform.name == name)
                {
                    return transform;
                }
            }

            return null;
        }

        private static bool ApplyVariant(ItemDrop.ItemData item)
        {
            // For example, a bucket with water and a loaded empty icon wants variant 1; any other
            // case wants 0.
            int wanted = (_hasEmptyIcon && HasWater(item)) ? FullVariant : 0;
            // Returns whether the variant changed, so callers can fire one inventory change for a
            // whole batch.
            if (item.m_variant == wanted)
            {
                return false;
            }

            item.m_variant = wanted;
            return true;
        }

        /// <summary>
        /// Mirrors the held bucket's water state onto the player's state object so other
        /// clients can show the water of the equipped bucket.
        /// </summary>
        private static void PublishHeldWater(Player player)
        {
            ItemDrop.ItemData held = RightItem(player);
            var view = player.GetComponent<ZNetView>();
            // While the right hand holds no bucket, the ZDO value stays as last written.
            if (!IsBucket(held) || view == null || !view.IsValid())
            {
                return;
            }

            view.GetZDO().Set(HeldWaterHash, HasWater(held));
        }

        private static void AddHangingHold(GameObject prefab)
        {
            Transform attach = prefab.transform.Find("attach");
            if (attach == null || attach.GetComponent<BucketHangingHold>() != null)
            {
                return;
            }

            if (!TryGetModelBounds(attach, out Bounds bounds))
            {
                TerraformPlugin.Log.LogError($"[items] {prefab.name} has no mesh under 'attach'; hanging hold skipped");
                return;
            }

            // The top centre of the combined bounds, in the attach transform's frame;
            // BucketHangingHold places this point just below the hand.
            Vector3 rim = new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
            attach.gameObject.AddComponent<BucketHangingHold>().Rim = rim;
        }

        // Each mesh's bound corners are re-expressed in the root's local frame.
        private static bool TryGetModelBounds(Transform root, out Bounds bounds)
        {
            bounds = default;
            bool any = false;
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }

                // Maps points from the mesh's local frame into the root's local frame.
                Matrix4x4 toModel = root.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                Bounds meshBounds = filter.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Each bit of the corner index picks a sign for one axis; for example, corner
                    // 5 (binary 101) gives (+1, -1, +1).
                    Vector3 sign = new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
                    Vector3 point = toModel.MultiplyPoint3x4(meshBounds.center + Vector3.Scale(meshBounds.extents, sign));
                    if (any)
                    {
                        bounds.Encapsulate(point);
                    }
                    else
                    {
                        // The first corner seeds a zero-size box, so the default bounds at the
                        // origin are not included.
                        bounds = new Bounds(point, Vector3.zero);
                    }
                    any = true;
                }
            }

            // False when no child has a mesh, in which case bounds stays default.
            return any;
        }

        private static float Amount(ItemDrop.ItemData item)
        {
            return ReadNumber(item, AmountKey, 0f);
        }

        /// <summary>Fraction of capacity, for the read-only status surfaces.</summary>
        public static float Fill(ItemDrop.ItemData item)
        {
            // An unset capacity falls back to BucketWaterMath.Capacity. For example, amount 5 with
            // capacity 10 gives 0.5, amount 12 clamps to 1, and capacity 0 gives 0.
            float capacity = ReadNumber(item, CapacityKey, BucketWaterMath.Capacity);
            return capacity <= 0f ? 0f : Mathf.Clamp01(Amount(item) / capacity);
        }

        private static float ReadNumber(ItemDrop.ItemData item, string key, float fallback)
        {
            // A missing key, unparseable text, NaN or infinity gives the fallback; a negative
            // stored value reads as 0, and the fallback itself is not clamped.
            return item.m_customData.TryGetValue(key, out string text)
                && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                && !float.IsNaN(value) && !float.IsInfinity(value)
                ? Mathf.Max(0f, value)
                : fallback;
        }

        private static void WriteNumber(ItemDrop.ItemData item, string key, float value)
        {
            // The R format makes the text parse back to the same float, and the invariant culture
            // keeps the decimal point the same in every locale.
            item.m_customData[key] = value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Consumes only the local player's held bucket. The caller gets true even when the
        /// action is rejected so the item cannot instead discharge vanilla damage/effects.
        /// </summary>
        public static bool HandleAttack(Humanoid humanoid, bool pour)
        {
            // Returning false lets vanilla StartAttack run for other humanoids and for non-bucket
            // items.
            if (humanoid != Player.m_localPlayer || !IsBucket(RightItem(humanoid)))
            {
                return false;
            }

            Player player = Player.m_localPlayer;
            if (Time.time < _nextUse)
            {
                // Attacks during the cooldown are swallowed without a message.
                return true;
            }

            // The cooldown is set before the state checks, so a rejected attempt also starts the
            // 0.5 second wait.
            _nextUse = Time.time + 0.5f;
            if (player.IsDead() || player.InDodge() || player.InAttack() || player.IsTeleporting() || player.IsKnockedBack() || player.IsStaggering() || player.InMinorAction())
            {
                return true;
            }

            if (!Network.ServerSync.ServerRunsTerraform)
            {
                Tell(player, "Water buckets need Terraform on the server.");
                return true;
            }

            ItemDrop.ItemData item = RightItem(player);
            // Gives the bucket an id the first time it is used, if it has none yet.
            long id = EnsureId(item);
            if (!Confirmed.Contains(id))
            {
                // An unconfirmed bucket only greets the server; the action is dropped and must be
                // tried again after the reply.
                SendHello(item, id);
                Tell(player, "The bucket is syncing with the server.");
                return true;
            }

            // Pouring needs more than 0.001 water, the same threshold HasWater uses; filling needs
            // a fill fraction below 1.
            bool canAct = pour ? Amount(item) > 0.001f : Fill(item) < 1f;
            if (!canAct)
            {
                Tell(player, pour ? "The bucket is empty." : "The bucket is full.");
                return true;
            }

            if (!TryTarget(player, pour, out Vector3 target))
            {
                Tell(player, pour ? "Aim at nearby ground to pour." : "Aim at nearby water to fill the bucket.");
                return true;
            }

            // A fill changes owned water level, so private/no-build state gates both directions.
            if (!PrivateArea.CheckAccess(target, 0f, true) || Location.IsInsideNoBuildLocation(target))
            {
                Tell(player, "You cannot move water in this area.");
                return true;
            }

            // The plan is made locally, and its action and area id travel in the request together
            // with the target point.
            if (!(pour
                ? PlacedWater.TryPlanPour(target, out BucketAction action, out ZDOID area)
                : PlacedWater.TryPlanCollect(target, out action, out area)))
            {
                Tell(player, pour ? "The water has nowhere to settle here." : "No water is available here.");
                return true;
            }

            // The target is stored so ShowTransfer can play effects there once RPC_State arrives.
            LastTarget[id] = target;
            // The amount is not changed here; the new amount arrives later through RPC_State.
            ZRoutedRpc.instance.InvokeRoutedRPC(BucketLedger.BeginRpc, id, (int)action, area, target);
            return true;
        }

        /// <summary>
        /// Polled from the update loop: resets confirmations on a new session, refreshes the
        /// bucket visuals and greets the server for every unconfirmed bucket in the inventory.
        /// </summary>
        public static void SyncPeriodically()
        {
            if (Time.time < _nextSync)
            {
                return;
            }

            // The next poll is scheduled before the null checks, so even an early return waits a
            // full interval.
            _nextSync = Time.time + SyncInterval;
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                return;
            }

            // A new session id clears confirmations and hello times, so every bucket greets the
            // server again.
            long session = ZDOMan.GetSessionID();
            if (session != _session)
            {
                _session = session;
                Confirmed.Clear();
                LastHello.Clear();
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Visuals are refreshed even when the server lacks Terraform, so icons keep matching
            // the stored amounts.
            RefreshVisuals(player);
            if (!Network.ServerSync.ServerRunsTerraform)
            {
                return;
            }

            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (!IsBucket(item))
                {
                    continue;
                }

                long id = EnsureId(item);
                if (Confirmed.Contains(id))
                {
                    continue;
                }

                // The first hello for an id goes out at once, and later ones every 2 seconds until
                // the server confirms the id.
                if (!LastHello.TryGetValue(id, out float last) || Time.time - last >= HelloInterval)
                {
                    SendHello(item, id);
                }
            }
        }

        private static void RefreshVisuals(Player player)
        {
            bool changed = false;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (IsBucket(item))
                {
                    changed |= ApplyVariant(item);
                }
            }

            if (changed)
            {
                InventoryChanged.Invoke(player.GetInventory(), new object[] { true, false });
            }

            PublishHeldWater(player);
        }

        private static long EnsureId(ItemDrop.ItemData item)
        {
            // A stored id of 0 or text that cannot be parsed counts as no id.
            if (item.m_customData.TryGetValue(IdKey, out string text)
                && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)
                && id != 0)
            {
                return id;
            }

            // Retries until the nonce is nonzero, because 0 means the bucket has no id.
            do
            {
                id = WaterTransfers.NewNonce();
            }
            while (id == 0);

            // Stored in the item's custom data, so the id travels with the item.
            item.m_customData[IdKey] = id.ToString(CultureInfo.InvariantCulture);
            return id;
        }

        private static void SendHello(ItemDrop.ItemData item, long id)
        {
            // The time is recorded before sending, and SyncPeriodically uses it to space resends.
            LastHello[id] = Time.time;
            // The hello carries the amount stored on the client.
            ZRoutedRpc.instance.InvokeRoutedRPC(BucketLedger.HelloRpc, id, Amount(item));
        }

        private static ItemDrop.ItemData FindBucket(Player player, long id)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                // Only reads ids; unlike EnsureId, it never assigns one.
                if (IsBucket(item)
                    && item.m_customData.TryGetValue(IdKey, out string text)
                    && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)
                    && value == id)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// The server's authoritative state of one bucket, with the outcome of the last request.
        /// </summary>
        public static void RPC_State(long sender, long id, float amount, float capacity, int outcome)
        {
            // State from any sender other than the server is ignored.
            if (!BucketLedger.IsFromServer(sender))
            {
                return;
            }

            Player player = Player.m_localPlayer;
            ItemDrop.ItemData item = player != null ? FindBucket(player, id) : null;
            if (item == null)
            {
                // If the bucket is no longer in the local inventory, the reply is dropped and the
                // id stays unconfirmed.
                return;
            }

            // Any state reply confirms the id, whatever its outcome.
            Confirmed.Add(id);
            // The server's amount and capacity overwrite the local values.
            WriteNumber(item, AmountKey, amount);
            WriteNumber(item, CapacityKey, capacity);
            ApplyVariant(item);
            // Fired even when the variant did not change, because the tooltip's fill value may
            // have changed.
            InventoryChanged.Invoke(player.GetInventory(), new object[] { true, false });
            PublishHeldWater(player);

            // Outcomes not listed here show no message.
            switch ((BucketOutcome)outcome)
            {
                case BucketOutcome.Empty:
                    Tell(player, "The bucket is empty.");
                    break;
                case BucketOutcome.Full:
                    Tell(player, "The bucket is full.");
                    break;
                case BucketOutcome.NowhereToSettle:
                    Tell(player, "The water has nowhere to settle here.");
                    break;
                case BucketOutcome.NoWater:
                    Tell(player, "No water is available here.");
                    break;
                case BucketOutcome.Poured:
                case BucketOutcome.Filled:
                    // Fill is computed from the capacity just written, so the message shows the
                    // server's value.
                    ShowTransfer(player, id, (BucketOutcome)outcome == BucketOutcome.Poured, Fill(item));
                    break;
            }
        }

        private static void ShowTransfer(Player player, long id, bool poured, float fill)
        {
            if (LastTarget.TryGetValue(id, out Vector3 target))
            {
                // Raises the effect point to the water surface; for example, a target at y 10
                // under a level of 12 plays at 12.
                target.y = Mathf.Max(target.y, PlacedWater.GetCombinedLevel(target));
                PlayEffect("fx_float_hitwater", target);
                if (poured)
                {
                    PlayEffect("sfx_land_water", target);
                }
            }

            // Plays the interact animation through the character's synced animator.
            Animation(player).SetTrigger("interact");
            // For example, a fill of 0.456 shows 46% full.
            Tell(player, $"Bucket: {Mathf.RoundToInt(fill * 100f)}% full");
        }

        private static void Tell(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
        }

        private static void PlayEffect(string prefabName, Vector3 point)
        {
            // An effect prefab that is not found is skipped without a message.
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab != null)
            {
                UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity);
            }
        }

        /// <summary>
        /// Pour: the ground straight below the aimed surface within reach. Fill: the first
        /// point along the aim ray, within reach, that lies at or below a water surface.
        /// </summary>
        private static bool TryTarget(Player player, bool pour, out Vector3 point)
        {
            point = default;
            if (GameCamera.instance == null)
            {
                return false;
            }

            Transform camera = GameCamera.instance.transform;
            var ray = new Ray(camera.position, camera.forward);
            // The aim ray starts at the camera, reaches 50 units, hits only PlacedWater.GroundMask
            // and ignores triggers.
            bool hitAny = Physics.Raycast(ray, out RaycastHit hit, AimDistance, PlacedWater.GroundMask, QueryTriggerInteraction.Ignore);
            Vector3 eye = player.GetEyePoint();
            // Reach is measured from the player's eye, not from the camera.
            bool inReach = hitAny && (hit.point - eye).sqrMagnitude <= Reach * Reach;

            if (pour)
            {
                // The drop ray starts 0.05 off the hit surface along its normal and looks 24 units
                // straight down, so the target is the ground below the aimed point.
                if (!inReach || !Physics.Raycast(hit.point + hit.normal * 0.05f, Vector3.down, out RaycastHit landing, 24f, PlacedWater.GroundMask, QueryTriggerInteraction.Ignore))
                {
                    return false;
                }

                point = landing.point;
                if (ModConfig.DebugMode?.Value ?? false)
                {
                    TerraformPlugin.Log.LogInfo($"[water-target] surface={hit.collider.name} aim={hit.point:F3} landing={point:F3}");
                }

                return true;
            }

            // Filling walks the ray in 0.1 steps, up to the hit distance or, if nothing was hit,
            // 50 units.
            float length = hitAny ? hit.distance : AimDistance;
            for (float distance = 0f; distance <= length; distance += 0.1f)
            {
                Vector3 sample = ray.GetPoint(distance);
                // An out-of-reach sample is skipped instead of ending the walk, because the ray
                // starts at the camera and later samples can still be within reach.
                if ((sample - eye).sqrMagnitude > Reach * Reach)
                {
                    continue;
                }

                float level = PlacedWater.GetCombinedLevel(sample);
                // Levels at or below -10000 count as no water there.
                if (level > -10000f && sample.y <= level)
                {
                    point = sample;
                    return true;
                }
            }

            if (!inReach)
            {
                return false;
            }

            // If no sample was in water, the hit point is nudged 0.0002 off the surface and tested
            // once against the water level.
            point = hit.point + hit.normal * 0.0002f;
            float surface = PlacedWater.GetCombinedLevel(point);
            return surface > -10000f && point.y <= surface;
        }
    }

    /// <summary>
    /// Shows the bucket's fill level in its tooltip.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(int) })]
    internal static class WaterBucketTooltipPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
        {
            if (WaterBucket.IsBucket(__instance))
            {
                // Appends a line such as Water: 50% to the vanilla tooltip.
                __result += $"\nWater: {Mathf.RoundToInt(WaterBucket.Fill(__instance) * 100f)}%";
            }
        }
    }

    [HarmonyPatch(typeof(Floating), "GetWaterLevel")]
    internal static class PlacedWaterFloatLevelPatch
    {
        private static void Postfix(Vector3 p, ref float __result)
        {
            // Max, never cap: a higher placed level may submerge where the ocean level
            // would not.
            __result = Mathf.Max(__result, PlacedWater.GetLevel(p));
        }
    }

    [HarmonyPatch(typeof(Floating), "GetLiquidLevel")]
    internal static class PlacedWaterLiquidLevelPatch
    {
        private static void Postfix(Vector3 p, LiquidType type, ref float __result)
        {
            // Only the Water and All liquid queries take the placed level; other liquid types keep
            // the vanilla result.
            if (type == LiquidType.All || type == LiquidType.Water)
            {
                __result = Mathf.Max(__result, PlacedWater.GetLevel(p));
            }
        }
    }

    [HarmonyPatch(typeof(Floating), "IsUnderWater")]
    internal static class PlacedWaterUnderwaterPatch
    {
        private static void Postfix(Vector3 p, ref bool __result)
        {
            // A point also counts as underwater when the placed water level is above it.
            __result = __result || PlacedWater.GetLevel(p) > p.y;
        }
    }

    [HarmonyPatch(typeof(Character), "SetLiquidLevel")]
    internal static class PlacedWaterCharacterPatch
    {
        private static void Prefix(Character __instance, LiquidType type, ref float level)
        {
            if (type == LiquidType.Water)
            {
                // Raises the level before the original method stores it, so the character reacts
                // to placed water as it does to the ocean.
                level = Mathf.Max(level, PlacedWater.GetLevel(__instance));
            }
        }
    }

    [HarmonyPatch(typeof(Floating), "SetLiquidLevel")]
    internal static class PlacedWaterFloatingPatch
    {
        private static void Prefix(Floating __instance, LiquidType type, ref float level)
        {
            if (type == LiquidType.Water)
            {
                // Same as the Character patch, applied to floating objects.
                level = Mathf.Max(level, PlacedWater.GetLevel(__instance));
            }
        }
    }
}

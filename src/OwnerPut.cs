using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SmartContainers
{
    // Puts items into a container owned by another peer by sending them to
    // that owner over an SC RPC. Without the SC_OwnerPut flag on the owner's
    // character, the caller keeps the vanilla route.
    internal static class OwnerPut
    {
        /// <summary>
        /// Seconds a put may wait for SC_PutResp before Tick restores the item to the bag.
        /// </summary>
        private const float PutTimeout = 2f;
        /// <summary>
        /// Seconds a restored entry is kept after the restore, so that a late OK can still take the
        /// restored copy back out.
        /// </summary>
        private const float LateOkTtl = 5f;
        /// <summary>
        /// Upper bound on cached owner replies. When full, the entry with the oldest time is
        /// evicted, so a request id that comes back after its eviction is processed again.
        /// </summary>
        private const int MaxSeen = 128;
        /// <summary>
        /// Unload moves one slot at a time; PumpUnload starts no new unload put while this many are
        /// unanswered.
        /// </summary>
        private const int MaxUnloadInFlight = 1;
        private const int PeerFlagValue = 1;

        // Item data version used on the wire for SC_Put.
        private const Version.Item WireItemVersion = (Version.Item)109;

        // Flag on the local player's character ZDO announcing SC_OwnerPut
        // support to other peers.
        private static readonly int PeerFlagHash = "SC_OwnerPut".GetStableHashCode();

        public const string RpcPut = "SC_Put";
        public const string RpcPutResp = "SC_PutResp";
        /// <summary>
        /// Leads both messages. A put with another protocol value is answered with bad-item, and a
        /// reply with another value is ignored, so that pending entry ends through Tick.
        /// </summary>
        public const int Protocol = 1;

        // Reply codes sent back in SC_PutResp.
        public const byte ReasonOk = 0;
        public const byte ReasonNotOwner = 1;
        public const byte ReasonFull = 2;
        public const byte ReasonNoAccess = 3;
        public const byte ReasonBadItem = 4;
        public const byte ReasonBusy = 5;

        // In-flight remote puts, keyed by request id. Each holds a clone of an
        // item that was already removed from the source inventory.
        private static readonly Dictionary<string, PendingPut> pendingById =
            new Dictionary<string, PendingPut>();

        // Owner-side dedupe of SC_Put by request id -> cached reply, bounded
        // by MaxSeen.
        private static readonly Dictionary<string, CachedReply> seenIds =
            new Dictionary<string, CachedReply>();

        // Unload drains the bag one slot at a time with at most one SC_Put in
        // flight.
        private static readonly Queue<UnloadJob> unloadQueue =
            new Queue<UnloadJob>();
        private static int unloadInFlight;

        // An item and its notice batch to put into a fixed container.
        internal struct FixedPut
        {
            public ItemDrop.ItemData Item;
            public int Batch;
        }

        /// <summary>
        /// Fixed-target jobs go through the same queue as unload jobs. Null items are skipped, and
        /// each job that cannot start settles its batch as not moved.
        /// </summary>
        internal static void EnqueueFixedPuts(Container target, Inventory inventory,
            IList<FixedPut> puts, bool fromUnload)
        {
            if (target == null || inventory == null || puts == null || puts.Count == 0)
            {
                return;
            }
            for (int i = 0; i < puts.Count; i++)
            {
                if (puts[i].Item != null)
                {
                    unloadQueue.Enqueue(new UnloadJob
                    {
                        inventory = inventory,
                        item = puts[i].Item,
                        fixedTarget = target,
                        batch = puts[i].Batch,
                        fromUnload = fromUnload
                    });
                }
            }
            PumpUnload();
        }

        // --- init ---------------------------------------------------------
        // Registers the SC RPCs on a container's view.
        public static void Register(Container container)
        {
            // Views that are not valid get no handlers.
            if (container?.m_nview == null || !container.m_nview.IsValid())
            {
                return;
            }
            ZNetView nv = container.m_nview;
            try
            {
                // The handlers capture the container, so replies and cache lookups are tied to the
                // view they arrived on.
                nv.Register<ZPackage>(RpcPut,
                    (sender, pkg) => RPC_SC_Put(container, sender, pkg));
                nv.Register<ZPackage>(RpcPutResp,
                    (sender, pkg) => RPC_SC_PutResp(container, sender, pkg));
            }
            catch (ArgumentException)
            {
                // Name already registered on this view.
            }
        }

        // --- helpers ------------------------------------------------------
        public static long GetOwnerId(Container container)
        {
            if (container?.m_nview == null || !container.m_nview.IsValid())
            {
                return 0L;
            }
            // 0 means "no owner", and every caller treats it as "no remote route".
            return container.m_nview.GetZDO()?.GetOwner() ?? 0L;
        }

        // Author side of peer-flag discovery: marks the local player's
        // character ZDO with the flag once.
        public static void PublishFlag()
        {
            Player local = Player.m_localPlayer;
            if (local?.m_nview == null || !local.m_nview.IsValid() ||
                !local.m_nview.IsOwner())
            {
                return;
            }
            ZDO zdo = local.m_nview.GetZDO();
            // Tick calls this on every run, so the early return limits it to a single write per
            // character ZDO.
            if (zdo == null || zdo.GetInt(PeerFlagHash, 0) == PeerFlagValue)
            {
                return;
            }
            zdo.Set(PeerFlagHash, PeerFlagValue);
        }

        // Requester side: has the connected owner announced SC_OwnerPut? False
        // (no owner, owner not connected, flag absent) keeps the caller on the
        // vanilla route.
        public static bool PeerHasFlag(Container container)
        {
            long ownerUid = GetOwnerId(container);
            if (ownerUid == 0L || ZNet.instance == null || ZDOMan.instance == null)
            {
                return false;
            }
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                ZDOID characterId = info.m_characterID;
                // The owner is matched by the user id inside the character ZDOID. The first
                // matching player decides the result.
                if (characterId.IsNone() || characterId.UserID != ownerUid)
                {
                    continue;
                }
                ZDO characterZdo = ZDOMan.instance.GetZDO(info.m_characterID);
                return characterZdo != null && characterZdo.GetInt(PeerFlagHash, 0) == PeerFlagValue;
            }
            return false;
        }

        // --- requester: put-through ---------------------------------------
        // Attempts the SC remote put; false = caller must use vanilla. The item
        // is removed from the source inventory and restored on a NACK or
        // timeout.
        public static bool BeginRemotePut(Container target, ItemDrop.ItemData item,
            Inventory fromInventory, bool fromUnload = false, int noticeBatch = 0)
        {
            // With a workaround setting that does not use RPC, the caller always stays on the
            // vanilla route.
            if (!Mod.concurrencyWorkaround.Value.UsesRpc())
            {
                return false;
            }
            if (target == null || item == null || fromInventory == null)
            {
                return false;
            }
            // No owner / not a networked container: nothing to put through.
            if (target.m_nview == null || !target.m_nview.IsValid() ||
                GetOwnerId(target) == 0L)
            {
                return false;
            }
            // The item must still be in the bag, because it is removed from there below.
            if (!fromInventory.ContainsItem(item))
            {
                return false;
            }
            // A previous put of this item may still be awaiting its delayed OK:
            // re-putting now could duplicate or lose the item.
            if (IsAwaitingLateOk(item))
            {
                return false;
            }

            // The clone is the only copy while the put is in flight. It is unequipped, and it
            // keeps its drop prefab so that DropAtPlayer can still spawn it.
            ItemDrop.ItemData clone = item.Clone();
            clone.m_equipped = false;
            clone.m_dropPrefab = item.m_dropPrefab;
            // The id is reused on the not-owner retry, so the owner's cache answers a duplicate
            // with the reply it already gave.
            string requestId = Guid.NewGuid().ToString("N");

            // Packing happens before removal, so a pack failure leaves the bag untouched.
            ZPackage pkg = WritePut(requestId, clone);
            if (pkg == null)
            {
                return false;
            }

            // Remove from the source first; the pending clone carries the item.
            Vector2i gridPos =
                item.m_gridPos;
            // The grid position is read just before removal so that RestoreToBag can aim for the
            // original slot.
            fromInventory.RemoveItem(item);

            PendingPut pending = new PendingPut
            {
                requestId = requestId,
                item = clone,
                stack = clone.m_stack,
                target = target,
                fromInventory = fromInventory,
                startedAt = Time.time,
                fromUnload = fromUnload,
                noticeBatch = noticeBatch,
                gridPos = gridPos
            };
            // The entry is added before the send, so a reply handled before InvokeRPC returns
            // still finds it.
            pendingById[requestId] = pending;

            try
            {
                target.m_nview.InvokeRPC(RpcPut, pkg);
            }
            catch (Exception e)
            {
                Mod.log.LogWarning("SC_Put send failed: " + e.Message);
                pendingById.Remove(requestId);
                // A failed send restores right away and keeps no late-OK window, because nothing
                // reached the owner.
                RestoreToBag(pending);
                DebugCenter("SC restore (send): " + ItemLabel(pending));
                return false;
            }
            // From here on the pending entry owns the item. HandleResp or Tick decides whether it
            // returns to the bag.
            return true;
        }

        // --- requester: unload --------------------------------------------
        // Batched unload: one put in flight, then the next slot, always
        // re-read from the inventory.
        public static void EnqueueUnload(Inventory inventory,
            IList<ItemDrop.ItemData> items)
        {
            if (inventory == null || items == null || items.Count == 0)
            {
                return;
            }
            foreach (ItemDrop.ItemData item in items)
            {
                if (item != null)
                {
                    unloadQueue.Enqueue(new UnloadJob { inventory = inventory, item = item });
                }
            }
            PumpUnload();
        }

        // True while an earlier put of this exact item instance is awaiting its
        // delayed OK; re-putting it would duplicate.
        public static bool IsAwaitingLateOk(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }
            // Only restored entries count: before a restore, the original instance is already out
            // of the bag.
            foreach (PendingPut pending in pendingById.Values)
            {
                if (pending.restored && pending.restoredItem != null &&
                    ReferenceEquals(pending.restoredItem, item))
                {
                    return true;
                }
            }
            return false;
        }

        // --- requester: tick (timeout + unload pump) ----------------------
        public static void Tick()
        {
            // Peer-flag discovery must run on the host author too.
            PublishFlag();

            // Nothing is pending or queued.
            if (pendingById.Count == 0 && unloadQueue.Count == 0)
            {
                return;
            }
            float now = Time.time;
            List<PendingPut> expired = null;
            foreach (PendingPut pending in pendingById.Values)
            {
                if (pending.restored)
                {
                    // Restored entries expire LateOkTtl after the restore, and are then simply
                    // dropped.
                    if (now - pending.startedAt > LateOkTtl)
                    {
                        if (expired == null)
                        {
                            expired = new List<PendingPut>();
                        }
                        expired.Add(pending);
                    }
                    continue;
                }
                bool gone = pending.target == null || pending.target.m_nview == null ||
                    !pending.target.m_nview.IsValid();
                // For example, a put started at 10.0 is restored on the first Tick at or after
                // 12.0.
                bool timedOut = now - pending.startedAt >= PutTimeout;
                if (gone || timedOut)
                {
                    if (expired == null)
                    {
                        expired = new List<PendingPut>();
                    }
                    expired.Add(pending);
                }
            }
            if (expired != null)
            {
                // The expired list exists because FailFastRestore pumps the queue, and a new put
                // adds to pendingById, which must not change during the enumeration above.
                foreach (PendingPut pending in expired)
                {
                    if (pending.restored)
                    {
                        pendingById.Remove(pending.requestId);
                    }
                    else
                    {
                        bool gone = pending.target == null ||
                            pending.target.m_nview == null ||
                            !pending.target.m_nview.IsValid();
                        // keepForLateOk is set because the owner may still have stored the item
                        // and its OK may simply be late.
                        FailFastRestore(pending, gone ? "gone" : "timeout",
                            keepForLateOk: true);
                    }
                }
            }
            // Starts queued work even when no slot was freed this tick.
            PumpUnload();
        }

        // Logout flush: everything awaiting an OK goes back to the bag at once.
        public static void RestoreAllPending()
        {
            if (pendingById.Count == 0)
            {
                // The counter is reset too, so a later unload is not blocked by slots nobody will
                // free.
                unloadQueue.Clear();
                unloadInFlight = 0;
                return;
            }
            // Queued puts are dropped first, so the slots freed below start no new put.
            unloadQueue.Clear();
            // A copy is iterated because FinishUnloadSlot and Remove change the dictionary.
            // Entries that were already restored are only dropped, so a later OK for them finds no
            // entry and the bag keeps the item.
            foreach (PendingPut pending in
                new List<PendingPut>(pendingById.Values))
            {
                if (!pending.restored)
                {
                    RestoreToBag(pending);
                    DebugCenter("SC restore (logout): " + ItemLabel(pending));
                }
                pendingById.Remove(pending.requestId);
                FinishUnloadSlot(pending);
            }
            // Forced to zero after the per-entry decrements, whatever was counted before.
            unloadInFlight = 0;
        }

        private static void PumpUnload()
        {
            while (unloadInFlight < MaxUnloadInFlight && unloadQueue.Count > 0)
            {
                UnloadJob job = unloadQueue.Dequeue();
                // Transfer to a fixed container.
                if (job.fixedTarget != null)
                {
                    // Any failed check or refused put ends this job, and its batch is settled as
                    // not moved.
                    if (job.inventory != null && job.item != null &&
                        job.inventory.ContainsItem(job.item) &&
                        !IsAwaitingLateOk(job.item) &&
                        PeerHasFlag(job.fixedTarget) &&
                        BeginRemotePut(job.fixedTarget, job.item,
                            job.inventory, job.fromUnload, job.batch))
                    {
                        // Only unload puts take a slot; FinishUnloadSlot frees no other.
                        if (job.fromUnload)
                        {
                            unloadInFlight++;
                        }
                    }
                    else
                    {
                        // Jobs that never started still settle their batch, so the notice always
                        // gets an outcome.
                        RouteNotice.Settle(job.batch, false);
                    }
                    continue;
                }
                // The item moved or is awaiting a late OK since it was queued, so the job is
                // dropped without notice.
                if (job.inventory == null || job.item == null ||
                    !job.inventory.ContainsItem(job.item) ||
                    IsAwaitingLateOk(job.item))
                {
                    continue;
                }
                // The target is chosen when the job is pumped, not when it is queued, so it
                // reflects the current containers.
                Container target = Inventory_Patch.FindRouteTarget(job.item, true,
                    Mod.unloadForceGrouping.Value);
                if (target == null)
                {
                    continue;
                }
                // The local owner adds directly: the add and the removal happen in this loop, and
                // no unload slot is taken.
                if (target.IsOwner())
                {
                    if (Inventory_Patch.AddItemToContainer(job.item, target, true))
                    {
                        job.inventory.RemoveItem(job.item);
                        // Single confirmation per overall unload.
                        Inventory_Patch.PlayRoutedFeedback(job.item, target, false);
                    }
                    continue;
                }
                // Non-owner: while another player has the container open
                // (ZDO 'InUse'), put through its owner; otherwise take over
                // ownership through OwnershipHandoff.
                ZDO targetZdo = target.m_nview != null ? target.m_nview.GetZDO() : null;
                // The view has no owner: the job is dropped and the item stays in the bag.
                if (targetZdo == null || targetZdo.GetOwner() == 0L)
                {
                    continue;
                }
                if (targetZdo.GetInt("InUse", 0) == 1)
                {
                    // The job also ends here when the owner has no flag or the put is refused; the
                    // item then stays in the bag.
                    if (PeerHasFlag(target) && BeginRemotePut(target,
                            job.item, job.inventory, true))
                    {
                        unloadInFlight++;
                    }
                }
                else
                {
                    // This branch takes no unload slot, so the loop moves on to the next job.
                    OwnershipHandoff.Begin(target, job.item, job.inventory,
                        false, 0);
                }
            }
        }

        private static void FinishUnloadSlot(PendingPut pending)
        {
            // Only unload puts counted a slot in PumpUnload.
            if (!pending.fromUnload)
            {
                return;
            }
            // The counter stays at zero when RestoreAllPending reset it before this slot finished.
            if (unloadInFlight > 0)
            {
                unloadInFlight--;
            }
            // The next slot starts immediately instead of waiting for the next Tick.
            PumpUnload();
        }

        // --- wire ---------------------------------------------------------
        // SC_Put    : int protocol, string requestId, ItemData
        // SC_PutResp: int protocol, string requestId, bool ok, byte reason
        private static ZPackage WritePut(string requestId, ItemDrop.ItemData item)
        {
            try
            {
                ZPackage pkg = new ZPackage();
                // The write order must match the reads in RPC_SC_Put: protocol, id, then the item
                // data read with WireItemVersion.
                pkg.Write(Protocol);
                pkg.Write(requestId);
                item.Save(pkg);
                return pkg;
            }
            catch (Exception e)
            {
                Mod.log.LogWarning("SC_Put pack failed: " + e.Message);
                return null;
            }
        }

        private static ZPackage WriteResp(string requestId, bool ok, byte reason)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            pkg.Write(requestId);
            pkg.Write(ok);
            pkg.Write(reason);
            return pkg;
        }

        private static void Reply(Container container, long sender, string requestId,
            bool ok, byte reason)
        {
            if (container?.m_nview == null || !container.m_nview.IsValid())
            {
                return;
            }
            // The reply is routed only to the peer that sent the put.
            container.m_nview.InvokeRPC(sender, RpcPutResp,
                WriteResp(requestId, ok, reason));
        }

        private static void Remember(string requestId, bool ok, byte reason)
        {
            // Eviction scans all entries, at most MaxSeen of them. For example, the 129th new id
            // removes the entry with the smallest time.
            if (seenIds.Count >= MaxSeen)
            {
                string oldestId = null;
                float oldestTime = float.MaxValue;
                foreach (KeyValuePair<string, CachedReply> kv in seenIds)
                {
                    if (kv.Value.time < oldestTime)
                    {
                        oldestTime = kv.Value.time;
                        oldestId = kv.Key;
                    }
                }
                if (oldestId != null)
                {
                    seenIds.Remove(oldestId);
                }
            }
            seenIds[requestId] = new CachedReply
            {
                ok = ok,
                reason = reason,
                time = Time.time
            };
        }

        // --------------------------------------------------------------
        // Owner side
        // --------------------------------------------------------------

        private static long PlayerIdFromSender(long sender)
        {
            // A request from ourselves uses the own profile id; everything
            // else resolves through the sender peer.
            if (ZNet.instance != null && sender == ZNet.GetUID())
            {
                // A request sent to ourselves resolves to our own profile's player id, not a
                // peer's.
                return Game.instance?.GetPlayerProfile()?.GetPlayerID() ?? 0L;
            }
            return ZNet.instance?.GetPeer(sender)?.m_playerID ?? 0L;
        }

        // Rebuilds an item from its prefab and the state of the loaded item.
        private static ItemDrop.ItemData Reconstruct(int prefabHash, ItemDrop.ItemData loaded)
        {
            if (ObjectDB.instance == null || prefabHash == 0 || loaded == null)
            {
                return null;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabHash);
            if (prefab == null)
            {
                return null;
            }
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null)
            {
                return null;
            }
            // Shared data comes from the local prefab and only per-instance fields are taken from
            // the wire. For example, a stack of 60 where the prefab's maximum stack is 50 returns
            // null, which becomes bad-item.
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            if (data.m_shared == null ||
                loaded.m_stack < 1 || loaded.m_stack > data.m_shared.m_maxStackSize ||
                loaded.m_quality < 1 || loaded.m_quality > data.m_shared.m_maxQuality)
            {
                return null;
            }
            data.m_dropPrefab = prefab;
            data.m_stack = loaded.m_stack;
            data.m_durability = loaded.m_durability;
            data.m_quality = loaded.m_quality;
            data.m_variant = loaded.m_variant;
            data.m_crafterID = loaded.m_crafterID;
            data.m_crafterName = loaded.m_crafterName ?? "";
            data.m_customData = loaded.m_customData ?? new Dictionary<string, string>();
            data.m_worldLevel = loaded.m_worldLevel;
            data.m_cheated = loaded.m_cheated;
            data.m_pickedUp = loaded.m_pickedUp;
            data.m_equipped = false;
            // (-1,-1) lets AddItem pick the slot.
            data.m_gridPos = new Vector2i(-1, -1);
            return data;
        }

        private static void RPC_SC_Put(Container container, long sender, ZPackage pkg)
        {
            if (pkg == null || container == null)
            {
                return;
            }
            string requestId = null;
            try
            {
                int protocol = pkg.ReadInt();
                requestId = pkg.ReadString();
                if (protocol != Protocol || string.IsNullOrEmpty(requestId))
                {
                    Reply(container, sender, requestId ?? "", false, ReasonBadItem);
                    return;
                }
                CachedReply cached;
                // The cache is checked before ownership and access, so a resent id gets the same
                // answer and is never added twice.
                if (seenIds.TryGetValue(requestId, out cached))
                {
                    Reply(container, sender, requestId, cached.ok, cached.reason);
                    return;
                }
                if (container.m_nview == null || !container.m_nview.IsOwner())
                {
                    // Not-owner is never cached, so the retry with the same id is evaluated fresh.
                    Reply(container, sender, requestId, false, ReasonNotOwner);
                    return;
                }
                // Access is checked for the sender's player id, not for this peer.
                long playerId = PlayerIdFromSender(sender);
                if (!container.CheckAccess(playerId))
                {
                    Remember(requestId, false, ReasonNoAccess);
                    Reply(container, sender, requestId, false, ReasonNoAccess);
                    return;
                }
                (int hash, ItemDrop.ItemData loaded) = ItemDrop.ItemData.Load(pkg, WireItemVersion);
                ItemDrop.ItemData data = Reconstruct(hash, loaded);
                if (data == null)
                {
                    Remember(requestId, false, ReasonBadItem);
                    Reply(container, sender, requestId, false, ReasonBadItem);
                    return;
                }
                Inventory inventory = container.GetInventory();
                if (inventory == null)
                {
                    Remember(requestId, false, ReasonBusy);
                    Reply(container, sender, requestId, false, ReasonBusy);
                    return;
                }
                // The pre-check lets a full inventory fail without touching it.
                if (!inventory.CanAddItem(data, -1))
                {
                    Remember(requestId, false, ReasonFull);
                    Reply(container, sender, requestId, false, ReasonFull);
                    return;
                }
                int stackBefore = data.m_stack;
                // The revision before AddItem is the only way, below, to tell whether the add was
                // saved.
                uint revisionBefore = container.m_lastRevision;
                if (!inventory.AddItem(data))
                {
                    Remember(requestId, false, ReasonFull);
                    Reply(container, sender, requestId, false, ReasonFull);
                    return;
                }
                // Ownership can move while AddItem runs.
                if (!container.IsOwner())
                {
                    // Ownership changed during AddItem: a changed revision
                    // means the item was saved; otherwise take it back and
                    // report not-owner.
                    if (container.m_lastRevision != revisionBefore)
                    {
                        Remember(requestId, true, ReasonOk);
                        if (ZDOMan.instance != null && container.m_nview.GetZDO() != null)
                        {
                            // The container ZDO is pushed to the requester so it sees the new
                            // contents right away.
                            ZDOMan.instance.ForceSendZDO(sender,
                                container.m_nview.GetZDO().m_uid);
                        }
                        Reply(container, sender, requestId, true, ReasonOk);
                    }
                    else
                    {
                        UndoLocalAdd(inventory, data, stackBefore);
                        Reply(container, sender, requestId, false, ReasonNotOwner);
                    }
                    return;
                }
                // Push the container ZDO to the requester right away.
                Remember(requestId, true, ReasonOk);
                if (ZDOMan.instance != null && container.m_nview.GetZDO() != null)
                {
                    ZDOMan.instance.ForceSendZDO(sender, container.m_nview.GetZDO().m_uid);
                }
                Reply(container, sender, requestId, true, ReasonOk);
            }
            catch (Exception e)
            {
                Mod.log.LogWarning("SC_Put handler failed: " + e.Message);
                // Once an id is known, the failure is cached, so a resend is not attempted again.
                if (!string.IsNullOrEmpty(requestId))
                {
                    Remember(requestId, false, ReasonBadItem);
                    Reply(container, sender, requestId, false, ReasonBadItem);
                }
            }
        }

        // --------------------------------------------------------------
        // Response handling
        // --------------------------------------------------------------

        private static void RPC_SC_PutResp(Container container, long sender, ZPackage pkg)
        {
            if (pkg == null)
            {
                return;
            }
            try
            {
                int protocol = pkg.ReadInt();
                string requestId = pkg.ReadString();
                bool ok = pkg.ReadBool();
                byte reason = pkg.ReadByte();
                if (protocol != Protocol || string.IsNullOrEmpty(requestId))
                {
                    return;
                }
                HandleResp(requestId, ok, reason);
            }
            catch (Exception e)
            {
                Mod.log.LogWarning("SC_PutResp failed: " + e.Message);
            }
        }

        private static void HandleResp(string requestId, bool ok, byte reason)
        {
            // A missing entry means it already completed, failed without a late-OK window, or
            // expired after LateOkTtl.
            if (!pendingById.TryGetValue(requestId, out PendingPut pending))
            {
                return; // late duplicate after timeout handling
            }
            if (pending.restored)
            {
                // A NACK on a restored entry needs no action: the bag already holds the item.
                if (ok)
                {
                    DebugCenter("SC delayed_OK: " + ItemLabel(pending));
                    // Target saved the item after all: remove the restored copy
                    // instead. Only the exact restored instance, and only where
                    // it is demonstrably still there.
                    TryLateRemove(pending);
                }
                pendingById.Remove(requestId);
                return;
            }
            if (ok)
            {
                CompleteOk(pending);
                return;
            }
            // Each pending put gets only one not-owner retry. A second not-owner reply restores
            // the item.
            if (reason == ReasonNotOwner && !pending.retriedNotOwner)
            {
                pending.retriedNotOwner = true;
                if (TryRetryNotOwner(pending))
                {
                    return;
                }
            }
            FailFastRestore(pending, ReasonName(reason), keepForLateOk: false);
        }

        // NACK not_owner: retry once. The item is still in the pending clone
        // but was already removed from the bag, so the local owner path goes
        // straight through Inventory_Patch. The peer path resends the put
        // with the same request id.
        private static bool TryRetryNotOwner(PendingPut pending)
        {
            Container target = pending.target;
            if (target == null || target.m_nview == null || !target.m_nview.IsValid())
            {
                return false;
            }
            if (target.IsOwner())
            {
                // A clone is added, so pending.item stays intact for FailFastRestore if the add
                // fails.
                ItemDrop.ItemData clone = ClonePendingItem(pending);
                if (clone != null && Inventory_Patch.AddItemToContainer(clone, target, true))
                {
                    CompleteOk(pending);
                    return true;
                }
                return false;
            }
            if (GetOwnerId(target) == 0L)
            {
                return false; // no owner
            }
            ZPackage pkg = WritePut(pending.requestId, pending.item);
            if (pkg == null)
            {
                return false;
            }
            // The timeout clock restarts for the resent put.
            pending.startedAt = Time.time;
            try
            {
                // The put goes again to the view's current owner.
                target.m_nview.InvokeRPC(RpcPut, pkg);
                return true;
            }
            catch (Exception e)
            {
                Mod.log.LogWarning("SC_Put retry failed: " + e.Message);
                return false;
            }
        }

        private static void CompleteOk(PendingPut pending)
        {
            // The entry is removed before FinishUnloadSlot pumps new puts.
            pendingById.Remove(pending.requestId);
            // Single confirmation per overall unload.
            Inventory_Patch.PlayRoutedFeedback(pending.item, pending.target,
                !pending.fromUnload);
            SettleNotice(pending, true);
            FinishUnloadSlot(pending);
        }

        // Restores the item to the source inventory. keepForLateOk keeps the
        // entry for a while to catch a delayed OK.
        private static void FailFastRestore(PendingPut pending, string why,
            bool keepForLateOk)
        {
            // The restore happens before the slot is freed, so the item is back in the bag before
            // the next put starts.
            RestoreToBag(pending);
            FinishUnloadSlot(pending);
            SettleNotice(pending, false);
            DebugCenter("SC restore (" + why + "): " + ItemLabel(pending));
            if (!keepForLateOk)
            {
                pendingById.Remove(pending.requestId);
                return;
            }
            pending.restored = true;
            // The clock restarts at the restore. For example, a restore at 12.0 keeps the entry
            // until the first Tick after 17.0.
            pending.startedAt = Time.time;
        }

        private static void SettleNotice(PendingPut pending, bool moved)
        {
            // Batch 0 means no notice. The flag ensures each batch is settled only once, even on a
            // late OK.
            if (pending.noticeBatch == 0 || pending.noticeSettled)
            {
                return;
            }
            pending.noticeSettled = true;
            RouteNotice.Settle(pending.noticeBatch, moved);
        }

        // Debug hook; intentionally does nothing.
        internal static void DebugCenter(string msg)
        {
        }

        private static string ItemLabel(PendingPut pending)
        {
            string name = pending?.item?.m_shared?.m_name ?? "?";
            if (Localization.instance != null)
            {
                name = Localization.instance.Localize(name);
            }
            // Prefers the stack captured at send time over the clone's current stack.
            int amount = pending != null && pending.stack > 0 ? pending.stack :
                pending?.item?.m_stack ?? 0;
            return string.Format("{0} x{1}", name, amount);
        }

        private static string ReasonName(byte reason)
        {
            switch (reason)
            {
                case ReasonNotOwner: return "not-owner";
                case ReasonFull: return "full";
                case ReasonNoAccess: return "no-access";
                case ReasonBadItem: return "bad-item";
                case ReasonBusy: return "busy";
                default: return "nack " + reason;
            }
        }

        // Puts the pending clone back into the source inventory; falls back to
        // a first free slot, then to a dropped item at the player.
        private static void RestoreToBag(PendingPut pending)
        {
            ItemDrop.ItemData copy = ClonePendingItem(pending);
            if (copy == null)
            {
                return;
            }
            // Falls back to the local player's bag when the source is unknown.
            Inventory inventory = pending.fromInventory ??
                Player.m_localPlayer?.GetInventory();
            if (inventory == null)
            {
                DropAtPlayer(copy);
                return;
            }
            // The origin slot counts as free even if another item already
            // occupies it, as long as the item still stacks onto it.
            if (TryRestoreToSlot(inventory, copy, pending.gridPos.x,
                pending.gridPos.y, pending))
            {
                return;
            }
            // The first pass uses empty slots only.
            for (int y = 0; y < inventory.m_height; y++)
            {
                for (int x = 0; x < inventory.m_width; x++)
                {
                    if (inventory.GetItemAt(x, y) == null &&
                        TryRestoreToSlot(inventory, copy, x, y, pending))
                    {
                        return;
                    }
                }
            }
            // The second pass also allows stacking onto an item of the same type.
            for (int y = 0; y < inventory.m_height; y++)
            {
                for (int x = 0; x < inventory.m_width; x++)
                {
                    if (TryRestoreToSlot(inventory, copy, x, y, pending))
                    {
                        return;
                    }
                }
            }
            // A dropped item leaves restoredItem null, so a late OK removes nothing.
            DropAtPlayer(copy);
        }

        // One restore attempt at a fixed slot; remembers the instance that now
        // really holds it.
        private static bool TryRestoreToSlot(Inventory inv, ItemDrop.ItemData copy,
            int x, int y, PendingPut pending)
        {
            if (inv == null || copy == null || x < 0 || y < 0 ||
                x >= inv.m_width || y >= inv.m_height)
            {
                return false;
            }
            ItemDrop.ItemData existing = inv.GetItemAt(x, y);
            int stackAmount = copy.m_stack;
            if (existing != null)
            {
                // An occupant counts as free only with a pure stack merge
                // that still fits; anything else is skipped.
                if (!existing.IsSameType(copy))
                {
                    return false;
                }
                // For example, with a maximum stack of 50, an existing stack of 45 and a copy of
                // 10: 5 < 10, so this slot is refused.
                if (existing.m_shared.m_maxStackSize - existing.m_stack < stackAmount)
                {
                    return false;
                }
            }
            if (!inv.AddItem(copy, stackAmount, x, y, false))
            {
                return false;
            }
            // After a merge, the slot holds the existing stack, so restoredItem is that stack and
            // restoredAmount is only the part added to it.
            pending.restoredItem = inv.GetItemAt(x, y);
            pending.restoredAmount = stackAmount;
            return pending.restoredItem != null;
        }

        // Removes the SAME restored instance, only where it demonstrably
        // still is - identity first, then the instance's actual holder.
        private static void TryLateRemove(PendingPut pending)
        {
            ItemDrop.ItemData item = pending.restoredItem;
            if (item == null)
            {
                return;
            }
            // Falls back to the sent stack when no amount was recorded.
            int amount = pending.restoredAmount > 0 ? pending.restoredAmount :
                pending.stack;
            // Restores go into the source inventory, so remove from there
            // first, then from the open container.
            Inventory holder = pending.fromInventory ??
                Player.m_localPlayer?.GetInventory();
            // ContainsItem is tested against this exact instance, not an item with the same name.
            if (holder != null && holder.ContainsItem(item))
            {
                holder.RemoveItem(item, amount);
                return;
            }
            // Otherwise the copy is looked for in the container currently open in the GUI, in case
            // it was moved there.
            Container open = InventoryGui.instance != null
                ? InventoryGui.instance.m_currentContainer : null;
            Inventory invTarget = open?.GetInventory();
            if (invTarget != null && invTarget.ContainsItem(item))
            {
                invTarget.RemoveItem(item, amount);
            }
        }

        // Undo the owner's own Inventory.AddItem when it turned out not to be
        // the owner anymore. AddItem may have stacked, so prefer removing the
        // exact instance.
        private static void UndoLocalAdd(Inventory inv, ItemDrop.ItemData item, int amount)
        {
            if (inv == null || item == null || amount <= 0)
            {
                return;
            }
            // Removing by instance takes from the stack AddItem produced, even when it merged.
            if (inv.ContainsItem(item))
            {
                inv.RemoveItem(item, amount);
                return;
            }
            string sharedName = item.m_shared?.m_name;
            if (string.IsNullOrEmpty(sharedName))
            {
                return;
            }
            // The fallback removes by name and quality when the instance is not found.
            inv.RemoveItem(sharedName, amount, item.m_quality);
        }

        private static ItemDrop.ItemData ClonePendingItem(PendingPut pending)
        {
            if (pending.item == null)
            {
                return null;
            }
            ItemDrop.ItemData copy = pending.item.Clone();
            // Restores the amount that was sent, whatever the clone's stack holds now.
            copy.m_stack = pending.stack;
            copy.m_equipped = false;
            copy.m_dropPrefab = pending.item.m_dropPrefab;
            copy.m_gridPos = pending.gridPos;
            return copy;
        }

        private static void DropAtPlayer(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            // Without a drop prefab nothing can be spawned, and the copy is not restored anywhere.
            if (player == null || item?.m_dropPrefab == null)
            {
                return;
            }
            ItemDrop.DropItem(item, item.m_stack, player.GetCenterPoint(), Quaternion.identity);
        }

        // --- state ------------------------------------------------------
        private class PendingPut
        {
            /// <summary>
            /// Also the key in pendingById and the id sent on the wire.
            /// </summary>
            public string requestId;
            public ItemDrop.ItemData item;
            public int stack;
            public Container target;
            public Inventory fromInventory;
            /// <summary>
            /// Send time, reset on retry and on restore, so it feeds both PutTimeout and LateOkTtl.
            /// </summary>
            public float startedAt;
            public bool retriedNotOwner;
            /// <summary>
            /// Set after a timeout restore. The entry then only waits for a late OK.
            /// </summary>
            public bool restored;
            public bool fromUnload;
            // RouteNotice batch id (0 = none). Settled exactly once with the
            // final outcome.
            public int noticeBatch;
            public bool noticeSettled;
            // Exact source grid slot for restore.
            public Vector2i gridPos;
            // The instance re-added to the inventory by a restore: a delayed OK
            // removes exactly this instance, not a guess by name.
            public ItemDrop.ItemData restoredItem;
            /// <summary>
            /// The amount a late OK removes from restoredItem.
            /// </summary>
            public int restoredAmount;
        }

        private class CachedReply
        {
            public bool ok;
            public byte reason;
            /// <summary>
            /// Time.time when cached, used only to pick the eviction victim.
            /// </summary>
            public float time;
        }

        private class UnloadJob
        {
            public Inventory inventory;
            public ItemDrop.ItemData item;
            // A non-null fixedTarget transfers to THAT container, otherwise
            // the usual routing.
            public Container fixedTarget;
            public int batch;
            public bool fromUnload;
        }
    }

    // Puts pending items back into the bag before the local player's death
    // is processed.
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class Player_OnDeath_RestorePending_Patch
    {
        private static void Prefix(Player __instance)
        {
            if (!Mod.modEnabled.Value)
            {
                return;
            }
            // Only the local player's death flushes this peer's pending puts.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            OwnerPut.RestoreAllPending();
            OwnershipHandoff.Clear();
        }
    }

    // Puts pending items back into the bag before a logout save.
    [HarmonyPatch(typeof(Game), "SavePlayerProfile")]
    internal static class Game_SavePlayerProfile_RestorePending_Patch
    {
        private static void Prefix(bool setLogoutPoint)
        {
            if (!Mod.modEnabled.Value)
            {
                return;
            }
            // Only a save that sets the logout point flushes.
            if (setLogoutPoint)
            {
                OwnerPut.RestoreAllPending();
                OwnershipHandoff.Clear();
            }
        }
    }
}

/*
 * Items bound for a chest that another peer owns are queued per chest, and one ownership request
 * goes out for each chest. The answer arrives through StackResponse_Patch and OnStackResponse. A
 * grant only sets a flag, and a later Tick moves the queued items once this client really owns the
 * chest. A refusal hands the items to OwnerPut, or settles them as busy. A request that is not
 * finished within the timeout is released. After a request ends, a short discard window swallows
 * late answers for that chest so the game's own handler never acts on them. Clear resets all of
 * this shared state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace SmartContainers
{
    // Ownership handoff for chests held by another peer. Asks for ownership first, then
    // puts the queued items once ownership is granted, or releases them on refusal or timeout.
    internal static class OwnershipHandoff
    {
        /// <summary>
        /// One queued item plus the RouteNotice batch id it reports to when it is finally settled
        /// or dropped.
        /// </summary>
        private struct Entry
        {
            public ItemDrop.ItemData Item;
            public int Batch;
        }

        /// <summary>
        /// Per-chest request state: RequestSent limits the RPC to one per chest, and PlayAudio
        /// turns true once any queued item asked for sound.
        /// </summary>
        private sealed class OwnershipRequest
        {
            public Container Target;
            public Inventory From;
            public readonly List<Entry> Items =
                new List<Entry>();
            public float Started;
            public bool Granted;
            public bool RequestSent;
            public bool PlayAudio;
        }

        /// <summary>
        /// At most one pending request per chest; later items for the same chest join the existing
        /// request.
        /// </summary>
        private static readonly Dictionary<Container, OwnershipRequest> ChestOwnershipReqMap = new Dictionary<Container, OwnershipRequest>();
        /// <summary>
        /// Maps a chest to the time until which a stack response for it is swallowed because its
        /// request has already ended.
        /// </summary>
        private static readonly Dictionary<Container, float> DiscardRespForChestUntil = new Dictionary<Container, float>();

        /// <summary>
        /// The timeout counts from the first item's Begin call and is not restarted by items that
        /// join later.
        /// </summary>
        private const float TimeoutSeconds = 3.5f;
        /// <summary>
        /// The discard window is kept longer than the timeout, so an answer that arrives just after
        /// a request was released is still swallowed.
        /// </summary>
        private const float StaleResponseSeconds = 4f;

        /// <summary>
        /// Compares by reference across every queued entry, so the same item object is never queued
        /// twice; a null item returns false.
        /// </summary>
        public static bool Holds(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }

            foreach (OwnershipRequest req in ChestOwnershipReqMap.Values)
            {
                for (int index = 0; index < req.Items.Count; ++index)
                {
                    if (req.Items[index].Item == item)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when the item is queued or was already queued, and false when the caller
        /// must handle the item itself, because RPC mode is off, input is null or invalid, the item
        /// is gone from the source, or the chest is busy with another inventory.
        /// </summary>
        public static bool Begin(Container target, ItemDrop.ItemData item, Inventory from, bool playAudio, int batch)
        {
            if (!Mod.concurrencyWorkaround.Value.UsesRpc())
            {
                return false;
            }
            if (target == null || item == null || from == null)
            {
                return false;
            }
            if (target.m_nview == null || !target.m_nview.IsValid())
            {
                return false;
            }
            if (!from.ContainsItem(item))
            {
                return false;
            }
            if (Holds(item))
            {
                return true;
            }

            // A new exchange must not have its own answer swallowed, so the window is removed
            // here; the flag lets a failed send put it back.
            bool discard = DiscardRespForChestUntil.Remove(target);
            if (!ChestOwnershipReqMap.TryGetValue(target, out OwnershipRequest req))
            {
                req = new OwnershipRequest
                {
                    Target = target,
                    From = from,
                    Started = UnityEngine.Time.time,
                };
                ChestOwnershipReqMap[target] = req;
            }
            // A request serves a single source inventory; an item from a different inventory is
            // refused and not queued.
            if (req.From != from)
            {
                return false;
            }

            req.Items.Add(new Entry { Item = item, Batch = batch });
            RouteNotice.Pending(batch);
            if (playAudio)
            {
                req.PlayAudio = true;
            }
            // Only the first item for a chest sends the RPC; later ones ride on the same pending
            // answer.
            if (req.RequestSent)
            {
                return true;
            }

            try
            {
                long playerId = Game.instance.GetPlayerProfile().GetPlayerID();
                target.m_nview.InvokeRPC("RPC_RequestStack", new object[] { playerId });
                req.RequestSent = true;
                return true;
            }
            catch (Exception e)
            {
                Mod.log.LogWarning("RPC_RequestStack failed: " + e.Message);
                // The failed request is dropped together with its items, and any earlier discard
                // window is restored so a stale answer is still ignored.
                Release(req, false);
                ChestOwnershipReqMap.Remove(target);
                if (discard)
                {
                    DiscardRespForChestUntil[target] = UnityEngine.Time.time + StaleResponseSeconds;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns true when the response was consumed, which makes the prefix skip the game's
        /// handler. With no pending request, it returns true only for a chest inside its discard
        /// window.
        /// </summary>
        public static bool OnStackResponse(Container container, bool granted)
        {
            if (container == null)
            {
                return false;
            }
            if (!ChestOwnershipReqMap.TryGetValue(container, out OwnershipRequest req))
            {
                return DiscardRespForChestUntil.Remove(container);
            }

            DiscardRespForChestUntil.Remove(container);
            if (!granted)
            {
                // On refusal, items still in the source go to OwnerPut as fixed puts when the
                // owning peer carries the flag; items already gone are dropped from their batch.
                if (OwnerPut.PeerHasFlag(container) && req.From != null)
                {
                    List<OwnerPut.FixedPut> queue = new List<OwnerPut.FixedPut>();
                    for (int index = 0; index < req.Items.Count; ++index)
                    {
                        Entry entry = req.Items[index];
                        if (entry.Item != null && req.From.ContainsItem(entry.Item))
                        {
                            queue.Add(new OwnerPut.FixedPut { Item = entry.Item, Batch = entry.Batch });
                        }
                        else
                        {
                            RouteNotice.Drop(entry.Batch);
                        }
                    }
                    req.Items.Clear();
                    OwnerPut.EnqueueFixedPuts(container, req.From, queue, !req.PlayAudio);
                }
                else
                {
                    // Otherwise every queued item is settled as not moved, which reports the chest
                    // as busy.
                    Release(req, true);
                }
                ChestOwnershipReqMap.Remove(container);
                return true;
            }

            // A grant only marks the request; Tick moves items once IsOwner also holds, and
            // returning true keeps the game's handler out.
            req.Granted = true;
            return true;
        }

        /// <summary>
        /// Finished chests are collected in done and removed after the loop, because removing from
        /// a Dictionary while enumerating it throws InvalidOperationException.
        /// </summary>
        public static void Tick()
        {
            ExpireStale();
            if (ChestOwnershipReqMap.Count == 0)
            {
                return;
            }

            List<Container> done = null;
            foreach (KeyValuePair<Container, OwnershipRequest> pair in ChestOwnershipReqMap)
            {
                OwnershipRequest req = pair.Value;
                Container target = req.Target;
                if (target == null || target.m_nview == null || !target.m_nview.IsValid())
                {
                    Release(req, false);
                    if (done == null)
                    {
                        done = new List<Container>();
                    }
                    done.Add(pair.Key);
                    continue;
                }

                if (req.Granted && target.IsOwner())
                {
                    target.Load();
                    Inventory from = req.From;
                    for (int index = 0; index < req.Items.Count; ++index)
                    {
                        ItemDrop.ItemData item = req.Items[index].Item;
                        // Each item is checked again when it is moved and leaves the source only
                        // after the chest accepted it; items that are gone or refused are dropped
                        // from their batch.
                        if (from != null && item != null && from.ContainsItem(item) && Inventory_Patch.AddItemToContainer(item, target, true))
                        {
                            from.RemoveItem(item);
                            Inventory_Patch.PlayRoutedFeedback(item, target, req.PlayAudio);
                            RouteNotice.Settle(req.Items[index].Batch, true);
                        }
                        else
                        {
                            RouteNotice.Drop(req.Items[index].Batch);
                        }
                    }
                    req.Items.Clear();
                    // A discard window opens after success so a duplicate or late answer for this
                    // chest is swallowed.
                    DiscardRespForChestUntil[target] = UnityEngine.Time.time + StaleResponseSeconds;
                    if (done == null)
                    {
                        done = new List<Container>();
                    }
                    done.Add(pair.Key);
                }
                else if (UnityEngine.Time.time - req.Started >= TimeoutSeconds)
                {
                    Release(req, false);
                    DiscardRespForChestUntil[target] = UnityEngine.Time.time + StaleResponseSeconds;
                    if (done == null)
                    {
                        done = new List<Container>();
                    }
                    done.Add(pair.Key);
                }
            }

            if (done == null)
            {
                return;
            }
            for (int index = 0; index < done.Count; ++index)
            {
                ChestOwnershipReqMap.Remove(done[index]);
            }
        }

        /// <summary>
        /// Drops all pending requests and windows at once, with no per-item Settle or Drop, and
        /// resets RouteNotice.
        /// </summary>
        public static void Clear()
        {
            ChestOwnershipReqMap.Clear();
            DiscardRespForChestUntil.Clear();
            RouteNotice.Clear();
        }

        private static void ExpireStale()
        {
            if (DiscardRespForChestUntil.Count == 0)
            {
                return;
            }
            List<Container> drop = null;
            foreach (KeyValuePair<Container, float> pair in DiscardRespForChestUntil)
            {
                // Unity overloads == so a destroyed Container compares equal to null, and such
                // keys are pruned along with expired ones.
                if (pair.Key == null || UnityEngine.Time.time >= pair.Value)
                {
                    if (drop == null)
                    {
                        drop = new List<Container>();
                    }
                    drop.Add(pair.Key);
                }
            }
            if (drop == null)
            {
                return;
            }
            for (int index = 0; index < drop.Count; ++index)
            {
                DiscardRespForChestUntil.Remove(drop[index]);
            }
        }

        /// <summary>
        /// busy true settles each batch entry as not moved; busy false drops it from its batch.
        /// </summary>
        private static void Release(OwnershipRequest req, bool busy)
        {
            for (int index = 0; index < req.Items.Count; ++index)
            {
                if (busy)
                {
                    RouteNotice.Settle(req.Items[index].Batch, false);
                }
                else
                {
                    RouteNotice.Drop(req.Items[index].Batch);
                }
            }
            req.Items.Clear();
        }
    }

    // Vanilla RPC name is shared with the helper ownership flow, so guard with our map.
    [HarmonyPatch(typeof(Container), nameof(Container.RPC_StackResponse))]
    internal static class StackResponse_Patch
    {
        /// <summary>
        /// Returning false skips the game's RPC_StackResponse; a grant for a chest this client does
        /// not own is also suppressed, and every other answer runs the game's handler.
        /// </summary>
        private static bool Prefix(Container __instance, bool granted)
        {
            if (OwnershipHandoff.OnStackResponse(__instance, granted))
            {
                return false;
            }
            if (granted && (__instance == null || !__instance.IsOwner()))
            {
                return false;
            }
            return true;
        }
    }
}

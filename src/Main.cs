/*
 * Harmony patches on the game's item moves send items that the local player puts into an open
 * container to a different nearby container. Prefix routes the item when the open container lacks
 * it. Postfix routes whatever the game's own move could not place. FindRouteTarget tries match
 * tiers in a fixed order and returns the first container that accepts the item. Deposit either
 * adds the item directly or starts a remote put or ownership handoff, and RouteNotice tallies each
 * batch's outcomes into one message. ContainersTracker.isRearrangingItem is held true during a
 * route, so any patched move made meanwhile is left alone. Three extra patches cancel moves and
 * drops of items that BagStackBlocked reports.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace SmartContainers {
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new Type[]{typeof(Inventory), typeof(ItemDrop.ItemData)})]
    public static class Inventory_Patch {
        // Reset on each FindRouteTarget call. It is set when a container matched but was refused
        // only because InUseWithoutMod held, which lets a caller tell a busy target from no match.
        internal static bool LastMissInUse;

        internal enum DepositResult { Done, Pending, Failed }

        // Returning false skips the game's move. A blocked item is never moved, and an unhandled
        // move runs as normal. If the open container already holds the item, the game stacks it
        // there. Otherwise a successful route replaces the move.
        public static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item) {
            if (BagStackBlocked(item)) return false;
            if (!ShouldHandle(__instance, fromInventory, item)) return true;
            if (__instance.HaveItem(item.m_shared.m_name, true)) return true;
            return !TryRouteFromPlayer(fromInventory, __instance, item);
        }

        // Harmony runs this even when Prefix skipped the move, so the ContainsItem check is what
        // stops a second route after a successful one. For example, if the open container could
        // take only 30 of a 50 stack, the remaining 20 are routed here.
        public static void Postfix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item) {
            if (BagStackBlocked(item)) return;
            if (!ShouldHandle(__instance, fromInventory, item)) return;
            if (!fromInventory.ContainsItem(item)) return;
            TryRouteFromPlayer(fromInventory, __instance, item);
        }

        private static bool ShouldHandle(Inventory dest, Inventory from, ItemDrop.ItemData item) {
            if (!Mod.modEnabled.Value) return false;
            if (dest == null || from == null || item == null) return false;
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting()) return false;
            if (dest.Equals(Player.m_localPlayer.GetInventory())) return false;
            if (from != Player.m_localPlayer.GetInventory()) return false;
            if (Mod.onlyStackableItems.Value && item.m_shared.m_maxStackSize == 1) return false;
            if (ContainersTracker.isRearrangingItem) return false;
            if (Input.GetKey(KeyCode.L)) Console.instance.Print($"SmartContainers tracked item [{item.m_shared.m_name}]");
            // Routing needs the key modifier, the grouping modifier, or both gamepad buttons held
            // together; otherwise the player's move is left as it is.
            if (!Mod.keyModifier.Value.IsPressed()) {
                if (!Mod.groupingKeyModifier.Value.IsPressed()) {
                    if (!ZInput.GetButton(Mod.gamepadKey1.Value) ||
                        !ZInput.GetButton(Mod.gamepadKey2.Value.ToString())) return false;
                }
            }
            if (InventoryGui.instance == null || !InventoryGui.instance.IsContainerOpen()) return false;
            if (InventoryGui.instance.m_currentContainer.GetInventory() != dest) return false;
            // Unless one of the unsafe modes is on, the open container must also be one that
            // ContainersTracker reports as reliable.
            if (!Mod.unsafeTargetEnabled && !Mod.unsafeSourceEnabled.Value && !ContainersTracker.IsReliableRoutingTarget(InventoryGui.instance.m_currentContainer)) return false;
            return true;
        }
        
        // Drawers are tried before containers. A true result means the item was placed, or, in RPC
        // mode, that a deposit is still pending; either way the game's move is skipped.
        private static bool TryRouteFromPlayer(Inventory fromInventory, Inventory dest, ItemDrop.ItemData item) {
            ContainersTracker.isRearrangingItem = true;
            try {
                if (TryHandleDrawers(item)) {
                    fromInventory.RemoveItem(item);
                    dest.Changed();
                    fromInventory.Changed();
                    Mod.PlayEffect(Mod.audioFeedbackEnabled.Value, "sfx_lootspawn", Player.m_localPlayer.GetCenterPoint());
                    return true;
                }
                Container target = FindRouteTarget(item);
                if (target == null) {
                    OwnerPut.DebugCenter("SC route failed: no chest");
                    return false;
                }
                // In RPC mode the result is counted in a one-item batch. Close announces the
                // outcome at once unless a put is still pending, in which case the announcement
                // waits for Settle or Drop.
                if (Mod.concurrencyWorkaround.Value.UsesRpc()) {
                    int batch = RouteNotice.Open();
                    DepositResult result = Deposit(target, item, fromInventory, false, true, batch);
                    if (result == DepositResult.Done) RouteNotice.Moved(batch);
                    RouteNotice.Close(batch);
                    if (result == DepositResult.Failed) {
                        OwnerPut.DebugCenter("SC route failed: put");
                        return false;
                    }
                    dest.Changed();
                    return true;
                }
                // The item leaves the player's inventory only after the add succeeds, so a failed
                // add leaves it where it was and the game's move runs.
                if (!AddItemToContainer(item, target)) {
                    OwnerPut.DebugCenter("SC route failed: add");
                    return false;
                }
                fromInventory.RemoveItem(item);
                dest.Changed();
                fromInventory.Changed();
                PlayRoutedFeedback(item, target, true);
                return true;
            } finally {
                ContainersTracker.isRearrangingItem = false;
            }
        }
        
        // The whole stack goes to the first drawer in range whose prefab name equals the item's
        // drop prefab name. The caller removes the item afterwards.
        internal static bool TryHandleDrawers(ItemDrop.ItemData item) {
            if (!Mod.drawersIntegrationEnabled.Value) return false;
            if (item?.m_dropPrefab == null || Player.m_localPlayer == null) return false;
            foreach (ItemDrawers_API.Drawer drawer in ItemDrawers_API.AllDrawersInRange(Player.m_localPlayer.transform.position, Mod.range.Value)) {
                if (item.m_dropPrefab.name.Equals(drawer.Prefab)) {
                    Console.instance.Print($"{item.m_stack}-of-{Localization.instance.Localize(item.m_shared.m_name)} routed because Drawer has same item stack");
                    drawer.Add(item.m_stack);
                    if (Mod.hudMessageEnabled.Value && MessageHud.instance != null) MessageHud.instance.QueueUnlockMsg(item.GetIcon(), item.m_shared.m_name, Mod.hudMessageText.Value);
                    Mod.PlayEffect(Mod.effectFeedbackEnabled.Value, "vfx_Potion_health_medium", drawer.Position);
                    return true;
                }
            }
            return false;
        }
        
        // Tiers, in order: the same item; user groups; system groups; patterns; postfixes; item
        // type; fuzzy groups. Each tier scans every candidate before the next tier starts, so an
        // earlier tier wins even over a nearer match in a later one. All group tiers need
        // forceGrouping, the grouping modifier, or an active gamepad.
        public static Container FindRouteTarget(ItemDrop.ItemData item, bool allowCurrent = false, bool forceGrouping = false) {
            LastMissInUse = false;
            try {
                List<Container> containers = GetNearbyRoutingCandidates();
                if (containers == null) return null;
                Container openedContainer = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;
                bool Accept(Container candidate, bool matched) {
                    if (!matched) return false;
                    if (CanRouteTo(candidate, item, openedContainer, allowCurrent)) return true;
                    if (InUseWithoutMod(candidate)) LastMissInUse = true;
                    return false;
                }
                foreach (Container c in containers) {
                    Inventory inv = c.GetInventory();
                    // Identity is compared by GetHashCode. Unless allowCurrent is set, the opened
                    // container is skipped here and again in CanRouteTo.
                    if (Accept(c, inv != null && (allowCurrent || openedContainer == null || openedContainer.GetHashCode() != c.GetHashCode()) && inv.HaveItem(item.m_shared.m_name, true))) {
                        Console.instance.Print($"{Localization.instance.Localize(item.m_shared.m_name)} routed because target container has same item stack");
                        return c;
                    }
                }

                if (Mod.groupingEnabled.Value) {
                    if (forceGrouping || Mod.groupingKeyModifier.Value.IsPressed() || ZInput.IsGamepadActive()) {
                        List<System.Tuple<string, Container>> matchedGroup = new List<System.Tuple<string, Container>>();
                        foreach (Container c in containers) {
                            string group = ItemGroups.FindMatchingUserGroup(c, item);
                            if (group == null) continue;
                            if (!CanRouteTo(c, item, openedContainer, allowCurrent)) {
                                if (InUseWithoutMod(c)) LastMissInUse = true;
                                continue;
                            }
                            matchedGroup.Add(Tuple.Create(group, c));
                        }
                        if (matchedGroup.Any()) {
                            // Ties between user groups go to the name that sorts last. For
                            // example, if "Ores" and "Metals" both match, "Ores" is used.
                            Tuple<string, Container> chosen = matchedGroup.OrderByDescending(t => t.Item1).First();
                            if (matchedGroup.Count > 1) Mod.log.LogWarning($"Ambiguous item-groups [{string.Join(",", matchedGroup)}] found for {item.m_dropPrefab.name} item. Using {chosen.Item1}");
                            Console.instance.Print($"{Localization.instance.Localize(item.m_shared.m_name)} routed because target container has item from group {chosen.Item1} : [{string.Join(",", ItemGroups.Groups[chosen.Item1])}]");
                            return chosen.Item2;
                        }
                        foreach (Container c in containers) {
                            if (Accept(c, ItemGroups.ContainerHasSame_SystemGroupItems(c, item))) return c;
                        }
                        foreach (Container c in containers) {
                            if (Accept(c, ItemGroups.ContainerHasSame_PatternItems(c, item))) return c;
                        }
                        foreach (Container c in containers) {
                            if (Accept(c, ItemGroups.ContainerHasSame_PostfixItems(c, item))) return c;
                        }
                        if (Mod.itemTypeGroupsEnabled.Value) {
                            foreach (Container c in containers) {
                                if (Accept(c, ItemGroups.ContainerHasSameItemType(c, item))) return c;
                            }
                        }
                    }
                    // Fuzzy matching runs only after every earlier tier found nothing. It needs
                    // its own setting in addition to grouping.
                    if (Mod.fuzzyGroupingEnabled.Value) {
                        if (forceGrouping || Mod.groupingKeyModifier.Value.IsPressed() || ZInput.IsGamepadActive()) {
                            foreach (Container c in containers) {
                                if (Accept(c, ItemGroups.ContainerHasSimilarGroupItems(c, item))) return c;
                            }
                        }
                    }
                }
            } catch (Exception e) {
                // Any exception is logged and null is returned, so the game's normal move goes
                // ahead.
                Mod.log.LogError("Failed to rearrange container items: " + e);
            }
            return null;
        }

        // The opened container is always kept as a candidate, even though the tiers later exclude
        // it unless allowCurrent is set. In the blocking mode, a single other nearby container
        // marked in use cancels the whole distribution.
        internal static List<Container> GetNearbyRoutingCandidates() {
            if (Player.m_localPlayer == null || InventoryGui.instance == null) return null;
            Container openedContainer = InventoryGui.instance.m_currentContainer;
            if (openedContainer == null) return null;
            if (Mod.concurrencyWorkaround.Value.BlockIfAnyOtherOpened() &&
                ContainersTracker.GetNearbyContainers(Player.m_localPlayer.transform.position, true).Any(c => openedContainer.GetHashCode() != c.GetHashCode() && c.m_nview.GetZDO().GetInt("InUse", 0) == 1)) {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Cant distribute items: other Player is using containers nearby.");
                return null;
            }
            return ContainersTracker.GetNearbyContainers(Player.m_localPlayer.transform.position, false)
                .Where(c => {
                    if (openedContainer.GetHashCode() == c.GetHashCode()) return true; // the opened current chest always
                    if (Mod.concurrencyWorkaround.Value.Ignore()) return true; // collect every other one
                    ZDO zdo = c.m_nview.GetZDO();
                    if (zdo == null) return false;
                    bool inUse = zdo.GetInt("InUse", 0) == 1;
                    // RPC mode needs the container to have an owner. An in-use container counts
                    // only if OwnerPut.PeerHasFlag accepts it.
                    if (Mod.concurrencyWorkaround.Value.UsesRpc()) {
                        if (zdo.GetOwner() == 0L) return false;
                        return !inUse || OwnerPut.PeerHasFlag(c);
                    }
                    // Any mode not named above keeps no container other than the opened one.
                    return (Mod.concurrencyWorkaround.Value.SkipOpenedOthers() ||
                            Mod.concurrencyWorkaround.Value.BlockIfAnyOtherOpened())
                           && !inUse; // only closed ones
                })
                .ToList();
        }

        // The ownership and in-use checks apply only in RPC mode, and only to containers this
        // client does not own. CanAddItem guards against a full inventory.
        private static bool CanRouteTo(Container target, ItemDrop.ItemData item, Container opened, bool allowCurrent) {
            if (target == null || target.GetInventory() == null) return false;
            if (Mod.concurrencyWorkaround.Value.UsesRpc() && !target.IsOwner()) {
                ZDO zdo = target.m_nview != null ? target.m_nview.GetZDO() : null;
                if (zdo == null || zdo.GetOwner() == 0L) return false;
                if (zdo.GetInt("InUse", 0) == 1 && !OwnerPut.PeerHasFlag(target)) return false;
            }
            if (!target.GetInventory().CanAddItem(item)) return false;
            if (!allowCurrent && opened != null && opened.GetHashCode() == target.GetHashCode()) return false;
            return true;
        }

        // Repeats CanRouteTo's in-use refusal. It is true only when that refusal, rather than a
        // missing owner or a full inventory, stopped the container.
        private static bool InUseWithoutMod(Container target) {
            if (!Mod.concurrencyWorkaround.Value.UsesRpc() || target == null || target.IsOwner()) return false;
            ZDO zdo = target.m_nview != null ? target.m_nview.GetZDO() : null;
            if (zdo == null || zdo.GetOwner() == 0L) return false;
            return zdo.GetInt("InUse", 0) == 1 && !OwnerPut.PeerHasFlag(target);
        }

        // A container owned by this client is filled directly and reports Done. A remote container
        // with no owner reports Failed. An in-use remote container needs a flagged peer and a
        // remote put. A free remote container starts an ownership handoff. Both remote paths
        // report Pending, and so does a blocked item, which nothing is done with.
        internal static DepositResult Deposit(Container target, ItemDrop.ItemData item, Inventory from, bool allowCurrent, bool playAudio, int batch) {
            if (BagStackBlocked(item)) return DepositResult.Pending;
            if (target.IsOwner()) {
                if (!AddItemToContainer(item, target, allowCurrent)) return DepositResult.Failed;
                from.RemoveItem(item);
                PlayRoutedFeedback(item, target, playAudio);
                return DepositResult.Done;
            }
            ZDO zdo = target.m_nview != null ? target.m_nview.GetZDO() : null;
            if (zdo == null || zdo.GetOwner() == 0L) return DepositResult.Failed;
            if (zdo.GetInt("InUse", 0) == 1) {
                if (!OwnerPut.PeerHasFlag(target)) return DepositResult.Failed;
                if (!OwnerPut.BeginRemotePut(target, item, from, false, 0)) return DepositResult.Failed;
                return DepositResult.Pending;
            }
            if (!OwnershipHandoff.Begin(target, item, from, playAudio, batch)) return DepositResult.Failed;
            return DepositResult.Pending;
        }

        internal static bool BagStackBlocked(ItemDrop.ItemData item) {
            return item != null && (OwnerPut.IsAwaitingLateOk(item) || OwnershipHandoff.Holds(item));
        }
        
        // In RPC mode, only containers owned by this client are filled here.
        internal static bool AddItemToContainer(ItemDrop.ItemData item, Container targetContainer, bool allowCurrent = false) {
            if (targetContainer == null || item == null) return false;
            if (Mod.concurrencyWorkaround.Value.UsesRpc() && !targetContainer.IsOwner()) return false;
            // BLOCK currently opened container 
            //  - this rearrange is triggered by this 
            //  container's Inventory.MoveItemToThis() patch
            Container opened = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;
            if (allowCurrent || opened == null || opened.GetHashCode() != targetContainer.GetHashCode()) {
                bool success = targetContainer.GetInventory().AddItem(item);
                // Save is called only after a successful add.
                if (success && (!Mod.concurrencyWorkaround.Value.UsesRpc() || !targetContainer.IsOwner())) targetContainer.Save();
                return success;
            }
            return false;
        }

        // The HUD message is skipped when the target is the opened container. The visual effect
        // plays at the target whenever one is given.
        internal static void PlayRoutedFeedback(ItemDrop.ItemData item, Container targetContainer, bool playAudio) {
            if (item == null) return;
            if (playAudio && Player.m_localPlayer != null) Mod.PlayEffect(Mod.audioFeedbackEnabled.Value, "sfx_lootspawn", Player.m_localPlayer.GetCenterPoint());
            Container opened = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;
            if (Mod.hudMessageEnabled.Value && MessageHud.instance != null) {
                if (opened == null || !opened.Equals(targetContainer)) MessageHud.instance.QueueUnlockMsg(item.GetIcon(), item.m_shared.m_name, Mod.hudMessageText.Value);
            }
            if (targetContainer != null) Mod.PlayEffect(Mod.effectFeedbackEnabled.Value, "vfx_Potion_health_medium", targetContainer.transform.position);
        }

    }
    
    /// <summary>
    /// Ids come from a counter that is incremented before use, so 0 never names a batch. Example:
    /// Open, then Pending twice, then Close, leaves the batch open. Settle(id, true) brings it to 1
    /// pending and 1 moved. Settle(id, false) brings it to 0 pending and 1 busy, which removes the
    /// batch and shows "Some items were not moved".
    /// </summary>
    internal static class RouteNotice {
        private static readonly Dictionary<int, Batch> OpenBatches = new Dictionary<int, Batch>();
        private static int next;
        private sealed class Batch { public int Moved, Busy, Pending; }

        public static int Open() {
            int id = ++next;
            OpenBatches[id] = new Batch();
            return id;
        }

        /// <summary>
        /// Counts for unknown or already announced ids are ignored.
        /// </summary>
        public static void Moved(int id) { if(OpenBatches.TryGetValue(id, out Batch b)) b.Moved++; }
        public static void Busy(int id)  { if(OpenBatches.TryGetValue(id, out Batch b)) b.Busy++; }

        public static void Pending(int id) {
            if (id == 0 || !OpenBatches.TryGetValue(id, out Batch b)) return;
            b.Pending++;
        }

        public static void Settle(int id, bool moved) {
            if (!OpenBatches.TryGetValue(id, out Batch b)) return;
            if (b.Pending > 0) b.Pending--;
            if (moved) b.Moved++; else b.Busy++;
            Announce(id, b);
        }

        /// <summary>
        /// Resolves one pending put without counting it as moved or busy.
        /// </summary>
        public static void Drop(int id) {
            if (!OpenBatches.TryGetValue(id, out Batch b)) return;
            if (b.Pending > 0) b.Pending--;
            Announce(id, b);
        }

        public static void Close(int id) { if(OpenBatches.TryGetValue(id, out Batch b)) Announce(id, b); }
        /// <summary>
        /// Discards every open batch without showing any message.
        /// </summary>
        public static void Clear() { OpenBatches.Clear(); }

        /// <summary>
        /// A batch is removed once nothing is pending. A message appears only if something was
        /// busy: "$msg_inuse" when nothing moved, otherwise the partial-move text.
        /// </summary>
        private static void Announce(int id, Batch batch) {
            if (batch.Pending > 0) return;
            OpenBatches.Remove(id);
            if (batch.Busy == 0 || Player.m_localPlayer == null) return;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, batch.Moved == 0 ? "$msg_inuse" : "Some items were not moved");
        }
    }

    /// <summary>
    /// Cancels slot-targeted moves of an item while BagStackBlocked reports it.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
    internal static class Inventory_MoveItemToSlot_Patch {
        private static bool Prefix(ItemDrop.ItemData item) {
            return !Inventory_Patch.BagStackBlocked(item);
        }
    }

    /// <summary>
    /// Cancels grid drops of an item while BagStackBlocked reports it.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    internal static class InventoryGrid_DropItem_Patch {
        private static bool Prefix(ItemDrop.ItemData item) {
            return !Inventory_Patch.BagStackBlocked(item);
        }
    }

    /// <summary>
    /// Cancels dropping an item into the world while BagStackBlocked reports it.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) })]
    internal static class Humanoid_DropItem_Patch {
        private static bool Prefix(ItemDrop.ItemData item) {
            return !Inventory_Patch.BagStackBlocked(item);
        }
    }

}

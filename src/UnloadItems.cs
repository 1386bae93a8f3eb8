/*
 * Moves items that are not equipped from the player's inventory into nearby storage, using
 * item-name sets that ParseConfig fills from config entries. UnloadAllItems filters the inventory
 * first. Then, for each item, it tries drawers, then a container picked by Inventory_Patch. A
 * chest held by a remote peer goes through OwnershipHandoff, or is queued to OwnerPut when it is
 * in use; otherwise the item is added directly. Every outcome is counted in a single RouteNotice
 * batch. The Add methods grow the item lists from an inventory's contents and store the returned
 * config entries.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartContainers
{
    public static class UnloadItems
    {
        /// <summary>
        /// Name sets compared against each item's SCName form; each starts empty until ParseConfig
        /// replaces it.
        /// </summary>
        private static ISet<string> unloadAllItemsList = new HashSet<string>();
        private static ISet<string> unloadAllItemsSkipList = new HashSet<string>();

        public static ICollection<string> unloadAllGroupsList = new HashSet<string>();
        
        private static ICollection<string> unloadAllPrefixItemGroups = new HashSet<string>();
        private static ICollection<string> unloadAllPostfixItemGroups = new HashSet<string>();

        /// <summary>
        /// Each set is replaced only when its config string is non-empty; an empty string leaves
        /// the current set as it is.
        /// </summary>
        public static void ParseConfig() 
        {
            if (Mod.unloadAllPrefixItemGroups.Value.Length > 0)
            {
                unloadAllPrefixItemGroups = ItemGroupUtils.ParseGroupConfigEntry(Mod.unloadAllPrefixItemGroups);
            }
            if (Mod.unloadAllPostfixItemGroups.Value.Length > 0)
            {
                unloadAllPostfixItemGroups = ItemGroupUtils.ParseGroupConfigEntry(Mod.unloadAllPostfixItemGroups);
            }
            if (Mod.unloadAllItemsList.Value.Length > 0)
            {
                unloadAllItemsList = ItemGroupUtils.ParseGroupConfigEntry(Mod.unloadAllItemsList);
            }
            if (Mod.unloadAllSkipList.Value.Length > 0)
            {
                unloadAllItemsSkipList = ItemGroupUtils.ParseGroupConfigEntry(Mod.unloadAllSkipList);
            }
            if (Mod.unloadAllGroupsList.Value.Length > 0)
            {
                unloadAllGroupsList = ItemGroupUtils.ParseGroupConfigEntry(Mod.unloadAllGroupsList);
            }
        }

        public static void UnloadAllItems(Inventory playerInv)
        {
            // The skip list is checked before the include rules, so a skipped name is never
            // unloaded. An item stays in when any include rule matches. Example: a prefix entry
            // "abc" admits the name "abcdef" through StartsWith. The result is copied into its own
            // list, so RemoveItem calls during the walk do not change the sequence being iterated.
            List<ItemDrop.ItemData> itemsToUnload = playerInv.m_inventory
                .Filter(i => !i.m_equipped)
                .Map(i => (i, i.m_shared.m_name.SCName()))
                .Filter(tuple => !Mod.onlyStackableItems.Value || tuple.Item1.m_shared.m_maxStackSize > 1) 
                .Filter(tuple => !unloadAllItemsSkipList.Contains(tuple.Item2))
                .Filter(tuple => 
                {
                    return (
                        // unload materials, if unloadAllMaterialsFiltering enabled
                        (Mod.unloadAllMaterialsFiltering.Value && tuple.Item1.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material)
                        // unload trophies, if unloadAllTrophiesFiltering enabled
                        || (Mod.unloadAllTrophiesFiltering.Value && tuple.Item1.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                        // unload consumables, if unloadAllConsumableFiltering enabled
                        || (Mod.unloadAllConsumableFiltering.Value && tuple.Item1.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                        // regular item list filter
                        || (unloadAllItemsList.Any() && unloadAllItemsList.Contains(tuple.Item2))
                        // prefix filter
                        || (unloadAllPrefixItemGroups.Any() && TestList(a => tuple.Item2.StartsWith(a), unloadAllPrefixItemGroups))
                        // postfix filter
                        || (unloadAllPostfixItemGroups.Any() && TestList(a => tuple.Item2.EndsWith(a), unloadAllPostfixItemGroups))
                        // groups filter
                        || (unloadAllGroupsList.Any() && unloadAllGroupsList.Any(groupId => TestList(a => tuple.Item2.Equals(a), ItemGroups.Groups[groupId])))
                    );
                        
                })
                .Map(tuple => tuple.Item1)
                .ToList();

            // soundPlayed makes the loot sound play at most once per walk, on the first routed item.
            bool soundPlayed = false;
            // Items whose chest is marked InUse on its ZDO; they are handed to OwnerPut only after
            // the batch has closed.
            List<ItemDrop.ItemData> busy = new List<ItemDrop.ItemData>();
            // One routing summary for the whole walk.
            int batch = RouteNotice.Open();
            foreach (ItemDrop.ItemData item in itemsToUnload)
            {
                // Drawers are tried before containers; an item they take is removed from the
                // inventory and counted as moved.
                if (Inventory_Patch.TryHandleDrawers(item))
                {
                    playerInv.RemoveItem(item);
                    RouteNotice.Moved(batch);
                    if (!soundPlayed)
                    {
                        Mod.PlayEffect(Mod.audioFeedbackEnabled.Value, "sfx_lootspawn", Player.m_localPlayer.GetCenterPoint());
                        soundPlayed = true;
                    }
                    continue;
                }
                Container container = Inventory_Patch.FindRouteTarget(item, true, Mod.unloadForceGrouping.Value);
                // No target leaves the item in place; the batch records a busy miss only when the
                // last lookup failed because a chest was in use.
                if (container == null)
                {
                    if (Inventory_Patch.LastMissInUse)
                    {
                        RouteNotice.Busy(batch);
                    }
                    continue;
                }

                // Only when a remote peer holds the chest do we take ownership.
                if (Mod.concurrencyWorkaround.Value.UsesRpc() && !container.IsOwner())
                {
                    if (container.m_nview.GetZDO().GetInt("InUse") == 1 /*chest is in use*/)
                    {
                        busy.Add(item);
                        RouteNotice.Moved(batch);
                    }
                    else if (OwnershipHandoff.Begin(container, item, playerInv, false, batch) && !soundPlayed)
                    {
                        Mod.PlayEffect(Mod.audioFeedbackEnabled.Value, "sfx_lootspawn", Player.m_localPlayer.GetCenterPoint());
                        soundPlayed = true;
                    }
                    continue;
                }

                // The item is removed from the inventory only after the container accepted it, so
                // a refused item stays with the player.
                if (!Inventory_Patch.AddItemToContainer(item, container, true)) 
                {
                    continue;
                }
                playerInv.RemoveItem(item);
                RouteNotice.Moved(batch);
                Inventory_Patch.PlayRoutedFeedback(item, container, false);
                if (!soundPlayed)
                {
                    Mod.PlayEffect(Mod.audioFeedbackEnabled.Value, "sfx_lootspawn", Player.m_localPlayer.GetCenterPoint());
                    soundPlayed = true;
                }
            }
            RouteNotice.Close(batch);

            if (busy.Count > 0)
            {
                OwnerPut.EnqueueUnload(playerInv, busy);
            }
        }

        // add filters

        public static void AddToUnloadAllItemsFilter(Inventory inventory) 
        {
            // The returned entry replaces the mod's entry for the item list.
            Mod.unloadAllItemsList = AddToItemListConfig(
                inventory, 
                unloadAllItemsList, 
                Mod.unloadAllItemsList, 
                "Added {0} items to unload-items filter"
            );
        }

        public static void AddToUnloadAllItemsSkipList(Inventory inventory)
        {
            Mod.unloadAllSkipList = AddToItemListConfig(
                inventory, 
                unloadAllItemsSkipList, 
                Mod.unloadAllSkipList, 
                "Added {0} items to unload-skip-items list"
            );
        }

        /// <summary>
        /// With no item names found in the inventory, the config entry is returned unchanged and
        /// nothing is added.
        /// </summary>
        private static ConfigEntry<string> AddToItemListConfig(
            Inventory inventory, 
            ISet<string> targetSet, 
            ConfigEntry<string> configEntry, 
            string uiMessage
        )
        {
            List<string> addedItemNamesList = ItemGroupUtils.ExtractUniqueItemNames(inventory);
            return addedItemNamesList.Count < 1 
            ? configEntry
            : ItemGroupUtils.AddToItemListConfig(addedItemNamesList, targetSet, configEntry, uiMessage);
        }

        // helpers

        private static bool TestList(Func<string, bool> predicate, ICollection<string> group) 
        {
            foreach (string item in group)
            {
                if (predicate(item))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Empties the sets in place; ParseConfig must run again before unloading can match
        /// anything.
        /// </summary>
        public static void Clear()
        {
            unloadAllItemsList.Clear();
            unloadAllItemsSkipList.Clear();
            unloadAllGroupsList.Clear();
            unloadAllPrefixItemGroups.Clear();
            unloadAllPostfixItemGroups.Clear();
        }
    }
}

// Stand-in for the game's items and inventories (global namespace, as in the game): ObjectDB's item
// prefabs, ItemDrop with ItemData/SharedData and its Save/Load through ZPackage, and Inventory, a
// real width-by-height grid whose AddItem stacks first and then takes free slots. Only the members
// that the plug-in and the example host call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Where the game's visible output (console, HUD, log) goes; the host points it at its own.</summary>
public static class HostOutput
{
    public static Action<string> Write = line => System.Console.WriteLine(line);
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine (unlike string.GetHashCode).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < str.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i + 1 < str.Length) hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public static class Version
{
    public enum Item { }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    void Awake() => instance = this;
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>Drops the item on the ground at the position.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // The game's DropItem instantiates the item's drop prefab at the position and rotation.
        // This stub only makes a bare GameObject named after that prefab, never uses the rotation,
        // and shows the drop as one line of host output.
        var go = new GameObject(item.m_dropPrefab != null ? item.m_dropPrefab.name : "item");
        go.transform.position = position;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        HostOutput.Write($"Dropped: {drop.m_itemData.m_shared.m_name} x{amount}");
        return drop;
    }

    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23, Trinket = 24
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_questItem;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public int m_worldLevel;
        public bool m_cheated;
        public bool m_pickedUp;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsSameType(ItemData other) =>
            other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_variant == other.m_variant;

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;

        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab != null ? m_dropPrefab.name.GetStableHashCode() : 0);
            pkg.Write(m_stack);
            pkg.Write(m_durability);
            pkg.Write(m_gridPos.x);
            pkg.Write(m_gridPos.y);
            pkg.Write(m_equipped);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName);
            pkg.Write(m_customData.Count);
            foreach (KeyValuePair<string, string> pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
            pkg.Write(m_worldLevel);
            pkg.Write(m_cheated);
            pkg.Write(m_pickedUp);
        }

        /// <summary>Reads what Save wrote: the prefab's hash and the item's own state.</summary>
        public static (int, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            int hash = pkg.ReadInt();
            var item = new ItemData { m_shared = null };
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            item.m_worldLevel = pkg.ReadInt();
            item.m_cheated = pkg.ReadBool();
            item.m_pickedUp = pkg.ReadBool();
            return (hash, item);
        }
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width;
    public int m_height;
    public string m_name;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public void Changed() => m_onChanged?.Invoke();

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    Vector2i? FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    IEnumerable<ItemDrop.ItemData> OpenStacks(ItemDrop.ItemData item) =>
        m_inventory.Where(i => i != item && i.IsSameType(item) && i.m_stack < i.m_shared.m_maxStackSize);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = OpenStacks(item).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        int freeSlots = m_width * m_height - m_inventory.Count;
        return room + freeSlots * item.m_shared.m_maxStackSize >= stack;
    }

    /// <summary>Stacks onto the same items up to their max stack, then puts the rest in a free slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        foreach (ItemDrop.ItemData stack in OpenStacks(item).ToList())
        {
            int moved = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack == 0) break;
        }
        while (item.m_stack > 0)
        {
            Vector2i slot = FreeSlot().Value;
            int max = item.m_shared.m_maxStackSize;
            if (item.m_stack <= max)
            {
                item.m_gridPos = slot;
                m_inventory.Add(item);
                break;
            }
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = max;
            part.m_gridPos = slot;
            item.m_stack -= max;
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    /// <summary>Puts the amount of the item into the slot, on an empty slot or onto the same item.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool notify)
    {
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemDrop.ItemData placed = item.Clone();
            placed.m_stack = amount;
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
        }
        else if (there.IsSameType(item) && there.m_stack + amount <= there.m_shared.m_maxStackSize) there.m_stack += amount;
        else return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack == 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>
    /// The worldLevelBased argument is ignored in this stub, so items are taken only by name and,
    /// when itemQuality is 0 or more, by quality. In the game that argument also makes the removal
    /// depend on the items' world level.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        Changed();
    }

    /// <summary>
    /// The matchWorldLevel argument is ignored in this stub, so any item with the name counts. In
    /// the game, passing true also makes the item's world level part of the match.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name);

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>The game's move of a whole stack into this inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!fromInventory.ContainsItem(item) || !CanAddItem(item)) return;
        fromInventory.RemoveItem(item);
        AddItem(item);
        fromInventory.Changed();
    }

    /// <summary>Moves an amount of the item into a slot of this inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (!AddItem(item, amount, x, y, true)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>The game's place-stacks: moves into this inventory what it already holds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StackAll(Inventory fromInventory, bool message)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToList())
        {
            if (item.m_equipped || !HaveItem(item.m_shared.m_name) || !CanAddItem(item)) continue;
            fromInventory.RemoveItem(item);
            AddItem(item);
            moved++;
        }
        if (message && Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_stackall " + moved);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) item.Save(pkg);
    }

    /// <summary>Rebuilds the items from what Save wrote, each from its prefab in ObjectDB.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            (int hash, ItemDrop.ItemData loaded) = ItemDrop.ItemData.Load(pkg, default);
            // If no prefab in ObjectDB has this hash, the next line throws here. The game's load
            // logs a warning for an item prefab it cannot find and goes on without that item.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            loaded.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            loaded.m_dropPrefab = prefab;
            m_inventory.Add(loaded);
        }
    }
}

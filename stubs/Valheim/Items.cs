// Stand-in for the game's items (the game's own assembly, global namespace): item data with its
// shared data, grid positions, the item database, and the inventory with its grid rules.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Inventory keeps its items in a list, each placed by m_gridPos, and finds a cell's item by
/// scanning that list. AddItem first tops up stacks of the same name, quality and world level, then
/// takes the first empty cell in reading order; it gives false when the rest has nowhere to go. The
/// whole-item MoveItemToThis adds an unequipped clone and takes from the source what was placed,
/// while the cell version moves, splits off or merges onto one cell. StackAll counts the items it
/// moved, and Clone gives the copy its own m_customData.
/// </summary>
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object o) => o is Vector2i v && v == this;
    public override int GetHashCode() => x * 7919 + y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs,
            Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish,
            TwoHandedWeaponLeft, AmmoNonEquipable, Trinket,
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_food;
            public bool m_teleportable = true;
            public bool m_questItem;
            public Sprite[] m_icons = new Sprite[0];
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons.Length > m_variant ? m_shared.m_icons[m_variant] : null;
        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetDurabilityPercentage() => m_durability / GetMaxDurability();

        /// <summary>Worn gear and hand items can be equipped.</summary>
        public bool IsEquipable() => Humanoid.WornGroup(m_shared.m_itemType) != null;

        public string GetTooltip()
        {
            var lines = new List<string> { Localization.instance.Localize(m_shared.m_name), "Type: " + m_shared.m_itemType };
            if (m_shared.m_maxStackSize > 1) lines.Add("Stack: " + m_stack + "/" + m_shared.m_maxStackSize);
            if (m_shared.m_maxQuality > 1) lines.Add("Quality: " + m_quality);
            if (m_shared.m_useDurability) lines.Add("Durability: " + Mathf.RoundToInt(GetDurabilityPercentage() * 100f) + "%");
            if (m_shared.m_armor > 0f) lines.Add("Armor: " + m_shared.m_armor);
            return string.Join("\n", lines);
        }

        internal bool Stacks(ItemData o) =>
            m_shared.m_maxStackSize > 1 && o.m_shared.m_name == m_shared.m_name && o.m_quality == m_quality && o.m_worldLevel == m_worldLevel;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>The two flags are not read here; every change is told to the listeners.</summary>
    public void Changed(bool a = false, bool b = false) { m_onChanged?.Invoke(); }

    /// <summary>Whether an item would find an empty cell: the item count against the grid's cells.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    /// <summary>The first empty cell in reading order, or (-1, -1).</summary>
    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    /// <summary>Stacks onto what the grid holds of the same, then takes the first empty cell. False when some is left over.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (var other in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (other == item || !other.Stacks(item)) continue;
            int move = Math.Min(item.m_stack, other.m_shared.m_maxStackSize - other.m_stack);
            if (move <= 0) continue;
            other.m_stack += move;
            item.m_stack -= move;
        }
        if (item.m_stack > 0)
        {
            Vector2i pos = HaveEmptySlot() ? FindEmptySlot() : new Vector2i(-1, -1);
            if (pos.x < 0) { Changed(); return false; }
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        if (removed) Changed();
        return removed;
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
    }

    /// <summary>The whole item into this inventory, as much as fits.</summary>
    public bool MoveItemToThis(Inventory from, ItemDrop.ItemData item)
    {
        var copy = item.Clone();
        copy.m_equipped = false;
        bool all = AddItem(copy);
        from.RemoveItem(item, item.m_stack - (all ? 0 : copy.m_stack));
        return all;
    }

    /// <summary>An amount of the item onto one cell: an empty cell takes it, a stack of the same takes what it has room for.</summary>
    public bool MoveItemToThis(Inventory from, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        var at = GetItemAt(x, y);
        if (at == item) return true;
        if (at == null)
        {
            if (amount == item.m_stack)
            {
                from.m_inventory.Remove(item);
                item.m_gridPos = new Vector2i(x, y);
                m_inventory.Add(item);
            }
            else
            {
                var part = item.Clone();
                part.m_stack = amount;
                part.m_equipped = false;
                part.m_gridPos = new Vector2i(x, y);
                item.m_stack -= amount;
                m_inventory.Add(part);
            }
        }
        else if (at.Stacks(item))
        {
            int move = Math.Min(amount, at.m_shared.m_maxStackSize - at.m_stack);
            if (move <= 0) return false;
            at.m_stack += move;
            from.RemoveItem(item, move);
        }
        else return false;
        from.Changed();
        Changed();
        return true;
    }

    /// <summary>Place stacks: every unworn item of the other inventory that this one already holds some of comes over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int StackAll(Inventory fromInventory)
    {
        int moved = 0;
        foreach (var item in fromInventory.m_inventory.ToArray())
        {
            if (item.m_equipped || !m_inventory.Any(i => i.m_shared.m_name == item.m_shared.m_name)) continue;
            int before = item.m_stack;
            MoveItemToThis(fromInventory, item);
            if (!fromInventory.ContainsItem(item) || item.m_stack < before) moved++;
        }
        return moved;
    }

    /// <summary>Everything of the dead player's inventory, where it lay, into this one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveInventoryToGrave(Inventory original)
    {
        foreach (var item in original.m_inventory)
        {
            item.m_equipped = false;
            m_inventory.Add(item);
        }
        original.m_inventory.Clear();
        original.Changed();
        Changed();
    }
}

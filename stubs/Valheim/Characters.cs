// Stand-in for the game's characters and containers (the game's own assembly, global namespace):
// wearing and taking off gear, using and dropping items, saving and loading the character, dying
// into a tombstone, and containers with an owner.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public bool m_dead;
    public bool IsDead() => m_dead;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);

    /// <summary>What is worn, one piece per place on the body.</summary>
    private readonly Dictionary<string, ItemDrop.ItemData> m_worn = new Dictionary<string, ItemDrop.ItemData>();

    public Inventory GetInventory() => m_inventory;

    /// <summary>Where on the body an item type is worn, or null when it is not worn.</summary>
    public static string WornGroup(ItemDrop.ItemData.ItemType type)
    {
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.Helmet: case ItemDrop.ItemData.ItemType.Chest: case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder: case ItemDrop.ItemData.ItemType.Utility: case ItemDrop.ItemData.ItemType.Trinket:
            case ItemDrop.ItemData.ItemType.Shield:
                return type.ToString();
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Torch: case ItemDrop.ItemData.ItemType.Tool:
                return "hands";
            default:
                return null;
        }
    }

    /// <summary>Puts a piece on; the piece worn in its place before comes off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        string group = item == null ? null : WornGroup(item.m_shared.m_itemType);
        if (group == null || !m_inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) return true;
        if (m_worn.TryGetValue(group, out var old)) UnequipItem(old, triggerEquipEffects);
        m_worn[group] = item;
        item.m_equipped = true;
        m_inventory.Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        string group = m_worn.FirstOrDefault(p => p.Value == item).Key;
        if (group == null) return;
        m_worn.Remove(group);
        item.m_equipped = false;
        m_inventory.Changed();
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && m_worn.ContainsValue(item);

    public void UnequipAllItems()
    {
        foreach (var item in m_worn.Values.ToArray()) UnequipItem(item, false);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    /// <summary>The character's file; the stand-in world names it inside the game folder.</summary>
    public static string m_saveFile;

    public Container m_tombstone;

    /// <summary>Equipping takes no time here, so no equip action ever waits in a queue.</summary>
    public bool IsEquipActionQueued(ItemDrop.ItemData item) => false;
    public void RemoveEquipAction(ItemDrop.ItemData item) { }
    public bool IsTeleporting() => false;
    public bool TakeInput() => !IsDead();

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>Gear goes on or comes off; food is eaten, one of the stack.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory = inventory ?? m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item)) UnequipItem(item);
            else if (inventory != m_inventory) Message(MessageHud.MessageType.Center, "$msg_cantequip");
            else EquipItem(item);
        }
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            inventory.RemoveItem(item, 1);
            Message(MessageHud.MessageType.Center, "Ate " + Localization.instance.Localize(item.m_shared.m_name));
        }
        else Message(MessageHud.MessageType.Center, "$msg_cantuse");
    }

    /// <summary>Drops an amount of the item at the player's feet.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || !inventory.ContainsItem(item)) return false;
        if (amount >= item.m_stack) UnequipItem(item);
        inventory.RemoveItem(item, Math.Min(amount, item.m_stack));
        Message(MessageHud.MessageType.TopLeft, "Dropped " + Localization.instance.Localize(item.m_shared.m_name) + " x" + amount);
        return true;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Writes every item: name, stack, quality, cell, equipped, durability, world level and custom data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        var lines = m_inventory.GetAllItems().Select(i => string.Join("\t", i.m_dropPrefab.name,
            i.m_stack.ToString(Inv), i.m_quality.ToString(Inv), i.m_gridPos.x.ToString(Inv), i.m_gridPos.y.ToString(Inv),
            i.m_equipped ? "1" : "0", i.m_durability.ToString("R", Inv), i.m_worldLevel.ToString(Inv),
            string.Join(";", i.m_customData.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)))));
        Directory.CreateDirectory(Path.GetDirectoryName(m_saveFile));
        File.WriteAllLines(m_saveFile, lines);
    }

    /// <summary>Reads the items back where they were saved, in the grid or not, and puts on what was worn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        UnequipAllItems();
        m_inventory.m_inventory.Clear();
        if (!File.Exists(m_saveFile)) return;
        var worn = new List<ItemDrop.ItemData>();
        foreach (string line in File.ReadAllLines(m_saveFile))
        {
            string[] f = line.Split('\t');
            var prefab = ObjectDB.instance.GetItemPrefab(f[0]);
            if (prefab == null) continue;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = int.Parse(f[1], Inv);
            item.m_quality = int.Parse(f[2], Inv);
            item.m_gridPos = new Vector2i(int.Parse(f[3], Inv), int.Parse(f[4], Inv));
            item.m_durability = float.Parse(f[6], Inv);
            item.m_worldLevel = int.Parse(f[7], Inv);
            item.m_customData = new Dictionary<string, string>();
            foreach (string pair in f[8].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split('=');
                item.m_customData[Uri.UnescapeDataString(kv[0])] = Uri.UnescapeDataString(kv[1]);
            }
            m_inventory.m_inventory.Add(item);
            if (f[5] == "1") worn.Add(item);
        }
        foreach (var item in worn) EquipItem(item, false);
        m_inventory.Changed();
    }

    /// <summary>Death: everything goes into a tombstone where the player fell.</summary>
    public void OnDeath()
    {
        UnequipAllItems();
        var go = new GameObject("Player_tombstone");
        m_tombstone = go.AddComponent<Container>();
        m_tombstone.m_name = "Tombstone";
        m_tombstone.m_inventory = new Inventory("Grave", m_inventory.GetWidth(), m_inventory.GetHeight());
        m_tombstone.m_nview.m_owner = ZNetView.LocalId;
        m_tombstone.m_inventory.MoveInventoryToGrave(m_inventory);
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }
}

/// <summary>A networked object's view: who owns it.</summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>This client's id.</summary>
    public const long LocalId = 1;
    public long m_owner;
    public bool IsValid() => this != null;
    public bool IsOwner() => m_owner == LocalId;
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public Inventory m_inventory = new Inventory("Chest", 5, 2);
    public ZNetView m_nview;
    private bool m_inUse;

    private void Awake() { m_nview = gameObject.AddComponent<ZNetView>(); }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview.IsOwner();
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) { m_inUse = inUse; }
}

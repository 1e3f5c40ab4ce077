// Stand-in for the game's inventory screen and HUD (the game's own assembly, global namespace):
// the inventory window with its grids, drag, split dialog and Place stacks, the grid cells and
// their press handlers, tooltips, the HUD, the hotkey bar, the key hints and the message HUD.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The inventory window slides and fades with the animator's "visible" transition, and Hide marks
/// the next frame so that IsVisible still answers true while closing starts. Each frame, Update
/// refreshes the player grid, and also the container grid when the open chest is owned; a grid
/// rebuilds its cells only when its size changes. A left press goes from UIInputHandler through
/// InventoryGrid.OnLeftDown, which picks Split with Shift and Move with Control, to OnSelectedItem,
/// which drops, swaps, splits, moves or picks up. The carried item lives in m_dragGo and
/// m_dragItem, and MessageHud keeps every message in m_shown.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public Animator m_animator;
    /// <summary>The window that slides in while the "visible" transition runs.</summary>
    public RectTransform m_inventoryRoot;
    public RectTransform m_player, m_container, m_crafting, m_info, m_recipeListRoot;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public Button m_stackAllButton, m_craftButton;
    public TMP_Text m_armor, m_weight;
    public Container m_currentContainer;
    /// <summary>The frame after Hide(), in which the window starts to close and IsVisible() still answers true.</summary>
    private int m_closingFrame = -1;

    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;

    /// <summary>The split dialog: open while m_splitItem is set.</summary>
    public ItemDrop.ItemData m_splitItem;
    public Inventory m_splitInventory;

    private void Awake() { instance = this; }

    private void Start()
    {
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_stackAllButton.onClick.AddListener(OnStackAll);
    }

    public static bool IsVisible() => instance != null && (instance.m_animator.GetBool("visible") || Time.frameCount == instance.m_closingFrame);

    public void Show(Container container)
    {
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
        m_animator.SetBool("visible", true);
    }

    public void Hide()
    {
        SetupDragItem(null, null, 1);
        m_splitItem = null;
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        if (m_animator.GetBool("visible")) m_closingFrame = Time.frameCount + 1;
        m_animator.SetBool("visible", false);
    }

    /// <summary>
    /// The window stays active; while the "visible" transition runs it slides and fades in or
    /// out, and once hidden it sits above the screen.
    /// </summary>
    private void Update()
    {
        float left = m_animator.TransitionLeft;
        float shown = m_animator.GetBool("visible") ? 1f - left : left;
        m_inventoryRoot.anchoredPosition = new Vector2(0f, shown > 0f ? 80f * (1f - shown) : 2000f);
        m_inventoryRoot.GetComponent<CanvasGroup>().alpha = shown;
        Player player = Player.m_localPlayer;
        if (player == null || shown <= 0f) return;
        bool chest = m_currentContainer != null && m_currentContainer.IsOwner();
        m_container.gameObject.SetActive(chest);
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (chest) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        float armor = player.GetInventory().GetAllItems().Where(i => i.m_equipped).Sum(i => i.m_shared.m_armor);
        m_armor.text = armor.ToString("0");
        m_weight.text = player.GetInventory().GetAllItems().Count + "/" + (player.GetInventory().GetWidth() * player.GetInventory().GetHeight());
    }

    /// <summary>Carries an amount of an item, or with null ends the carry.</summary>
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) { Destroy(m_dragGo); m_dragGo = null; }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null) return;
        m_dragGo = Instantiate(m_playerGrid.m_elementPrefab, transform);
        m_dragGo.name = "drag_item";
        m_dragGo.SetActive(true);
        m_dragGo.GetComponent<InventoryElement>().m_icon.sprite = item.GetIcon();
    }

    public void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory)
    {
        m_splitItem = item;
        m_splitInventory = fromInventory;
    }

    /// <summary>The split dialog's OK: the chosen amount is carried.</summary>
    public void OnSplitOk(int amount)
    {
        if (m_splitItem == null) return;
        SetupDragItem(m_splitItem, m_splitInventory, Math.Max(1, Math.Min(amount, m_splitItem.m_stack)));
        m_splitItem = null;
    }

    /// <summary>A press on a grid cell: drop what is carried there, or pick up, split or move the cell's item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        Inventory target = grid.GetInventory();
        if (m_dragGo != null)
        {
            var drag = m_dragItem;
            Inventory from = m_dragInventory;
            if (target != from && player.IsItemEquiped(drag)) player.UnequipItem(drag);
            if (item == null || item == drag || item.Stacks(drag))
                target.MoveItemToThis(from, drag, m_dragAmount, pos.x, pos.y);
            else if (m_dragAmount == drag.m_stack)
            {
                if (target != from && player.IsItemEquiped(item)) player.UnequipItem(item);
                from.m_inventory.Remove(drag);
                target.m_inventory.Remove(item);
                item.m_gridPos = drag.m_gridPos;
                drag.m_gridPos = pos;
                from.m_inventory.Add(item);
                target.m_inventory.Add(drag);
                from.Changed();
                target.Changed();
            }
            SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Split && item.m_stack > 1) ShowSplitDialog(item, target);
        else if (mod == InventoryGrid.Modifier.Move)
        {
            if (m_currentContainer == null) return;
            Inventory other = target == player.GetInventory() ? m_currentContainer.GetInventory() : player.GetInventory();
            if (player.IsItemEquiped(item)) player.UnequipItem(item);
            other.MoveItemToThis(target, item);
        }
        else SetupDragItem(item, target, item.m_stack);
    }

    /// <summary>The Place stacks button.</summary>
    public void OnStackAll()
    {
        if (m_currentContainer == null || Player.m_localPlayer == null) return;
        int n = m_currentContainer.GetInventory().StackAll(Player.m_localPlayer.GetInventory());
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_stackall " + n);
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }

    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public RectTransform m_gridRoot;
    public RectTransform m_tooltipAnchor;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public Inventory m_inventory;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    private int m_builtW = -1, m_builtH = -1;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    /// <summary>One element per cell, filled from the item there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        if (w != m_builtW || h != m_builtH)
        {
            foreach (var e in m_elements) Destroy(e.gameObject);
            m_elements.Clear();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var go = Instantiate(m_elementPrefab, m_gridRoot);
                    go.SetActive(true);
                    var rt = (RectTransform)go.transform;
                    rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
                    rt.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    var element = go.GetComponent<InventoryElement>();
                    element.Initialize(x, y);
                    var input = go.GetComponent<UIInputHandler>();
                    input.m_onLeftDown = OnLeftDown;
                    input.m_onRightDown = OnRightClick;
                    m_elements.Add(element);
                }
            m_builtW = w;
            m_builtH = h;
        }
        foreach (var e in m_elements)
        {
            var item = m_inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
            e.m_icon.enabled = item != null;
            e.m_amount.enabled = item != null && item.m_shared.m_maxStackSize > 1;
            e.m_quality.enabled = item != null && item.m_shared.m_maxQuality > 1;
            e.m_equiped.enabled = item != null && item.m_equipped;
            e.m_durability.gameObject.SetActive(item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability());
            if (item == null) { e.m_tooltip.Set("", "", m_tooltipAnchor, default(Vector2)); continue; }
            e.m_icon.sprite = item.GetIcon();
            e.m_icon.color = item == dragItem ? Color.grey : Color.white;
            e.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
            e.m_quality.text = item.m_quality.ToString();
            e.m_durability.SetValue(item.GetDurabilityPercentage());
            e.m_tooltip.Set(item.m_shared.m_name, item.GetTooltip(), m_tooltipAnchor, default(Vector2));
        }
    }

    public Vector2i GetButtonPos(GameObject go)
    {
        int i = m_elements.FindIndex(e => e.gameObject == go);
        return i < 0 ? new Vector2i(-1, -1) : new Vector2i(i % m_inventory.GetWidth(), i / m_inventory.GetWidth());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLeftDown(UIInputHandler clickHandler)
    {
        Vector2i pos = GetButtonPos(clickHandler.gameObject);
        var mod = ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift) ? Modifier.Split
            : ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl) ? Modifier.Move : Modifier.Select;
        m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, mod);
    }

    public void OnRightClick(UIInputHandler element)
    {
        Vector2i pos = GetButtonPos(element.gameObject);
        var item = m_inventory.GetItemAt(pos.x, pos.y);
        if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.UseItem(m_inventory, item, true);
    }
}

/// <summary>One cell of a grid: its picture, texts, marks and tooltip.</summary>
public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public Image m_icon, m_equiped, m_queued, m_noteleport, m_food;
    public GuiBar m_durability;
    public TMP_Text m_amount, m_quality;
    public UITooltip m_tooltip;

    public void Initialize(int x, int y) { m_pos = new Vector2i(x, y); }
}

public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftDown, m_onRightDown, m_onLeftClick, m_onLeftUp, m_onPointerEnter;

    /// <summary>A press landing on this handler.</summary>
    public void OnPointerDown(bool right)
    {
        (right ? m_onRightDown : m_onLeftDown)?.Invoke(this);
        if (!right) m_onLeftClick?.Invoke(this);
        if (!right) m_onLeftUp?.Invoke(this);
    }
}

public class UIDragHandler : MonoBehaviour
{
    public Action<UIDragHandler> m_onBeginDrag, m_onEndDrag, m_onReleasedOn;
}

public class UITooltip : MonoBehaviour
{
    /// <summary>The tooltip on screen, if any.</summary>
    public static GameObject m_tooltip;
    public string m_topic = "", m_text = "";
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;

    public void Set(string topic, string text, RectTransform anchor, Vector2 fixedPosition)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
    }

    public static void HideTooltip()
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        m_tooltip = null;
    }
}

public class UIGamePad : MonoBehaviour { }

public class GuiBar : MonoBehaviour
{
    public float m_value = 1f;
    public Color m_color = new Color(1f, 0.8f, 0.2f);
    public Color m_originalColor = new Color(1f, 0.8f, 0.2f);

    public void SetValue(float value) { m_value = Mathf.Clamp01(value); }
    public void SetColor(Color color) { m_color = color; }
    public void ResetColor() { m_color = m_originalColor; }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public RectTransform m_healthPanel;
    public Image[] m_foodIcons = new Image[0];

    private void Awake() { instance = this; }
}

/// <summary>The bar of the first bag row's items, keys 1 to 8.</summary>
public class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public List<GameObject> m_elements = new List<GameObject>();

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        while (m_elements.Count < 8)
        {
            var go = Instantiate(m_elementPrefab, transform);
            go.SetActive(true);
            go.transform.localPosition = new Vector3(m_elements.Count * m_elementSpace, 0f, 0f);
            go.transform.Find("binding").GetComponent<TMP_Text>().text = (m_elements.Count + 1).ToString();
            m_elements.Add(go);
        }
        for (int i = 0; i < 8; i++)
        {
            var item = player.GetInventory().GetItemAt(i, 0);
            var t = m_elements[i].transform;
            t.Find("icon").gameObject.SetActive(item != null);
            if (item != null) t.Find("icon").GetComponent<Image>().sprite = item.GetIcon();
            t.Find("amount").gameObject.SetActive(item != null && item.m_shared.m_maxStackSize > 1);
            if (item != null) t.Find("amount").GetComponent<TMP_Text>().text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
            t.Find("equiped").gameObject.SetActive(item != null && item.m_equipped);
        }
    }
}

/// <summary>The strip of key hints at the bottom of the inventory screen, one strip with a chest open and one without.</summary>
public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_inventoryHints, m_inventoryWithContainerHints;
    public bool m_keyHintsEnabled = true;

    private void Awake() { instance = this; }

    private void Update()
    {
        var gui = InventoryGui.instance;
        bool open = InventoryGui.IsVisible(), chest = open && gui.m_currentContainer != null;
        m_inventoryHints.SetActive(m_keyHintsEnabled && open && !chest);
        m_inventoryWithContainerHints.SetActive(m_keyHintsEnabled && chest);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>Every message shown, in order.</summary>
    public readonly List<string> m_shown = new List<string>();

    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_shown.Add(type + ": " + text + (amount > 0 ? " x" + amount : ""));
    }
}

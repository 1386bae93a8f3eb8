// Stand-in for the game's world and screens (global namespace, as in the game):
// containers with the game's ownership RPCs, the kinds of object that carry unsafe containers, the
// player, the inventory screen with its container panel, input, tooltips, HUD, console and
// localization. Plain behaviour that lets the plug-in run; no rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PlayerProfile
{
    readonly long playerID;
    public PlayerProfile(long playerID) { this.playerID = playerID; }
    public long GetPlayerID() => playerID;
}

// The objects whose containers are unsafe to route from or to.
public class Ship : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class TombStone : MonoBehaviour { }
public class Incinerator : MonoBehaviour { }

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    public ZNetView m_nview;
    public uint m_lastRevision;
    Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height) { m_onChanged = OnContainerChanged };
        if (m_nview == null || !m_nview.IsValid()) return;
        // Only the place-stacks pair of RPCs is registered in this stub. The game's container also
        // registers its own requests and answers for opening the chest and for taking all.
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
    }

    void OnDestroy() => OnDestroyed();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroyed() { }

    void OnContainerChanged() { if (IsOwner()) Save(); }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public bool IsInUse() => m_nview.GetZDO().GetInt("InUse") == 1;
    public void SetInUse(bool inUse) => m_nview.GetZDO().Set("InUse", inUse ? 1 : 0);
    /// <summary>
    /// This stub grants access to every player. The game's check depends on the chest's privacy
    /// setting and on who built it.
    /// </summary>
    public bool CheckAccess(long playerID) => true;

    /// <summary>Writes the items to the ZDO.</summary>
    public void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("items", pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    /// <summary>Reads the items back from the ZDO when it changed since the last save or load.</summary>
    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        byte[] data = zdo.GetByteArray("items");
        if (data == null || zdo.DataRevision == m_lastRevision) return;
        m_inventory.Load(new ZPackage(data));
        m_lastRevision = zdo.DataRevision;
    }

    /// <summary>At the owner: hands ownership to the asker unless the chest is in use, and answers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestStack(long uid, long playerID)
    {
        if (!IsOwner()) return;
        bool granted = !IsInUse() && CheckAccess(playerID);
        if (granted) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "RPC_StackResponse", granted);
    }

    /// <summary>At the asker: with ownership granted, places the player's stacks into the chest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_StackResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted && IsOwner()) m_inventory.StackAll(Player.m_localPlayer.GetInventory(), true);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID source = default)
        => m_effectPrefabs.Select(p => UnityEngine.Object.Instantiate(p, basePos, baseRot)).ToArray();
}

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    protected bool m_dead;
    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();
    public virtual bool IsTeleporting() => false;
    public bool IsDead() => m_dead;
    public Vector3 GetCenterPoint() => transform.position + new Vector3(0f, 1f, 0f);
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool fromServer = false)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;

    /// <summary>Drops an amount of the item on the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (!inventory.ContainsItem(item)) return false;
        ItemDrop.DropItem(item, amount, GetCenterPoint(), Quaternion.identity);
        inventory.RemoveItem(item, amount);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public bool m_teleporting;
    public EffectList m_skillLevelupEffects = new EffectList();
    float teleportLeft;
    Vector3 teleportTarget;

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
    }

    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public override bool IsTeleporting() => m_teleporting;

    public void TeleportTo(Vector3 pos)
    {
        m_teleporting = true;
        teleportLeft = 1f;
        teleportTarget = pos;
    }

    void Update()
    {
        UpdateTeleport(Time.deltaTime);
        // The game brings a dead player back at the spawn point.
        if (m_dead) { m_dead = false; transform.position = Vector3.zero; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        teleportLeft -= dt;
        if (teleportLeft > 0f) return;
        transform.position = teleportTarget;
        m_teleporting = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        m_dead = true;
        if (InventoryGui.instance != null) InventoryGui.instance.Hide();
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    PlayerProfile profile;
    void Awake() { instance = this; profile = new PlayerProfile(76561000L); }
    public PlayerProfile GetPlayerProfile() => profile;

    /// <summary>
    /// This stub only writes a line of host output and saves nothing. The game writes the player's
    /// profile to disk here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool setLogoutPoint) => HostOutput.Write(setLogoutPoint ? "Game: profile saved, logged out" : "Game: profile saved");
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    void Awake() => instance = this;
    public void ShowMessage(MessageType type, string text) => HostOutput.Write($"{type}: {Localization.instance.Localize(text)}");
    public void QueueUnlockMsg(Sprite icon, string topic, string description) =>
        HostOutput.Write($"HUD: {Localization.instance.Localize(topic)} {Localization.instance.Localize(description)}");
}

public class Console : MonoBehaviour
{
    public static Console instance;
    void Awake() => instance = this;
    public void Print(string text) => HostOutput.Write("Console: " + text);
}

public class Localization
{
    public static Localization instance = new Localization();
    readonly Dictionary<string, string> words = new Dictionary<string, string>();
    public void AddWord(string key, string text) => words[key] = text;
    /// <summary>Replaces each $token that has a translation.</summary>
    public string Localize(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\$[A-Za-z0-9_]+", m => words.TryGetValue(m.Value.Substring(1), out string w) ? w : m.Value);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
}

public static class Utils
{
    /// <summary>Keeps the panel on the screen; there is no screen here, so it stays where it is.</summary>
    public static void ClampUIToScreen(RectTransform transform) { }
}

public class ZInput
{
    public static ZInput instance;
    static readonly HashSet<string> held = new HashSet<string>();
    static readonly HashSet<string> down = new HashSet<string>();
    static bool gamepad;

    public static Vector2 pointerPosition { get; set; }

    /// <summary>The host holds or presses a pad button, which makes the pad the active device.</summary>
    public static void HoldButton(string name) { held.Add(name); gamepad = true; }
    public static void PressButton(string name) { down.Add(name); gamepad = true; }
    public static void UseMouse() => gamepad = false;
    public static void ReleaseAll() { held.Clear(); down.Clear(); }
    public static void EndFrame() => down.Clear();

    public static bool IsGamepadActive() => gamepad;
    public static bool IsMouseActive() => !gamepad;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    /// <summary>
    /// This stub always returns false. The game's call reports the frame in which the key is
    /// released.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => held.Contains(name) || down.Contains(name);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => down.Contains(name);
    /// <summary>
    /// This stub always returns false, so no release of a pad button is ever seen. The game's call
    /// reports the frame in which the button is let go.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => false;

    /// <summary>
    /// This stub returns the button name in angle brackets. The game returns the text of the key or
    /// button that is bound to that name.
    /// </summary>
    public string GetBoundKeyString(string name, bool emptyStringOnMissingKey = false) => "<" + name + ">";
}

public class UITooltip : MonoBehaviour
{
    public static UITooltip m_current;
    public static GameObject m_tooltip;
    public GameObject m_tooltipPrefab;
    public GameObject m_gamepadFocusObject;
    public string m_topic = "";
    public string m_text = "";
    public float m_showTimer;

    /// <summary>The pointer or pad focus came onto the object: the tooltip shows after a short delay.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoverStart(GameObject go)
    {
        if (m_current != this) HideTooltip();
        m_current = this;
        m_showTimer = 0.1f;
    }

    void Update()
    {
        if (m_current != this || m_tooltip != null || m_tooltipPrefab == null) return;
        m_showTimer -= Time.deltaTime;
        if (m_showTimer > 0f) return;
        m_tooltip = Instantiate(m_tooltipPrefab, transform.root());
        m_tooltip.SetActive(true);
        TMP_Text[] texts = m_tooltip.GetComponentsInChildren<TMP_Text>();
        if (texts.Length > 0) texts[0].text = Localization.instance.Localize(m_topic);
        if (texts.Length > 1) texts[1].text = Localization.instance.Localize(m_text);
    }

    public static void HideTooltip()
    {
        if (m_tooltip) Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }
}

internal static class TransformRoot
{
    public static Transform root(this Transform t) { while (t.parent != null) t = t.parent; return t; }
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
    public string m_zinputKey;
    public bool m_availableForConsoleMouse = true;

    /// <summary>The bound pad button clicks this object's button while it is on screen.</summary>
    void Update()
    {
        if (m_hint) m_hint.SetActive(ZInput.IsGamepadActive() && !string.IsNullOrEmpty(m_zinputKey));
        if (string.IsNullOrEmpty(m_zinputKey) || !ZInput.GetButtonDown(m_zinputKey)) return;
        Button button = GetComponent<Button>();
        if (button && button.interactable) button.onClick.Invoke();
    }
}

public class InventoryElement : MonoBehaviour
{
    public UITooltip m_tooltip;
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public Inventory m_inventory;

    /// <summary>Drops an amount of an item from another grid into a slot of this one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos) =>
        m_inventory != null && m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Container m_currentContainer;
    public RectTransform m_container;
    public TextMeshProUGUI m_containerName;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;

    /// <summary>Builds the screen: the player's grid and the container panel with its name, take-all
    /// and place-stacks buttons; the panel shows only while a container is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        gameObject.AddComponent<Canvas>();
        m_playerGrid = Child("Player", transform).gameObject.AddComponent<InventoryGrid>();
        var tooltip = new GameObject("InventoryTooltip", typeof(RectTransform));
        Text(tooltip.transform, "Topic", "");
        Text(tooltip.transform, "Text", "");
        tooltip.SetActive(false);
        tooltip.transform.SetParent(transform);
        var element = new GameObject("Element", typeof(RectTransform));
        element.transform.SetParent(transform);
        element.SetActive(false);
        element.AddComponent<InventoryElement>().m_tooltip = element.AddComponent<UITooltip>();
        element.GetComponent<UITooltip>().m_tooltipPrefab = tooltip;
        m_playerGrid.m_elementPrefab = element;

        m_container = Child("Container", transform);
        m_container.gameObject.AddComponent<Image>();
        m_containerName = Text(m_container, "Name", "");
        m_containerGrid = Child("Grid", m_container).gameObject.AddComponent<InventoryGrid>();
        m_takeAllButton = PanelButton("TakeAll", "Take all", TakeAll);
        m_stackAllButton = PanelButton("StackAll", "Place stacks", StackAll);
        m_container.gameObject.SetActive(false);
    }

    static RectTransform Child(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent);
        return (RectTransform)go.transform;
    }

    static TextMeshProUGUI Text(Transform parent, string name, string text)
    {
        TextMeshProUGUI tmp = Child(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        tmp.text = text;
        return tmp;
    }

    Button PanelButton(string name, string label, Action click)
    {
        RectTransform rect = Child(name, m_container);
        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = rect.gameObject.AddComponent<Image>();
        Text(rect, "Text", label);
        rect.gameObject.AddComponent<UIGamePad>().m_hint = Text(rect, "Hint", "").gameObject;
        button.onClick.AddListener(() => click());
        return button;
    }

    void TakeAll()
    {
        Inventory chest = m_currentContainer.GetInventory();
        foreach (ItemDrop.ItemData item in chest.m_inventory.ToList()) Player.m_localPlayer.GetInventory().MoveItemToThis(chest, item);
    }

    void StackAll() => m_currentContainer.GetInventory().StackAll(Player.m_localPlayer.GetInventory(), true);

    public bool IsContainerOpen() => m_currentContainer != null;

    /// <summary>Escape or the pad's back button closes the open container.</summary>
    void Update()
    {
        if (IsContainerOpen() && (ZInput.GetKeyDown(KeyCode.Escape, false) || ZInput.GetButtonDown("JoyButtonB"))) Hide();
    }

    /// <summary>Opens the container's window; the chest is in use while it is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container)
    {
        if (m_currentContainer != null) Hide();
        m_currentContainer = container;
        container.SetInUse(true);
        m_playerGrid.m_inventory = Player.m_localPlayer.GetInventory();
        m_containerGrid.m_inventory = container.GetInventory();
        m_containerName.text = Localization.instance.Localize(container.m_name);
        m_container.gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (m_currentContainer != null && m_currentContainer.m_nview.IsValid()) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
        UITooltip.HideTooltip();
    }
}

/// <summary>Stand-in for the drawers mod's API: the drawers placed in the world.</summary>
public static class ItemDrawers_API
{
    public class Drawer
    {
        public string Prefab { get; set; }
        public Vector3 Position { get; set; }
        public int Amount { get; set; }
        public void Add(int amount) => Amount += amount;
    }

    public static readonly List<Drawer> Placed = new List<Drawer>();

    public static IEnumerable<Drawer> AllDrawersInRange(Vector3 position, float range) =>
        Placed.Where(d => Vector3.Distance(d.Position, position) <= range).ToList();
}

namespace HarmonyLib
{
    /// <summary>Stand-in for HarmonyX's UnpatchSelf, on Lib.Harmony.</summary>
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

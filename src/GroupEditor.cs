/*
 * Builds and runs a screen-space overlay, opened over an open chest, for editing named item groups
 * and for browsing and editing the prefix and postfix tokens behind the pattern rules. Open
 * snapshots the group contents, indexes every storable item from ObjectDB and the chest, builds
 * the canvas, and selects the group that holds the most of this chest's item kinds. Close tears
 * the canvas down and clears the per-session lists. Tick must be called every frame: it closes the
 * screen when the chest or player state no longer fits, runs the gamepad loop and handles the back
 * key. All state lives in static fields, so at most one screen exists at a time. Group edits write
 * straight into ItemGroups.Groups and are saved per group at once; token adds and renames are
 * previewed live and saved only when the edit ends, while deleting a token saves at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SmartContainers
{
  /// The grouping screen opened from a chest.
  public static class GroupEditor
  {
    /// <summary>
    /// Panel size in canvas units. The CanvasScaler set up in Build maps these units against a
    /// 1920x1080 reference.
    /// </summary>
    private const float Width = 960f;
    private const float Height = 630f;
    /// <summary>
    /// Cells per grid row. SetupGrid and the pad's row and column arithmetic in Move both use it,
    /// so the two must agree.
    /// </summary>
    private const int Columns = 10;
    /// <summary>
    /// Ten cells of 62, nine gaps of 4 and a padding of 4 on each side give 620 + 36 + 8 = 664, so
    /// a full row fills this width exactly.
    /// </summary>
    private const float GridWidth = 664f;

    /// <summary>
    /// Id of the group whose delete button was pressed once. A second press on the same id deletes
    /// the group, and most other actions disarm it through DisarmDelete.
    /// </summary>
    private static string pendingDelete;

    /// <summary>
    /// Cell fills by membership: Idle for no group, OneGroup for one and ManyGroups for two or
    /// more, as chosen by MembershipFill.
    /// </summary>
    static readonly Color Idle = new Color(0.12f, 0.09f, 0.06f, 0.95f);
    static readonly Color OneGroup = new Color(0.24f, 0.18f, 0.12f, 1f);
    static readonly Color ManyGroups = new Color(0.34f, 0.16f, 0.12f, 1f);
    static readonly Color Error = new Color(1f, 0.45f, 0.35f, 1f);
    static readonly Color Added = new Color(0.32f, 0.68f, 0.36f, 1f);
    /// <summary>
    /// Fills for items taken out of the selected group during this visit. They are drawn
    /// translucent so the items read as removed but can still be clicked back in.
    /// </summary>
    static readonly Color Pulled = new Color(0.28f, 0.30f, 0.32f, 0.45f);
    static readonly Color PulledHover = new Color(0.42f, 0.44f, 0.46f, 0.72f);
    static readonly Color[] GroupDots =
    {
      new Color(0.95f, 0.76f, 0.22f, 1f),  /* gold, first in the list */
      new Color(0.30f, 0.72f, 0.95f, 1f),  /* blue */
      new Color(0.92f, 0.40f, 0.58f, 1f),  /* rose */
      new Color(0.62f, 0.45f, 0.95f, 1f),  /* violet */
      new Color(0.95f, 0.50f, 0.22f, 1f)   /* orange */
    };

    /// Side length of one item cell.
    static float CellEdge { get { return 62f; } }
    /// <summary>
    /// Gap between cells and between list rows. CellPad is the inner padding of every grid and
    /// list.
    /// </summary>
    const float CellGap = 4f;
    const int CellPad = 4;

    // Rows of groups that hold something in this chest are tinted green.
    static readonly Color RowChest = new Color(0.28f, 0.48f, 0.30f, 1f);
    /// <summary>
    /// Label colour for group rows that touch this chest, used together with RowChest.
    /// </summary>
    static readonly Color ChestText = new Color(0.65f, 0.90f, 0.55f, 1f);

    // Group contents as they were when the screen opened, so newly added items can be
    // marked, and the items taken out of the selected group since it was picked.
    static readonly Dictionary<string, HashSet<string>> opened = new Dictionary<string, HashSet<string>>();
    /// <summary>
    /// Items removed from the selected group since it was picked. Their cells stay visible and
    /// greyed so a second click can restore them, and the set is cleared whenever the selection
    /// changes.
    /// </summary>
    static readonly HashSet<string> pulled = new HashSet<string>();

    /// <summary>
    /// Alias for the live group table. Every add or remove made here changes it directly, and
    /// ItemGroupUtils.SaveGroup is called for that group right after.
    /// </summary>
    static IDictionary<string, ISet<string>> groups { get { return ItemGroups.Groups; } }

    /// <summary>
    /// Every item id seen this visit, keyed by SCName. It includes placeholder entries for group
    /// members with no known item, and all cell lookups go through it.
    /// </summary>
    static readonly Dictionary<string, ItemInfo> known = new Dictionary<string, ItemInfo>();
    /// <summary>
    /// ObjectDB items only, without quest items, sorted by label. The search pop-up and the rule
    /// buckets draw from this list rather than from known.
    /// </summary>
    static readonly List<ItemInfo> catalog = new List<ItemInfo>();
    /// <summary>
    /// Group and chest cells are built once per open and afterwards only shown, hidden and
    /// repainted; groupCells covers every chest item and every group member.
    /// </summary>
    static readonly List<Cell> groupCells = new List<Cell>();
    static readonly List<Cell> chestCells = new List<Cell>();
    static readonly List<Row> rows = new List<Row>();
    /// <summary>
    /// Everything the search pop-up created, including the 'No match' label, so RefreshSearch can
    /// destroy it all. searchCells holds only the item cells.
    /// </summary>
    static readonly List<GameObject> searchRows = new List<GameObject>();
    static readonly List<Cell> searchCells = new List<Cell>();

    static GameObject canvas;
    static Container chest;
    /// <summary>
    /// Id of the selected group, or null. The methods that index groups[selected] check it for null
    /// first.
    /// </summary>
    static string selected;
    /// <summary>
    /// Group created during this session. It sorts to the top of the list so the new row is easy to
    /// find.
    /// </summary>
    static string fresh;
    /// <summary>
    /// Cell under the mouse or under the pad focus. PaintCell draws it lighter, with a frame and a
    /// bold name.
    /// </summary>
    static Cell hovered;

    // The chest's own contents.
    static readonly HashSet<string> chestNames = new HashSet<string>();
    /// <summary>
    /// Groups shown in the chest legend, in order. legendSlot maps each group to its index, and
    /// that index picks its GroupDots colour.
    /// </summary>
    static readonly List<string> legendOrder = new List<string>();
    /// Slot per group in the legend, so a chest marks the same dot on every cell.
    static readonly Dictionary<string, int> legendSlot = new Dictionary<string, int>();

    /// <summary>
    /// Group row under the mouse, so that repaints and pad moves keep its hover frame.
    /// </summary>
    static Row hotRow;
    static TMP_InputField nameInput;
    static TMP_InputField searchInput;
    static TMP_Text info;
    static TMP_Text status;
    static TMP_Text chestTitle;
    static Button newButton;
    static Button addAllButton;
    static Button addLooseButton;
    static Button groupsTab;
    static Button patternsTab;
    static ScrollRect itemScroll;
    static ScrollRect chestScroll;
    static RectTransform chestLegend;
    static ScrollRect listScroll;
    static RectTransform groupContent;
    /// <summary>
    /// True while the Patterns tab is shown. Many methods branch on it, and Area and Focus switch
    /// their backing fields with it.
    /// </summary>
    static bool rulesMode;

    static GameObject searchPopup;
    static RectTransform searchContent;
    static ScrollRect searchScroll;

    /// The game's item tooltip prefab, taken from the inventory grid on open.
    static GameObject tooltipPrefab;

    // Set while this screen reads ZInput itself, so BlockKeys lets those reads through.
    static bool polling;

    /// BlockKeys reads this on top of IsOpen, so the frame that consumes a key after the
    /// dialog closes is covered as well.
    static int blockFrame = -10;

    /// True while the screen is open and for a frame after it closes.
    internal static bool BlockKeys
    {
      // Reading the property while the screen is open stamps the current frame, so the block
      // always lasts one frame past the last open read.
      get
      {
        // Reads made by this screen itself set polling, and those reads must not be blocked.
        if (polling) return false;
        if (IsOpen)
        {
          blockFrame = Time.frameCount;
          return true;
        }

        // Example: a close on frame 100 leaves blockFrame at 100, so frames 100 and 101 are still
        // blocked and frame 102 is not. The starting value of -10 keeps frame 0 unblocked.
        return Time.frameCount <= blockFrame + 1;
      }
    }

    /// <summary>
    /// Both sprites are built on first use and kept for later opens.
    /// </summary>
    static Sprite dotSprite;
    static Sprite cornerSprite;
    static readonly Color CellFrameColor = new Color(0.82f, 0.74f, 0.52f, 0.55f);

    // Every family, prefix and postfix token, type bucket and item type, with the items
    // that land in each.
    static readonly List<RuleSet> ruleSets = new List<RuleSet>();
    /// <summary>
    /// RuleSets keyed by kind and id joined with a newline. ruleSets keeps them in insertion order
    /// for building the list.
    /// </summary>
    static readonly Dictionary<string, RuleSet> ruleByKey = new Dictionary<string, RuleSet>();
    static readonly List<RuleRowUi> ruleRows = new List<RuleRowUi>();
    static readonly List<Cell> ruleCells = new List<Cell>();
    /// <summary>
    /// Reused buffer for MatchingPostfixes, cleared before each item.
    /// </summary>
    static readonly List<string> postfixScratch = new List<string>();
    /// <summary>
    /// Input box shown in the rules list while a token is being added or renamed. It is replaced
    /// each time BuildRuleRows runs.
    /// </summary>
    static TMP_InputField composer;
    static bool addingPrefix;
    static bool addingPostfix;
    /// <summary>
    /// composerCommit marks a submit in progress, so the deselect it triggers is not read as a
    /// cancel. composerKeep asks that deselect to reopen the box after an invalid or duplicate
    /// token.
    /// </summary>
    static bool composerCommit;
    static bool composerKeep;
    /// <summary>
    /// A deselect without a submit sets composerCancel and records the frame. Tick acts on it only
    /// on a later frame, so a click that starts a new edit in the same frame can clear it first.
    /// </summary>
    static bool composerCancel;
    static int composerCancelFrame = -1;
    /// <summary>
    /// True between SnapshotEdit and EndEdit. editPrefixes and editPostfixes hold the token lists
    /// from before the edit, and editKind and editKindId hold the rule that was shown.
    /// </summary>
    static bool editing;
    static RuleKind editKind;
    static string editKindId;
    /// <summary>
    /// Token rule being renamed. AddRuleRow draws an input box in its place.
    /// </summary>
    static RuleSet renaming;
    static readonly List<string> editPrefixes = new List<string>();
    static readonly List<string> editPostfixes = new List<string>();
    static RectTransform ruleContent;
    static RuleSet shownRule;
    /// <summary>
    /// Kind and id of the token whose delete was pressed once, in the same form as the ruleByKey
    /// keys.
    /// </summary>
    static string pendingToken;

    // Controller on the group list and the item grids.
    static readonly Color FrameColor = new Color(1f, 0.86f, 0.2f, 1f);
    /// <summary>
    /// Pad position for each tab. Area 0 is the list, 1 the upper grid and 2 the chest grid, and
    /// focus is an index into that area's visible items.
    /// </summary>
    static int groupArea;
    static int groupFocus;
    static int ruleArea;
    static int ruleFocus;

    /// <summary>
    /// The Patterns tab has only the list and the rule grid.
    /// </summary>
    static int AreaCount { get { return rulesMode ? 2 : 3; } }
    /// <summary>
    /// Each tab keeps its own area and focus, so switching tabs and back returns the pad to where
    /// it was.
    /// </summary>
    static int Area { get { return rulesMode ? ruleArea : groupArea; } set { if (rulesMode) ruleArea = value; else groupArea = value; } }
    static int Focus { get { return rulesMode ? ruleFocus : groupFocus; } set { if (rulesMode) ruleFocus = value; else groupFocus = value; } }

    /// <summary>
    /// True once the pad has taken over. PadTick resets every focus to the top each time it turns
    /// true again.
    /// </summary>
    static bool padLive;
    static RectTransform areaFrame;
    /// <summary>
    /// Cell whose tooltip the pad opened, and its GameObject, so focusing the same cell again does
    /// not reopen the tooltip.
    /// </summary>
    static Cell padTip;
    static GameObject padTipRoot;
    /// <summary>
    /// Scratch buffer for GetWorldCorners in OpenTip.
    /// </summary>
    static readonly Vector3[] tipCorners = new Vector3[4];

    /// <summary>
    /// A destroyed canvas compares as false in Unity, so this also reads as closed once the canvas
    /// is gone.
    /// </summary>
    internal static bool IsOpen { get { return canvas; } }

    internal static void Tick()
    {
      // The deferred composer cancel runs before the IsOpen check, on any frame after the one
      // where the deselect happened. It cancels the token edit and puts the saved token lists
      // back.
      if (composerCancel && Time.frameCount > composerCancelFrame)
      {
        composerCancel = false;
        if (editing) EndEdit(true, true);
      }

      if (!IsOpen) return;

      InventoryGui gui = InventoryGui.instance;
      Player player = Player.m_localPlayer;
      // The screen follows the chest: it closes itself if the mod or grouping is switched off, the
      // inventory closes or shows another container, or the player is missing or dead.
      if (!Mod.modEnabled.Value || !Mod.groupingEnabled.Value
          || !gui || !gui.IsContainerOpen() || gui.m_currentContainer != chest
          || !player || player.IsDead())
      {
        Close();
        return;
      }

      // A click outside the search pop-up closes it.
      if ((searchPopup && searchPopup.activeSelf && ZInput.GetKeyDown(KeyCode.Mouse0, false)
           && !PointerOverSearch()))
      {
        CloseSearch();
      }

      // The pad loop runs on every open frame, before the back key is handled.
      PadTick();

      // An armed delete or token confirm is cancelled first; the next press closes.
      if (!BackPressed()) return;
      if (pendingDelete != null || pendingToken != null)
      {
        pendingDelete = null;
        pendingToken = null;
        SetStatus("", false);
        return;
      }

      Close();
    }

    static bool BackPressed()
    {
      // The finally clears polling even when the read throws, so a failed read does not leave
      // BlockKeys returning false.
      polling = true;
      try { return ZInput.GetKeyDown(KeyCode.Escape, false) || ZInput.GetButtonDown("JoyButtonB"); }
      finally { polling = false; }
    }

    /// <summary>
    /// Same guard as BackPressed, for any named pad button.
    /// </summary>
    static bool PadDown(string key)
    {
      polling = true;
      try { return ZInput.GetButtonDown(key); }
      finally { polling = false; }
    }

    /// <summary>
    /// Order matters: the group snapshot is taken before anything changes, Index fills known and
    /// catalog that Build needs for its cells, and Select runs last because it paints the rows and
    /// cells Build created.
    /// </summary>
    public static void Open(Inventory inventory, Container container)
    {
      // A second open while one is up, or a missing inventory or container, does nothing.
      if (IsOpen || inventory == null || !container) return;

      InventoryGui gui = InventoryGui.instance;
      if (!gui) return;

      GroupUi.Capture(gui);
      CaptureTooltip(gui);
      chest = container;
      selected = null;
      fresh = null;
      hovered = null;
      ResetFocus();

      UITooltip.HideTooltip();

      NoteOpened();
      Index(inventory);
      Build(gui);

      // Selects the group that holds the most of this chest's items, or no group if none holds
      // any.
      Select(BestGroup(), true);
    }

    public static void Close()
    {
      UITooltip.HideTooltip();
      if (canvas)
      {
        // Destroy takes effect at the end of the frame, but canvas is set to null below, so IsOpen
        // is false from here on.
        Object.Destroy(canvas);
        // Keep game input blocked for the rest of this frame, so the same key does not
        // also close the chest.
        blockFrame = Time.frameCount;
      }

      canvas = null;
      chest = null;
      hovered = null;
      ResetFocus();
      selected = null;
      fresh = null;
      pendingDelete = null;
      pendingToken = null;
      opened.Clear();
      pulled.Clear();
      known.Clear();
      catalog.Clear();
      groupCells.Clear();
      chestCells.Clear();
      rows.Clear();
      searchRows.Clear();
      searchCells.Clear();
      chestNames.Clear();
      legendOrder.Clear();
      legendSlot.Clear();

      // Closing in the middle of a token edit puts back the lists from before the edit without
      // calling SaveTokens, the same as a cancel.
      if (editing) { ItemGroups.SetPrefixes(editPrefixes); ItemGroups.SetPostfixes(editPostfixes); }
      ruleSets.Clear();
      ruleByKey.Clear();
      ruleRows.Clear();
      ruleCells.Clear();
      rulesMode = false;
      shownRule = null;
      groupContent = null;
      ruleContent = null;
      composer = null;
      addingPrefix = false;
      addingPostfix = false;
      composerCommit = false;
      composerKeep = false;
      composerCancel = false;
      editing = false;
      renaming = null;
    }

    /// Taken when the screen opens, so later edits can be told apart.
    static void NoteOpened()
    {
      // Each set is copied, so later edits to the live sets leave the snapshot that NewlyAdded
      // compares against unchanged.
      opened.Clear();
      foreach (KeyValuePair<string, ISet<string>> pair in groups)
      {
        opened[pair.Key] = new HashSet<string>(pair.Value);
      }
    }

    /// <summary>
    /// Fills known from three sources in turn: every storable ObjectDB item, then the chest's
    /// items, then placeholder entries for group members that neither source knows. Remember keeps
    /// the first entry per SCName, so ObjectDB data wins over chest data.
    /// </summary>
    static void Index(Inventory inventory)
    {
      known.Clear();
      catalog.Clear();
      chestNames.Clear();

      ObjectDB db = ObjectDB.instance;
      if (db != null && db.m_items != null)
      {
        foreach (GameObject obj in db.m_items)
        {
          if (!obj) continue;
          ItemDrop drop = obj.GetComponent<ItemDrop>();
          ItemDrop.ItemData.SharedData shared = drop != null && drop.m_itemData != null
            ? drop.m_itemData.m_shared : null;
          if (shared == null || !StorableName(shared.m_name)) continue;

          // This local bool hides the static fresh field. It is true when the id is new here, so
          // an item listed twice in ObjectDB enters catalog only once.
          bool fresh = !known.ContainsKey(shared.m_name.SCName());
          ItemInfo info = Remember(shared.m_name, shared.m_description, shared.m_icons,
            shared.m_itemType);
          // Quest items are still remembered for lookups but are left out of search and the rule
          // buckets, both of which read catalog.
          if (fresh && info != null && !shared.m_questItem) catalog.Add(info);
        }
      }

      foreach (ItemDrop.ItemData item in inventory.m_inventory)
      {
        if (item == null || item.m_shared == null || !StorableName(item.m_shared.m_name)) continue;
        // chestNames is a set, so several stacks of one item count once.
        chestNames.Add(item.m_shared.m_name.SCName());
        Remember(item.m_shared.m_name, item.m_shared.m_description, item.m_shared.m_icons,
          item.m_shared.m_itemType);
      }

      // Group members the item list does not know still get an entry, named by their id.
      foreach (ISet<string> names in groups.Values)
      {
        // Placeholder entries use the id as label and topic, with no icon and HasType false, so
        // their tooltips show no type line.
        foreach (string sc in names)
        {
          if (!known.ContainsKey(sc))
            known[sc] = new ItemInfo { ScName = sc, Label = sc, Topic = sc };
        }
      }

      // Sorted by localized label, so search results and rule cards come out alphabetical.
      catalog.Sort((a, b) =>
        string.Compare(a.Label, b.Label, StringComparison.CurrentCultureIgnoreCase));

      // Rule buckets are built from the finished catalog, so this call must stay last.
      IndexRules();
    }

    static bool StorableName(string raw)
    {
      // Only names that begin with $item_ or $mod_ count; any other, empty or null name is skipped
      // wherever StorableName is used.
      return !string.IsNullOrEmpty(raw) && (raw.StartsWith("$item_") || raw.StartsWith("$mod_"));
    }

    /// <summary>
    /// An id already seen returns its existing entry, so the description and icon of a later call
    /// are ignored.
    /// </summary>
    static ItemInfo Remember(string raw, string description, Sprite[] icons, ItemDrop.ItemData.ItemType itemType)
    {
      if (!StorableName(raw)) return null;

      string sc = raw.SCName();
      ItemInfo seen;
      if (known.TryGetValue(sc, out seen)) return seen;

      Sprite icon = null;
      if (icons != null && icons.Length > 0) icon = icons[0];

      // The label falls back to the raw name when Localization is not available.
      string label = Localization.instance != null ? Localization.instance.Localize(raw) : raw;
      ItemInfo info = new ItemInfo
      {
        ScName = sc, Label = label, Topic = raw, Description = description ?? "",
        Icon = icon, ItemType = itemType, HasType = true
      };
      known[sc] = info;
      return info;
    }

    /// Borrows the tooltip prefab the inventory grid uses for its slots.
    static void CaptureTooltip(InventoryGui gui)
    {
      // Reset first, so a missing element leaves cells without tooltips rather than keeping a
      // prefab from an earlier open; BindTip does nothing while this is null.
      tooltipPrefab = null;
      InventoryGrid grid = gui.m_playerGrid;
      InventoryElement element = grid && grid.m_elementPrefab
        ? grid.m_elementPrefab.GetComponent<InventoryElement>() : null;
      if (element && element.m_tooltip)
        tooltipPrefab = element.m_tooltip.m_tooltipPrefab;
    }

    /// <summary>
    /// Counts the chest's items per group. Only a strictly higher count replaces the best, so on a
    /// tie the group met first while enumerating wins, and zero hits leaves null. Example: chest
    /// items A, B and C, with group X holding A and B and group Y holding C, selects X.
    /// </summary>
    static string BestGroup()
    {
      string best = null;
      int bestHits = 0;
      foreach (KeyValuePair<string, ISet<string>> pair in groups)
      {
        int hits = 0;
        foreach (string sc in chestNames) if (pair.Value.Contains(sc)) hits++;
        if (hits <= bestHits) continue;
        bestHits = hits;
        best = pair.Key;
      }

      return best;
    }

    // --------------------------------------------------------------- UI assembly

    static void Build(InventoryGui gui)
    {
      canvas = new GameObject("SmartContainersGroups", typeof(RectTransform), typeof(Canvas),
        typeof(CanvasScaler), typeof(GraphicRaycaster));
      Canvas overlay = canvas.GetComponent<Canvas>();
      overlay.renderMode = RenderMode.ScreenSpaceOverlay;
      Canvas above = gui.GetComponentInParent<Canvas>();
      // Sorts 120 above the canvas that holds the inventory, or at 1020 when none is found, so the
      // overlay draws over the inventory.
      overlay.sortingOrder = above ? above.sortingOrder + 120 : 1020;

      // Scale with the screen so the fixed-size panel fits any resolution.
      CanvasScaler scaler = canvas.GetComponent<CanvasScaler>();
      scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
      scaler.referenceResolution = new Vector2(1920f, 1080f);
      // A value of 0.5 scales the panel by a blend of the width and height ratios against
      // 1920x1080.
      scaler.matchWidthOrHeight = 0.5f;

      RectTransform full = GroupUi.AddImage("Backdrop", canvas.transform,
        new Color(0f, 0f, 0f, 0.65f)).rectTransform;
      // Dims the game behind the panel.
      GroupUi.Stretch(full, 0f);

      RectTransform panel = GroupUi.Panel(canvas.transform).rectTransform;
      panel.anchorMin = new Vector2(0.5f, 0.5f);
      panel.anchorMax = new Vector2(0.5f, 0.5f);
      panel.pivot = new Vector2(0.5f, 0.5f);
      panel.anchoredPosition = Vector2.zero;
      panel.sizeDelta = new Vector2(Width, Height);

      // Tabs lead because they switch the whole right column, not the status line.
      groupsTab = GroupUi.Button(panel, "Groups", 20f, 14f, 118f, 30f,
        () => SetReference(false));
      patternsTab = GroupUi.Button(panel, "Patterns", 144f, 14f, 118f, 30f,
        () => SetReference(true));
      // Only the Groups tab carries the JoyMenu glyph; PadTick toggles the tab on that key.
      BindTabGlyph(groupsTab);
      PaintTabs();

      // The name box takes up to 48 characters, the same limit ValidId enforces.
      nameInput = GroupUi.Input(panel, "New group name", 20f, 50f, 168f, 32f, 48);
      newButton = GroupUi.Button(panel, "New", 196f, 50f, 64f, 32f, CreateGroup);
      // The glyph is only a label. PadTick polls JoyMap itself and calls CreateGroup.
      BindPadHint(newButton, "JoyMap");

      // Spans the grid's width, so it reads as a header for what sits below.
      searchInput = GroupUi.Input(panel, "Find an item to add", 276f, 50f, GridWidth, 32f, 40);
      // Every keystroke rebuilds the result grid.
      searchInput.onValueChanged.AddListener(_ => RefreshSearch());
      // Clicking back in with text left in it brings the results back.
      searchInput.onSelect.AddListener(text =>
      {
        if (!string.IsNullOrEmpty(text.Trim())) RefreshSearch();
      });

      // This scroll rect is shared: its content is groupContent on the Groups tab and ruleContent
      // on the Patterns tab.
      listScroll = Scroll(panel, "Groups", 20f, 94f, 240f, 468f, out groupContent);
      listScroll.scrollSensitivity = 500f;
      VerticalLayoutGroup listLayout = groupContent.gameObject.AddComponent<VerticalLayoutGroup>();
      listLayout.spacing = CellGap;
      listLayout.padding = new RectOffset(CellPad, CellPad, CellPad, CellPad);
      listLayout.childControlWidth = true;
      listLayout.childControlHeight = true;
      listLayout.childForceExpandWidth = true;
      listLayout.childForceExpandHeight = false;
      // The fitter grows the content to the preferred height of its rows, so the scroll rect has
      // something to scroll.
      groupContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
        ContentSizeFitter.FitMode.PreferredSize;
      RebuildRows(groupContent);

      // Patterns tab content: same scroll viewport, swapped when the tab flips.
      ruleContent = GroupUi.Rect("Rules", listScroll.transform, 0f, 0f, 0f, 0f);
      // Anchored to the top and stretched across, like the content Scroll makes, so both contents
      // sit alike in the viewport.
      ruleContent.anchorMin = new Vector2(0f, 1f);
      ruleContent.anchorMax = new Vector2(1f, 1f);
      ruleContent.pivot = new Vector2(0.5f, 1f);
      ruleContent.anchoredPosition = Vector2.zero;
      ruleContent.sizeDelta = Vector2.zero;
      VerticalLayoutGroup ruleLayout = ruleContent.gameObject.AddComponent<VerticalLayoutGroup>();
      ruleLayout.spacing = CellGap;
      ruleLayout.padding = new RectOffset(CellPad, CellPad, CellPad, CellPad);
      ruleLayout.childControlWidth = true;
      ruleLayout.childControlHeight = true;
      ruleLayout.childForceExpandWidth = true;
      ruleLayout.childForceExpandHeight = false;
      ruleContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
        ContentSizeFitter.FitMode.PreferredSize;
      // Rule rows are built now and kept hidden, so a tab switch only swaps which content is
      // shown.
      BuildRuleRows();
      ruleContent.gameObject.SetActive(false);

      // One-line summary of the selected group. On the Patterns tab SetReference moves it and
      // turns it into a wrapped description of the shown rule.
      info = GroupUi.Text(panel, "", 276f, 88f, GridWidth, 22f, 16f);
      info.color = Color.white;
      info.richText = true;
      info.overflowMode = TextOverflowModes.Overflow;

      // The selected group's items on top, this chest's items below.
      RectTransform current;
      // Upper grid, 208 high, with room for three rows of cells: 3 × 62 + 2 × 4 + 8 = 202.
      itemScroll = Scroll(panel, "Items", 276f, 110f, GridWidth, 208f, out current);
      SetupGrid(current);

      // This loop variable hides the static info text field inside the loop.
      foreach (ItemInfo info in GroupSeed()) groupCells.Add(MakeCell(current, info, CellRole.Group));

      chestTitle = GroupUi.Text(panel, "This chest", 276f, 342f, 90f, 20f, 15f);
      chestLegend = GroupUi.Rect("ChestLegend", panel, 370f, 342f, 566f, 20f);
      // Legend entries sit left to right at fixed sizes; RefreshChestLegend refills the legend on
      // every visibility pass.
      HorizontalLayoutGroup legendLayout = chestLegend.gameObject.AddComponent<HorizontalLayoutGroup>();
      legendLayout.spacing = 10f;
      legendLayout.childAlignment = TextAnchor.MiddleLeft;
      legendLayout.childControlWidth = false;
      legendLayout.childControlHeight = false;
      legendLayout.childForceExpandWidth = false;
      legendLayout.childForceExpandHeight = false;
      addAllButton = GroupUi.Button(panel, "Add all", 276f, 370f, 128f, 28f,
        () => AddChest(false));
      addLooseButton = GroupUi.Button(panel, "Add ungrouped", 412f, 370f, 168f, 28f,
        () => AddChest(true));
      // Stick-press glyphs only; PadTick polls JoyLStick and JoyRStick for the two add buttons.
      BindPadHint(addAllButton, "JoyLStick");
      BindPadHint(addLooseButton, "JoyRStick");

      // 136px is two rows of cells.
      chestScroll = Scroll(panel, "Chest", 276f, 406f, GridWidth, 136f, out current);
      SetupGrid(current);

      foreach (ItemInfo info in ChestItems()) chestCells.Add(MakeCell(current, info, CellRole.Chest));

      // One panel holding the match grid and both buttons, toggled as a unit.
      RectTransform searchOverlay = GroupUi.Rect("SearchOverlay", panel, 276f, 86f, GridWidth, 232f);
      searchOverlay.gameObject.AddComponent<Image>().color = new Color(0.12f, 0.08f, 0.05f, 0.98f);
      searchScroll = Scroll(searchOverlay, "SearchHits", 0f, 0f, GridWidth, 192f, out searchContent);
      // Transparent viewport, so the overlay's own fill shows through.
      searchScroll.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
      SetupGrid(searchContent);
      // Bottom corners, so they stop one row short of the status line.
      GroupUi.Button(searchOverlay, "ADD ALL", 8f, 196f, 150f, 32f, AddAllSearch);
      GroupUi.Button(searchOverlay, "CLOSE", 506f, 196f, 150f, 32f, CloseSearch);
      searchPopup = searchOverlay.gameObject;
      // Hidden until a query is typed; RefreshSearch shows it and brings it to the front.
      searchPopup.SetActive(false);

      // Status and error line. SetStatus writes it, and the delete and token prompts use it for
      // their second-press hint.
      status = GroupUi.Text(panel, "", 276f, 542f, 530f, 40f, 17f);
      status.overflowMode = TextOverflowModes.Overflow;

      GroupUi.Button(panel, "Close", 820f, 580f, 120f, 34f, Close);
    }

    /// Gamepad glyph beside the tabs, with no label.
    static void BindTabGlyph(Button button)
    {
      // The hint is then moved onto the tab's right edge, reaching 11 units past it toward the
      // Patterns tab, and drawn at a fixed small size.
      BindPadHint(button, "JoyMenu");

      UIGamePad pad = button ? button.GetComponent<UIGamePad>() : null;
      GameObject hint = pad ? pad.m_hint : null;
      if (!hint) return;

      RectTransform rect = hint.GetComponent<RectTransform>();
      rect.anchorMin = new Vector2(1f, 0.5f);
      rect.anchorMax = new Vector2(1f, 0.5f);
      rect.pivot = new Vector2(1f, 0.5f);
      rect.sizeDelta = new Vector2(26f, 26f);
      rect.anchoredPosition = new Vector2(11f, 0f);

      TextMeshProUGUI text = hint.GetComponent<TextMeshProUGUI>();
      if (!text) return;

      text.alignment = TextAlignmentOptions.MidlineRight;
      text.enableAutoSizing = false;
      text.fontSize = 15f;
      text.overflowMode = TextOverflowModes.Overflow;
      text.raycastTarget = false;
    }

    /// Adds the vanilla gamepad hint for the given key to a button.
    static void BindPadHint(Button button, string key)
    {
      // ZInput is needed to look up the label of the bound key; without it the button gets no
      // glyph.
      if (!button || ZInput.instance == null) return;

      button.gameObject.AddComponent<UIGamePad>();
      GuiFactory.InitJoyKey(button.transform, key, ZInput.instance.GetBoundKeyString(key, false));
      // The screen polls the key itself, so the pad component must not react to it.
      button.GetComponent<UIGamePad>().m_zinputKey = null;
    }

    /// The delete hint on each group row; shown only for the row the pad focuses.
    static void BindDeleteHint(Button button)
    {
      // Every deletable row gets an X glyph, but only the focused row should show it.
      BindPadHint(button, "JoyButtonX");
      UIGamePad pad = button.GetComponent<UIGamePad>();
      if (!pad) return;

      // SyncDeleteHints drives the hint instead of the component.
      pad.enabled = false;

      // The label is made smaller and centred so it fits the 22-unit delete button.
      GameObject label = pad.m_hint;
      if (!label) return;
      TextMeshProUGUI tmp = label.GetComponent<TextMeshProUGUI>();
      if (tmp)
      {
        tmp.enableAutoSizing = false;
        tmp.fontSize = 13f;
        tmp.overflowMode = TextOverflowModes.Overflow;
        tmp.alignment = TextAlignmentOptions.Center;
      }
    }

    /// <summary>
    /// Creates a dark, clipped viewport with a top-anchored content child and a vertical-only
    /// scroll rect; the caller fills the content and adds its layout. Clamped movement without
    /// inertia keeps the view from moving past either end.
    /// </summary>
    static ScrollRect Scroll(Transform parent, string name, float x, float y, float width, float height, out RectTransform content)
    {
      RectTransform view = GroupUi.Rect(name, parent, x, y, width, height);
      view.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
      view.gameObject.AddComponent<RectMask2D>();

      content = GroupUi.Rect("Content", view, 0f, 0f, 0f, 0f);
      content.anchorMin = new Vector2(0f, 1f);
      content.anchorMax = new Vector2(1f, 1f);
      content.pivot = new Vector2(0.5f, 1f);
      content.anchoredPosition = Vector2.zero;
      content.sizeDelta = Vector2.zero;

      ScrollRect scroll = view.gameObject.AddComponent<ScrollRect>();
      scroll.horizontal = false;
      scroll.vertical = true;
      scroll.movementType = ScrollRect.MovementType.Clamped;
      scroll.inertia = false;
      scroll.scrollSensitivity = 500f;
      scroll.viewport = view;
      scroll.content = content;
      return scroll;
    }

    /// <summary>
    /// Fixed ten-column grid. Move's index arithmetic depends on it: visible cell i sits at row i /
    /// 10 and column i % 10.
    /// </summary>
    static void SetupGrid(RectTransform content)
    {
      GridLayoutGroup grid = content.gameObject.AddComponent<GridLayoutGroup>();
      grid.cellSize = new Vector2(CellEdge, CellEdge);
      grid.spacing = new Vector2(CellGap, CellGap);
      grid.padding = new RectOffset(CellPad, CellPad, CellPad, CellPad);
      grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
      grid.constraintCount = Columns;
      grid.childAlignment = TextAnchor.UpperLeft;

      content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
    }

    /// Everything in this chest plus every member of any group.
    static IEnumerable<ItemInfo> GroupSeed()
    {
      // A set, so an item that is both in the chest and in a group gets a single cell; ids without
      // an entry in known are dropped.
      HashSet<string> keep = new HashSet<string>(chestNames);
      foreach (ISet<string> names in groups.Values) keep.UnionWith(names);

      return keep
        .Select(sc => { ItemInfo info; return known.TryGetValue(sc, out info) ? info : null; })
        .Where(info => info != null)
        .OrderBy(info => info.Label, StringComparer.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// One cell per distinct chest item, ordered by label.
    /// </summary>
    static IEnumerable<ItemInfo> ChestItems()
    {
      return chestNames
        .Select(sc => { ItemInfo info; return known.TryGetValue(sc, out info) ? info : null; })
        .Where(info => info != null)
        .OrderBy(info => info.Label, StringComparer.CurrentCultureIgnoreCase);
    }

    // ----------------------------------------------------------- group list

    static void RebuildRows(RectTransform content)
    {
      // The hover target goes away with the old buttons.
      hotRow = null;
      foreach (Row row in rows)
      {
        // Each row's button is the GameObject of its Background, so destroying it removes the row
        // and its delete button.
        if (row.Background) Object.Destroy(row.Background.gameObject);
      }
      rows.Clear();

      // This ordering is repeated in OrderRows and GroupList, and the pad's focus index assumes
      // all three agree: the new group first, then groups that touch the chest, then custom before
      // built-in, then by name.
      foreach (string groupId in groups.Keys
        .OrderBy(key => key == fresh ? 0 : 1)
        // Groups this chest uses sit above the rest.
        .ThenBy(key => HitsChest(key) ? 0 : 1)
        .ThenBy(key => Mod.isSystemGroup(key) ? 1 : 0)
        .ThenBy(key => key, StringComparer.OrdinalIgnoreCase))
      {
        // Copied into a local scoped to the loop body, so each closure captures its own id.
        string id = groupId;
        Button button = GroupUi.Button(content, id, 0f, 0f, 220f, 28f, () => Select(id, true));

        LayoutElement sizing = button.gameObject.AddComponent<LayoutElement>();
        sizing.preferredHeight = 28f;
        sizing.minHeight = 28f;

        // Only custom groups get a delete button, so their label is 36 units narrower to leave
        // room for it.
        bool custom = !Mod.isSystemGroup(id);
        TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>();
        label.alignment = TextAlignmentOptions.MidlineLeft;
        label.rectTransform.anchoredPosition = new Vector2(16f, 0f);
        label.rectTransform.sizeDelta = new Vector2(custom ? 160f : 196f, 28f);

        // Thin bar at the left edge, shown only on the selected row.
        Image mark = GroupUi.AddImage("Mark", button.transform, new Color(0.95f, 0.78f, 0.28f, 1f));
        mark.raycastTarget = false;
        RectTransform markRect = mark.rectTransform;
        markRect.anchorMin = new Vector2(0f, 0.18f);
        markRect.anchorMax = new Vector2(0f, 0.82f);
        markRect.pivot = new Vector2(0f, 0.5f);
        markRect.sizeDelta = new Vector2(4f, 0f);
        markRect.anchoredPosition = new Vector2(6f, 0f);
        mark.enabled = false;

        GameObject deleteHint = null;
        if (custom)
        {
          Button delete = GroupUi.Button(button.transform, "x", 0f, 0f, 22f, 22f,
            () => DeleteGroup(id));
          PinRight(delete.GetComponent<RectTransform>(), 22f);
          BindDeleteHint(delete);
          UIGamePad hint = delete.GetComponent<UIGamePad>();
          if (hint) deleteHint = hint.m_hint;
        }
        Row row = new Row { Id = id, Background = button.image, Mark = mark, Label = label, DeleteHint = deleteHint };
        // Yellow outline, shown while the mouse is over the row or the pad focuses it.
        row.Frame = CellFrame(button.transform, new Color(1f, 0.86f, 0.2f, 1f), 1f);

        RowHover hover = button.gameObject.AddComponent<RowHover>();
        // Exit keeps the frame while the pad still focuses this row, and clears hotRow only when
        // this row owns it, in case Enter on another row has already run.
        hover.Enter = () => { hotRow = row; if (row.Frame) row.Frame.SetActive(true); };
        hover.Exit = () => { if (ReferenceEquals(hotRow, row)) hotRow = null; if (row.Frame) row.Frame.SetActive(PadOnRow(row)); };

        rows.Add(row);
      }

      // Paints the labels and counts, then reorders the row siblings.
      PaintRows();
      ResetScroll(listScroll);
    }

    /// <summary>
    /// Builds one item cell: a button-backed background, an optional icon, a name bar and a hidden
    /// frame, plus role extras (the new-item corner for group cells, the group dots for chest
    /// cells). Hover goes through SetHovered, so PaintCell stays the only method that paints cells.
    /// </summary>
    static Cell MakeCell(RectTransform content, ItemInfo item, CellRole role)
    {
      GameObject obj = new GameObject("Item", typeof(RectTransform), typeof(Image), typeof(UnityEngine.UI.Button));
      obj.transform.SetParent(content, false);
      Image background = obj.GetComponent<Image>();
      background.color = Idle;
      UnityEngine.UI.Button button = obj.GetComponent<UnityEngine.UI.Button>();
      button.targetGraphic = background;

      // The cell paints its own hover state, so the button adds no transition or navigation.
      button.transition = UnityEngine.UI.Selectable.Transition.None;
      button.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
      Cell cell = new Cell { Info = item, Role = role, Root = obj, Background = background };

      string sc = item.ScName;
      // Rule cards are reference-only.
      button.onClick.AddListener(() =>
      {
        // Group cells toggle membership, search cells add and repaint themselves, and chest cells
        // add.
        if (role == CellRole.Rule) return;
        if (role == CellRole.Group) ToggleGroupCell(sc);
        else if (role == CellRole.Search) PickSearch(sc);
        else AddFromChest(sc);
      });

      CellHover hover = obj.AddComponent<CellHover>();
      hover.Enter = () => SetHovered(cell);
      hover.Exit = () => { if (ReferenceEquals(hovered, cell)) SetHovered(null); };

      // Clips the name and the icon to the cell's bounds.
      obj.AddComponent<RectMask2D>();

      if (item.Icon)
      {
        // Above the name bar, with a small inset on the other sides.
        Image icon = GroupUi.AddImage("Icon", obj.transform, Color.white);
        RectTransform iconRect = icon.rectTransform;
        iconRect.anchorMin = Vector2.zero;
        iconRect.anchorMax = Vector2.one;
        // With CellEdge at 62 this gives about 2.4 on the sides, about 1.2 at the top and 15.5 at
        // the bottom, which keeps the icon clear of the name bar.
        float inset = CellEdge * 0.03846154f;
        float bottom = CellEdge * 0.01923077f;
        float label = CellEdge * 0.25f;
        iconRect.offsetMin = new Vector2(inset, label);
        iconRect.offsetMax = new Vector2(-inset, -bottom);
        icon.sprite = item.Icon;
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        cell.Icon = icon;
      }

      Image nameBar = GroupUi.AddImage("NameBar", obj.transform, new Color(0f, 0f, 0f, 0.78f));
      nameBar.raycastTarget = false;
      RectTransform barRect = nameBar.rectTransform;
      barRect.anchorMin = Vector2.zero;
      barRect.anchorMax = new Vector2(1f, 0f);
      barRect.pivot = new Vector2(0.5f, 0f);
      // For a 62-unit cell the bar is 15.5 high and the font size is about 13.1.
      float barHeight = CellEdge * 0.25f;
      float fontSize = CellEdge * 0.21153846f;
      barRect.sizeDelta = new Vector2(0f, barHeight);
      barRect.anchoredPosition = Vector2.zero;

      // Stretched over the bar with a fixed size, the way the vanilla grids label their slots.
      TextMeshProUGUI name = GroupUi.Text(barRect, item.Label, 0f, 0f, CellEdge, barHeight, fontSize);
      GroupUi.Stretch(name.rectTransform, 0f);
      name.alignment = TextAlignmentOptions.Center;
      name.fontSize = fontSize;
      name.textWrappingMode = TextWrappingModes.NoWrap;
      name.overflowMode = TextOverflowModes.Ellipsis;
      name.color = new Color(1f, 0.95f, 0.86f, 1f);
      cell.Name = name;

      if (role == CellRole.Group) cell.Dot = NewDot(obj.transform);
      if (role == CellRole.Chest) ChestMarks(cell, obj.transform);

      // Hover outline, switched on by PaintCell.
      cell.Frame = CellFrame(obj.transform, CellFrameColor, 1f);

      // The action line starts empty; PaintCell rebinds the tooltip with the text for the cell's
      // role.
      BindTip(obj, item, "");
      return cell;
    }

    /// <summary>
    /// Four bars of the given thickness along the inside edges, hidden at first.
    /// </summary>
    static GameObject CellFrame(Transform parent, Color color, float thickness)
    {
      GameObject obj = new GameObject("Frame", typeof(RectTransform));
      obj.transform.SetParent(parent, false);
      RectTransform rect = (RectTransform)obj.transform;
      rect.anchorMin = Vector2.zero;
      rect.anchorMax = Vector2.one;
      rect.offsetMin = Vector2.zero;
      rect.offsetMax = Vector2.zero;

      Vector2 h = new Vector2(0f, thickness);
      Vector2 v = new Vector2(thickness, 0f);
      CellFrameBar(obj.transform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), h, color);
      CellFrameBar(obj.transform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), h, color);
      CellFrameBar(obj.transform, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0.5f), v, color);
      CellFrameBar(obj.transform, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f), v, color);

      obj.SetActive(false);
      return obj;
    }

    static void CellFrameBar(Transform parent, Vector2 min, Vector2 max, Vector2 pivot, Vector2 size, Color color)
    {
      GameObject obj = new GameObject("Bar", typeof(RectTransform), typeof(Image));
      obj.transform.SetParent(parent, false);
      Image image = obj.GetComponent<Image>();
      image.color = color;
      image.raycastTarget = false;
      RectTransform rect = image.rectTransform;
      rect.anchorMin = min;
      rect.anchorMax = max;
      rect.pivot = pivot;
      rect.sizeDelta = size;
      rect.anchoredPosition = Vector2.zero;
    }

    static Image NewDot(Transform parent)
    {
      // Corner triangle that flags items added to the selected group since the screen opened;
      // PaintCell switches it on and off.
      Image dot = GroupUi.AddImage("New", parent, Added);
      dot.sprite = Corner();
      dot.raycastTarget = false;
      RectTransform rect = dot.rectTransform;
      rect.anchorMin = new Vector2(1f, 1f);
      rect.anchorMax = new Vector2(1f, 1f);
      rect.pivot = new Vector2(1f, 1f);
      rect.sizeDelta = new Vector2(16f, 16f);
      rect.anchoredPosition = Vector2.zero;
      dot.enabled = false;
      return dot;
    }

    /// A small corner triangle in the 'new' colour. Shape carries the meaning instead of
    /// one more colour among the group dots.
    static Sprite Corner()
    {
      if (cornerSprite) return cornerSprite;

      const int n = 16;
      Texture2D texture = new Texture2D(n, n, TextureFormat.RGBA32, false);
      int far = n - 1;
      for (int y = 0; y < n; y++)
        for (int x = 0; x < n; x++)
          texture.SetPixel(x, y, (far - x) + (far - y) <= far ? Color.white : Color.clear);
      texture.Apply();

      cornerSprite = Sprite.Create(texture, new Rect(0f, 0f, n, n), new Vector2(1f, 1f));
      return cornerSprite;
    }

    /// One dot per group, coloured like that group in the legend, plus a '+' when more
    /// groups hold the item than there are colours.
    static void ChestMarks(Cell cell, Transform parent)
    {
      // Five dots, one per GroupDots colour; PaintChestMarks turns them on and places them.
      cell.Marks = new Image[GroupDots.Length];
      for (int i = 0; i < GroupDots.Length; i++)
      {
        Image dot = GroupUi.AddImage("G", parent, Color.white);
        dot.sprite = Circle();
        dot.raycastTarget = false;
        dot.enabled = false;
        RectTransform rect = dot.rectTransform;
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(8f, 8f);
        cell.Marks[i] = dot;
      }

      // The '+' is moved by PaintChestMarks to follow the last dot shown.
      TextMeshProUGUI more = GroupUi.Text(parent, "+", 3f, 0f, 12f, 12f, 14f);
      more.alignment = TextAlignmentOptions.Center;
      more.color = new Color(0.92f, 0.88f, 0.78f, 1f);
      more.raycastTarget = false;
      more.gameObject.SetActive(false);
      cell.More = more;
    }

    static Sprite Circle()
    {
      if (dotSprite) return dotSprite;

      const int n = 16;
      Texture2D texture = new Texture2D(n, n, TextureFormat.RGBA32, false);
      // Radius 7 around the centre 7.5. Pixel (0, 7) lies at a squared distance of 56.25 + 0.25 =
      // 56.5, over 49, so it stays clear, while (1, 7) gives 42.5 and is filled.
      float inside = 7f * 7f;
      float centre = (n - 1) / 2f;
      for (int y = 0; y < n; y++)
        for (int x = 0; x < n; x++)
        {
          // Exactly inscribed, so the pixel sprite reads as a circle instead of a bevel.
          float dx = x - centre, dy = y - centre;
          texture.SetPixel(x, y, dx * dx + dy * dy <= inside ? Color.white : Color.clear);
        }
      texture.Apply();

      dotSprite = Sprite.Create(texture, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f));
      return dotSprite;
    }

    // ----------------------------------------------------------- controller

    static void DisarmDelete()
    {
      // Nothing to clear when no delete is armed.
      if (pendingDelete == null) return;
      pendingDelete = null;
      SetStatus("", false);
    }

    /// <summary>
    /// An empty name picks the next free Group_N; a typed name must pass ValidId and must not match
    /// an existing id, otherwise the status shows the problem and nothing changes.
    /// </summary>
    static void CreateGroup()
    {
      DisarmDelete();

      string raw = nameInput ? nameInput.text.Trim() : "";
      string id;
      // raw is not empty past this point, which ValidId relies on when it reads the first
      // character.
      if (raw.Length == 0) id = NextId();
      else if (!ValidId(raw))
      {
        SetStatus("Use a letter, then letters, digits, or underscore.", true);
        return;
      }
      else id = raw;

      if (groups.ContainsKey(id))
      {
        SetStatus("That name is already used.", true);
        return;
      }

      // Saved at once, with an empty member set.
      groups[id] = new HashSet<string>();
      ItemGroupUtils.SaveGroup(id);
      fresh = id;

      if (nameInput) nameInput.text = "";
      // An auto-named group is reported, since the player did not type the name.
      SetStatus(raw.Length == 0 ? "Created " + id + "." : "", false);
      // Rebuilt rather than repainted, because the new group needs a row of its own; fresh puts
      // that row first.
      RebuildRows(groupContent);
      Select(id, true);

      // Bring the new row into view.
      Row added = rows.Find(item => item.Id == id);
      if (added != null && added.Background) Reveal(listScroll, added.Background.rectTransform);

      /* Controller: move the pad focus onto the new row. */
      if (padLive && Area == 0)
      {
        // GroupList uses the same order as the rows, so its index is the pad focus.
        int at = GroupList().FindIndex(item => item.Id == id);
        if (at >= 0)
        {
          Focus = at;
          ShowFocus();
        }
      }
    }

    static string NextId()
    {
      // Takes the first free name from Group_1 to Group_999; when all are taken, the current Unix
      // time in seconds becomes the suffix.
      for (int i = 1; i < 1000; i++)
      {
        string candidate = "Group_" + i;
        if (!groups.ContainsKey(candidate)) return candidate;
      }

      return "Group_" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    static bool ValidId(string id)
    {
      // Up to 48 characters, a letter first, then letters, digits or underscores: Ore_2 passes,
      // while _ore and Ore-2 fail.
      if (id.Length > 48 || !char.IsLetter(id[0])) return false;
      for (int i = 1; i < id.Length; i++)
      {
        char c = id[i];
        if (!char.IsLetterOrDigit(c) && c != '_') return false;
      }

      return true;
    }

    static void DeleteGroup(string id)
    {
      // Built-in groups cannot be deleted, and an unknown id is ignored.
      if (id == null || !groups.ContainsKey(id) || Mod.isSystemGroup(id)) return;
      // The first press arms the delete and shows the prompt; only a second press on the same id
      // deletes. A press on another group's x re-arms the delete for that group.
      if (pendingDelete != id)
      {
        pendingDelete = id;
        SetStatus(DeletePrompt(id), true);
        return;
      }

      pendingDelete = null;
      ItemGroupUtils.RemoveGroup(id);
      SetStatus("", false);
      RebuildRows(groupContent);
      // Deleting the selected group clears the selection and resets the grid scroll; deleting any
      // other group keeps both.
      Select(selected == id ? null : selected, selected == id);
    }

    /// A click lifts the item out and a second click puts it back.
    static void ToggleGroupCell(string sc)
    {
      // pulled decides the action: a pulled item is put back, and any other item is removed.
      if (pulled.Contains(sc)) AddToSelected(sc);
      else RemoveFromGroup(sc);
    }

    static void RemoveFromGroup(string sc)
    {
      DisarmDelete();

      if (selected == null || !groups[selected].Contains(sc)) return;

      groups[selected].Remove(sc);
      // Kept in pulled so the cell stays visible and greyed until the selection changes.
      pulled.Add(sc);
      ItemGroupUtils.SaveGroup(selected);
      SetStatus("", false);
      PaintRows();
      // false keeps the scroll position where it is.
      ApplyVisibility(false);
    }

    /// <summary>
    /// Adds every chest item to the selected group, or with ungroupedOnly only the items no group
    /// holds yet. Each item actually added leaves pulled and gets a cell, and the group is saved
    /// once at the end, only if something changed.
    /// </summary>
    static void AddChest(bool ungroupedOnly)
    {
      DisarmDelete();

      if (selected == null)
      {
        SetStatus("Select or create a group first.", true);
        return;
      }

      bool any = false;
      foreach (string sc in chestNames)
      {
        if (ungroupedOnly && InAnyGroup(sc)) continue;
        if (groups[selected].Add(sc))
        {
          pulled.Remove(sc);
          EnsureGroupCell(sc);
          any = true;
        }
      }

      if (!any) SetStatus("Nothing new in this chest.", false);
      else
      {
        ItemGroupUtils.SaveGroup(selected);
        SetStatus("", false);
        PaintRows();
        ApplyVisibility(false);
      }
    }

    static bool InAnyGroup(string sc)
    {
      foreach (KeyValuePair<string, ISet<string>> pair in groups)
      {
        if (pair.Value.Contains(sc)) return true;
      }

      return false;
    }

    /// <summary>
    /// Chest cells only add; they never remove, even for items already in the group.
    /// </summary>
    static void AddFromChest(string sc)
    {
      AddToSelected(sc);
    }

    /// Puts the item in the selected group, leaving the popup open so a run of
    /// picks adds several without closing it each time.
    static void PickSearch(string sc)
    {
      AddToSelected(sc);
      // Only the picked result is repainted, so its fill reflects its new membership.
      foreach (Cell cell in searchCells) if (cell.Info.ScName == sc) PaintCell(cell);
    }

    /// <summary>
    /// Adds every item in the current results, at most the 50 RefreshSearch shows, then closes the
    /// pop-up. With no group selected the pop-up also closes, and the status shows an error.
    /// </summary>
    static void AddAllSearch()
    {
      DisarmDelete();

      if (selected == null)
      {
        SetStatus("Select or create a group first.", true);
        CloseSearch();
        return;
      }

      bool any = false;
      foreach (Cell cell in searchCells)
      {
        if (groups[selected].Add(cell.Info.ScName))
        {
          pulled.Remove(cell.Info.ScName);
          EnsureGroupCell(cell.Info.ScName);
          any = true;
        }
      }
      if (any)
      {
        ItemGroupUtils.SaveGroup(selected);
        SetStatus("", false);
        PaintRows();
        ApplyVisibility(false);
      }
      CloseSearch();
    }

    static void CloseSearch()
    {
      // A hovered result is about to be hidden, so its tooltip goes with it.
      if (hovered != null && hovered.Role == CellRole.Search) { hovered = null; UITooltip.HideTooltip(); }
      if (searchPopup) searchPopup.SetActive(false);
    }

    /// True while the pointer is over the search pop-up or the search box.
    static bool PointerOverSearch()
    {
      Vector3 pointer = ZInput.pointerPosition;
      if (Hits(searchPopup, pointer)) return true;
      return searchInput && Hits(searchInput.gameObject, pointer);
    }

    static bool Hits(GameObject target, Vector3 pointer)
    {
      RectTransform rect = target ? target.transform as RectTransform : null;
      // A null camera is what a screen-space overlay canvas expects.
      return rect && RectTransformUtility.RectangleContainsScreenPoint(rect, pointer, null);
    }

    static void AddToSelected(string sc)
    {
      DisarmDelete();

      if (selected == null)
      {
        SetStatus("Select or create a group first.", true);
        return;
      }

      // Taking the item out of pulled first means a put-back cell loses its greyed look even when
      // the add below finds it already in the group.
      bool wasRemoved = pulled.Remove(sc);

      if (!groups[selected].Add(sc))
      {
        SetStatus("Already in this group.", false);
        if (wasRemoved) ApplyVisibility(false);
        return;
      }

      EnsureGroupCell(sc);
      ItemGroupUtils.SaveGroup(selected);
      SetStatus("", false);
      PaintRows();
      ApplyVisibility(false);
    }

    static void EnsureGroupCell(string sc)
    {
      // Linear scan. Group cells are never removed, so there is at most one per id.
      foreach (Cell cell in groupCells) if (cell.Info.ScName == sc) return;

      ItemInfo info;
      // Placeholders are in known as well, so this only stops for ids never seen, or when the grid
      // is gone.
      if (!known.TryGetValue(sc, out info) || !itemScroll) return;
      groupCells.Add(MakeCell(itemScroll.content, info, CellRole.Group));
    }

    // ----------------------------------------------------------- search

    static void RefreshSearch()
    {
      if (hovered != null && hovered.Role == CellRole.Search) { hovered = null; UITooltip.HideTooltip(); }

      // Old results are destroyed and rebuilt on every keystroke.
      foreach (GameObject row in searchRows) if (row) Object.Destroy(row);
      searchRows.Clear();
      searchCells.Clear();

      string query = searchInput ? searchInput.text.Trim() : "";
      // An empty or all-space query hides the pop-up instead of listing the whole catalog.
      if (!searchPopup || query.Length == 0)
      {
        if (searchPopup) searchPopup.SetActive(false);
        return;
      }

      searchPopup.SetActive(true);
      // As the last sibling, the pop-up draws over the info line and the grid it covers.
      searchPopup.transform.SetAsLastSibling();

      int shown = 0;
      foreach (ItemInfo info in catalog)
      {
        if (!Named(info, query)) continue;

        Cell cell = MakeCell(searchContent, info, CellRole.Search);
        PaintCell(cell);
        searchCells.Add(cell);
        searchRows.Add(cell.Root);

        // Capped at the first 50 matches, in label order.
        if (++shown >= 50) break;
      }

      if (shown == 0)
      {
        // Parented to the scroll viewport rather than to the grid content, so the grid layout does
        // not place it as a cell.
        TextMeshProUGUI empty = GroupUi.Text(searchScroll.transform, "No match", 8f, 8f, 620f, 28f, 15f);
        searchRows.Add(empty.gameObject);
      }

      ResetScroll(searchScroll);
    }

    /// <summary>
    /// Unknown or null ids select nothing. Moving to a different group clears pulled, since those
    /// items belonged to the old selection, while reselecting the same group keeps them.
    /// </summary>
    static void Select(string id, bool resetItems)
    {
      DisarmDelete();

      string next = id != null && groups.ContainsKey(id) ? id : null;
      if (next != selected) pulled.Clear();
      selected = next;
      PaintRows();
      ApplyVisibility(resetItems);
    }

    static void PaintRows()
    {
      foreach (Row row in rows)
      {
        if (!groups.ContainsKey(row.Id)) continue;

        bool active = row.Id == selected;
        bool hits = HitsChest(row.Id);
        // Colour says whether the group touches this chest; the mark and weight carry
        // 'selected'.
        GroupUi.SetButtonRest(row.Background, hits ? RowChest : GroupUi.ButtonColor);
        row.Label.color = hits ? ChestText : GroupUi.TextColor;
        // Example: a group named Ores with 12 members reads 'Ores (12)'.
        row.Label.text = row.Id + " (" + groups[row.Id].Count + ")";
        row.Label.fontStyle = active ? FontStyles.Bold : FontStyles.Normal;
        if (row.Mark) row.Mark.enabled = active;
        // Frame for the row under the mouse or under the pad.
        if (row.Frame) row.Frame.SetActive(ReferenceEquals(row, hotRow) || PadOnRow(row));
      }

      OrderRows();
    }

    /// True for the row the pad focuses on the group list.
    static bool PadOnRow(Row row)
    {
      // Only on the Groups tab, with the pad live and on the list.
      if (!padLive || rulesMode || Area != 0 || row == null) return false;
      return GroupAt(Focus)?.Id == row.Id;
    }

    static void OrderRows()
    {
      // Same order as RebuildRows and GroupList; the vertical layout shows rows in sibling order.
      List<Row> ordered = rows
        .Where(row => row.Background && groups.ContainsKey(row.Id))
        .OrderBy(row => row.Id == fresh ? 0 : 1)
        /* Put this chest's groups above the rest, so the one you need is in reach. */
        .ThenBy(row => HitsChest(row.Id) ? 0 : 1)
        .ThenBy(row => Mod.isSystemGroup(row.Id) ? 1 : 0)
        .ThenBy(row => row.Id, StringComparer.OrdinalIgnoreCase)
        .ToList();

      for (int i = 0; i < ordered.Count; i++)
        ordered[i].Background.transform.SetSiblingIndex(i);
    }

    static bool HitsChest(string id)
    {
      ISet<string> names;
      if (!groups.TryGetValue(id, out names)) return false;
      foreach (string sc in chestNames) if (names.Contains(sc)) return true;

      return false;
    }

    static void ApplyVisibility(bool resetItems)
    {
      /* The patterns tab uses the item grid for its own cells. */
      if (rulesMode) return;

      // The legend comes first, because PaintCell reads legendSlot when it draws the chest dots.
      RefreshChestLegend();

      /* The item grid shows the selected group's members and the ones just taken out. */
      ShowCells(groupCells, cell => selected != null
        && (groups[selected].Contains(cell.Info.ScName) || pulled.Contains(cell.Info.ScName)));
      // Every chest cell stays visible; this pass only repaints them.
      ShowCells(chestCells, _ => true);
      foreach (Cell cell in searchCells) PaintCell(cell);

      if (resetItems)
      {
        ResetScroll(itemScroll);
        ResetScroll(chestScroll);
      }

      UpdateInfo();
    }

    /// <summary>
    /// Toggles each cell by keep, calling SetActive only on a change, drops the hover from any cell
    /// it hides, and repaints every cell in the list.
    /// </summary>
    static void ShowCells(List<Cell> source, Func<Cell, bool> keep)
    {
      foreach (Cell cell in source)
      {
        bool show = keep(cell);
        if (cell.Root.activeSelf != show) cell.Root.SetActive(show);
        if (!show && ReferenceEquals(hovered, cell)) SetHovered(null);
        PaintCell(cell);
      }
    }

    static bool Named(ItemInfo item, string query)
    {
      // RefreshSearch never passes an empty query, but an empty one would match everything.
      if (query.Length == 0) return true;
      // Matches on the shown label or on the SCName key, both ignoring case.
      return item.Label.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
        || item.ScName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // ------------------------------------------------------------- appearance

    static void PaintCell(Cell cell)
    {
      if (cell == null || !cell.Background) return;

      bool engaged = ReferenceEquals(cell, hovered);
      bool removed = cell.Role == CellRole.Group && pulled.Contains(cell.Info.ScName);
      // Fill order: pulled grey first, rule cards always Idle, and otherwise by how many groups
      // hold the item.
      Color fill = removed ? Pulled : cell.Role == CellRole.Rule ? Idle : MembershipFill(cell.Info.ScName);
      cell.Background.color = removed
        ? (engaged ? PulledHover : Pulled)
        : (engaged ? Hover(fill) : fill);

      // Pulled icons are dimmed and made translucent.
      if (cell.Icon) cell.Icon.color = removed ? new Color(0.55f, 0.55f, 0.55f, 0.4f) : Color.white;

      if (cell.Name)
      {
        cell.Name.fontStyle = engaged ? FontStyles.Bold : FontStyles.Normal;
        cell.Name.color = removed
          ? new Color(0.55f, 0.55f, 0.55f, engaged ? 0.85f : 0.5f)
          : (engaged ? Color.white : new Color(1f, 0.95f, 0.86f, 1f));
      }

      if (cell.Frame) cell.Frame.SetActive(engaged);

      // Only group cells have the corner; it shows for members that are new since the screen
      // opened.
      if (cell.Dot) cell.Dot.enabled = NewlyAdded(cell.Info.ScName);
      if (cell.Role == CellRole.Chest) PaintChestMarks(cell);
      // The tooltip text is rebuilt on every paint, so its action line and group list match the
      // current state.
      BindTip(cell.Root, cell.Info, TipLine(cell));
    }

    /// Fill from however many groups own this item: none, one, or several.
    static Color MembershipFill(string sc)
    {
      int owners = 0;
      foreach (KeyValuePair<string, ISet<string>> pair in groups)
      {
        if (pair.Value.Contains(sc)) owners++;
      }

      // Example: an item held by three groups gets ManyGroups; an item held by none gets Idle.
      if (owners <= 0) return Idle;
      if (owners == 1) return OneGroup;
      return ManyGroups;
    }

    /// A lighter step of the colour, for hover.
    static Color Hover(Color color)
    {
      // Adds 0.22, 0.16 and 0.05 to red, green and blue, clamped to 1, and keeps the alpha. Idle
      // becomes about (0.34, 0.25, 0.11).
      return new Color(
        Mathf.Clamp01(color.r + 0.22f),
        Mathf.Clamp01(color.g + 0.16f),
        Mathf.Clamp01(color.b + 0.05f),
        color.a);
    }

    /// One circle per group this chest touches that holds the item, in the legend's
    /// colours and order, with a '+' when some of them have no colour left.
    static void PaintChestMarks(Cell cell)
    {
      // Only chest cells have Marks.
      if (cell.Marks == null) return;

      List<int> slots = new List<int>();
      bool more = false;
      foreach (string id in legendOrder)
      {
        ISet<string> names;
        // HitsChest is checked again because a cell can be repainted, for example on hover,
        // between legend rebuilds.
        if (!HitsChest(id) || !groups.TryGetValue(id, out names) || !names.Contains(cell.Info.ScName)) continue;

        int slot = legendSlot[id];
        // Slots past the five colours raise the '+' instead of adding a dot.
        if (slot < GroupDots.Length) slots.Add(slot);
        else more = true;
      }
      // Example: groups at slots 2, 0 and 6 hold the item. slots becomes [0, 2], the dots go at x
      // 3 and 13 in GroupDots[0] and GroupDots[2], and the '+' sits at x 21.
      slots.Sort();

      for (int i = 0; i < cell.Marks.Length; i++)
      {
        bool on = i < slots.Count;
        cell.Marks[i].enabled = on;
        if (on)
        {
          cell.Marks[i].color = GroupDots[slots[i]];
          cell.Marks[i].rectTransform.anchoredPosition = new Vector2(3f + i * 10f, -3f);
        }
      }

      if (!cell.More) return;
      cell.More.gameObject.SetActive(more);
      cell.More.rectTransform.anchoredPosition = new Vector2(1f + slots.Count * 10f, -1f);
    }

    /// Only the groups this chest touches, each in its colour. Rebuilt each pass, because
    /// the same labels enter and leave as the groups change.
    static void RefreshChestLegend()
    {
      if (!chestLegend) return;

      // DestroyImmediate, so the old entries are not laid out beside the new ones this frame.
      for (int i = chestLegend.childCount - 1; i >= 0; i--)
        Object.DestroyImmediate(chestLegend.GetChild(i).gameObject);

      /* A group keeps its slot while it still holds something here; groups past the
         last colour are summed up as '+ other'. */
      List<string> onScreen = new List<string>();
      // Groups already in the legend that still touch the chest keep their relative order; groups
      // that stopped touching it drop out.
      foreach (string id in legendOrder) if (HitsChest(id)) onScreen.Add(id);

      /* Groups new to the legend are appended, built-in groups first. */
      foreach (string id in groups.Keys
        .Where(id => HitsChest(id) && !legendSlot.ContainsKey(id))
        .OrderBy(key => Mod.isSystemGroup(key) ? 0 : 1)
        .ThenBy(key => key, StringComparer.OrdinalIgnoreCase))
      {
        onScreen.Add(id);
      }

      // Slots are renumbered densely. A legend of [A, B, C] where B leaves and D joins becomes [A,
      // C, D] with slots 0, 1 and 2, so C moves from colour 2 to colour 1.
      legendOrder.Clear();
      legendSlot.Clear();
      foreach (string id in onScreen)
      {
        legendSlot[id] = legendOrder.Count;
        legendOrder.Add(id);
      }

      bool more = false;
      foreach (string id in legendOrder)
      {
        int slot = legendSlot[id];
        // Only the first five entries get a swatch; the rest share one '+ other' label.
        if (slot >= GroupDots.Length) { more = true; continue; }
        LegendEntry(GroupDots[slot], id);
      }

      if (more) LegendOther();
    }

    static void LegendEntry(Color color, string name)
    {
      // Fixed 78 by 18 slot: an 8-unit dot on the left and a 64-unit label from x 12, cut with an
      // ellipsis.
      RectTransform slot = GroupUi.Rect("Key", chestLegend, 0f, 0f, 78f, 18f);
      LayoutElement sizing = slot.gameObject.AddComponent<LayoutElement>();
      sizing.preferredWidth = 78f;
      sizing.preferredHeight = 18f;

      Image swatch = GroupUi.AddImage("Dot", slot, color);
      swatch.sprite = Circle();
      swatch.raycastTarget = false;
      RectTransform rect = swatch.rectTransform;
      rect.anchorMin = new Vector2(0f, 0.5f);
      rect.anchorMax = new Vector2(0f, 0.5f);
      rect.pivot = new Vector2(0f, 0.5f);
      rect.sizeDelta = new Vector2(8f, 8f);
      rect.anchoredPosition = Vector2.zero;

      TextMeshProUGUI label = GroupUi.Text(slot, name, 12f, 0f, 64f, 18f, 13f);
      label.alignment = TextAlignmentOptions.MidlineLeft;
      label.textWrappingMode = TextWrappingModes.NoWrap;
      label.overflowMode = TextOverflowModes.Ellipsis;
    }

    static void LegendOther()
    {
      TextMeshProUGUI other = GroupUi.Text(chestLegend, "+ other", 0f, 0f, 56f, 18f, 13f);
      other.color = new Color(0.75f, 0.68f, 0.55f, 1f);
      other.alignment = TextAlignmentOptions.MidlineLeft;
      LayoutElement sizing = other.gameObject.AddComponent<LayoutElement>();
      sizing.preferredWidth = 56f;
      sizing.preferredHeight = 18f;
    }

    /// The cells use the game's own item tooltip, the way vanilla inventory cells do.
    static void BindTip(GameObject target, ItemInfo item, string action)
    {
      // Without a tooltip prefab, cells simply have no tooltip.
      if (!tooltipPrefab || !target) return;

      UITooltip tip = target.GetComponent<UITooltip>();
      // Added once per cell; later paints only update its fields.
      if (!tip) tip = target.AddComponent<UITooltip>();
      tip.m_tooltipPrefab = tooltipPrefab;
      // The topic keeps its '$' so localization still resolves.
      tip.m_topic = string.IsNullOrEmpty(item.Topic) ? item.Label : item.Topic;
      tip.m_text = TipBody(item, action);
    }

    /// <summary>
    /// Lines in order: the description, small and grey, when there is one; the action line; the
    /// groups and the patterns that hold the item; the item type when known; and the raw id at the
    /// bottom.
    /// </summary>
    static string TipBody(ItemInfo item, string action)
    {
      string body = string.IsNullOrEmpty(item.Description)
        ? action
        : "<size=75%><color=#808080><i>" + item.Description + "</i></color></size>\n" + action;

      List<string> groupsOn = GroupNames(item.ScName);
      // Patterns are matched on the raw name kept in Topic, not on the SCName key.
      List<string> patternsOn = PatternNames(item.Topic);
      if (groupsOn.Count > 0)
        body += "\n<size=90%><color=#9A8B78>groups</color>  <color=#F2D28A>"
          + string.Join(", ", groupsOn) + "</color></size>";
      if (patternsOn.Count > 0)
        body += "\n<size=90%><color=#9A8B78>patterns</color>  <color=#C9D7B8>"
          + string.Join(", ", patternsOn) + "</color></size>";

      // Placeholders have HasType false and show no type line.
      if (item.HasType)
        body += "\n<size=90%><color=#9A8B78>type</color>  <color=#FFD58A>"
          + item.ItemType.ToString() + "</color></size>";

      return body + "\n<size=65%><color=#808080>" + RawId(item) + "</color></size>";
    }

    /// The item's raw id without its leading '$'.
    static string RawId(ItemInfo item)
    {
      // Example: a Topic of $item_x gives item_x. Placeholders fall back to their SCName.
      string raw = string.IsNullOrEmpty(item.Topic) ? item.ScName : item.Topic;
      return raw.StartsWith("$") ? raw.Substring(1) : raw;
    }

    static List<string> GroupNames(string sc)
    {
      List<string> names = new List<string>();
      foreach (KeyValuePair<string, ISet<string>> pair in groups)
      {
        if (pair.Value.Contains(sc)) names.Add(pair.Key);
      }

      // An ordinal sort keeps the tooltip's order stable.
      names.Sort(StringComparer.Ordinal);
      return names;
    }

    /// Matched patterns without their "prefix:" or "postfix:" marker, each once.
    static List<string> PatternNames(string raw)
    {
      // A null topic is passed on as an empty string.
      List<string> hits = ItemGroups.MatchedPatterns(raw ?? "");
      List<string> names = new List<string>(hits.Count);
      foreach (string token in hits)
      {
        string word = token.StartsWith("prefix:") ? token.Substring("prefix:".Length)
          : token.StartsWith("postfix:") ? token.Substring("postfix:".Length) : token;
        // A word matched both as a prefix and as a postfix, such as prefix:axe and postfix:axe, is
        // listed once as axe.
        if (!names.Contains(word)) names.Add(word);
      }

      return names;
    }

    /// True for tooltips that belong to this screen.
    internal static bool OwnsTooltip(UITooltip tip)
    {
      // Checks ancestry against this screen's canvas, so the result is false once the screen is
      // closed.
      return canvas && tip && tip.transform.IsChildOf(canvas.transform);
    }

    static bool NewlyAdded(string sc)
    {
      // Only members of the selected group can count as new.
      if (selected == null || !groups[selected].Contains(sc)) return false;
      HashSet<string> old;
      // New when the group had no snapshot at open, because it was created since, or when its
      // snapshot lacks the item.
      return !opened.TryGetValue(selected, out old) || !old.Contains(sc);
    }

    static void SetHovered(Cell cell)
    {
      Cell previous = hovered;
      // A cell whose GameObject is gone clears the hover instead.
      hovered = cell != null && cell.Root ? cell : null;
      // Both the old and the new cell are repainted, so only one cell shows the hover look.
      if (previous != null && !ReferenceEquals(previous, hovered)) PaintCell(previous);
      if (hovered != null) PaintCell(hovered);
    }

    static string TipLine(Cell cell)
    {
      if (cell.Role == CellRole.Rule) return "Reference only.";
      if (cell.Role == CellRole.Group)
      {
        if (pulled.Contains(cell.Info.ScName)) return "Removed. Click to put it back.";
        return NewlyAdded(cell.Info.ScName) ? "Added. Click to remove." : "In this group. Click to remove.";
      }

      // Chest and search cells describe where the item already sits.
      return Membership(cell.Info.ScName);
    }

    /// <summary>
    /// A square of the given size at the parent's right edge, 2 units in and vertically centred.
    /// </summary>
    static void PinRight(RectTransform rect, float size)
    {
      rect.anchorMin = new Vector2(1f, 0.5f);
      rect.anchorMax = new Vector2(1f, 0.5f);
      rect.pivot = new Vector2(1f, 0.5f);
      rect.sizeDelta = new Vector2(size, size);
      rect.anchoredPosition = new Vector2(-2f, 0f);
    }

    /// The same window switches between grouping items and reading the rules,
    /// rather than opening a second screen for the second half of the work.
    static void SetReference(bool on)
    {
      if (rulesMode == on) return;

      // An armed confirm must not fire after the player has left the tab.
      DisarmDelete();
      // A token delete armed on the Patterns tab is dropped in the same way.
      DisarmToken();

      // Leaving the tab mid-edit puts the saved state back on screen.
      if (!on && editing) EndEdit(true, true);

      rulesMode = on;
      // The search pop-up and any hover belong to the old tab.
      CloseSearch();
      if (hovered != null) { hovered = null; UITooltip.HideTooltip(); }

      // Groups-tab controls are hidden on the Patterns tab, which uses only the list, the info
      // text and the upper grid.
      if (nameInput) nameInput.gameObject.SetActive(!on);
      if (newButton) newButton.gameObject.SetActive(!on);
      if (searchInput) searchInput.gameObject.SetActive(!on);
      if (chestTitle) chestTitle.gameObject.SetActive(!on);
      if (chestLegend) chestLegend.gameObject.SetActive(!on);
      if (addAllButton) addAllButton.gameObject.SetActive(!on);
      if (addLooseButton) addLooseButton.gameObject.SetActive(!on);
      if (chestScroll) chestScroll.gameObject.SetActive(!on);

      if (!on)
      {
        addingPrefix = false;
        addingPostfix = false;
        renaming = null;
      }

      if (groupContent) groupContent.gameObject.SetActive(!on);
      if (ruleContent) ruleContent.gameObject.SetActive(on);
      // The single scroll rect moves between the two contents.
      if (listScroll) listScroll.content = on ? ruleContent : groupContent;

      // The same panel serves both, so each switch moves the parts that have to.
      if (on)
      {
        // Rules layout: the list runs from y 50 to 570, the info text becomes a 72-high wrapped
        // description, and the grid fills y 130 to 542, where the chest grid was.
        Place(listScroll, 20f, 50f, 240f, 520f);
        Place(info, 276f, 50f, GridWidth, 72f);
        Place(itemScroll, 276f, 130f, GridWidth, 412f);
        info.fontSize = 14f;
        info.alignment = TextAlignmentOptions.TopLeft;
        info.textWrappingMode = TextWrappingModes.Normal;
        info.color = GroupUi.TextColor;

        // The first visit shows the first pattern rule; later visits show the last rule viewed.
        if (shownRule == null)
          foreach (RuleSet rules in ruleSets)
            if (rules.Kind == RuleKind.Pattern) { shownRule = rules; break; }
        ShowRule(shownRule);
      }
      else
      {
        // Rule cards are destroyed; the group cells come back through ApplyVisibility.
        ClearRuleCells();
        Place(listScroll, 20f, 94f, 240f, 468f);
        Place(info, 276f, 88f, GridWidth, 22f);
        Place(itemScroll, 276f, 110f, GridWidth, 208f);
        info.fontSize = 16f;
        info.alignment = TextAlignmentOptions.MidlineLeft;
        info.textWrappingMode = TextWrappingModes.NoWrap;
        info.color = Color.white;
        ApplyVisibility(true);
        PaintRows();
      }

      PaintTabs();
      ResetScroll(listScroll);
    }

    static void PaintTabs()
    {
      StyleTab(groupsTab, !rulesMode);
      StyleTab(patternsTab, rulesMode);
    }

    /// Weight and colour of the label carry which tab is live.
    static void StyleTab(Button button, bool on)
    {
      if (!button) return;
      TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>();
      if (!label) return;

      label.fontStyle = on ? FontStyles.Bold : FontStyles.Normal;
      label.color = on ? GroupUi.TextColor : new Color(0.55f, 0.48f, 0.38f, 1f);
    }

    /// <summary>
    /// y counts down from the parent's top, so it is stored negated.
    /// </summary>
    static void Place(Component target, float x, float y, float width, float height)
    {
      if (!target) return;

      RectTransform rect = target.GetComponent<RectTransform>();
      rect.anchoredPosition = new Vector2(x, -y);
      rect.sizeDelta = new Vector2(width, height);
    }

    static void UpdateInfo()
    {
      if (!info) return;

      if (rulesMode)
      {
        UpdateRuleInfo();
        return;
      }

      if (selected == null)
      {
        // Shown while no group is selected.
        info.text = "<color=#8C7E6C>Group</color>    <color=#8C7E6C>Select a group, or name one and click New.</color>";
        return;
      }

      // Example: 'Group    Ores    12 items', with Built-in and Used by unload appended when they
      // apply.
      string line = "<color=#8C7E6C>Group</color>    <b><color=#FFF1C2>" + selected + "</color></b>"
        + "    <color=#8C7E6C>" + groups[selected].Count + " items</color>";
      if (Mod.isSystemGroup(selected)) line += "    <color=#8C7E6C>Built-in</color>";
      // Shown only when unload-all is switched on and its list contains this group.
      if (Mod.unloadAllEnabled.Value && UnloadItems.unloadAllGroupsList.Contains(selected))
        line += "    <color=#8C7E6C>Used by unload</color>";
      info.text = line;
    }

    /// <summary>
    /// Builds the action line for chest and search cells from whether the selected group holds the
    /// item and which other groups do.
    /// </summary>
    static string Membership(string sc)
    {
      bool here = selected != null && groups[selected].Contains(sc);

      List<string> elsewhere = new List<string>();
      foreach (KeyValuePair<string, ISet<string>> pair in groups)
      {
        if (pair.Key == selected || !pair.Value.Contains(sc)) continue;
        elsewhere.Add(pair.Key);
      }

      string others = string.Join(", ", elsewhere);
      // A click on a chest cell adds, so the remove hint is left off there.
      bool onCell = hovered != null && hovered.Role == CellRole.Chest;
      if (here && elsewhere.Count > 0) return "in this group and " + others + (onCell ? "." : ". Click to remove it here.");
      if (here) return onCell ? "already in this group." : "in this group. Click to remove.";
      if (elsewhere.Count > 0) return "in " + others + ". Click to add it here.";
      return "not in a group. Click to add it here.";
    }

    static string DeletePrompt(string name)
    {
      // Both delete prompts share this text; the name is drawn bold in the normal text colour
      // against the red status.
      return "Delete <color=#" + ColorUtility.ToHtmlStringRGB(GroupUi.TextColor) + "><b>" + name + "</b></color>?\nClick x again.";
    }

    static void SetStatus(string text, bool error)
    {
      if (!status) return;
      status.text = text;
      // Errors use the Error colour, everything else the normal text colour.
      status.color = error ? Error : GroupUi.TextColor;
    }

    static void ResetScroll(ScrollRect scroll)
    {
      if (!scroll || !scroll.content) return;

      // Rebuilds the layout first so the content height is current, then jumps to the top, where
      // the normalized position is 1.
      LayoutRebuilder.ForceRebuildLayoutImmediate(scroll.content);
      scroll.verticalNormalizedPosition = 1f;
    }

    // -------------------------------------------------------------- rules mode

    /// Every family the name tests use, the prefix and postfix tokens, the type buckets
    /// and the item types, each with the catalog items it covers.
    static void IndexRules()
    {
      // Rebuilt from scratch, so every earlier RuleSet object is dropped; code that keeps a rule
      // across a reindex looks it up again by kind and id with FindRule.
      ruleSets.Clear();
      ruleByKey.Clear();

      // Families, prefix and postfix tokens and type buckets get buckets even when no item matches
      // them, so they are listed with a count of 0.
      foreach (string family in ItemGroups.Families) RuleBucket(RuleKind.Pattern, family, family);
      // Prefix tokens share the Pattern kind with families; the prefix: part of the id tells them
      // apart.
      foreach (string token in ItemGroups.PrefixNames()) RuleBucket(RuleKind.Pattern, "prefix:" + token, token);
      foreach (string token in ItemGroups.PostfixNames()) RuleBucket(RuleKind.Postfix, token, token);
      foreach (string bucket in ItemGroups.TypeBuckets)
        RuleBucket(RuleKind.Type, bucket, bucket == "ammoNonEquipable" ? "ammo non-equip" : bucket);

      foreach (ItemInfo item in catalog)
      {
        // Items without a raw name cannot be matched, so they are skipped.
        if (string.IsNullOrEmpty(item.Topic)) continue;

        // A non-null key files the item under that pattern bucket, which is created on demand if
        // it is new.
        string key = ItemGroups.PatternKey(item.Topic);
        if (key != null) RuleBucket(RuleKind.Pattern, key, PatternLabel(key)).Items.Add(item);

        /* Items claimed by the built-in mead prefix are listed under it as well. */
        if (ItemGroups.ClaimedPrefix(item.Topic) == "mead")
          RuleBucket(RuleKind.Pattern, "prefix:mead", "mead")
            .Items.Add(item);

        // Every matching postfix gets the item, so one item can sit in several postfix buckets.
        postfixScratch.Clear();
        ItemGroups.MatchingPostfixes(item.Topic, postfixScratch);
        foreach (string postfix in postfixScratch)
          RuleBucket(RuleKind.Postfix, postfix, postfix).Items.Add(item);

        // Type and fuzzy buckets need a real type, so placeholders and items of type None are
        // skipped.
        if (item.HasType && item.ItemType != ItemDrop.ItemData.ItemType.None)
        {
          string type = ItemGroups.TypeBucket(item.ItemType, item.ScName);
          if (type != null)
            RuleBucket(RuleKind.Type, type, type == "ammoNonEquipable" ? "ammo non-equip" : type).Items.Add(item);

          // Fuzzy buckets are keyed by the enum name, one bucket per item type present in the
          // catalog.
          string fuzzy = item.ItemType.ToString();
          RuleBucket(RuleKind.Fuzzy, fuzzy, fuzzy).Items.Add(item);
        }
      }

      // Each bucket's items are sorted by label, so the rule grid reads alphabetically.
      foreach (RuleSet set in ruleSets)
        set.Items.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.CurrentCultureIgnoreCase));
    }

    static string PatternLabel(string key)
    {
      // Example: prefix:axe is shown as axe.
      return key.StartsWith("prefix:") ? key.Substring("prefix:".Length) : key;
    }

    static RuleSet RuleBucket(RuleKind kind, string id, string label)
    {
      // Kind and id joined by a newline, so a postfix bucket and a fuzzy bucket with the same id
      // stay separate.
      string key = kind + "\n" + id;
      RuleSet set;
      // Returns the existing bucket, which keeps the label it was first given.
      if (ruleByKey.TryGetValue(key, out set)) return set;

      set = new RuleSet { Kind = kind, Id = id, Label = label };
      ruleByKey[key] = set;
      ruleSets.Add(set);
      return set;
    }

    static void BuildRuleRows()
    {
      if (ruleContent)
      {
        for (int i = ruleContent.childCount - 1; i >= 0; i--)
        {
          GameObject child = ruleContent.GetChild(i).gameObject;
          // Deactivated first because Destroy waits until the end of the frame, and the layout
          // would otherwise still count the row.
          child.SetActive(false);
          Object.Destroy(child);
        }
      }

      ruleRows.Clear();
      // Any old composer is among the destroyed children; AddComposer sets a new one while an edit
      // is open.
      composer = null;

      // Sections in order: families, prefixes (with an input box on top while one is being added),
      // postfixes, types, then fuzzy rows sorted by name.
      RuleHeader("Patterns", false, true);
      foreach (RuleSet set in ruleSets)
        if (set.Kind == RuleKind.Pattern && !set.Id.StartsWith("prefix:")) AddRuleRow(set);

      RuleHeader("Prefixes", true, true);
      if (addingPrefix) AddComposer(true, null);
      foreach (RuleSet set in ruleSets)
        if (set.Kind == RuleKind.Pattern && set.Id.StartsWith("prefix:")) AddRuleRow(set);

      RuleHeader("Postfixes", true, false);
      if (addingPostfix) AddComposer(false, null);
      AddRuleRows(RuleKind.Postfix);

      RuleHeader("Types", false, true);
      AddRuleRows(RuleKind.Type);

      RuleHeader("Fuzzy", false, true);
      foreach (RuleSet set in ruleSets.Where(set => set.Kind == RuleKind.Fuzzy)
        .OrderBy(set => set.Label, StringComparer.OrdinalIgnoreCase)) AddRuleRow(set);

      PaintRuleRows();
      // Focus goes straight into a new or renamed token box, so the player can type at once.
      if (composer)
      {
        composer.ActivateInputField();
        composer.Select();
      }
    }

    static void AddRuleRows(RuleKind kind)
    {
      foreach (RuleSet set in ruleSets) if (set.Kind == kind) AddRuleRow(set);
    }

    /// A section title in the rules list, with a '+' where tokens can be added.
    static void RuleHeader(string title, bool canAdd, bool prefix)
    {
      // The prefix flag only matters when canAdd is set; it chooses which token list the '+' adds
      // to.
      RectTransform holder = GroupUi.Rect("Header", ruleContent, 0f, 0f, 220f, 22f);
      LayoutElement sizing = holder.gameObject.AddComponent<LayoutElement>();
      sizing.preferredHeight = 22f;
      sizing.minHeight = 22f;

      TextMeshProUGUI label = GroupUi.Text(holder, title, 0f, 0f, 170f, 22f, 13f);
      label.color = new Color(0.55f, 0.48f, 0.38f, 1f);
      label.fontStyle = FontStyles.Bold;
      label.alignment = TextAlignmentOptions.MidlineLeft;
      if (!canAdd) return;

      Button add = GroupUi.Button(holder, "+", 0f, 0f, 22f, 22f,
        () => BeginAdd(prefix));
      PinRight(add.GetComponent<RectTransform>(), 22f);
    }

    static void AddRuleRow(RuleSet set)
    {
      // The row being renamed is replaced by an input box holding its token.
      if (ReferenceEquals(renaming, set)) { AddComposer(set.Kind == RuleKind.Pattern, set); return; }

      bool token = IsToken(set);
      RuleKind kind = set.Kind;
      // Kind and id are captured instead of the RuleSet, since IndexRules replaces every RuleSet;
      // the click handler looks the live one up again.
      string id = set.Id;
      Button button = GroupUi.Button(ruleContent, set.Label, 0f, 0f, 220f, 28f,
        () =>
        {
          RuleSet live = FindRule(kind, id);
          if (live == null) return;
          // A second click on the token row already shown starts a rename; any other click shows
          // the rule.
          if (token && shownRule != null && shownRule.Kind == kind && shownRule.Id == id)
          {
            BeginRename(live);
            return;
          }

          ShowRule(live);
        });

      LayoutElement sizing = button.gameObject.AddComponent<LayoutElement>();
      sizing.preferredHeight = 28f;
      sizing.minHeight = 28f;

      TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>();
      label.alignment = TextAlignmentOptions.MidlineLeft;
      label.rectTransform.anchoredPosition = new Vector2(16f, 0f);
      // Token rows are narrower to leave room for their x button.
      label.rectTransform.sizeDelta = new Vector2(token ? 160f : 196f, 28f);

      Image mark = GroupUi.AddImage("Mark", button.transform, new Color(0.95f, 0.78f, 0.28f, 1f));
      mark.raycastTarget = false;
      RectTransform markRect = mark.rectTransform;
      markRect.anchorMin = new Vector2(0f, 0.18f);
      markRect.anchorMax = new Vector2(0f, 0.82f);
      markRect.pivot = new Vector2(0f, 0.5f);
      markRect.sizeDelta = new Vector2(4f, 0f);
      markRect.anchoredPosition = new Vector2(6f, 0f);
      mark.enabled = false;

      if (token)
      {
        Button delete = GroupUi.Button(button.transform, "x", 0f, 0f, 22f, 22f, () =>
        {
          // An open edit is cancelled first, without a rebuild, so its preview does not linger in
          // the lists DeleteToken reads.
          if (editing) EndEdit(false, true);
          RuleSet live = FindRule(kind, id);
          if (live != null) DeleteToken(live);
        });
        PinRight(delete.GetComponent<RectTransform>(), 22f);
      }

      ruleRows.Add(new RuleRowUi { Set = set, Background = button.image, Mark = mark, Label = label });
    }

    static void AddComposer(bool prefix, RuleSet rename)
    {
      // Token box, limited to 32 characters.
      TMP_InputField input = GroupUi.Input(ruleContent, prefix ? "Prefix" : "Postfix",
        0f, 0f, 220f, 28f, 32);
      LayoutElement sizing = input.gameObject.AddComponent<LayoutElement>();
      sizing.preferredHeight = 28f;
      sizing.minHeight = 28f;

      // A rename starts with the current token filled in.
      if (rename != null) input.text = TokenOf(rename);
      composer = input;
      input.onValueChanged.AddListener(text =>
      {
        // Events from a box that has since been replaced are ignored.
        if (composer != input) return;
        PreviewComposer(text, prefix, rename);
      });
      input.onSubmit.AddListener(text => SubmitComposer(text, prefix, rename));
      input.onDeselect.AddListener(_ =>
      {
        // A replaced box only clears the flags, so it cannot cancel the edit that replaced it.
        if (composer != input)
        {
          composerCommit = false;
          composerKeep = false;
          return;
        }
        if (composerCommit)
        {
          composerCommit = false;
          // The submit rejected the token, so the box is activated again for another try.
          if (composerKeep)
          {
            composerKeep = false;
            input.ActivateInputField();
          }

          return;
        }

        // Leaving the box without submitting cancels the edit on the next frame.
        composerCancel = true;
        composerCancelFrame = Time.frameCount;
      });
    }

    /* Tokens are only saved when the edit ends. Until then each keystroke previews the
       list with the typed token in place, and the snapshot taken here restores it. */
    static void BeginAdd(bool prefix)
    {
      // Any earlier edit ends without a rebuild, since BuildRuleRows follows below.
      DisarmToken();
      // Drops a cancel queued by the previous box's deselect, which Tick would otherwise apply to
      // this new edit.
      composerCancel = false;
      if (editing) EndEdit(false);

      // Runs before the flags are set, so the snapshot holds the lists from before this edit.
      SnapshotEdit();
      addingPrefix = prefix;
      addingPostfix = !prefix;
      renaming = null;
      BuildRuleRows();
    }

    static void BeginRename(RuleSet set)
    {
      DisarmToken();
      composerCancel = false;
      if (editing) EndEdit(false);

      // The set passed in may be stale after a reindex, so the live one is looked up.
      RuleSet live = FindRule(set.Kind, set.Id) ?? set;
      shownRule = live;
      SnapshotEdit();
      addingPrefix = false;
      addingPostfix = false;
      renaming = live;
      BuildRuleRows();
    }

    static void SnapshotEdit()
    {
      // Copies both token lists and notes which rule was shown, for EndEdit to restore.
      editPrefixes.Clear();
      editPrefixes.AddRange(ItemGroups.PrefixNames());
      editPostfixes.Clear();
      editPostfixes.AddRange(ItemGroups.PostfixNames());
      editing = true;
      editKind = shownRule != null ? shownRule.Kind : RuleKind.Pattern;
      editKindId = shownRule != null ? shownRule.Id : null;
    }

    /// <summary>
    /// Ends a token edit. A cancel first puts the saved lists back; tokens are then saved only when
    /// the live lists differ from the snapshot, and with rebuild the rules list is redrawn and the
    /// same rule is shown again.
    /// </summary>
    static void EndEdit(bool rebuild, bool cancel = false)
    {
      if (!editing) return;

      // A cancel puts the token lists back as they were at the start of the edit, so the previewed
      // token is not saved.
      if (cancel) { ItemGroups.SetPrefixes(editPrefixes); ItemGroups.SetPostfixes(editPostfixes); IndexRules(); }

      bool changed = !SameTokens(ItemGroups.PrefixNames(), editPrefixes)
        || !SameTokens(ItemGroups.PostfixNames(), editPostfixes);
      RuleSet kept = shownRule;
      RuleKind kind = editKind;
      string id = editKindId;

      editing = false;
      addingPrefix = false;
      addingPostfix = false;
      renaming = null;
      composerCancel = false;
      if (changed) ItemGroups.SaveTokens();
      // Nothing more to draw after a close or on the Groups tab.
      if (!rebuild || !IsOpen || !rulesMode) return;

      BuildRuleRows();
      // Looked up by kind and id because IndexRules replaced the objects; failing that, the rule
      // shown when the edit began, and then the first pattern.
      RuleSet back = kept != null ? FindRule(kept.Kind, kept.Id) : null;
      if (back == null) back = FindRule(kind, id) ?? FirstPattern();
      ShowRule(back);
    }

    static bool SameTokens(List<string> live, List<string> saved)
    {
      // Order is ignored: [a, b] and [b, a] count as the same.
      if (live.Count != saved.Count) return false;
      foreach (string token in live) if (!saved.Contains(token)) return false;
      return true;
    }

    static void PreviewComposer(string raw, bool prefix, RuleSet rename)
    {
      // Previews run only inside an edit.
      if (!editing) return;

      string token = NormalizeToken(raw);
      RuleKind kind = prefix ? RuleKind.Pattern : RuleKind.Postfix;
      // Invalid or empty input previews the lists as they were, with no rule shown; the error
      // appears only when something other than spaces was typed.
      if (token == null)
      {
        ItemGroups.SetPrefixes(editPrefixes);
        ItemGroups.SetPostfixes(editPostfixes);
        IndexRules();
        RefreshRuleCounts();
        ShowRule(null, false);
        SetStatus(string.IsNullOrWhiteSpace(raw) ? "" : "Use a letter, then letters or digits.",
          !string.IsNullOrWhiteSpace(raw));
        return;
      }

      List<string> nextPrefixes = new List<string>(editPrefixes);
      List<string> nextPostfixes = new List<string>(editPostfixes);
      List<string> side = prefix ? nextPrefixes : nextPostfixes;
      // A rename takes the old token out first, so keeping the same text is not a duplicate.
      // Example: with snapshot prefixes [axe, mead], renaming axe to pick previews [mead, pick].
      if (rename != null) side.Remove(TokenOf(rename));

      // A duplicate previews the unchanged lists and shows the existing rule for that token.
      if (side.Contains(token))
      {
        ItemGroups.SetPrefixes(editPrefixes);
        ItemGroups.SetPostfixes(editPostfixes);
        IndexRules();
        RefreshRuleCounts();
        ShowRule(FindRule(kind, prefix ? "prefix:" + token : token), false);
        SetStatus("That token is already used.", true);
        return;
      }

      // Applied live but not saved; EndEdit saves the result, or a cancel restores the snapshot.
      side.Add(token);
      ItemGroups.SetPrefixes(nextPrefixes);
      ItemGroups.SetPostfixes(nextPostfixes);
      IndexRules();
      RefreshRuleCounts();

      string id = prefix ? "prefix:" + token : token;
      RuleSet preview = FindRule(kind, id);
      ShowRule(preview, false);
      // Only prefixes warn when nothing matches.
      if (prefix && shownRule != null && shownRule.Items.Count == 0)
        SetStatus("Nothing matches this.", false);
      else SetStatus("", false);
    }

    static void RefreshRuleCounts()
    {
      // Labels get the new counts and rows are pointed at the new RuleSet objects without
      // rebuilding the list, so the input box survives.
      foreach (RuleRowUi row in ruleRows)
      {
        if (!row.Label || row.Set == null) continue;
        RuleSet now = FindRule(row.Set.Kind, row.Set.Id);
        int count = now != null ? now.Items.Count : 0;
        row.Label.text = row.Set.Label + " (" + count + ")";
        if (now != null) row.Set = now;
      }
    }

    /// An invalid or duplicate token keeps the box open; a good one ends the edit.
    static void SubmitComposer(string text, bool prefix, RuleSet rename)
    {
      // Set before the preview, so the deselect that follows the submit is not read as a cancel.
      composerCommit = true;
      PreviewComposer(text, prefix, rename);
      string token = NormalizeToken(text);
      // composerKeep makes that deselect reopen the box.
      if (token == null) { composerKeep = true; return; }

      // Checked against the snapshot lists, the same way PreviewComposer checks them.
      List<string> side = new List<string>(prefix ? editPrefixes : editPostfixes);
      if (rename != null) side.Remove(TokenOf(rename));
      if (side.Contains(token)) { composerKeep = true; return; }

      // EndEdit saves the previewed lists when they differ from the snapshot.
      EndEdit(true);
    }

    static void PaintRuleRows()
    {
      // Type and fuzzy rows are dimmed while their config switch is off.
      bool typeOn = Mod.itemTypeGroupsEnabled.Value;
      bool fuzzyOn = Mod.fuzzyGroupingEnabled.Value;

      foreach (RuleRowUi row in ruleRows)
      {
        if (!row.Label) continue;

        bool active = ReferenceEquals(shownRule, row.Set);
        bool disabled = row.Set.Kind == RuleKind.Type && !typeOn
          || row.Set.Kind == RuleKind.Fuzzy && !fuzzyOn;

        GroupUi.SetButtonRest(row.Background, GroupUi.ButtonColor);
        row.Label.color = disabled ? new Color(0.55f, 0.48f, 0.38f, 1f) : GroupUi.TextColor;
        row.Label.text = row.Set.Label + " (" + row.Set.Items.Count + ")";
        row.Label.fontStyle = active ? FontStyles.Bold : FontStyles.Normal;

        if (row.Mark) row.Mark.enabled = active;
      }
    }

    /// Rule content gets its own cells, in place of the group cells, which are hidden.
    static void ShowRule(RuleSet set, bool reset = true)
    {
      // Replaces the upper grid's content with one card per item in the rule: group cells are only
      // hidden, while rule cards are destroyed and rebuilt every time. A null set leaves the grid
      // empty.
      DisarmToken();
      shownRule = set;
      PaintRuleRows();
      ClearRuleCells();
      foreach (Cell cell in groupCells)
        if (cell.Root && cell.Root.activeSelf) cell.Root.SetActive(false);

      if (set != null && itemScroll)
        foreach (ItemInfo item in set.Items) ruleCells.Add(MakeCell(itemScroll.content, item, CellRole.Rule));

      // Previews pass reset false, so the grid does not jump while the player types.
      if (reset) ResetScroll(itemScroll);
      UpdateRuleInfo();
    }

    static void ClearRuleCells()
    {
      if (hovered != null && hovered.Role == CellRole.Rule) { hovered = null; UITooltip.HideTooltip(); }
      foreach (Cell cell in ruleCells)
      {
        if (!cell.Root) continue;
        // Hidden at once because Destroy only happens at the end of the frame.
        cell.Root.SetActive(false);
        Object.Destroy(cell.Root);
      }

      ruleCells.Clear();
    }

    static void UpdateRuleInfo()
    {
      if (!info || shownRule == null) { if (info) info.text = ""; return; }

      // Prefix rules get their own text; every other kind shares one line per kind.
      if (shownRule.Kind == RuleKind.Pattern && shownRule.Id.StartsWith("prefix:"))
      {
        info.text = PrefixBlurb(shownRule.Id.Substring("prefix:".Length));
        return;
      }

      if (shownRule.Kind == RuleKind.Pattern)
      {
        info.text = "A chest that already has one of these takes another.";
        return;
      }

      if (shownRule.Kind == RuleKind.Postfix)
      {
        info.text = "A chest that already has one of these takes another with the same ending.";
        return;
      }

      if (shownRule.Kind == RuleKind.Type)
      {
        // Type and fuzzy rules also say when their config switch is off.
        info.text = "A chest that already has one of these takes another of the same kind."
          + (Mod.itemTypeGroupsEnabled.Value ? "" : " Turned off in config.");
        return;
      }

      info.text = "A chest that already has one of these takes another of the same type."
        + (Mod.fuzzyGroupingEnabled.Value ? "" : " Turned off in config.");
    }

    /// A few rules only make sense with the catch in front of them.
    static string PrefixBlurb(string token)
    {
      if (token == "mead")
        return "Mead goes with drinks.";
      if (token == "axe")
        return "A chest that already has one axe takes another. Axe heads stay out.";
      return "A chest that already has one of these takes another whose name starts with this.";
    }

    static void DisarmToken()
    {
      if (pendingToken == null) return;
      pendingToken = null;
      SetStatus("", false);
    }

    static void DeleteToken(RuleSet set)
    {
      string key = set.Kind + "\n" + set.Id;
      // The first press arms the delete and shows the prompt; a second press on the same token
      // deletes it.
      if (pendingToken != key)
      {
        pendingToken = key;
        SetStatus(DeletePrompt(TokenOf(set)), true);
        return;
      }
      pendingToken = null;

      bool prefix = set.Kind == RuleKind.Pattern;
      // The token is removed from the list returned for its side, and both lists go to
      // ApplyTokens, which sets and saves them.
      List<string> side = prefix ? ItemGroups.PrefixNames() : ItemGroups.PostfixNames();
      side.Remove(TokenOf(set));
      addingPrefix = false;
      addingPostfix = false;
      renaming = null;
      composerCancel = false;

      List<string> others = prefix ? ItemGroups.PostfixNames() : ItemGroups.PrefixNames();
      // selectId is null, so the first pattern rule is shown afterwards.
      ApplyTokens(prefix ? side : others, prefix ? others : side, null, RuleKind.Pattern);
    }

    static bool IsToken(RuleSet set)
    {
      // Only prefix and postfix tokens can be edited; family, type and fuzzy rows are read-only.
      return set != null && (set.Kind == RuleKind.Postfix
        || (set.Kind == RuleKind.Pattern && set.Id.StartsWith("prefix:")));
    }

    static string TokenOf(RuleSet set)
    {
      // Example: prefix:axe gives axe, while a postfix id is the token itself.
      return set.Kind == RuleKind.Postfix ? set.Id : set.Id.Substring("prefix:".Length);
    }

    static string NormalizeToken(string raw)
    {
      if (string.IsNullOrWhiteSpace(raw)) return null;

      // Spaces are removed after SCName; the first character must then be a letter and the rest
      // letters or digits, so bow2 passes while 2bow and bow_2 fail.
      string token = raw.SCName().Replace(" ", "");
      if (token.Length == 0) return null;
      if (!char.IsLetter(token[0])) return null;
      for (int i = 1; i < token.Length; i++)
        if (!char.IsLetterOrDigit(token[i])) return null;

      return token;
    }

    static void ApplyTokens(List<string> prefixes, List<string> postfixes, string selectId, RuleKind kind)
    {
      // Sets and saves both lists, rebuilds the whole rules list, then shows the rule for kind and
      // selectId, or the first pattern.
      ItemGroups.SetPrefixes(prefixes);
      ItemGroups.SetPostfixes(postfixes);
      ItemGroups.SaveTokens();
      SetStatus("", false);

      IndexRules();
      BuildRuleRows();
      ShowRule(FindRule(kind, selectId) ?? FirstPattern());
    }

    static RuleSet FindRule(RuleKind kind, string id)
    {
      if (id == null) return null;
      foreach (RuleSet set in ruleSets) if (set.Kind == kind && set.Id == id) return set;

      return null;
    }

    static RuleSet FirstPattern()
    {
      foreach (RuleSet set in ruleSets) if (set.Kind == RuleKind.Pattern) return set;

      return null;
    }

    // ------------------------------------------------------------- controller

    static void ResetFocus()
    {
      padLive = false;
      ruleFocus = ruleArea = groupFocus = groupArea = 0;
      hotRow = null;
    }

    static void PadTick()
    {
      // Pad state is torn down while the screen is closed.
      if (!IsOpen) { padLive = false; HideFrame(); ClearTip(); SyncDeleteHints(); return; }

      // The mouse owns the screen, a token is being typed, or the search pop-up is open.
      if (!ZInput.IsGamepadActive() || editing || (searchPopup && searchPopup.activeSelf))
      {
        // The frame, the pad tooltip and the delete hints are cleared, but the focus indices are
        // kept.
        HideFrame();
        ClearTip();
        SyncDeleteHints();
        return;
      }

      bool entering = !padLive;
      // Coming back to the pad starts at the top of the list on both tabs.
      if (entering) { padLive = true; ruleFocus = ruleArea = groupFocus = groupArea = 0; }

      bool shifted = false;
      // Shoulder buttons move between areas; left wins when both are pressed.
      if (PadDown("JoyTabLeft")) { Shift(-1); shifted = true; }
      else if (PadDown("JoyTabRight")) { Shift(1); shifted = true; }

      // Stick or d-pad, one step per press.
      bool moved = Move(StickStep("JoyLStickLeft", "JoyDPadLeft", "JoyLStickRight", "JoyDPadRight"),
        StickStep("JoyLStickUp", "JoyDPadUp", "JoyLStickDown", "JoyDPadDown"));

      bool used = false;
      if (PadDown("JoyButtonA")) { Use(); used = true; }
      // After a tab switch the focus is redrawn for the other tab's stored area and index.
      if (PadDown("JoyMenu")) { SetReference(!rulesMode); if (padLive) ShowFocus(); }

      // The new and add shortcuts work only on the Groups tab, and only while their buttons are
      // shown.
      if (!rulesMode && newButton && newButton.gameObject.activeInHierarchy && PadDown("JoyMap"))
        CreateGroup();
      if (!rulesMode && addAllButton && addAllButton.gameObject.activeInHierarchy && PadDown("JoyLStick"))
        AddChest(false);
      if (!rulesMode && addLooseButton && addLooseButton.gameObject.activeInHierarchy && PadDown("JoyRStick"))
        AddChest(true);
      if (!rulesMode && Area == 0 && PadDown("JoyButtonX"))
      {
        Row row = GroupAt(Focus);
        if (row != null && !Mod.isSystemGroup(row.Id))
        {
          DeleteGroup(row.Id);
          ShowFocus();
        }
      }

      // Focus is redrawn only on entry or after a shift, move or use, not on every frame.
      if (entering || shifted || moved || used) ShowFocus();
      FrameArea();
      SyncDeleteHints();
      // Runs after the input, so an armed confirm is checked against the focus as it now stands.
      ReleaseStaleConfirm();
    }

    /// An armed confirm is dropped once the pad no longer focuses the row it was armed on.
    static void ReleaseStaleConfirm()
    {
      // This runs only while the pad drives the screen, so confirms armed with the mouse are not
      // dropped by the pad focus.
      if (pendingDelete != null)
      {
        Row row = !rulesMode && Area == 0 ? GroupAt(Focus) : null;
        if (row == null || row.Id != pendingDelete) DisarmDelete();
      }

      if (pendingToken == null) return;
      RuleRowUi aimed = rulesMode && Area == 0 ? RuleAt(Focus) : null;
      string onScreen = aimed != null && aimed.Set != null ? aimed.Set.Kind + "\n" + aimed.Set.Id : null;
      if (onScreen != pendingToken) DisarmToken();
    }

    static void SyncDeleteHints()
    {
      // Only while the pad is live on the Groups list and the mouse is not active; the one focused
      // row shows its X glyph.
      Row aimed = padLive && !rulesMode && Area == 0 && ZInput.IsGamepadActive()
        && !ZInput.IsMouseActive() ? GroupAt(Focus) : null;

      foreach (Row row in rows)
        if (row.DeleteHint) row.DeleteHint.SetActive(aimed != null && row.Id == aimed.Id);
    }

    static RectTransform AreaView()
    {
      if (Area == 0) return listScroll ? (RectTransform)listScroll.transform : null;
      // The Patterns tab has only the one grid to move over.
      if (rulesMode || Area == 1) return itemScroll ? (RectTransform)itemScroll.transform : null;
      return chestScroll ? (RectTransform)chestScroll.transform : null;
    }

    static void PointTip(Cell cell)
    {
      if (ReferenceEquals(padTip, cell)) return;
      PointRoot(cell != null ? cell.Root : null);
      // padTip is set only when a tooltip actually opened.
      if (padTipRoot) padTip = cell;
    }

    /// Opens the tooltip of the object the pad focuses, as a mouse hover would.
    static void PointRoot(GameObject root)
    {
      if (ReferenceEquals(padTipRoot, root)) return;
      ClearTip();
      if (!root) return;

      UITooltip tip = root.GetComponent<UITooltip>();
      if (!tip) return;

      padTipRoot = root;
      // The focus object and OnHoverStart open the game's tooltip as a mouse hover would.
      tip.m_gamepadFocusObject = root;
      // Added to the canvas once per open, and destroyed along with the canvas on Close.
      if (canvas && !canvas.GetComponent<PadTipHold>()) canvas.AddComponent<PadTipHold>();
      tip.OnHoverStart(root);
      OpenTip(tip);
    }

    /// Keeps the pad's tooltip open while other code keeps clearing the current one.
    internal static void HoldPadTip()
    {
      if (!IsOpen || !padTipRoot || !ZInput.IsGamepadActive()) return;

      UITooltip tip = padTipRoot.GetComponent<UITooltip>();
      if (!tip) return;

      // Starts the hover again only when another tooltip has become current.
      if (!ReferenceEquals(UITooltip.m_current, tip))
        tip.OnHoverStart(padTipRoot);
      OpenTip(tip);
    }

    static void OpenTip(UITooltip tip)
    {
      GameObject panel = UITooltip.m_tooltip;
      // Only acts while the game's tooltip panel is showing this tip.
      if (!panel || !canvas || !ReferenceEquals(UITooltip.m_current, tip)) return;

      // Moved under this canvas so it draws above the overlay, which itself sorts over the
      // inventory canvas.
      if (!ReferenceEquals(panel.transform.parent, canvas.transform))
        panel.transform.SetParent(canvas.transform, true);
      panel.transform.SetAsLastSibling();
      panel.SetActive(true);

      RectTransform rect = padTipRoot ? padTipRoot.transform as RectTransform : null;
      if (!rect) return;

      rect.GetWorldCorners(tipCorners);
      Vector3 size = tipCorners[2] - tipCorners[0];
      // The midpoint of the top edge plus half the size to the right and half down lands the
      // panel's position on the middle of the cell's right edge.
      panel.transform.position = (tipCorners[1] + tipCorners[2]) * 0.5f
        + new Vector3(size.x * 0.5f, -size.y * 0.5f, 0f);

      // The panel's first child is then clamped to stay on screen.
      if (panel.transform.childCount > 0 && panel.transform.GetChild(0) is RectTransform panelRect)
        Utils.ClampUIToScreen(panelRect);
    }

    static void ClearTip()
    {
      if (padTipRoot)
      {
        UITooltip tip = padTipRoot.GetComponent<UITooltip>();
        if (tip)
        {
          // Hides only when this tip is still the current one, leaving any other tooltip alone.
          if (ReferenceEquals(UITooltip.m_current, tip))
            UITooltip.HideTooltip();
          tip.m_gamepadFocusObject = null;
        }
      }

      padTip = null;
      padTipRoot = null;
    }

    static void HideFrame()
    {
      if (areaFrame) areaFrame.gameObject.SetActive(false);
    }

    static void FrameArea()
    {
      RectTransform view = AreaView();
      if (!view)
      {
        HideFrame();
        return;
      }

      // Built once and reused; only its parent and rect change afterwards.
      if (!areaFrame)
      {
        GameObject obj = new GameObject("AreaFrame", typeof(RectTransform));
        areaFrame = obj.GetComponent<RectTransform>();
        // Each bar is 3 thick, 4 longer than its edge and pushed 1 outside it.
        FrameBar(new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(4f, 3f), new Vector2(0f, 1f));
        FrameBar(new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(4f, 3f), new Vector2(0f, -1f));
        FrameBar(new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(3f, 4f), new Vector2(-1f, 0f));
        FrameBar(new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f), new Vector2(3f, 4f), new Vector2(1f, 0f));
      }

      // As a sibling with the view's anchors, pivot, position and size, the frame covers the same
      // rect.
      areaFrame.SetParent(view.parent, false);
      areaFrame.anchorMin = view.anchorMin;
      areaFrame.anchorMax = view.anchorMax;
      areaFrame.pivot = view.pivot;
      areaFrame.anchoredPosition = view.anchoredPosition;
      areaFrame.sizeDelta = view.sizeDelta;
      // Last sibling, so the frame draws over the view.
      areaFrame.SetAsLastSibling();
      areaFrame.gameObject.SetActive(true);
    }

    static void FrameBar(Vector2 min, Vector2 max, Vector2 pivot, Vector2 size, Vector2 pos)
    {
      GameObject obj = new GameObject("Bar", typeof(RectTransform), typeof(Image));
      obj.transform.SetParent(areaFrame, false);
      Image image = obj.GetComponent<Image>();
      image.color = FrameColor;
      image.raycastTarget = false;
      RectTransform rect = image.rectTransform;
      rect.anchorMin = min;
      rect.anchorMax = max;
      rect.pivot = pivot;
      rect.sizeDelta = size;
      rect.anchoredPosition = pos;
    }

    /// <summary>
    /// Example: left stick left and d-pad right on the same frame give 0; left alone gives -1.
    /// </summary>
    static int StickStep(string negA, string negB, string posA, string posB)
    {
      bool neg = PadDown(negA) || PadDown(negB);
      bool pos = PadDown(posA) || PadDown(posB);
      if (neg == pos) return 0;
      return pos ? 1 : -1;
    }

    static void Shift(int dir)
    {
      // Steps up to AreaCount times, skipping empty areas; when all are empty it ends back on the
      // start. Example on the Groups tab: going right from area 0 with no group cells visible
      // lands on area 2 if the chest has items.
      int count = AreaCount;
      for (int step = 0; step < count; step++)
      {
        Area = (Area + dir + count) % count;
        if (Count(Area) > 0) break;
      }

      // The focus index is clamped to the new area's size.
      Focus = Mathf.Clamp(Focus, 0, Mathf.Max(0, Count(Area) - 1));
    }

    /// On the list only up and down move; on a grid the stick moves by row and column,
    /// the way the vanilla inventory behaves.
    static bool Move(int dx, int dy)
    {
      if (dx == 0 && dy == 0) return false;

      int count = Count(Area);
      if (count == 0) return false;
      Focus = Mathf.Clamp(Focus, 0, count - 1);

      // The list is a single column, so only vertical steps count.
      if (Area == 0)
      {
        if (dy == 0) return false;
        Focus = Mathf.Clamp(Focus + dy, 0, count - 1);
        return true;
      }

      // Example: 23 cells, focus 17 (row 1, column 7), step down. The row becomes min(2, 22 / 10 =
      // 2) = 2, index 27 is past the end, so the focus goes to the last cell, 22.
      int column = Mathf.Clamp(Focus % Columns + dx, 0, Columns - 1);
      int row = Mathf.Clamp(Focus / Columns + dy, 0, (count - 1) / Columns);

      int next = row * Columns + column;
      if (next >= count) next = count - 1;

      Focus = next;
      return true;
    }

    static void Use()
    {
      if (Count(Area) == 0) return;
      Focus = Mathf.Clamp(Focus, 0, Count(Area) - 1);

      if (rulesMode)
      {
        // On the Patterns tab only the list acts, because rule cards are reference-only.
        if (Area != 0) return;
        RuleRowUi row = RuleAt(Focus);
        if (row?.Set != null) ShowRule(row.Set);
        return;
      }

      if (Area == 0)
      {
        Row row = GroupAt(Focus);
        if (row != null) Select(row.Id, true);
        return;
      }

      Cell cell = CellAt(Focus);
      if (cell == null) return;
      // The group grid toggles membership; the chest grid adds.
      if (Area == 1) ToggleGroupCell(cell.Info.ScName);
      else AddFromChest(cell.Info.ScName);
    }

    static void ShowFocus()
    {
      int count = Count(Area);
      // Nothing to focus, so the hover and the tooltip are dropped.
      if (count == 0) { if (hovered != null) SetHovered(null); ClearTip(); return; }
      Focus = Mathf.Clamp(Focus, 0, count - 1);

      if (Area == 0)
      {
        // Repaint the rows so the old highlight goes, then mark the focused one.
        if (rulesMode) PaintRuleRows();
        else PaintRows();
        // The focused row is drawn white and bold over the normal paint.
        TextMeshProUGUI keep = rulesMode ? RuleAt(Focus)?.Label : GroupAt(Focus)?.Label;
        if (keep)
        {
          keep.color = Color.white;
          keep.fontStyle = FontStyles.Bold;
        }

        RectTransform current = rulesMode ? RuleAt(Focus)?.Background.rectTransform
          : GroupAt(Focus)?.Background.rectTransform;

        // Focus on the list clears any cell hover and tooltip.
        if (hovered != null) SetHovered(null);
        ClearTip();
        Reveal(listScroll, current);
        return;
      }

      // Off the list, only the row under the mouse keeps its frame.
      foreach (Row row in rows)
        if (row.Frame) row.Frame.SetActive(ReferenceEquals(row, hotRow));

      // The focused cell takes the hover look and opens its tooltip, as a mouse hover would.
      Cell cell = CellAt(Focus);
      SetHovered(cell);
      PointTip(cell);

      // The rule grid lives in itemScroll, so that is the one scrolled on the Patterns tab.
      if (cell?.Root && cell.Root.GetComponent<RectTransform>() is RectTransform rect)
        Reveal(Area == 1 || rulesMode ? itemScroll : chestScroll, rect);
    }

    static int Count(int area)
    {
      if (rulesMode) return area == 0 ? RuleList().Count : ruleCells.Count;
      // Grid counts use only active cells, which matches what the grid lays out.
      return area == 0 ? GroupList().Count : Visible(area == 1 ? groupCells : chestCells).Count;
    }

    static List<Row> GroupList()
    {
      // Must keep the RebuildRows and OrderRows order, so a focus index equals the row's on-screen
      // position.
      return rows.Where(row => row.Background && groups.ContainsKey(row.Id))
        .OrderBy(row => row.Id == fresh ? 0 : 1)
        .ThenBy(row => HitsChest(row.Id) ? 0 : 1)
        .ThenBy(row => Mod.isSystemGroup(row.Id) ? 1 : 0)
        .ThenBy(row => row.Id, StringComparer.OrdinalIgnoreCase)
        .ToList();
    }

    static Row GroupAt(int index)
    {
      List<Row> ordered = GroupList();
      return index >= 0 && index < ordered.Count ? ordered[index] : null;
    }

    static List<RuleRowUi> RuleList()
    {
      return ruleRows.Where(row => row.Background && row.Label).ToList();
    }

    static RuleRowUi RuleAt(int index)
    {
      List<RuleRowUi> ruleRows = RuleList();
      return index >= 0 && index < ruleRows.Count ? ruleRows[index] : null;
    }

    static List<Cell> Visible(List<Cell> source)
    {
      List<Cell> shown = new List<Cell>();
      foreach (Cell cell in source) if (cell.Root && cell.Root.activeSelf) shown.Add(cell);

      return shown;
    }

    static Cell CellAt(int index)
    {
      // Rule cards are all active, so their list is used as it is.
      List<Cell> visible = rulesMode ? ruleCells : Visible(Area == 1 ? groupCells : chestCells);
      return index >= 0 && index < visible.Count ? visible[index] : null;
    }

    /// Scrolls just far enough to bring the item into the viewport, measured at the
    /// time of the call.
    static void Reveal(ScrollRect scroll, RectTransform item)
    {
      if (!scroll || !item || !scroll.content || !scroll.viewport) return;

      LayoutRebuilder.ForceRebuildLayoutImmediate(scroll.content);

      float content = scroll.content.rect.height;
      float view = scroll.viewport.rect.height;
      // Content that fits leaves nothing to scroll, so the view is set to the top.
      if (content <= view + 1f) { scroll.verticalNormalizedPosition = 1f; return; }

      RectTransform viewport = scroll.viewport;
      Vector3[] cell = new Vector3[4];
      Vector3[] frame = new Vector3[4];
      item.GetWorldCorners(cell);
      viewport.GetWorldCorners(frame);

      // World offsets are divided by the viewport's scale to get layout units; a near-zero scale
      // falls back to 1.
      float scale = viewport.lossyScale.y;
      if (scale < 0.001f) scale = 1f;

      float range = content - view;
      float position = scroll.verticalNormalizedPosition;

      // above is how far the cell's top sits over the viewport's top, and below how far its bottom
      // sits under the viewport's bottom, negative when out. Example: content 600, view 208 and
      // range 392; a cell 50 above the top adds 50 / 392, about 0.13, to the position.
      float above = (cell[1].y - frame[1].y) / scale;
      float below = (cell[0].y - frame[0].y) / scale;
      // A slack of 1 unit leaves cells alone that are in view or just touching an edge.
      if (above > 1f) position += above / range;
      else if (below < -1f) position += below / range;
      else return;

      scroll.verticalNormalizedPosition = Mathf.Clamp01(position);
    }

    /// <summary>
    /// The role decides the click action, the tooltip line and which extras a cell gets.
    /// </summary>
    enum CellRole { Group, Chest, Search, Rule }
    /// <summary>
    /// Pattern covers both families and prefix tokens; Postfix, Type and Fuzzy are one kind each.
    /// </summary>
    enum RuleKind { Pattern, Postfix, Type, Fuzzy }

    sealed class ItemInfo
    {
      /// <summary>
      /// Key used in the group sets and in chestNames, made by SCName.
      /// </summary>
      public string ScName;
      public string Label;
      /// <summary>
      /// Raw name with its leading $, used for tooltips, localization and pattern matching; it
      /// equals ScName for placeholders.
      /// </summary>
      public string Topic;
      public string Description;
      public Sprite Icon;
      public ItemDrop.ItemData.ItemType ItemType;
      /// <summary>
      /// False for placeholders, which have no type.
      /// </summary>
      public bool HasType;
    }

    sealed class Cell
    {
      public ItemInfo Info;
      public CellRole Role;
      public GameObject Root;
      public Image Background;
      public Image Icon;
      /// <summary>
      /// Dot exists only on group cells, and Marks and More only on chest cells; they are null on
      /// every other cell.
      /// </summary>
      public Image Dot;
      public Image[] Marks;
      public TextMeshProUGUI Name;
      public TextMeshProUGUI More;
      public GameObject Frame;
    }

    sealed class Row
    {
      public string Id;
      public Image Background;
      public Image Mark;
      public TextMeshProUGUI Label;
      public GameObject Frame;
      /// <summary>
      /// The row's X glyph, null for built-in groups.
      /// </summary>
      public GameObject DeleteHint;
    }

    sealed class RuleSet
    {
      public RuleKind Kind;
      public string Id;
      public string Label;
      /// <summary>
      /// Catalog items in this bucket, sorted by label after indexing.
      /// </summary>
      public readonly List<ItemInfo> Items = new List<ItemInfo>();
    }

    sealed class RuleRowUi
    {
      /// <summary>
      /// Pointed at the current RuleSet by RefreshRuleCounts after a reindex.
      /// </summary>
      public RuleSet Set;
      public Image Background;
      public Image Mark;
      public TextMeshProUGUI Label;
    }

  }
}

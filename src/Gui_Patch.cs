using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SmartContainers {
    /// <summary>
    /// The plug-in's controls on the game's container panel: the group-editor button, the unload
    /// button and the "Routing disabled" label, each built from the current settings.
    /// </summary>
    public static class Gui_Patch {
        private const string GroupBtnPadKey = "JoyLStick";
        private const string UnloadBtnPadKey = "JoyRStick";

        private static Transform createGroupBtn;
        private static Transform unloadAllBtn;
        private static GameObject unsafeSourceLabel;

        public static void Init() {
            InventoryGui gui = InventoryGui.instance;
            // The plug-in starts before the game makes its inventory screen; the Awake postfix
            // below calls Init again once it exists.
            if (gui == null || gui.m_takeAllButton == null) return;
            Clean();

            if (Mod.createGroupBtnEnabled.Value) {
                createGroupBtn = GuiFactory.AddContainerGuiButton("SC_CreateGroupBtn", "☼", new Vector2(40f, 30f), Mod.createGroupBtnPos.Value);
                OnClick(createGroupBtn, CreateGroupClicked);
                GuiFactory.InitJoyKey(createGroupBtn, GroupBtnPadKey, GroupBtnPadKey);
            }
            if (Mod.unloadAllEnabled.Value && !Mod.unloadAllInsteadStackBtn.Value) {
                unloadAllBtn = GuiFactory.AddContainerGuiButton("SC_UnloadAllBtn", "↓↓↓", new Vector2(40f, 30f), Mod.unloadAllBtnPos.Value);
                OnClick(unloadAllBtn, () => UnloadItems.UnloadAllItems(Player.m_localPlayer.GetInventory()));
                GuiFactory.InitJoyKey(unloadAllBtn, UnloadBtnPadKey, UnloadBtnPadKey);
            }
            if (Mod.unsafeSourceLabelDisplayed.Value) {
                Transform label = Object.Instantiate(gui.m_takeAllButton.transform.Find("Text"), gui.m_container);
                label.name = "SC_RoutingDisabled";
                label.GetComponent<TextMeshProUGUI>().text = "Routing disabled";
                unsafeSourceLabel = label.gameObject;
            }
            Refresh();
        }

        public static void Clean() {
            if (createGroupBtn) Object.Destroy(createGroupBtn.gameObject);
            if (unloadAllBtn) Object.Destroy(unloadAllBtn.gameObject);
            if (unsafeSourceLabel) Object.Destroy(unsafeSourceLabel);
            createGroupBtn = null;
            unloadAllBtn = null;
            unsafeSourceLabel = null;
        }

        // The clone keeps the take-all button's listeners, so they are replaced.
        private static void OnClick(Transform btn, System.Action action) {
            Button button = btn.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => action());
        }

        // With a filter key held the chest's items go to that unload list; otherwise the group
        // editor opens on the chest.
        private static void CreateGroupClicked() {
            Container container = InventoryGui.instance.m_currentContainer;
            if (container == null) return;
            Inventory inventory = container.GetInventory();
            if (Mod.unloadAllItemsGroupKeyModifier.Value.IsPressed()) UnloadItems.AddToUnloadAllItemsFilter(inventory);
            else if (Mod.unloadAllSkipItemsGroupKeyModifier.Value.IsPressed()) UnloadItems.AddToUnloadAllItemsSkipList(inventory);
            else GroupEditor.Open(inventory, container);
        }

        // Pad hints follow the current bindings, and the label shows for a container that
        // Inventory_Patch won't route from.
        internal static void Refresh() {
            GuiFactory.RefreshJoyHint(createGroupBtn);
            GuiFactory.RefreshJoyHint(unloadAllBtn);
            if (!unsafeSourceLabel) return;
            Container opened = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;
            unsafeSourceLabel.SetActive(opened != null && !Mod.unsafeTargetEnabled && !Mod.unsafeSourceEnabled.Value
                && !ContainersTracker.IsReliableRoutingTarget(opened));
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    static class InventoryGui_Awake_Patch {
        static void Postfix() => Gui_Patch.Init();
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    static class InventoryGui_Show_Patch {
        static void Postfix() => Gui_Patch.Refresh();
    }
}

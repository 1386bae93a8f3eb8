/*
 * Adds buttons to the inventory screen by cloning the game's take-all button, so each new button
 * keeps that button's look and components. The clone and its "Text" child are resized and
 * relabelled. InitJoyKey then gives a button a new gamepad hint and an input key. RefreshJoyHint
 * later fills that hint with the key's current binding, so it has nothing to show until InitJoyKey
 * has run on the same button.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SmartContainers {
    public static class GuiFactory {
        
        /// <summary>
        /// The parent is the take-all button's own parent, so the new button lands in the same
        /// panel as the game's container buttons.
        /// </summary>
        public static Transform AddContainerGuiButton(string btnObjName, string text, Vector2 size, Vector2 pos) {
            return CreateButton(btnObjName, text, InventoryGui.instance.m_takeAllButton.transform.parent, size, pos);
        }

        /// <summary>
        /// The clone is placed under the given parent. Its "Text" child is given the same size as
        /// the button so that the label fills it.
        /// </summary>
        public static Transform CreateButton(string btnObjName, string text, Transform parent, Vector2 size, Vector2 pos) {
            var transform = UnityEngine.Object.Instantiate(InventoryGui.instance.m_takeAllButton.transform, parent);
            transform.name = btnObjName;
            var btn = (RectTransform) transform;
            btn.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
            btn.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);
            var txt = (RectTransform) btn.Find("Text");
            txt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
            txt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);
            txt.GetComponent<TextMeshProUGUI>().text = text;
            // pos is applied as the pivot, not as a position, so it only shifts the button around
            // its cloned anchors. Pivot values are normalized, from (0,0) at the bottom-left to
            // (1,1) at the top-right.
            btn.pivot = pos;
            return btn;
        }

        public static void InitJoyKey(Transform btnComponent, string joyKeyCode, string tooltip) {
            UIGamePad joyButton = btnComponent.GetComponent<UIGamePad>();
            // The hint starts as a copy of the button's label, so it shares the label's font.
            // Below, it is greyed and lifted 13 units above the button.
            Transform hintTransform = UnityEngine.Object.Instantiate(btnComponent.Find("Text"), joyButton.transform);
            TextMeshProUGUI textMeshProUGUI = hintTransform.GetComponent<TextMeshProUGUI>();
            textMeshProUGUI.text = tooltip;
            textMeshProUGUI.color = new Color(0.8f, 0.8f, 0.8f, 1f);
            hintTransform.position += new Vector3(0f, 13f, 0f);
            // Any hint carried over from the cloned button is destroyed, so the button ends up
            // with only the new one.
            if (joyButton.m_hint != null) UnityEngine.Object.Destroy(joyButton.m_hint);
            hintTransform.gameObject.SetActive(false);
            joyButton.m_hint = hintTransform.gameObject;
            joyButton.m_zinputKey = joyKeyCode;
            joyButton.m_availableForConsoleMouse = false;
        }

        public static void RefreshJoyHint(Transform btn) {
            // Unity's bool check counts destroyed objects as missing.
            if (!btn || ZInput.instance == null) return;
            UIGamePad joyButton = btn.GetComponent<UIGamePad>();
            // Requires InitJoyKey to have set a hint and a key on this button; without them the
            // button is left unchanged.
            if (!joyButton || !joyButton.m_hint || string.IsNullOrEmpty(joyButton.m_zinputKey)) return;
            TextMeshProUGUI hint = joyButton.m_hint.GetComponent<TextMeshProUGUI>();
            if (!hint) return;
            hint.enabled = true;
            hint.text = ZInput.instance.GetBoundKeyString(joyButton.m_zinputKey);
        }
        
    }
}

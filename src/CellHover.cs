using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SmartContainers
{
    /// <summary>
    /// Hover detector for one chest cell. The button's Image supplies a raycast area the same
    /// size as the cell; a separate component reports enter/exit on any cell.
    /// </summary>
    internal sealed class CellHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Assigned by the owner per cell; a null action is skipped on enter or exit.
        /// </summary>
        internal Action Enter;
        internal Action Exit;

        /// <summary>
        /// Depends on the button's Image as the raycast target; without it the cell never reports
        /// hover.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            Enter?.Invoke();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Exit?.Invoke();
        }
    }
}

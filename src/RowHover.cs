using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SmartContainers
{
    /// <summary>
    /// One row's hover detector. Attached to each row's full-width card, which a scroll
    /// mouse-grab cannot block --- so enter/exit stay reliable even when the pointer is on
    /// the Add button or a scroll arrow inside the row.
    /// </summary>
    internal sealed class RowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Set by the owner after AddComponent; either may stay null, and the handlers then do
        /// nothing.
        /// </summary>
        internal Action Enter;
        internal Action Exit;

        /// <summary>
        /// Fires only while this object has a raycast target under the pointer, so the card needs a
        /// graphic that receives raycasts.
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

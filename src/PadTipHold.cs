using UnityEngine;

namespace SmartContainers
{
    /// <summary>
    /// Runs late in each frame so the group editor can hold the gamepad tooltip in place.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class PadTipHold : MonoBehaviour
    {
        /// <summary>
        /// Execution order 10000 places this after default-order scripts in the frame, so the hold
        /// is applied after they have moved the tooltip.
        /// </summary>
        void LateUpdate()
        {
            GroupEditor.HoldPadTip();
        }
    }
}

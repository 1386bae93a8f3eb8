/*
 * Lists the gamepad buttons a setting can name, each value tagged with a Description that gives
 * the button's label in both common controller naming styles, such as a letter and a shape for
 * face buttons, or a bumper and trigger name for shoulder buttons.
 */
using BepInEx.Configuration;
using System.ComponentModel;

namespace SmartContainers
{
    public enum GamepadButton
    {
        [Description("A / Cross")]
        JoyButtonA,
        [Description("B / Circle")]
        JoyButtonB,
        [Description("X / Square")]
        JoyButtonX,
        [Description("Y / Triangle")]
        JoyButtonY,
        [Description("LB / L1")]
        JoyLBumper,
        [Description("RB / R1")]
        JoyRBumper,
        [Description("LT / L2")]
        JoyLTrigger,
        [Description("RT / R2")]
        JoyRTrigger,
        [Description("LS click")]
        JoyLStick,
        [Description("RS click")]
        JoyRStick,
        [Description("View / Share")]
        JoyMap,
        [Description("Menu / Options")]
        JoyMenu,
    }
}

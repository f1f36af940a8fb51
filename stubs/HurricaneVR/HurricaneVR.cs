// Stand-in for the game's HurricaneVR framework (assembly Il2CppHurricaneVR.Framework): the input
// manager that YujiMod finds and reads by reflection, and the component that marks a grabbable prop.
// The host presses the buttons.
namespace Il2CppHurricaneVR.Framework
{
    public class HVRInputManager
    {
        public static HVRInputManager Instance;
        public readonly HVRController LeftController = new HVRController(), RightController = new HVRController();
    }

    public class HVRController
    {
        public HVRButtonState TriggerButtonState, GripButtonState, SecondaryButtonState, JoystickButtonState;
    }

    public struct HVRButtonState
    {
        public bool Active;
    }

    public class HVRGrabbable : UnityEngine.Component { }
}

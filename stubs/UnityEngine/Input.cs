// Stand-in for Unity's Input System and its UnityEngine.XR device API, with the members that YujiMod
// and its host call. The host plugs in the devices and presses their buttons; nothing reads
// hardware.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputControl : Il2CppObjectBase
    {
        private readonly Dictionary<string, InputControl> children = new Dictionary<string, InputControl>();

        public InputControl TryGetChildControl(string path) { return children.GetValueOrDefault(path); }

        /// <summary>
        /// Host: fits a control under this one by name.
        /// </summary>
        public void AddChild(string path, InputControl control) { children[path] = control; }
    }

    public class InputDevice : InputControl
    {
        public string layout;
        public bool enabled = true, canRunInBackground;
    }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// Null while no keyboard is plugged in.
        /// </summary>
        public static Keyboard current;
        public readonly ButtonControl fKey = new ButtonControl(), gKey = new ButtonControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        public bool isPressed;
    }
}

namespace UnityEngine.InputSystem.XR
{
    public class XRController : InputDevice
    {
        /// <summary>
        /// Null while that hand's controller is absent.
        /// </summary>
        public static XRController leftHand, rightHand;
    }
}

namespace UnityEngine.XR
{
    public enum XRNode { LeftHand = 4, RightHand = 5 }

    public struct InputFeatureUsage<T>
    {
        public readonly string name;
        public InputFeatureUsage(string name) { this.name = name; }
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<bool> triggerButton = new InputFeatureUsage<bool>("TriggerButton");
        public static readonly InputFeatureUsage<bool> gripButton = new InputFeatureUsage<bool>("GripButton");
        public static readonly InputFeatureUsage<bool> secondaryButton = new InputFeatureUsage<bool>("SecondaryButton");
        public static readonly InputFeatureUsage<bool> primary2DAxisClick = new InputFeatureUsage<bool>("Primary2DAxisClick");
    }

    public class InputDevice
    {
        public string name;
        /// <summary>
        /// The device's buttons by usage name, as the host sets them.
        /// </summary>
        public readonly Dictionary<string, bool> buttons = new Dictionary<string, bool>();
        public bool isValid { get { return name != null; } }

        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value)
        {
            return buttons.TryGetValue(usage.name, out value);
        }
    }

    public static class InputDevices
    {
        /// <summary>
        /// Host: the devices present, by the node they are at.
        /// </summary>
        public static readonly Dictionary<XRNode, InputDevice> present = new Dictionary<XRNode, InputDevice>();

        // Where no device is present, an invalid one comes back.
        public static InputDevice GetDeviceAtXRNode(XRNode node) { return present.GetValueOrDefault(node) ?? new InputDevice(); }
    }
}

// The start: plays the game's and MelonLoader's part for YujiMod. It builds the scene, plugs both
// controllers into all three input sources and a keyboard, loads the mod by its MelonInfo, then
// reads commands from standard input, one a line, and runs a frame of 1/60 s after each.
using System;
using System.Linq;
using System.Reflection;
using Il2CppHurricaneVR.Framework;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.XR;
using UnityEngine.XR;

namespace YujiMod.Example
{
    /// <summary>
    /// Each Run call changes the shared scene or device state by one command and only then steps
    /// frames, so the mod sees a change on the first Update after the command that made it.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Wait turns seconds into frames with this, so wait 1.6 runs 96 frames and wait 0.35 runs
        /// 21.
        /// </summary>
        private const float FrameTime = 1f / 60f;
        private const string Usage = "commands: press|release <left|right> <trigger|grip|secondary|stick> [hvr|is|xr], " +
                                     "key <f|g> <down|up>, move <object> <x> <y> <z>, wait <seconds>, show <object>";
        /// <summary>
        /// Buttons, IsNames, XrUsages and HvrNames are parallel: the index Press finds in Buttons
        /// picks the same button in every source, so the four arrays must keep one order and one
        /// length.
        /// </summary>
        private static readonly string[] Buttons = { "trigger", "grip", "secondary", "stick" };
        private static readonly string[] IsNames = { "triggerButton", "gripButton", "secondaryButton", "primary2DAxisClick" };
        private static readonly InputFeatureUsage<bool>[] XrUsages =
            { CommonUsages.triggerButton, CommonUsages.gripButton, CommonUsages.secondaryButton, CommonUsages.primary2DAxisClick };
        private static readonly string[] HvrNames = { "TriggerButtonState", "GripButtonState", "SecondaryButtonState", "JoystickButtonState" };
        /// <summary>
        /// The loader is loaded once in the constructor and updated once per frame in Run.
        /// </summary>
        private readonly Loader loader = new Loader();

        public static void Main()
        {
            Host host = new Host();
            // Main runs until standard input ends, when ReadLine gives null.
            string line;
            while ((line = Console.ReadLine()) != null) host.Run(line);
        }

        public Host()
        {
            // Whatever an earlier host left in the scene goes first.
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType<UnityEngine.Object>()) UnityEngine.Object.Destroy(o);
            // DestroyDue runs here as it does after every frame, so what Destroy queued is gone
            // before the new scene is placed.
            UnityEngine.Object.DestroyDue();
            // Paint looks up the Lit shader by this name, so the shaders must be registered before
            // any Paint call; a test destroys both shaders afterwards to check the mod's warning.
            new Shader("Universal Render Pipeline/Lit", "_BaseColor", "_EmissionColor");
            new Shader("Universal Render Pipeline/Unlit", "_BaseColor");
            // The player stands at the origin facing +z.
            GameObject rig = Place("XR Origin", null, Vector3.zero);
            GameObject cam = Place("Main Camera", rig, new Vector3(0f, 1.6f, 0f));
            // The tag lets a lookup by MainCamera find this camera.
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            foreach (string side in new[] { "Left", "Right" })
            {
                // The left controller sits at x −0.2 and the right at +0.2, 1.3 m up and 0.2 m
                // ahead. The inner Place makes the controller under the rig, and the outer one
                // puts the hand model under it at the same world point, giving paths such as XR
                // Origin/RightHand Controller/Right Hand Model; the controller's name has no space
                // before Hand.
                Vector3 at = new Vector3(side == "Left" ? -0.2f : 0.2f, 1.3f, 0.2f);
                Paint(Place(side + " Hand Model", Place(side + "Hand Controller", rig, at), at), new Color(0.9f, 0.7f, 0.6f));
            }
            // The zombie is a 0.5 × 1.8 × 0.3 box centred 0.8 m ahead, so it spans z 0.65 to 0.95;
            // it has a body and two joints but no renderer and no HVRGrabbable, so it is not
            // grabbable.
            GameObject zombie = Body("Zombie", new Vector3(0.1f, 1f, 0.8f), new Vector3(0.5f, 1.8f, 0.3f));
            zombie.AddComponent<CharacterJoint>();
            zombie.AddComponent<ConfigurableJoint>();
            // The props lie along z, one on each side of the player just outside the hands; they
            // differ from the zombie by a grey Lit material and an HVRGrabbable.
            Prop("Katana", new Vector3(0.45f, 1.3f, 0.3f), new Vector3(0.05f, 0.05f, 0.3f));
            Prop("Bat", new Vector3(-0.45f, 1.3f, 0.3f), new Vector3(0.06f, 0.06f, 0.5f));

            // Each input source gets its own fresh object: a keyboard, an Input System controller
            // per hand, an XR device per node and an HVR manager. Press writes into exactly these
            // objects.
            Keyboard.current = new Keyboard();
            XRController.leftHand = Controller();
            XRController.rightHand = Controller();
            InputDevices.present[XRNode.LeftHand] = Device("Left Controller");
            InputDevices.present[XRNode.RightHand] = Device("Right Controller");
            HVRInputManager.Instance = new HVRInputManager();
            // Loading comes last, so the scene, the devices and HVRInputManager.Instance all exist
            // when the mod starts.
            loader.Load(Assembly.Load("YujiMod"));
        }

        private static GameObject Place(string name, GameObject parent, Vector3 position)
        {
            GameObject go = new GameObject(name);
            // A null parent leaves the object at the root; the position is set after parenting, so
            // it is a world position whatever the parent is.
            go.transform.parent = parent?.transform;
            go.transform.position = position;
            return go;
        }

        private static void Paint(GameObject go, Color color)
        {
            Material m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { color = color };
            // The dim grey emission is set without the _EMISSION keyword, so Describe reports it
            // as off until something enables that keyword.
            m.SetColor("_EmissionColor", new Color(0.1f, 0.1f, 0.1f));
            go.AddComponent<Renderer>().material = m;
        }

        private static GameObject Body(string name, Vector3 position, Vector3 size)
        {
            GameObject go = Place(name, null, position);
            go.AddComponent<Rigidbody>();
            // The collider gets the box's full size, not half of it.
            go.AddComponent<Collider>().size = size;
            return go;
        }

        private static void Prop(string name, Vector3 position, Vector3 size)
        {
            GameObject go = Body(name, position, size);
            Paint(go, new Color(0.5f, 0.5f, 0.5f));
            go.AddComponent<HVRGrabbable>();
        }

        private static XRController Controller()
        {
            XRController c = new XRController { layout = "XRController" };
            // The child controls are named from IsNames so that Press can find them with
            // TryGetChildControl.
            foreach (string n in IsNames) c.AddChild(n, new ButtonControl());
            return c;
        }

        private static UnityEngine.XR.InputDevice Device(string name)
        {
            UnityEngine.XR.InputDevice d = new UnityEngine.XR.InputDevice { name = name };
            // Every usage starts released, stored under its usage name, which is the key Press
            // writes to.
            foreach (InputFeatureUsage<bool> u in XrUsages) d.buttons[u.name] = false;
            return d;
        }

        /// <summary>
        /// Runs one command and then its frames: one, or as many as a wait lasts. Blank lines and
        /// lines starting with # are skipped; a command that fails is reported and runs no frame.
        /// </summary>
        public void Run(string line)
        {
            // Runs of spaces count as a single separator.
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return;
            // A failed command returns 0 and runs no frame, and so does wait 0. Each frame
            // advances the clock, lets the loader update the mod, then removes what was destroyed
            // during that frame, in that order.
            for (int frames = Do(w); frames > 0; frames--)
            {
                Time.Advance(FrameTime);
                loader.Update();
                UnityEngine.Object.DestroyDue();
            }
        }

        private int Do(string[] w)
        {
            switch (w[0])
            {
                case "press":
                case "release":
                    return Press(w, w[0] == "press") ? 1 : Fail(Usage);
                case "key":
                    // Only f and g are accepted, each with down or up; anything else fails and
                    // runs no frame.
                    if (w.Length != 3 || (w[1] != "f" && w[1] != "g") || (w[2] != "down" && w[2] != "up")) return Fail(Usage);
                    (w[1] == "f" ? Keyboard.current.fKey : Keyboard.current.gKey).isPressed = w[2] == "down";
                    return 1;
                case "move":
                    float x = 0f, y = 0f, z = 0f;
                    // The last three words are the coordinates and every word between the command
                    // and them forms the name, so move RightHand Controller 0.2 1.3 0.5 moves the
                    // object named RightHand Controller.
                    if (w.Length < 5 || !float.TryParse(w[^3], out x) || !float.TryParse(w[^2], out y) || !float.TryParse(w[^1], out z))
                        return Fail(Usage);
                    string name = string.Join(" ", w[1..^3]);
                    // When several objects share the name, only the first one found is moved.
                    GameObject go = Named(name).FirstOrDefault();
                    if (go == null) return Fail("no object named " + name);
                    go.transform.position = new Vector3(x, y, z);
                    return 1;
                case "wait":
                    // The seconds are rounded to the nearest whole frame count, so 0.1 s gives 6
                    // frames; a negative or unparsable value fails.
                    return w.Length == 2 && float.TryParse(w[1], out float s) && s >= 0f ? (int)Math.Round(s / FrameTime) : Fail(Usage);
                case "show":
                    // Unlike move, every remaining word belongs to the name, and every match is
                    // printed.
                    string rest = string.Join(" ", w.Skip(1));
                    GameObject[] found = Named(rest);
                    if (found.Length == 0) return Fail("no object named " + rest);
                    foreach (GameObject g in found) Console.WriteLine(Describe(g));
                    return 1;
            }
            return Fail("unknown command: " + w[0] + "; " + Usage);
        }

        private static int Fail(string message)
        {
            Console.WriteLine(message);
            // The 0 becomes the frame count that Do returns, so Run steps no frame after a
            // failure.
            return 0;
        }

        // Without a last word, the button goes in all three sources, as one real controller would.
        private static bool Press(string[] w, bool down)
        {
            // b is tested before w[1] is read, so a press with fewer than three words fails
            // without an index error.
            int b = w.Length >= 3 ? Array.IndexOf(Buttons, w[2]) : -1;
            string src = w.Length == 4 ? w[3] : null;
            // null is in the list so that a three-word command, whose src is null, passes.
            if (w.Length > 4 || b < 0 || (w[1] != "left" && w[1] != "right") || Array.IndexOf(new[] { null, "hvr", "is", "xr" }, src) < 0)
                return false;
            bool right = w[1] == "right";
            if (src == null || src == "is")
                (right ? XRController.rightHand : XRController.leftHand).TryGetChildControl(IsNames[b]).TryCast<ButtonControl>().isPressed = down;
            if (src == null || src == "xr")
                InputDevices.present[right ? XRNode.RightHand : XRNode.LeftHand].buttons[XrUsages[b].name] = down;
            if (src == null || src == "hvr")
                typeof(HVRController).GetField(HvrNames[b]).SetValue(right ? HVRInputManager.Instance.RightController :
                    HVRInputManager.Instance.LeftController, new HVRButtonState { Active = down });
            return true;
        }

        private static GameObject[] Named(string name)
        {
            // Every GameObject is searched on each call, and only exact, case-sensitive names
            // match.
            return UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name == name).ToArray();
        }

        private static string Describe(GameObject go)
        {
            // The line is built from parts added only when the object has them: velocity and joint
            // count with a Rigidbody, emission and base colour with a material, on/off state and
            // intensity with a Light. The scale always ends the line.
            string s = go.name + ": position " + go.transform.position;
            Rigidbody rb = go.GetComponent<Rigidbody>();
            if (rb != null) s += " velocity " + rb.velocity + " joints " + rb.GetComponents<Joint>().Length;
            Renderer r = go.GetComponent<Renderer>();
            Material m = r == null ? null : r.material;
            // On or off comes from the _EMISSION keyword, not from the emission colour.
            if (m != null && m.HasProperty("_EmissionColor"))
                s += " emission " + m.GetColor("_EmissionColor") + (m.IsKeywordEnabled("_EMISSION") ? " on" : " off");
            if (m != null) s += " base " + m.color;
            Light l = go.GetComponent<Light>();
            if (l != null) s += " light " + (l.enabled ? "on" : "off") + " intensity " + l.intensity.ToString("0.00") + " colour " + l.color;
            return s + " scale " + go.transform.localScale;
        }
    }
}

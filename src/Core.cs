/*
 * A MelonLoader mod that finds the player's VR hands in the camera rig each frame and merges their
 * buttons from three sources: the Input System XRController, the legacy XR InputDevices API, and
 * an HVRInputManager reached through reflection. Holding grip and trigger makes a fist that lights
 * the hand's materials and a point light. Swinging a fist into an outside rigidbody gives either a
 * Divergent Fist (a push plus a delayed second impact) or a Black Flash, and a Black Flash opens a
 * series window. B/Y without trigger imbues a nearby prop for 20 s. OnUpdate runs each part in
 * order inside Safe, sharing cooldown maps, queues and seriesUntil.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.XR;
using UnityEngine.XR;

[assembly: MelonInfo(typeof(YujiMod.Core), "YujiMod", "1.0.0", null)]

namespace YujiMod
{
    /// <summary>
    /// Holds all state across frames: two Hand records, the reflection handles for the HVR backend,
    /// and the lists and cooldown maps that OnUpdate advances after the hands are handled.
    /// </summary>
    public class Core : MelonMod
    {
        private const float GlowRise = 8f;              // ~0.13s to full glow
        /// <summary>
        /// The glow level falls at 4 per second, so a full glow fades to zero in 0.25 s after the
        /// fist opens.
        /// </summary>
        private const float GlowFall = 4f;
        private const float GlowIntensity = 4f;
        private const float LightIntensity = 3f;
        private const float GlowLightRange = 1.2f;
        /// <summary>
        /// Compared with the smoothed hand velocity in world units per second; a slower fist never
        /// punches.
        /// </summary>
        private const float PunchMinSpeed = 1.5f;
        /// <summary>
        /// The punch probe is a sphere of this radius, centred PunchForward ahead of the hand along
        /// its forward axis.
        /// </summary>
        private const float PunchRadius = 0.14f;
        private const float PunchForward = 0.1f;
        private const float PunchCooldown = 0.5f;
        private const float PunchBase = 2.5f;
        /// <summary>
        /// Seconds between a Divergent Fist's first push and its queued second impact.
        /// </summary>
        private const float DivergentDelay = 0.4f;
        private const float DivergentForce = 14f;
        private const float DivergentRadius = 0.6f;
        /// <summary>
        /// A fist punch counts as a Black Flash when the time since that fist lit up falls inside
        /// [BlackFlashMin, BlackFlashMax].
        /// </summary>
        private const float BlackFlashMin = 0f;
        private const float BlackFlashMax = 1.5f;
        private const float BlackFlashForce = 35f;
        private const float BlackFlashRadius = 0.9f;
        /// <summary>
        /// Each Black Flash moves seriesUntil to now plus this many seconds; until then every punch
        /// is a Black Flash.
        /// </summary>
        private const float SeriesWindow = 4f;
        private const float ImbueDuration = 20f;
        private const float ImbueReach = 0.25f;
        /// <summary>
        /// An imbued weapon below this smoothed speed hits nothing.
        /// </summary>
        private const float WeaponMinSpeed = 2f;
        private const float WeaponHitCooldown = 0.4f;
        private const float WeaponBoost = 6f;
        private const float WeaponFlashChance = 0.2f;
        private const float SharpCutChance = 0.3f;
        /// <summary>
        /// Seconds a burst sphere takes to grow from 0.1 to its target scale before it is
        /// destroyed.
        /// </summary>
        private const float BurstTime = 0.25f;
        /// <summary>
        /// Multiplied onto the hand's rotation to get the aim frame; Euler(0,0,0) is the identity,
        /// so the hand's own forward is used.
        /// </summary>
        private static readonly Quaternion AimOffset = Quaternion.Euler(0f, 0f, 0f);
        private static readonly Color Blood = new Color(0.8f, 0.02f, 0.05f);
        private static readonly Color CursedBlue = new Color(0.25f, 0.55f, 1f);
        private static readonly Color SeriesColor = new Color(0.9f, 0.1f, 0.15f);

        /// <summary>
        /// Per-hand state shared by input reading, glow, punch and imbue; index 0 of hands is left
        /// and index 1 is right.
        /// </summary>
        private class Hand
        {
            public bool right;
            public Transform tf;
            /// <summary>
            /// Input System controls, null until EnsureControls finds them; Pressed treats null as
            /// not pressed.
            /// </summary>
            public ButtonControl trigger, grip, secondary, stick;
            public bool warnedNoDevice;
            /// <summary>
            /// The d* fields hold the last logged combined state of each button for LogEdge, and
            /// the x* fields hold this frame's legacy XR readings.
            /// </summary>
            public bool dTrig, dGrip, dSec, dStk, xTrig, xGrip, xSec, xStk;
            public bool xrValid, xrSeen;
            /// <summary>
            /// Time.time before which EnsureControls will not search for controls again.
            /// </summary>
            public float nextControlTry;
            /// <summary>
            /// False until the first position is stored, so the first frame does not compute a
            /// velocity from a zero lastPos.
            /// </summary>
            public bool hasPose;
            public Vector3 lastPos, vel;
            public bool fist;
            /// <summary>
            /// Time.time at which the current fist began; UpdatePunch measures Black Flash timing
            /// from it.
            /// </summary>
            public float glowStart;
            /// <summary>
            /// Current glow level from 0 to 1, moved toward the target at GlowRise or GlowFall per
            /// second.
            /// </summary>
            public float glow;
            /// <summary>
            /// True while materials were last written with a visible glow, so one more write with
            /// zero can restore their original colours.
            /// </summary>
            public bool glowShown;
            /// <summary>
            /// glowScanned and glowRoot cache the material scan; a new rig root forces a rescan.
            /// </summary>
            public bool glowScanned;
            public Transform glowRoot;
            public List<GlowMat> glowMats = new List<GlowMat>();
            public Color glowColor = CursedBlue;
            public GameObject lightGo;
            public Light light;
            /// <summary>
            /// Per-hand punch cooldown; punchCd adds a separate per-target cooldown.
            /// </summary>
            public float nextPunch;
            /// <summary>
            /// Last frame's combo state, so an imbue fires only on the press edge.
            /// </summary>
            public bool prevCombo;
        }
        /// <summary>
        /// Snapshot of one material's original emission and base colour, kept so ApplyGlowTo can
        /// blend from them and restore them.
        /// </summary>
        private class GlowMat
        {
            public Material m;
            public bool hasEmission;
            public bool emissionKw;
            public Color origEmission;
            /// <summary>
            /// Name of the base colour property found on the material, _BaseColor tried before
            /// _Color; null when neither exists and base tinting is skipped.
            /// </summary>
            public string baseProp;
            public Color origBase;
        }
        /// <summary>
        /// Created in OnInitializeMelon; OnUpdate does nothing until it exists.
        /// </summary>
        private Hand[] hands;
        /// <summary>
        /// FlattenHierarchy lets static members declared on base types be found, which the lookup
        /// of the manager's Instance needs.
        /// </summary>
        private static readonly BindingFlags BF = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy;
        private bool xrBroken;
        /// <summary>
        /// Keyboard F and G states, read once per frame before the hands; F forces a right fist and
        /// G a right combo.
        /// </summary>
        private bool kbF, kbG;
        // HVR (Hurricane) backend - native XR input access
        private Type hvrManagerType;
        /// <summary>
        /// Re-read on every HVR attempt, so it follows the manager being replaced or becoming null.
        /// </summary>
        private object hvrManager;
        private bool hvrBroken, hvrTypeWarned, hvrDumped, hvrCtrlDumped;
        /// <summary>
        /// Consecutive HVR failures; a successful ReadHvr resets it and ten disable the backend for
        /// the session.
        /// </summary>
        private int hvrFails;
        private float nextHvrTry;

        /// <summary>
        /// Time of the next 30-second status log line.
        /// </summary>
        private float nextAlive;

        /// <summary>
        /// Consecutive legacy XR read failures, shared by both hands.
        /// </summary>
        private int xrFails;
        private float nextScan;
        private int scans;
        /// <summary>
        /// Searches every Transform for names that hold exactly one of left/right, scores them with
        /// Score, keeps only those under the main camera's root, and takes the highest score per
        /// side. A later candidate needs a strictly higher score, so ties keep the first found.
        /// During the first three scans up to 25 candidates are logged, rig or not, to help
        /// diagnose naming.
        /// </summary>
        private void ScanHands()
        {
            // The timer is set before the camera check, so a missing camera still waits 3 s before
            // the next try.
            nextScan = Time.time + 3f;
            scans++;
            Camera cam = Camera.main;
            if (cam == null) return;
            Transform rig = cam.transform.root;
            Transform leftHand = null, rightHand = null;
            int lBest = 0, rBest = 0, shown = 0;
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                string n = t.name.ToLowerInvariant();
                bool l = n.Contains("left"), r = n.Contains("right");
                // Skips names with both words or neither, for example "handroot" or
                // "leftrightpivot".
                if (l == r) continue;
                int score = Score(n);
                if (score <= 0) continue;
                bool inRig = t.root == rig;
                if (scans <= 3 && shown < 25)
                {
                    shown++;
                    MelonLogger.Msg("hand candidate: " + PathOf(t) + " score=" + score + (inRig ? " [rig]" : ""));
                }
                if (!inRig) continue;
                if (l && score > lBest) { lBest = score; leftHand = t; }
                if (r && score > rBest) { rBest = score; rightHand = t; }
            }
            // Both sides are written even when null, so a rescan can clear a hand that was found
            // before.
            hands[0].tf = leftHand;
            hands[1].tf = rightHand;
            if (leftHand != null) MelonLogger.Msg("left hand = " + PathOf(leftHand));
            if (rightHand != null) MelonLogger.Msg("right hand = " + PathOf(rightHand));
        }

        /// <summary>
        /// Any excluded word gives 0 first, then controller scores 3 and hand scores 2. For example
        /// "righthandcontroller" gives 3, "lefthand" gives 2 and "righthandthumb" gives 0. The
        /// caller passes a lowercased name.
        /// </summary>
        private static int Score(string n)
        {
            string[] bad = { "finger", "thumb", "pinky", "bone", "joint", "interactor",
                             "poke", "teleport", "canvas", "ray" };
            foreach (string b in bad) if (n.Contains(b)) return 0;
            if (n.Contains("controller")) return 3;
            if (n.Contains("hand")) return 2;
            return 0;
        }

        /// <summary>
        /// Builds a slash-separated path from the scene root down to t, for logs and the name
        /// filters in EnsureGlowTargets.
        /// </summary>
        private static string PathOf(Transform t)
        {
            string p = t.name;
            while (t.parent != null) { t = t.parent; p = t.name + "/" + p; }
            return p;
        }

        /// <summary>
        /// Stops once a trigger control exists; otherwise it tries every 2 s. Only the trigger
        /// gates the retry, so the other controls are looked up again on each attempt until a
        /// trigger is found. The missing-device warning is logged once per hand.
        /// </summary>
        private void EnsureControls(Hand h)
        {
            if (h.trigger != null || Time.time < h.nextControlTry) return;
            h.nextControlTry = Time.time + 2f;
            string side = h.right ? "RightHand" : "LeftHand";
            XRController dev = h.right ? XRController.rightHand : XRController.leftHand;
            if (dev == null)
            {
                if (!h.warnedNoDevice)
                {
                    h.warnedNoDevice = true;
                    LoggerInstance.Warning(side + ": XRController not found in Input System");
                }
                return;
            }
            // Each button tries its alternative child control names in order, and the first that
            // exists as a ButtonControl wins.
            h.trigger = GetButton(dev, "triggerButton", "triggerPressed");
            h.grip = GetButton(dev, "gripButton", "gripPressed");
            h.secondary = GetButton(dev, "secondaryButton");
            h.stick = GetButton(dev, "primary2DAxisClick", "thumbstickClicked");
            LoggerInstance.Msg(side + ": IS device layout=" + dev.layout +
                               " enabled=" + dev.enabled + " runInBackground=" + dev.canRunInBackground);
            LoggerInstance.Msg(side + ": controls found (trigger=" + (h.trigger != null) +
                               ", grip=" + (h.grip != null) + ", B/Y=" + (h.secondary != null) +
                               ", stick=" + (h.stick != null) + ")");
        }

        /// <summary>
        /// Returns the first named child that casts to ButtonControl, skipping names that are
        /// missing or of another control type, and null if none match.
        /// </summary>
        private static ButtonControl GetButton(InputControl dev, params string[] names)
        {
            foreach (string n in names)
            {
                InputControl c = dev.TryGetChildControl(n);
                ButtonControl b = c == null ? null : c.TryCast<ButtonControl>();
                if (b != null) return b;
            }
            return null;
        }

        public override void OnInitializeMelon()
        {
            // Index 0 is left and index 1 is right; ScanHands and UpdateHand rely on this order.
            hands = new Hand[] { new Hand { right = false }, new Hand { right = true } };
            LoggerInstance.Msg("Yuji mod loaded");
        }

        /// <summary>
        /// Each part runs in its own Safe wrapper, so a failure in one hand or subsystem does not
        /// stop the rest. Keyboard and HVR run before the hands so this frame's kbF/kbG and manager
        /// are used. Pending impacts, imbued weapons and bursts then advance after any punch or
        /// imbue the hands started.
        /// </summary>
        public override void OnUpdate()
        {
            if (hands == null) return;
            if (Time.time >= nextAlive)
            {
                nextAlive = Time.time + 30f;
                LoggerInstance.Msg("[alive] handsL=" + (hands[0].tf != null) + " handsR=" + (hands[1].tf != null) + " hvr=" + (hvrManager != null));
            }
            Safe("keyboard", ReadKeyboard);
            Safe("hvr", UpdateHvr);
            // Each hand gets its own Safe key, so an error in one hand pauses only that hand.
            foreach (Hand h in hands) Safe(h.right ? "handR" : "handL", () => UpdateHand(h));
            Safe("pending", UpdatePending);
            Safe("imbued", UpdateImbued);
            Safe("bursts", UpdateBursts);
        }

        /// <summary>
        /// Both maps are keyed by the part name passed to Safe; errCount never resets.
        /// </summary>
        private readonly Dictionary<string, int> errCount = new Dictionary<string, int>();
        private readonly Dictionary<string, float> skipUntil = new Dictionary<string, float>();

        /// <summary>
        /// Runs a part unless it is paused. On an exception it counts the error, logs only the
        /// first three per part, and pauses that part for 1 s. For example, if handR throws at
        /// t=10, it is skipped until t=11 and its fourth and later errors go unlogged.
        /// </summary>
        private void Safe(string part, Action a)
        {
            if (skipUntil.TryGetValue(part, out float until) && Time.time < until) return;
            try
            {
                a();
            }
            catch (Exception e)
            {
                errCount.TryGetValue(part, out int n);
                errCount[part] = ++n;
                if (n <= 3) LoggerInstance.Error("[error] " + part + " #" + n + ": " + e);
                skipUntil[part] = Time.time + 1f;
            }
        }

        // HVR backend: members read via reflection (values are boxed
        // structs on Il2Cpp, so access must go through the type + boxed instance).
        private object GetMember(object obj, Type type, string name)
        {
            // Tries a property first, then a field, with BF. An instance member asked for with a
            // null object gives null instead of throwing, and any exception also gives null, so
            // callers cannot tell a missing member from a failed read.
            try
            {
                if (type == null) return null;
                PropertyInfo p = type.GetProperty(name, BF);
                if (p != null)
                {
                    MethodInfo g = p.GetGetMethod();
                    if (g == null || (obj == null && !g.IsStatic)) return null;
                    return p.GetValue(g.IsStatic ? null : obj, null);
                }
                FieldInfo f = type.GetField(name, BF);
                if (f != null)
                {
                    if (obj == null && !f.IsStatic) return null;
                    return f.GetValue(f.IsStatic ? null : obj);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Tries to load the named assembly and ignores any failure. It then scans loaded
        /// assemblies whose name contains "HurricaneVR" and returns the first type whose simple
        /// name matches. Assemblies whose GetTypes throws are skipped.
        /// </summary>
        private Type FindHvrType(string simpleName)
        {
            try
            {
                Assembly.Load("Il2CppHurricaneVR.Framework");
            }
            catch (Exception)
            {
            }
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string an = asm.GetName().Name;
                if (!an.Contains("HurricaneVR")) continue;
                try
                {
                    foreach (Type t in asm.GetTypes())
                        if (t.Name == simpleName) return t;
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Counts toward the limit of ten; once reached, the HVR backend stays off for the session
        /// and the last exception is logged.
        /// </summary>
        private void HvrFail(Exception e)
        {
            hvrFails++;
            if (hvrFails >= 10)
            {
                hvrBroken = true;
                LoggerInstance.Warning("[hvr] disabled: " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Runs at most every 2 s. The type is looked up until found and then cached, with a
        /// missing type warned about only once. The static Instance is re-read on each attempt, and
        /// the member dump runs once when an instance first appears.
        /// </summary>
        private void UpdateHvr()
        {
            if (hvrBroken || Time.time < nextHvrTry) return;
            nextHvrTry = Time.time + 2f;
            try
            {
                if (hvrManagerType == null)
                {
                    hvrManagerType = FindHvrType("HVRInputManager");
                    if (hvrManagerType == null)
                    {
                        if (!hvrTypeWarned) { hvrTypeWarned = true; LoggerInstance.Warning("[hvr] HVRInputManager type not found"); }
                        return;
                    }
                    LoggerInstance.Msg("[hvr] type: " + hvrManagerType.FullName);
                }
                object m = GetMember(null, hvrManagerType, "Instance");
                if (m != null && hvrManager == null) LoggerInstance.Msg("[hvr] manager instance found");
                hvrManager = m;
                if (m != null && !hvrDumped) { hvrDumped = true; DumpMembers(hvrManagerType); }
            }
            catch (Exception e) { HvrFail(e); }
        }

        /// <summary>
        /// All four outputs start false and stay false unless the manager exists. The member dump
        /// of the controller's type runs once, on the first controller read. A completed read
        /// resets hvrFails.
        /// </summary>
        private void ReadHvr(Hand h, out bool trig, out bool grip, out bool sec, out bool stk)
        {
            trig = grip = sec = stk = false;
            if (hvrBroken || hvrManager == null) return;
            try
            {
                object ctrl = GetMember(hvrManager, hvrManagerType, h.right ? "RightController" : "LeftController");
                if (ctrl == null) return;
                if (!hvrCtrlDumped) { hvrCtrlDumped = true; DumpMembers(ctrl.GetType()); }

                trig = HvrActive(ctrl, "TriggerButtonState", "TriggerButton");
                grip = HvrActive(ctrl, "GripButtonState", "GripButton");
                sec = HvrActive(ctrl, "SecondaryButtonState", "SecondaryButton");
                stk = HvrActive(ctrl, "JoystickButtonState", "JoystickClicked", "JoystickButton");
                hvrFails = 0;
            }
            catch (Exception e) { HvrFail(e); }
        }

        // Handles bool / float / HVRButtonState-style structs (boxed values)
        private bool HvrActive(object ctrl, params string[] names)
        {
            // Only the first name that yields a non-null value decides, so later aliases are tried
            // only when earlier ones are absent. A bool is used as is and a float counts above
            // 0.7, so 0.8 is true and exactly 0.7 is false. Otherwise the value's Active bool,
            // then its Value float, is checked, and anything else gives false.
            foreach (string n in names)
            {
                object v = GetMember(ctrl, ctrl.GetType(), n);
                if (v == null) continue;
                if (v is bool) return (bool)v;
                if (v is float) return (float)v > 0.7f;
                object a = GetMember(v, v.GetType(), "Active");
                if (a is bool) return (bool)a;
                object fv = GetMember(v, v.GetType(), "Value");
                if (fv is float) return (float)fv > 0.7f;
                return false;
            }
            return false;
        }

        /// <summary>
        /// Logs up to 60 properties and fields whose lowercase name contains one of the keys,
        /// skipping names that start with "Native".
        /// </summary>
        private void DumpMembers(Type t)
        {
            string[] keys = { "button", "state", "trigger", "grip", "joystick", "primary", "secondary", "controller", "instance" };
            int n = 0;
            foreach (MemberInfo m in t.GetMembers(BF))
            {
                if (m.MemberType != MemberTypes.Property && m.MemberType != MemberTypes.Field) continue;
                string nm = m.Name;
                if (nm.StartsWith("Native")) continue;
                string low = nm.ToLowerInvariant();
                bool ok = false;
                foreach (string k in keys) if (low.Contains(k)) { ok = true; break; }
                if (!ok) continue;
                LoggerInstance.Msg("[hvr] " + t.Name + "." + nm + " (" + m.MemberType + ")");
                if (++n >= 60) break;
            }
        }

        private void ReadKeyboard()
        {
            Keyboard k = Keyboard.current;
            // Without a keyboard both flags are cleared so no key stays stuck down.
            if (k == null) { kbF = kbG = false; return; }
            kbF = k.fKey.isPressed;
            kbG = k.gKey.isPressed;
        }

        /// <summary>
        /// prev changes only on a transition, so each press and release logs once. The source label
        /// names the first backend that reports the button, in the order HVR, IS, XR.
        /// </summary>
        private void LogEdge(Hand h, string name, bool now, ref bool prev, string src)
        {
            if (now == prev) return;
            prev = now;
            LoggerInstance.Msg("[input] " + (h.right ? "Right " : "Left ") + name + (now ? " DOWN (" + src + ")" : " up"));
        }

        /// <summary>
        /// Reads the buttons through the legacy XR node API. An invalid device clears the four
        /// values. A missing feature reads as false through "&amp;&amp; v". xrFails is shared by
        /// both hands and reset by any good read; ten consecutive exceptions disable this source
        /// for the session.
        /// </summary>
        private void ReadXr(Hand h)
        {
            if (xrBroken)
            {
                h.xTrig = h.xGrip = h.xSec = h.xStk = false;
                return;
            }
            try
            {
                XRNode node = h.right ? XRNode.RightHand : XRNode.LeftHand;
                UnityEngine.XR.InputDevice dev = InputDevices.GetDeviceAtXRNode(node);
                h.xrValid = dev.isValid;
                if (!h.xrValid)
                {
                    h.xTrig = h.xGrip = h.xSec = h.xStk = false;
                    return;
                }
                if (!h.xrSeen)
                {
                    h.xrSeen = true;
                    LoggerInstance.Msg("[xr] " + (h.right ? "Right" : "Left") + ": " + dev.name);
                }
                bool v;
                h.xTrig = dev.TryGetFeatureValue(UnityEngine.XR.CommonUsages.triggerButton, out v) && v;
                h.xGrip = dev.TryGetFeatureValue(UnityEngine.XR.CommonUsages.gripButton, out v) && v;
                h.xSec = dev.TryGetFeatureValue(UnityEngine.XR.CommonUsages.secondaryButton, out v) && v;
                h.xStk = dev.TryGetFeatureValue(UnityEngine.XR.CommonUsages.primary2DAxisClick, out v) && v;
                xrFails = 0;
            }
            catch (Exception e)
            {
                h.xTrig = h.xGrip = h.xSec = h.xStk = false;
                xrFails++;
                if (xrFails >= 10)
                {
                    xrBroken = true;
                    LoggerInstance.Warning("XR fallback input disabled: " + e.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Null-safe, so controls that were not found read as released.
        /// </summary>
        private static bool Pressed(ButtonControl c) { return c != null && c.isPressed; }

        private void UpdateHand(Hand h)
        {
            // Rescans only when the timer allows it; if the hand is still missing, the frame ends
            // here for this hand.
            if (h.tf == null)
            {
                if (Time.time >= nextScan) ScanHands();
                if (h.tf == null) return;
            }
            EnsureControls(h);
            Vector3 pos = h.tf.position;
            Quaternion rot = h.tf.rotation * AimOffset;

            // Blends half of this frame's raw velocity into the previous value. For example,
            // starting from 0 with a raw 4 m/s, vel becomes 2 and then 3 on the next frame, so a
            // sudden swing passes PunchMinSpeed 1.5 within one frame at that speed.
            if (h.hasPose && Time.deltaTime > 0f)
                h.vel = Vector3.Lerp(h.vel, (pos - h.lastPos) / Time.deltaTime, 0.5f);
            h.lastPos = pos;
            h.hasPose = true;

            bool isTrig = Pressed(h.trigger), isGrip = Pressed(h.grip);
            bool isSec = Pressed(h.secondary);
            bool isStk = Pressed(h.stick);
            ReadXr(h);
            bool hTrig, hGrip, hSec, hStk;
            ReadHvr(h, out hTrig, out hGrip, out hSec, out hStk);
            // A button counts as pressed if any of the three backends reports it.
            bool trig = hTrig | isTrig | h.xTrig;
            bool grip = hGrip | isGrip | h.xGrip;
            bool sec = hSec | isSec | h.xSec;
            bool stk = hStk | isStk | h.xStk;
            LogEdge(h, "trigger", trig, ref h.dTrig, hTrig ? "HVR" : isTrig ? "IS" : "XR");
            LogEdge(h, "grip", grip, ref h.dGrip, hGrip ? "HVR" : isGrip ? "IS" : "XR");
            LogEdge(h, "B/Y", sec, ref h.dSec, hSec ? "HVR" : isSec ? "IS" : "XR");
            LogEdge(h, "stick", stk, ref h.dStk, hStk ? "HVR" : isStk ? "IS" : "XR");
            // A fist needs both grip and trigger. Since && binds tighter than ||, combo is (B/Y
            // without trigger) or G on the right hand.
            bool fist = (grip && trig) || (h.right && kbF);
            bool combo = sec && !trig || (h.right && kbG);
            // glowStart is set only on the fist's rising edge, so holding the fist lets it age
            // past the Black Flash window.
            if (fist && !h.fist) { h.glowStart = Time.time; LoggerInstance.Msg("[glow] " + (h.right ? "Right" : "Left") + " ON"); }
            h.fist = fist;
            UpdateGlow(h, pos);
            UpdatePunch(h, pos, rot);
            // Imbuing fires once per press, not every frame the combo is held.
            if (combo && !h.prevCombo) TryImbue(h, pos, rot);
            h.prevCombo = combo;
        }

        // ---------- hand glow ----------
        private void UpdateGlow(Hand h, Vector3 pos)
        {
            // During a series both hands glow, fist or not.
            bool series = Time.time < seriesUntil;
            bool target = h.fist || series;
            // cursed energy: blue, switching to deeper red while a Black Flash series is active
            h.glowColor = series ? SeriesColor : CursedBlue;
            float want = target ? 1f : 0f;
            // At a deltaTime of 0.0125 s the level rises by 0.1 per frame while the target is on
            // and falls by 0.05 per frame otherwise.
            h.glow = Mathf.MoveTowards(h.glow, want, (target ? GlowRise : GlowFall) * Time.deltaTime);
            // Materials are scanned only while a glow is wanted, and EnsureGlowTargets returns
            // early once cached.
            if (target) EnsureGlowTargets(h);
            // visible flicker (skipped once fully faded out, so no needless material writes)
            bool active = h.glow > 0.001f;
            // The glowShown check allows one last write after the level reaches zero: ApplyGlow
            // with 0 restores the original colours, then glowShown turns false and writes stop.
            if (active || h.glowShown)
            {
                // Base 0.9 plus 0.1 times a sine, so the glow swings between 80% and 100% of its
                // level.
                float flicker = active ? 0.9f + 0.1f * Mathf.Sin(Time.time * 25f) : 1f;
                ApplyGlow(h, h.glow * flicker);
                h.glowShown = active;
            }
            // add a real light at the hand too
            if (h.lightGo == null && active) CreateHandLight(h);
            if (h.lightGo != null)
            {
                h.light.enabled = active;
                if (active)
                {
                    h.lightGo.transform.position = pos;
                    h.light.color = h.glowColor;
                    // Intensity scales with the glow level, up to 3 at a full glow.
                    h.light.intensity = LightIntensity * h.glow;
                }
            }
        }

        /// <summary>
        /// Starts at zero intensity; UpdateGlow sets colour, intensity and position each visible
        /// frame.
        /// </summary>
        private void CreateHandLight(Hand h)
        {
            h.lightGo = new GameObject("CursedLight");
            UnityEngine.Object.DontDestroyOnLoad(h.lightGo);
            h.light = h.lightGo.AddComponent<Light>();
            h.light.color = CursedBlue;
            h.light.range = GlowLightRange;
            h.light.intensity = 0f;
        }

        /// <summary>
        /// Rescans only the first time or when the camera rig root changes. Renderers under the rig
        /// whose path holds the side and "hand", without "target" or "canvas", are included.
        /// Because the count is tested before incrementing, the 13th match breaks the loop, so at
        /// most 12 renderers are used. Renderer.materials gives per-renderer instances, so the tint
        /// does not touch shared assets.
        /// </summary>
        private void EnsureGlowTargets(Hand h)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Transform rig = cam.transform.root;
            if (h.glowScanned && h.glowRoot == rig) return;
            h.glowScanned = true;
            h.glowRoot = rig;
            // The list is replaced and no restore is applied to the materials it held.
            h.glowMats.Clear();
            string side = h.right ? "right" : "left";
            int rendererCount = 0;
            foreach (Renderer r in rig.GetComponentsInChildren<Renderer>(true))
            {
                string path = PathOf(r.transform).ToLowerInvariant();
                if (!path.Contains(side) || !path.Contains("hand") || path.Contains("target") || path.Contains("canvas")) continue;
                if (rendererCount++ >= 12) break;
                Material[] mats = r.materials;
                foreach (Material m in mats)
                {
                    if (m == null) continue;
                    GlowMat g = new GlowMat { m = m };
                    g.hasEmission = m.HasProperty("_EmissionColor");
                    if (g.hasEmission)
                    {
                        g.origEmission = m.GetColor("_EmissionColor");
                        g.emissionKw = m.IsKeywordEnabled("_EMISSION");
                    }
                    if (m.HasProperty("_BaseColor")) g.baseProp = "_BaseColor";
                    else if (m.HasProperty("_Color")) g.baseProp = "_Color";
                    if (g.baseProp != null) g.origBase = m.GetColor(g.baseProp);
                    h.glowMats.Add(g);
                }
            }
            LoggerInstance.Msg("[glow] " + side + " hand renderers=" + rendererCount + " materials=" + h.glowMats.Count);
        }

        /// <summary>
        /// Uses the hand's current colour, blue or the series red.
        /// </summary>
        private void ApplyGlow(Hand h, float amount)
        {
            ApplyGlowTo(h.glowMats, h.glowColor, amount);
        }

        /// <summary>
        /// Above 0.01 it enables emission and sets it to colour × 4 × amount. At or below that it
        /// restores the original emission and disables the keyword only if it was off at first. The
        /// base colour moves toward the glow colour by 0.55 × amount, so a full glow is 55% of the
        /// way there and zero is the original.
        /// </summary>
        private void ApplyGlowTo(List<GlowMat> mats, Color color, float amount)
        {
            foreach (GlowMat g in mats)
            {
                Material m = g.m;
                if (m == null) continue;
                if (g.hasEmission)
                {
                    if (amount > 0.01f)
                    {
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", color * (GlowIntensity * amount));
                    }
                    else
                    {
                        m.SetColor("_EmissionColor", g.origEmission);
                        if (!g.emissionKw) m.DisableKeyword("_EMISSION");
                    }
                }
                if (g.baseProp != null)
                    m.SetColor(g.baseProp, Color.Lerp(g.origBase, color, 0.55f * Mathf.Clamp01(amount)));
            }
        }

        // ---------- Divergent Fist / Black Flash ----------
        // Punch = swing fast near a monster: light hit + a second impact shortly after.
        // Black Flash = punch within 0-1.5s of the fist lighting up, or during a series.
        private void UpdatePunch(Hand h, Vector3 pos, Quaternion rot)
        {
            // A series lets any hand punch even without a fist; both per-hand and per-target
            // cooldowns still apply.
            bool series = Time.time < seriesUntil;
            if (!(h.fist || series) || Time.time < h.nextPunch) return;
            float speed = h.vel.magnitude;
            if (speed < PunchMinSpeed) return;
            // Unit swing direction; speed is at least 1.5 here, so the division is by a nonzero
            // value.
            Vector3 dir = h.vel / speed;
            Vector3 center = pos + rot * (Vector3.forward * PunchForward);

            Rigidbody target = null;
            float best = float.MaxValue;
            Vector3 point = center;
            // Chooses the rigidbody whose centre of mass is nearest the probe centre, skipping rig
            // bodies and targets on cooldown. A body with several colliders is checked once per
            // collider. The hit point is the closest point on the winning collider's bounds.
            foreach (Collider c in Physics.OverlapSphere(center, PunchRadius))
            {
                Rigidbody rb = c.attachedRigidbody;
                if (rb == null || !IsOutsideRig(rb)) continue;
                if (punchCd.TryGetValue(rb.GetInstanceID(), out float until) && Time.time < until)
                    continue;
                float d = (rb.worldCenterOfMass - center).sqrMagnitude;
                if (d < best) { best = d; target = rb; point = c.bounds.ClosestPoint(center); }
            }
            if (target == null) return;
            // Past 200 entries the whole map is cleared, dropping every target cooldown at once.
            if (punchCd.Count > 200) punchCd.Clear();
            // Both the target and the hand get the 0.5 s cooldown.
            punchCd[target.GetInstanceID()] = Time.time + PunchCooldown;
            h.nextPunch = Time.time + PunchCooldown;

            // the timing is based on when THIS fist lit up, not the whole-glow machinery
            float glowAge = Time.time - h.glowStart;
            // For example, a fist lit at t=10 punching at t=11.2 is 1.2 s in sync and makes a
            // Black Flash, while the same punch at t=11.6 is a Divergent Fist.
            bool inSync = h.fist && glowAge >= BlackFlashMin && glowAge <= BlackFlashMax;
            bool flash = series || inSync;
            if (flash)
            {
                BlackFlash(point, dir);
                // Every Black Flash pushes the series end forward, so chained flashes within 4 s
                // of each other keep the series going.
                seriesUntil = Time.time + SeriesWindow;
            }
            else DivergentFist(target, point, dir);
            LoggerInstance.Msg("[punch] " + (flash ? (series ? "BLACK FLASH (series)" : "BLACK FLASH") : "divergent") +
                               " glowAge=" + glowAge.ToString("0.00") + "s speed=" + speed.ToString("0.0") + " on " + target.name);
        }

        /// <summary>
        /// Gives an immediate velocity change of 2.5 along the swing at the hit point, then queues
        /// the second impact 0.4 s later at the body's centre of mass.
        /// </summary>
        private void DivergentFist(Rigidbody rb, Vector3 point, Vector3 dir)
        {
            rb.AddForceAtPosition(dir * PunchBase, point, ForceMode.VelocityChange);
            SpawnBurst(point, 0.3f, MakeMat(CursedBlue));
            pending.Add(new Pending { rb = rb, dir = dir, time = Time.time + DivergentDelay });
        }

        /// <summary>
        /// Iterates backwards so removals do not skip entries. Bodies destroyed in the meantime are
        /// dropped. Due entries hit everything within 0.6 of the body with force 14.
        /// </summary>
        private void UpdatePending()
        {
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                Pending p = pending[i];
                if (p.rb == null) { pending.RemoveAt(i); continue; }
                if (Time.time >= p.time)
                {
                    pending.RemoveAt(i);
                    Vector3 center = p.rb.worldCenterOfMass;
                    Impact(center, p.dir, DivergentForce, DivergentRadius);
                    SpawnBurst(center, 0.84f, MakeMat(CursedBlue));
                    LoggerInstance.Msg("[divergent] second impact on " + p.rb.name);
                }
            }
        }

        // Novice Black Flash: violent spark around the impact + lightning bolts shooting
        // from the fist; strike within 4s of a Black Flash to string it together into a series.
        private void BlackFlash(Vector3 point, Vector3 dir)
        {
            // Adding 0.15 up before Impact normalizes the direction tilts the blow slightly
            // upward.
            Impact(point, dir + Vector3.up * 0.15f, BlackFlashForce, BlackFlashRadius);
            SpawnBurst(point, 1.1f, MakeMat(new Color(0.9f, 0.05f, 0.05f)));
            SpawnBurst(point, 0.6f, MakeMat(Color.black));
            SpawnLightning(point, dir);
        }

        /// <summary>
        /// hitSet makes each rigidbody count once even when several of its colliders overlap.
        /// Falloff goes from 1 at the centre to 0.5 at the radius. For example, force 35, radius
        /// 0.9 and a body 0.45 away give falloff 0.75 and a 26.25 velocity change. A zero dir
        /// normalizes to zero and pushes nothing.
        /// </summary>
        private void Impact(Vector3 center, Vector3 dir, float force, float radius)
        {
            hitSet.Clear(); // reused every impact
            Vector3 d = dir.normalized;
            foreach (Collider c in Physics.OverlapSphere(center, radius))
            {
                Rigidbody rb = c.attachedRigidbody;
                if (rb == null || !IsOutsideRig(rb) || !hitSet.Add(rb.GetInstanceID())) continue;
                float dist = (rb.worldCenterOfMass - center).magnitude;
                float falloff = 1f - 0.5f * Mathf.Clamp01(dist / radius);
                rb.AddForce(d * (force * falloff), ForceMode.VelocityChange);
            }
        }

        /// <summary>
        /// Draws five bolts, each aimed at dir plus a random offset up to 1.2 and 0.8 to 1.6 long.
        /// Each bolt has nine points evenly spaced, and all but the origin are jittered by up to
        /// 0.1. Each bolt is drawn twice, as a wide red line and a thin black core.
        /// </summary>
        private void SpawnLightning(Vector3 origin, Vector3 dir)
        {
            Material neon = MakeMat(new Color(0.9f, 0.05f, 0.05f));
            Material core = MakeMat(Color.black);
            for (int bolt = 0; bolt < 5; bolt++)
            {
                Vector3 d = (dir + UnityEngine.Random.insideUnitSphere * 1.2f).normalized;
                float length = UnityEngine.Random.Range(0.8f, 1.6f);
                Vector3[] pts = new Vector3[9];
                for (int i = 0; i <= 8; i++)
                {
                    pts[i] = origin + d * (length * i / 8f);
                    if (i > 0) pts[i] += UnityEngine.Random.insideUnitSphere * 0.1f; // jagged path
                }
                MakeBolt(pts, neon, 0.08f);
                MakeBolt(pts, core, 0.03f);
            }
        }

        /// <summary>
        /// The line narrows to 30% of its start width, and a null material leaves the
        /// LineRenderer's default.
        /// </summary>
        private void MakeBolt(Vector3[] pts, Material mat, float width)
        {
            GameObject go = new GameObject("Bolt");
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.positionCount = pts.Length;
            lr.startWidth = width;
            lr.endWidth = width * 0.3f;
            if (mat != null) lr.material = mat;
            for (int i = 0; i < pts.Length; i++) lr.SetPosition(i, pts[i]);
            // Each bolt object is destroyed 0.3 s after creation.
            UnityEngine.Object.Destroy(go, 0.3f);
        }

        // ---------- cursed weapons ----------
        private class Pending
        {
            public Rigidbody rb;
            public Vector3 dir;
            /// <summary>
            /// Absolute Time.time at which UpdatePending fires the second impact.
            /// </summary>
            public float time;
        }
        /// <summary>
        /// One imbued prop: its glow material snapshots, its colliders used as hit volumes, and
        /// smoothed motion used for hit speed and direction.
        /// </summary>
        private class Imbued
        {
            public Rigidbody rb;
            public string name;
            public bool sharp;
            public float until;
            public List<GlowMat> mats = new List<GlowMat>();
            public List<Collider> cols = new List<Collider>();
            public Vector3 lastPos;
            /// <summary>
            /// Smoothed centre-of-mass speed, compared with WeaponMinSpeed.
            /// </summary>
            public float speed;
            /// <summary>
            /// Push direction for hits; stays forward until the prop first moves.
            /// </summary>
            public Vector3 dir = Vector3.forward;
            public bool hasPos;
        }
        private readonly List<Pending> pending = new List<Pending>();
        private readonly List<Imbued> imbued = new List<Imbued>();
        /// <summary>
        /// Per-target weapon cooldowns keyed by instance ID and shared by all imbued weapons.
        /// </summary>
        private readonly Dictionary<int, float> weaponCd = new Dictionary<int, float>();
        private class Burst { public GameObject go; public float age, size; }
        private readonly List<Burst> bursts = new List<Burst>();
        /// <summary>
        /// Per-target punch cooldowns keyed by instance ID, separate from the weapon ones.
        /// </summary>
        private readonly Dictionary<int, float> punchCd = new Dictionary<int, float>();
        private readonly HashSet<int> hitSet = new HashSet<int>(); // reused per impact
        /// <summary>
        /// Series end time; UpdateGlow, UpdatePunch and TryImbue's callers all read it through the
        /// punch and glow paths.
        /// </summary>
        private float seriesUntil;

        // Imbue: press B/Y (without trigger) near a prop -> it becomes cursed for 20s.
        private void TryImbue(Hand h, Vector3 pos, Quaternion rot)
        {
            // The probe centre matches the punch's, but here the nearest collider bounds point
            // decides instead of the centre of mass.
            string side = h.right ? "Right" : "Left";
            Vector3 center = pos + rot * Vector3.forward * PunchForward;
            Rigidbody best = null, fallback = null;
            float bestD = float.MaxValue, fallbackD = float.MaxValue;
            // Tracks two picks: the nearest body overall, and the nearest body that has a
            // Grabbable component. The grabbable one wins, and the other is used only when no
            // grabbable body is in reach.
            foreach (Collider c in Physics.OverlapSphere(center, ImbueReach))
            {
                Rigidbody rb = c.attachedRigidbody;
                if (rb == null || !IsOutsideRig(rb)) continue;
                float d = (c.bounds.ClosestPoint(center) - center).sqrMagnitude;
                if (d < fallbackD) { fallbackD = d; fallback = rb; }
                if (d < bestD && IsGrabbableObject(rb)) { bestD = d; best = rb; }
            }
            bool usedFallback = false;
            if (best == null && fallback != null) { best = fallback; usedFallback = true; }
            if (best == null)
            {
                LoggerInstance.Msg("[imbue] " + side + ": no weapon in reach");
                return;
            }
            Imbued w = null;
            // Imbuing an already imbued body only renews its timer; its materials and colliders
            // are not rescanned.
            foreach (Imbued im in imbued)
                if (im.rb == best) { w = im; break; }
            if (w == null)
            {
                w = new Imbued
                {
                    rb = best,
                    name = best.name,
                    sharp = IsSharp(best)
                };
                foreach (Renderer r in best.GetComponentsInChildren<Renderer>(true))
                {
                    // The cap is checked before each renderer, so one with several materials can
                    // push the count past 20, for example from 19 to 22.
                    if (w.mats.Count >= 20) break;
                    AddMaterials(r, w.mats);
                }
                foreach (Collider c in best.GetComponentsInChildren<Collider>(true))
                    w.cols.Add(c);
                imbued.Add(w);
            }
            w.until = Time.time + ImbueDuration;
            LoggerInstance.Msg("[imbue] " + side + ": " + w.name + (w.sharp ? " (sharp)" : " (blunt)") +
                               " for " + ImbueDuration + "s materials=" + w.mats.Count + " colliders=" + w.cols.Count + (usedFallback ? " [fallback]" : ""));
        }

        /// <summary>
        /// Checks only components on the rigidbody's own GameObject. Component.ToString gives the
        /// object name plus the type name, so either one containing "Grabbable" counts.
        /// </summary>
        private bool IsGrabbableObject(Rigidbody rb)
        {
            foreach (Component c in rb.GetComponents<Component>())
            {
                if (c == null) continue;
                string n = c.ToString();
                if (n != null && n.Contains("Grabbable")) return true;
            }
            return false;
        }

        /// <summary>
        /// Substring match on the lowercased rigidbody and root names. Any name holding a listed
        /// word counts, for example "sawblade" through "saw".
        /// </summary>
        private bool IsSharp(Rigidbody rb)
        {
            string n = (rb.name + " " + rb.transform.root.name).ToLowerInvariant();
            string[] sharp = { "knife", "sword", "katana", "blade", "axe", "machete", "saw",
                               "dagger", "cleaver", "scythe", "scalpel", "spear", "kunai",
                               "sickle", "razor", "shiv", "cutter", "hatchet", "sabre",
                               "saber", "cutlass", "bayonet", "shank", "glaive", "halberd" };
            foreach (string s in sharp) if (n.Contains(s)) return true;
            return false;
        }

        /// <summary>
        /// Takes the same snapshot as EnsureGlowTargets, into the given list.
        /// </summary>
        private void AddMaterials(Renderer r, List<GlowMat> list)
        {
            Material[] mats = r.materials;
            foreach (Material m in mats)
            {
                if (m == null) continue;
                GlowMat g = new GlowMat { m = m };
                g.hasEmission = m.HasProperty("_EmissionColor");
                if (g.hasEmission) { g.origEmission = m.GetColor("_EmissionColor"); g.emissionKw = m.IsKeywordEnabled("_EMISSION"); }
                if (m.HasProperty("_BaseColor")) g.baseProp = "_BaseColor";
                else if (m.HasProperty("_Color")) g.baseProp = "_Color";
                if (g.baseProp != null) g.origBase = m.GetColor(g.baseProp);
                list.Add(g);
            }
        }

        /// <summary>
        /// Iterates backwards to allow removal. Destroyed props are dropped. Expired ones get one
        /// write with zero to restore their colours. Live ones glow at 0.8 × (0.9 ± 0.1), between
        /// 0.72 and 0.88.
        /// </summary>
        private void UpdateImbued()
        {
            for (int i = imbued.Count - 1; i >= 0; i--)
            {
                Imbued w = imbued[i];
                if (w.rb == null) { imbued.RemoveAt(i); continue; }
                if (Time.time >= w.until)
                {
                    ApplyGlowTo(w.mats, CursedBlue, 0f);
                    LoggerInstance.Msg("[imbue] " + w.name + " expired");
                    imbued.RemoveAt(i);
                    continue;
                }
                // cursed energy flickers while imbued
                float flicker = 0.9f + 0.1f * Mathf.Sin(Time.time * 20f);
                ApplyGlowTo(w.mats, CursedBlue, 0.8f * flicker);
                // track motion so speed/direction are usable
                Vector3 com = w.rb.worldCenterOfMass;
                if (w.hasPos && Time.deltaTime > 0f)
                {
                    Vector3 delta = com - w.lastPos;
                    // Speed is smoothed half and half like the hand's. Direction changes only when
                    // the move exceeds 1e-4 units, since the test is on the squared length.
                    w.speed = Mathf.Lerp(w.speed, delta.magnitude / Time.deltaTime, 0.5f);
                    if (delta.sqrMagnitude > 1e-8f) w.dir = delta.normalized;
                }
                w.lastPos = com;
                w.hasPos = true;
                if (w.speed < WeaponMinSpeed) continue;
                if (weaponCd.Count > 200) weaponCd.Clear();
                int hits = 0;
                foreach (Collider f in w.cols)
                {
                    if (f == null) continue;
                    Bounds b = f.bounds;
                    // Each weapon collider's world bounds, grown 0.03 per axis, are tested as an
                    // axis-aligned box. The prop itself, rig bodies and targets on cooldown are
                    // skipped. The cooldown is set before the hit is applied.
                    foreach (Collider c in Physics.OverlapBox(b.center,
                        b.extents + Vector3.one * 0.03f, Quaternion.identity))
                    {
                        Rigidbody rb = c.attachedRigidbody;
                        if (rb == null || rb == w.rb || !IsOutsideRig(rb)) continue;
                        int id = rb.GetInstanceID();
                        if (weaponCd.TryGetValue(id, out float until) && Time.time < until) continue;
                        weaponCd[id] = Time.time + WeaponHitCooldown;
                        OnWeaponHit(w, rb, c.bounds.ClosestPoint(b.center));
                        // At most three hits per weapon per frame, over all its colliders.
                        if (++hits >= 3) break;
                    }
                    if (hits >= 3) break;
                }
            }
        }

        // weapon swing: mechanic hit (boost / sharp cut / blunt Black Flash chance)
        private void OnWeaponHit(Imbued w, Rigidbody target, Vector3 point)
        {
            // Every hit gets a velocity change of 6 along the weapon's direction. Then a sharp
            // weapon has a 30% chance to cut, and a blunt one a 20% chance of a Black Flash. A
            // weapon's Black Flash does not start a series.
            target.AddForceAtPosition(w.dir * WeaponBoost, point, ForceMode.VelocityChange);
            SpawnBurst(point, 0.25f, MakeMat(CursedBlue));
            string what = "boost";
            if (w.sharp && UnityEngine.Random.value < SharpCutChance)
            {
                what = "cut(" + SeverJoints(target) + ")";
            }
            else if (!w.sharp && UnityEngine.Random.value < WeaponFlashChance)
            {
                BlackFlash(point, w.dir);
                what = "BLACK FLASH";
            }
            LoggerInstance.Msg("[weapon] " + w.name + (w.sharp ? " (sharp)" : " (blunt)") + " -> " + what +
                               " on " + target.name + " speed=" + w.speed.ToString("0.0"));
        }

        // Sever a ragdoll by removing its joints
        private int SeverJoints(Rigidbody rb)
        {
            // Only CharacterJoint and ConfigurableJoint components on the hit body's own
            // GameObject are removed; the count is returned for the log.
            int n = 0;
            foreach (Joint j in rb.GetComponents<Joint>())
            {
                if (j == null) continue;
                if (j.TryCast<CharacterJoint>() != null || j.TryCast<ConfigurableJoint>() != null)
                {
                    UnityEngine.Object.Destroy(j);
                    n++;
                }
            }
            return n;
        }

        // ---------- effects ----------
        private void SpawnBurst(Vector3 p, float size, Material custom = null)
        {
            // A sphere primitive starts at scale 0.1. Its collider is removed so the effect pushes
            // nothing. It falls back to the blood material when no colour is given, and keeps its
            // default material if no shader was found.
            GameObject burst = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            burst.name = "Burst";
            burst.transform.position = p;
            burst.transform.localScale = Vector3.one * 0.1f;
            UnityEngine.Object.Destroy(burst.GetComponent<Collider>());
            Material bm = custom != null ? custom : GetBloodMat();
            if (bm != null) burst.GetComponent<Renderer>().material = bm;
            bursts.Add(new Burst { go = burst, size = size });
        }

        /// <summary>
        /// Scales each burst linearly from 0.1 to its size over 0.25 s, then destroys it. For
        /// example, size 1.1 at age 0.125 gives k 0.5 and scale 0.6.
        /// </summary>
        private void UpdateBursts()
        {
            for (int i = bursts.Count - 1; i >= 0; i--)
            {
                Burst b = bursts[i];
                if (b.go == null) { bursts.RemoveAt(i); continue; }
                b.age += Time.deltaTime;
                float k = b.age / BurstTime;
                if (k >= 1f) { UnityEngine.Object.Destroy(b.go); bursts.RemoveAt(i); continue; }
                b.go.transform.localScale = Vector3.one * Mathf.Lerp(0.1f, b.size, k);
            }
        }

        /// <summary>
        /// Anything under the main camera's root is part of the player; with no camera every body
        /// counts as outside.
        /// </summary>
        private bool IsOutsideRig(Rigidbody rb)
        {
            Camera cam = Camera.main;
            if (cam != null && rb.transform.root == cam.transform.root) return false;
            return true;
        }

        private Material bloodMat;
        private Shader effectShader;
        /// <summary>
        /// Tries the shaders in order and caches the first found, both as bloodMat and as
        /// effectShader for MakeMat. If none exist it returns null and searches again on the next
        /// call.
        /// </summary>
        private Material GetBloodMat()
        {
            if (bloodMat != null) return bloodMat;
            Shader s = Shader.Find("Universal Render Pipeline/Unlit")
                    ?? Shader.Find("Universal Render Pipeline/Lit")
                    ?? Shader.Find("Sprites/Default")
                    ?? Shader.Find("Unlit/Color")
                    ?? Shader.Find("Standard");
            if (s == null)
            {
                LoggerInstance.Warning("Shader not found, effects will be invisible");
                return null;
            }
            effectShader = s;
            bloodMat = new Material(s) { color = Blood };
            LoggerInstance.Msg("blood shader: " + s.name);
            return bloodMat;
        }

        /// <summary>
        /// Effect materials keyed by exact colour.
        /// </summary>
        private readonly Dictionary<Color, Material> effectMats = new Dictionary<Color, Material>();
        private Material MakeMat(Color c)
        {
            // reuse the shader found for the blood material
            GetBloodMat();
            // Without a shader, effects get no material, and SpawnBurst then falls back to
            // GetBloodMat, which is also null.
            if (effectShader == null) return null;
            // One material per colour is made and cached, like the blood material, and every
            // effect of that colour shares it.
            if (!effectMats.TryGetValue(c, out Material m) || m == null) effectMats[c] = m = new Material(effectShader) { color = c };
            return m;
        }
    }
}

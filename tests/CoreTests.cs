// Drives YujiMod as the program joins it: examples/Host builds a fresh scene and loads the mod
// through the loader stand-in, the host's commands run the frames, and each test reads back the
// mod's log and the bodies, materials and lights it changes.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using YujiMod.Example;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YujiMod.Tests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets a fresh Host and scene.
    /// Parallel runs are turned off because the console, the scene and the clock are shared
    /// statics.
    /// </summary>
    public class CoreTests
    {
        private readonly StringWriter log = new StringWriter();
        private readonly Host host;

        public CoreTests()
        {
            // Output is redirected before the Host is built, so the mod's load message is captured
            // too.
            Console.SetOut(log);
            host = new Host();
        }

        private void Run(params string[] lines)
        {
            foreach (string l in lines) host.Run(l);
        }

        /// <summary>
        /// Splitting on the newline gives whole lines, so Assert.Contains on Lines needs an exact
        /// line, while Count matches any part of a line.
        /// </summary>
        private string[] Lines { get { return log.ToString().Split(Environment.NewLine); } }
        private int Count(string part) { return Lines.Count(l => l.Contains(part)); }
        /// <summary>
        /// First throws when no object has the name, which fails the test.
        /// </summary>
        private static GameObject Find(string name) { return UnityEngine.Object.FindObjectsOfType<GameObject>().First(g => g.name == name); }
        private static Vector3 Velocity(string name) { return Find(name).GetComponent<Rigidbody>().velocity; }
        private static Material Mat(string name) { return Find(name).GetComponent<Renderer>().material; }

        private static void Near(Vector3 want, Vector3 got)
        {
            // Two vectors pass when they lie within 0.01 of each other.
            Assert.True((want - got).magnitude < 0.01f, "want " + want + ", got " + got);
        }

        // ---------- one test a job ----------
        [Fact]
        public void LoadsByMelonInfoAndBeatsEvery30Seconds()
        {
            Assert.Contains("[YujiMod] Yuji mod loaded", Lines);
            // After 29 s of frames exactly one [alive] line must exist; after 31 s a line with all
            // three flags true must be present.
            Run("wait 29");
            Assert.Equal(1, Count("[alive]"));
            Run("wait 2");
            Assert.Contains("[YujiMod] [alive] handsL=True handsR=True hvr=True", Lines);
        }

        [Fact]
        public void ChoosesControllersInTheRigOverHandModelsAndOutsiders()
        {
            // This object outside the rig outscores the rig's hand model, yet the test expects the
            // rig's controller to be chosen as the right hand.
            new GameObject("Right Controller Stand");
            Run("wait 0.1");
            Assert.Contains("[YujiMod] hand candidate: Right Controller Stand score=3", Lines);
            Assert.Contains("[YujiMod] hand candidate: XR Origin/RightHand Controller/Right Hand Model score=2 [rig]", Lines);
            Assert.Contains("[YujiMod] right hand = XR Origin/RightHand Controller", Lines);
            Assert.Contains("[YujiMod] left hand = XR Origin/LeftHand Controller", Lines);
        }

        [Fact]
        public void LabelsEachInputSourceAndFMakesARightFist()
        {
            // Each press names one source, so each log line shows which source reported it; key f
            // down alone is expected to switch on the right glow.
            Run("press right trigger hvr", "release right trigger hvr", "press left grip is", "press right stick xr", "key f down");
            Assert.Contains("[YujiMod] [input] Right trigger DOWN (HVR)", Lines);
            Assert.Contains("[YujiMod] [input] Right trigger up", Lines);
            Assert.Contains("[YujiMod] [input] Left grip DOWN (IS)", Lines);
            Assert.Contains("[YujiMod] [input] Right stick DOWN (XR)", Lines);
            Assert.Contains("[YujiMod] [glow] Right ON", Lines);
        }

        [Fact]
        public void FistGlowsBlueAndReleaseRestoresTheHand()
        {
            Material m = Mat("Right Hand Model");
            Color emission = m.GetColor("_EmissionColor"), color = m.color;
            // A press without a source goes to all three, so grip plus trigger on the right makes
            // a fist. After 0.2 s the material and the CursedLight must be lit, and 0.3 s after
            // the trigger is released everything must return to the saved values.
            Run("press right grip", "press right trigger", "wait 0.2");
            Light light = Find("CursedLight").GetComponent<Light>();
            Assert.True(m.IsKeywordEnabled("_EMISSION"));
            Assert.True(m.GetColor("_EmissionColor").b > 3f && m.color.b > color.b);
            Assert.True(light.enabled && light.intensity == 3f);
            Run("release right trigger", "wait 0.3");
            Assert.False(m.IsKeywordEnabled("_EMISSION"));
            Assert.Equal(emission, m.GetColor("_EmissionColor"));
            Assert.Equal(color, m.color);
            Assert.False(light.enabled);
        }

        [Fact]
        public void DivergentFistPushesThenHitsAgain()
        {
            // The fist is held 1.6 s, then the hand moves 0.3 m forward in one frame. The push is
            // 2.5 m/s and is unchanged after 0.35 s; by 0.45 s the second impact has added 14,
            // giving 16.5.
            Run("key f down", "wait 1.6", "move RightHand Controller 0.2 1.3 0.5");
            Assert.Equal(1, Count("[punch] divergent"));
            Near(new Vector3(0f, 0f, 2.5f), Velocity("Zombie"));
            Run("wait 0.35");
            Near(new Vector3(0f, 0f, 2.5f), Velocity("Zombie"));
            Run("wait 0.1");
            Assert.Contains("[YujiMod] [divergent] second impact on Zombie", Lines);
            Near(new Vector3(0f, 0f, 16.5f), Velocity("Zombie"));
        }

        [Fact]
        public void BlackFlashInSyncOpensASeriesOfOpenHandedFlashes()
        {
            // With the fist held 1 s instead of 1.6 s, the same punch must log a Black Flash.
            Run("key f down", "wait 1", "move RightHand Controller 0.2 1.3 0.5");
            Assert.Equal(1, Count("[punch] BLACK FLASH glowAge="));
            // The zombie's centre is 0.35 m from the hit point.
            Assert.Equal(35f * (1f - 0.5f * 0.35f / 0.9f), Velocity("Zombie").magnitude, 2);
            // Ten line renderers exist right after the hit and none after 0.35 s, when the light
            // is left red.
            Assert.Equal(10, UnityEngine.Object.FindObjectsOfType<LineRenderer>().Length);
            Run("wait 0.35");
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<LineRenderer>());
            Assert.Equal(new Color(0.9f, 0.1f, 0.15f), Find("CursedLight").GetComponent<Light>().color);
            // The follow-up flash comes with f released: the hand is pulled back 0.3 m and strikes
            // again 0.3 s later.
            Run("key f up", "move RightHand Controller 0.2 1.3 0.2", "wait 0.3", "move RightHand Controller 0.2 1.3 0.5");
            Assert.Equal(1, Count("[punch] BLACK FLASH (series)"));
        }

        [Fact]
        public void ImbuePrefersTheGrabbablePropAndExpires()
        {
            Material m = Mat("Katana");
            Color emission = m.GetColor("_EmissionColor"), color = m.color;
            // The zombie is nearer the hand than the katana, but not grabbable.
            Run("move Zombie 0.2 1.3 0.55", "press right secondary");
            // Only the katana's one material and one collider are imbued, and its emission must
            // turn strongly blue.
            Assert.Contains("[YujiMod] [imbue] Right: Katana (sharp) for 20s materials=1 colliders=1", Lines);
            Assert.True(m.GetColor("_EmissionColor").b > 2f);
            // A hand 2 m to the left finds nothing to imbue.
            Run("move LeftHand Controller -2 1.3 0.2", "press left secondary");
            Assert.Contains("[YujiMod] [imbue] Left: no weapon in reach", Lines);
            // The imbue lasts 20 s, after which the katana's saved emission, colour and keyword
            // must be restored exactly.
            Run("wait 20");
            Assert.Contains("[YujiMod] [imbue] Katana expired", Lines);
            Assert.Equal(emission, m.GetColor("_EmissionColor"));
            Assert.Equal(color, m.color);
            Assert.False(m.IsKeywordEnabled("_EMISSION"));
        }

        [Fact]
        public void SharpPropCutsJointsAndBluntPropBoosts()
        {
            // Seed 1 rolls 0.25 first, under the 30% cut chance.
            UnityEngine.Random.InitState(1);
            // The right hand imbues the katana, which is then moved into the zombie in one frame;
            // the sharp hit must remove the zombie's joints.
            Run("press right secondary", "move Katana 0.2 1.3 0.75");
            Assert.Contains("[YujiMod] [weapon] Katana (sharp) -> cut(2) on Zombie speed=15.4", Lines);
            Assert.Null(Find("Zombie").GetComponent<Joint>());
            // Seed 2 rolls 0.77 first, over the 20% Black Flash chance.
            UnityEngine.Random.InitState(2);
            Vector3 before = Velocity("Zombie");
            Run("wait 0.5", "press left secondary", "move Bat -0.1 1.3 0.8");
            Assert.Equal(1, Count("[weapon] Bat (blunt) -> boost on Zombie"));
            // The bat moved from (−0.45, 1.3, 0.3) to (−0.1, 1.3, 0.8), a step of (0.35, 0, 0.5),
            // and the boost must add 6 m/s along that step to the zombie's earlier velocity.
            Near(before + new Vector3(0.35f, 0f, 0.5f).normalized * 6f, Velocity("Zombie"));
        }

        // ---------- rules the jobs rest on ----------
        [Fact]
        public void PunchCooldownsHoldPerHandAndPerTarget()
        {
            // The right fist hits the zombie once.
            Run("key f down", "move RightHand Controller 0.2 1.3 0.5");
            // Within 0.5 s the right hand can't hit the katana, nor the left hand the zombie.
            Run("move RightHand Controller 0.45 1.3 0", "move LeftHand Controller -0.1 1.3 0.5");
            Assert.Equal(1, Count("[punch]"));
            // After 0.5 s the left hand pulls back and strikes the zombie, and the right hand
            // swings into the katana; with the first hit that makes three punches, one of them on
            // the katana.
            Run("wait 0.5", "move LeftHand Controller -0.1 1.3 0.2", "wait 0.1", "move LeftHand Controller -0.1 1.3 0.5");
            Run("move RightHand Controller 0.45 1.3 -0.3", "wait 0.1", "move RightHand Controller 0.45 1.3 0");
            Assert.Equal(3, Count("[punch]"));
            Assert.Equal(1, Count("on Katana"));
        }

        [Fact]
        public void ImpactFallsOffToHalfAtItsEdge()
        {
            Run("key f down", "wait 1.6", "move RightHand Controller 0.2 1.3 0.5");
            // Around the zombie's centre: the bat's centre 0.3 m out, the katana's 0.65 m out
            // with its near end inside the 0.6 m reach.
            Run("move Bat 0.1 1.3 0.8", "move Katana 0.1 1 1.45", "wait 0.4");
            // The second impact is 14 m/s at full strength, as the 16.5 − 2.5 of the divergent
            // test shows. The bat, halfway to the 0.6 m edge, gets 14 × (1 − 0.5 × 0.3/0.6) =
            // 10.5, and the katana, past the edge, gets the half, 7.
            Near(new Vector3(0f, 0f, 10.5f), Velocity("Bat"));
            Near(new Vector3(0f, 0f, 7f), Velocity("Katana"));
        }

        [Fact]
        public void WarnsWhenTheGameHasNoEffectShader()
        {
            // This destroys the two shaders the Host registered, so the mod's lookup fails; the
            // warning must be logged and the push must still land at 2.5 m/s.
            foreach (Shader s in UnityEngine.Object.FindObjectsOfType<Shader>()) UnityEngine.Object.Destroy(s);
            Run("key f down", "wait 1.6", "move RightHand Controller 0.2 1.3 0.5");
            Assert.Contains("[YujiMod] [Warning] Shader not found, effects will be invisible", Lines);
            Near(new Vector3(0f, 0f, 2.5f), Velocity("Zombie"));
        }
    }
}

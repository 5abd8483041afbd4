/*
 * Drives the game headlessly through EngineHost to check solo play from start to finish. Each test
 * rebuilds the lobby, presses the solo button, then feeds key, mouse and wheel input frame by
 * frame and reads the camera rig and match state. The helpers share EngineHost's single static
 * scene. Frames and Tap advance time, Click fires UI buttons, and Find locates components.
 * NewLobby resets that scene before anything else, and Solo builds on NewLobby.
 */
using System.Linq;
using DorraVel.Common;
using DorraVel.Core;
using DorraVel.Game;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DorraVel.Tests
{
    /// <summary>
    /// Tests in one named xUnit collection run one after another, so no two tests drive the static
    /// EngineHost at the same time.
    /// </summary>
    [Collection("Engine")]
    public class GameSoloTests
    {
        /// <summary>
        /// One frame at 60 fps, so 30 frames is half a second of game time.
        /// </summary>
        const float Dt = 1f / 60f;

        internal static void Frames(int n)
        {
            // A count of zero or less steps nothing.
            for (int i = 0; i < n; i++) EngineHost.Step(Dt);
        }

        internal static T Find<T>() where T : Component
        {
            // Returns the first component of type T on any object, or null when no object has one;
            // the tests rely on that null to assert an object is gone.
            return EngineHost.AllObjects.Select(o => o.GetComponent<T>()).FirstOrDefault(c => c != null);
        }

        internal static void Click(string name)
        {
            // First throws when no active object has that name, so a button hidden by the current
            // screen fails the test. Invoke runs the listeners at once, without a step, so callers
            // step Frames afterwards.
            EngineHost.AllObjects.First(o => o.name == name && o.activeInHierarchy).GetComponent<Button>().onClick.Invoke();
        }

        internal static void Tap(KeyCode key)
        {
            // The key is down for exactly one step; the release is set without a step, so it is
            // only seen on the caller's next step.
            EngineHost.SetKey(key, true);
            EngineHost.Step(Dt);
            EngineHost.SetKey(key, false);
        }

        /// <summary>The lobby as the player's start makes it.</summary>
        internal static void NewLobby()
        {
            // Reset runs first so Find sees only objects this test creates.
            EngineHost.Reset();
            var lobby = new GameObject("[DorraVel] Lobby");
            // Keeps the lobby object alive across Unity scene loads.
            Object.DontDestroyOnLoad(lobby);
            lobby.AddComponent<GameBootstrap>();
            // Two frames let GameBootstrap build the lobby UI before BtnSolo is clicked.
            Frames(2);
        }

        static CyberMatchBootstrap Solo()
        {
            NewLobby();
            Click("BtnSolo");
            // Four frames let the solo match come up; if it does not, Find returns null and the
            // first use of boot fails.
            Frames(4);
            return Find<CyberMatchBootstrap>();
        }

        [Fact]
        public void Solo_from_the_lobby_plays_with_keyboard_and_mouse_and_returns_to_a_new_lobby()
        {
            var boot = Solo();
            Assert.Equal(MatchMode.Local, boot.Mode);
            Assert.NotNull(boot.Sim);
            // Starting solo must remove the lobby's GameBootstrap.
            Assert.Null(Find<GameBootstrap>());

            // Click takes the cursor; the mouse turns the camera a quarter turn, and W follows it.
            var rig = Camera.main.GetComponent<CyberCameraRig>();
            // A one-frame press and release of button 0 is the click that locks the cursor.
            EngineHost.SetMouseButton(0, true);
            Frames(1);
            EngineHost.SetMouseButton(0, false);
            Assert.True(rig.CursorLocked);
            EngineHost.MoveMouse(30f, 0f);
            Frames(1);
            Vector3 fwd = rig.PlanarForward;
            // |fwd.x| > 0.99 puts the planar forward within about 8° of the x axis.
            Assert.True(Mathf.Abs(fwd.x) > 0.99f, "mouse look turned the camera");
            var me = boot.State.Agents[boot.Possessed];
            V3 start = me.Pos;
            EngineHost.SetKey(KeyCode.W, true);
            // W is held for 30 frames, which is 0.5 s.
            Frames(30);
            EngineHost.SetKey(KeyCode.W, false);
            V3 moved = me.Pos - start;
            Assert.True(moved.PlanarMagnitude > 1f);
            // This is the cosine between the move and the camera forward; above 0.98 means within
            // about 11.5° of the view direction.
            Assert.True((moved.x * fwd.x + moved.z * fwd.z) / moved.PlanarMagnitude > 0.98f);

            Tap(KeyCode.Tab);
            // The single Tap step is enough for the Tab switch to apply.
            Assert.Equal(1, boot.Possessed);
            Tap(KeyCode.Alpha1);
            Assert.Equal((int)ItemKind.Ice, boot.Sim.Agents[1].CarriedItem);

            // Eliminating seats 1 to 3 directly in the sim leaves only seat 0, the cat, so the
            // match must end as CatWin within four frames.
            for (int i = 1; i <= 3; i++) boot.Sim.Agents[i].State = AgentState.Eliminated;
            Frames(4);
            Assert.Equal(MatchOutcome.CatWin, boot.State.Outcome);
            Click("BtnReturn");
            Frames(2);
            Assert.Null(Find<CyberMatchBootstrap>());
            // Returning rebuilds a lobby with the same name, and the rig, still referenced, must
            // have released the cursor.
            Assert.Equal("[DorraVel] Lobby", Find<GameBootstrap>().name);
            Assert.NotNull(Find<LobbyUi>());
            Assert.False(rig.CursorLocked);
        }

        /// <summary>True when a jump pressed this many frames before landing fires once the agent lands.</summary>
        static bool JumpFiresOnLanding(int framesBeforeLanding)
        {
            var boot = Solo();
            var me = boot.State.Agents[boot.Possessed];
            Tap(KeyCode.Space);
            Frames(2);
            // Counts the Tap frame and the two Frames, so after the loop air is the length of a
            // full jump in frames.
            int air = 3;
            while (!me.Grounded) { Frames(1); air++; }
            Tap(KeyCode.Space);
            // Example: a 40-frame jump with framesBeforeLanding 4 steps 35 frames here, which with
            // the Tap makes 36 frames in the air, 4 short of landing.
            Frames(air - framesBeforeLanding - 1);
            Assert.True(me.AirVel < 0f);
            Tap(KeyCode.Space);
            // The window runs 12 frames past the expected landing, leaving time for a buffered
            // jump to fire.
            for (int i = 0; i < framesBeforeLanding + 12; i++)
            {
                float before = me.AirVel;
                Frames(1);
                // A new take-off turns a falling (or landed) agent's vertical speed positive.
                if (before <= 0f && me.AirVel > 0f) return true;
            }
            // Without a new take-off the agent must have landed, so false means the press was
            // dropped and not that the agent is still airborne.
            Assert.True(me.Grounded);
            return false;
        }

        [Fact]
        public void A_jump_pressed_in_the_air_fires_on_landing_only_within_JumpBuffer()
        {
            // JumpBuffer is 0.16 s: 4 frames (0.067 s) early is kept, 14 frames (0.233 s) early is dropped.
            Assert.True(JumpFiresOnLanding(4));
            Assert.False(JumpFiresOnLanding(14));
        }

        [Fact]
        public void The_cats_claw_takes_the_rat_under_the_reticle_over_the_nearest_one()
        {
            var boot = Solo();
            // Stops the bots from moving the two rats placed below.
            boot.AutoPilotOthers = false;
            var cat = boot.Sim.Agents[0];
            var rig = Camera.main.GetComponent<CyberCameraRig>();
            Vector3 f = rig.PlanarForward, r = rig.PlanarRight;
            // Both rats are inside the claw cone; the nearer one sits 50° off the camera's line,
            // about 118 px from the screen centre, outside the 100 px reticle.
            var centre = boot.Sim.Agents[1];
            var near = boot.Sim.Agents[2];
            centre.Pos = cat.Pos + new V3(f.x * 2f, 0f, f.z * 2f);
            // c ≈ 0.964 and s ≈ 1.149, which puts the near rat 1.5 away at 50° toward the camera's
            // right; the centre rat sits 2 away straight ahead.
            float c = Mathf.Cos(50f * Mathf.Deg2Rad) * 1.5f, s = Mathf.Sin(50f * Mathf.Deg2Rad) * 1.5f;
            near.Pos = cat.Pos + new V3(f.x * c + r.x * s, 0f, f.z * c + r.z * s);
            // Two frames let the new positions settle before the swing.
            Frames(2);
            float hpCentre = centre.Hp, hpNear = near.Hp;
            Tap(KeyCode.J);
            Frames(3);
            Assert.True(centre.Hp < hpCentre);
            // The near rat must keep exactly its health.
            Assert.Equal(hpNear, near.Hp);
        }

        [Fact]
        public void The_camera_orbits_at_wheel_distance_and_Esc_gives_the_cursor_back()
        {
            var boot = Solo();
            var rig = Camera.main.GetComponent<CyberCameraRig>();
            var me = boot.State.Agents[boot.Possessed];
            // Scrolling by 2 zooms in and must bring the distance under 9.5.
            EngineHost.Scroll(2f);
            Frames(1);
            Assert.True(rig.Distance < 9.5f);
            // The orbit pivot is 1.2 above the agent's feet.
            var pivot = new Vector3(me.Pos.x, me.Pos.y + 1.2f, me.Pos.z);
            Assert.Equal(rig.Distance, Mathf.Sqrt((Camera.main.transform.position - pivot).sqrMagnitude), 3);
            // The camera sits 38° above the pivot; for a distance of 9 that is 9 × sin 38° ≈ 5.54
            // higher.
            Assert.Equal(pivot.y + rig.Distance * Mathf.Sin(38f * Mathf.Deg2Rad), Camera.main.transform.position.y, 3);

            EngineHost.SetMouseButton(0, true);
            Frames(1);
            EngineHost.SetMouseButton(0, false);
            // The click locks the cursor first, so Escape has something to release.
            Tap(KeyCode.Escape);
            Assert.False(rig.CursorLocked);
            // A released cursor does not turn the view.
            Vector3 fwd = rig.PlanarForward;
            EngineHost.MoveMouse(30f, 0f);
            Frames(1);
            Assert.Equal(fwd, rig.PlanarForward);
        }
    }
}

/*
 * Checks, frame by frame, where pixel snapping puts the camera and the player view, what the FPS
 * counter draws and when the motion check writes its log line. Each test instance first resets the
 * shared Game, so options start at the game's own, at 60 fps with a standing player. It then moves
 * the body to an off-grid point so that rounded and exact positions differ. Engine.Frame advances
 * the engine, and the assertions read transforms, global shader vectors, GUI.drawn and the log
 * returned by Game.Logged.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace GK2Perf.Tests
{
    // The helpers that run with the engine's frames: smooth pixels, the FPS counter and the motion check.
    [Collection("Game")]
    public class FrameTests
    {
        readonly Game game;
        readonly Transform body = MainGame.PlayerController.PhysicalBody.transform;
        readonly Transform camera = CameraSystem.Instance.MainCamera.transform;

        public FrameTests(Game game)
        {
            this.game = game;
            game.Reset();
            // Fractional coordinates, so each rounding checked below visibly moves the result.
            body.position = new Vector3(1.01f, 0f, 2.013f);
        }

        // Where the camera follows the body to, unrounded.
        Vector3 Exact => body.position + CameraSystem.Instance.ActiveCameraController.offset;
        /// <summary>
        /// Passing true finds the PlayerView even on an inactive child.
        /// </summary>
        Vector3 PlayerView => body.GetComponentInChildren<PlayerView>(true).transform.position;
        static Vector4 Shader(string name) => UnityEngine.Shader.GetGlobalVector(UnityEngine.Shader.PropertyToID(name));

        [Fact]
        public void SnappingOffPlacesTheCameraAndThePlayerViewExactly()
        {
            PerfSettings.PixelSnapping.Value = SnapChoice.Off;
            Engine.Frame();
            var exact = Exact;
            // The part that rounding the camera position drops, in units of one rounding step via
            // XYZ_STEP_INV; with snapping off, both shader offsets must carry this remainder.
            var dropped = Vector3.Scale(exact - VisualConsts.GetRoundedPosXYZ(exact, 2, 1), VisualConsts.XYZ_STEP_INV);
            Assert.Equal(exact, camera.position);
            Assert.Equal(body.position, PlayerView);
            Assert.Equal((Vector4)dropped, Shader("_CameraOffset"));
            Assert.Equal((Vector4)dropped, Shader("_CameraSubOffset"));
        }

        [Fact]
        public void OnGameBothRoundAndInPixelArtTheCameraDoes()
        {
            // Read before the frame; the player stands, so the target does not move. With the
            // default options the camera rounds with arguments 2, 1 and the player view with 1, 1.
            var exact = Exact;
            Engine.Frame();
            Assert.Equal(VisualConsts.GetRoundedPosXYZ(exact, 2, 1), camera.position);
            Assert.Equal(VisualConsts.GetRoundedPosXYZ(body.position, 1, 1), PlayerView);
            Assert.NotEqual(exact, camera.position);

            // PixelArt rounds the camera even with snapping Off; the two frames cover the reapply,
            // which happens on the frame after a change.
            PerfSettings.WorldResolution.Value = RenderChoice.PixelArt;
            PerfSettings.PixelSnapping.Value = SnapChoice.Off;
            Engine.Frame(2);
            Assert.Equal(VisualConsts.GetRoundedPosXYZ(exact, 2, 1), camera.position);
        }

        [Fact]
        public void TheFpsCounterDrawsItsFiguresTopRightOnRepaintOnly()
        {
            // The counter is off after Reset, so 40 frames draw nothing.
            Engine.Frame(40);
            Assert.Empty(GUI.drawn);
            PerfSettings.FpsCounter.Value = true;
            Engine.Frame(40);
            // Two labels with the same text, offset by two pixels each way, the first at alpha
            // 0.8; 16.7 ms is 1000 / 60.
            Assert.Equal(new[] { "12 8 60 fps   16.7 ms   worst 16.7 ms", "10 6 60 fps   16.7 ms   worst 16.7 ms" },
                GUI.drawn.Select(d => $"{d.position.x} {d.position.y} {d.text}"));
            Assert.Equal(new[] { 0.8f, 1f }, GUI.drawn.Select(d => d.style.normal.textColor.a));
        }

        [Fact]
        public void TheFpsCounterStartsAfreshWhenTurnedOn()
        {
            // At a 30 fps cap a frame takes 33.3 ms; if those samples survived the off-on switch,
            // worst would read 33.3 instead of 16.7.
            Application.targetFrameRate = 30;
            PerfSettings.FpsCounter.Value = true;
            Engine.Frame(10);
            PerfSettings.FpsCounter.Value = false;
            Engine.Frame();
            Application.targetFrameRate = -1;
            PerfSettings.FpsCounter.Value = true;
            Engine.Frame(35);
            Assert.Equal("60 fps   16.7 ms   worst 16.7 ms", GUI.drawn.Last().text);
        }

        // Walking is sampled four seconds at a time, a minute apart, ten lines at most; standing or a kinematic body is not.
        [Fact]
        public void TheMotionCheckLogsFourSecondsOfWalking()
        {
            var rb = MainGame.PlayerController.PhysicalBody.Rb;
            // Frames are counted at the 60 fps that Reset sets, so seconds times 60.
            string Walk(float seconds) => game.Logged(() => Engine.Frame((int)(seconds * 60)));
            // Flipping vSyncCount between 0 and 1 is the change that restarts the sample.
            void Restart() => QualitySettings.vSyncCount = 1 - QualitySettings.vSyncCount;

            // Standing for five seconds and then a kinematic body with a velocity both log
            // nothing.
            Restart();
            Assert.DoesNotContain("Movement", Walk(5f));
            rb.linearVelocity = new Vector3(3f, 0f, 2f);
            rb.isKinematic = true;
            Assert.DoesNotContain("Movement", Walk(5f));
            rb.isKinematic = false;
            var line = Walk(4.1f);
            // Physics runs at 50 Hz against 60 frames, so 10 frames in 60 have no step, about 17%,
            // the same share on which the character did not move.
            Assert.Equal(1, Game.Count(line, "Movement while walking (241 frames, 60 fps): the character didn't move on 17% of frames, "));
            Assert.Contains("; frames with no physics step 17%, with two or more 0%; camera step ", line);
            // The next sample is a minute away, so five more seconds stay quiet.
            Assert.DoesNotContain("Movement", Walk(5f));

            // A new frame cap or vsync starts the four seconds again, at once.
            Restart();
            Walk(2f);
            Restart();
            // Only three seconds have passed since the second restart, so there is no line; 1.1
            // more reach the four.
            Assert.DoesNotContain("Movement", Walk(3f));
            Assert.Contains("Movement", Walk(1.1f));

            var lines = Enumerable.Range(0, 10).Select(_ => { Restart(); return Game.Count(Walk(4.1f), "Movement"); }).Sum();
            // The lines at 97 and 106 already used two of the ten, so ten more samples yield only
            // eight.
            Assert.Equal(8, lines);
        }
    }
}

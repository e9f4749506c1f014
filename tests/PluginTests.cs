/*
 * Checks the plug-in's log and apply cycle. It covers the startup line the fixture captured and
 * one apply per batch of changes on the next frame. It also covers options that take effect
 * without a full reapply, and the "In effect" report. That report is written about a second after
 * an apply, and at most every 30 seconds on later scene loads. The tests compare exact log text,
 * so the wording of the messages is part of what they pin down.
 */
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace GK2Perf.Tests
{
    // Loading, applying on change and on the first scene load, and the report of what is in effect.
    [Collection("Game")]
    public class PluginTests
    {
        readonly Game game;

        public PluginTests(Game game)
        {
            this.game = game;
            game.Reset();
        }

        [Fact]
        public void LoadsTheConfigFileAndAppliesOnceOnTheFirstSceneLoad()
        {
            // Startup was captured before any Reset, so it shows the config file's Fitted shadows
            // and HalfResolution shading, with the other options at Game.
            Assert.Contains("[Info   :GK2 Performance] GK2 Performance 0.1.4 loaded. Shadows Fitted, world resolution Game, "
                + "pixel snapping Game, ambient shading HalfResolution, lamps Game.", game.Startup);
            Assert.NotNull(PerfRunner.Instance);
            // Building the level, adding the plug-in, loading the scene and one frame yield
            // exactly one apply.
            Assert.Equal(1, Game.Count(game.Startup, "Applied: Shadows Fitted,"));
            // The file now holds FittedShadowMargin = 15, a key the fixture never wrote.
            Assert.Contains("FittedShadowMargin = 15", File.ReadAllText(game.ConfigFile));
        }

        [Fact]
        public void LaterSceneLoadsOnlyReportAtMostEvery30Seconds()
        {
            PerfSettings.Lamps.Value = LampChoice.Faked;
            // 65 frames pass the apply and its report, so the reloads below start clean.
            Engine.Frame(65);
            var first = game.Logged(() => { SceneManager.LoadScene("Level"); Engine.Frame(65); });
            var second = game.Logged(() => { SceneManager.LoadScene("Level"); Engine.Frame(65); });
            Assert.DoesNotContain("Applied", first);
            Assert.Contains("In effect (Graphics preset High; ours: Shadows Game, world resolution Game, pixel snapping Game, "
                + "ambient shading Game, lamps Faked.)", first);
            // The second reload comes about a second after the first, inside the 30 seconds, so it
            // logs nothing at all; neither reload reapplies.
            Assert.Equal("", second);
        }

        [Fact]
        public void ChangesInOneFrameLeadToOneReapplyOnTheNextFrame()
        {
            var set = game.Logged(() => { PerfSettings.Shadows.Value = ShadowChoice.Hard; PerfSettings.Lamps.Value = LampChoice.Faked; });
            var applied = game.Logged(() => Engine.Frame(2));
            // Setting the values logs nothing; both changes show up in one Applied line two frames
            // later.
            Assert.Equal("", set);
            Assert.Equal(1, Game.Count(applied, "Applied: Shadows Hard, world resolution Game, pixel snapping Game, ambient shading Game, lamps Faked."));
        }

        [Fact]
        public void PixelSnappingAndDisplayOptionsDoNotReapply()
        {
            var log = game.Logged(() => { PerfSettings.PixelSnapping.Value = SnapChoice.Off; PerfSettings.FpsCounter.Value = true; Engine.Frame(2); });
            // The whole log is this one line: there is no Applied line and nothing for the FPS
            // counter.
            Assert.Equal("[Info   :GK2 Performance] Pixel snapping: Off.\n", log);
        }

        [Fact]
        public void ReportsWhatIsInEffectOneSecondAfterAnApply()
        {
            PerfSettings.AmbientShading.Value = ShadingChoice.HalfResolution;
            PerfSettings.Lamps.Value = LampChoice.RealNoShadows;
            var early = game.Logged(() => Engine.Frame(55));
            // 55 frames at 60 fps stay under a second; ten more cross it.
            var log = game.Logged(() => Engine.Frame(10));
            Assert.DoesNotContain("In effect", early);
            Assert.Contains("In effect (Graphics preset High; ours: Shadows Game, world resolution Game, pixel snapping Game, "
                + "ambient shading HalfResolution, lamps RealNoShadows.)\n"
                + "  Shadows: NGSS (High): distance 3000, cascades 4, All, resolution VeryHigh, pixel lights 8; sun Soft", log);
            Assert.Contains("\n  World: Full on 1920x1080 (pixel size 2, view 35.6x20.0, clip 0.3-1000)\n"
                + "  Ambient shading: Medium at Half resolution\n"
                + "  Lamps: Real, 3 lit, 0 with shadows\n"
                + "  Motion: physics 50 Hz, player body None, camera brain LateUpdate (blends LateUpdate), camera follows 'Player'\n"
                + "  Water Reflective, post-processing True, frame cap -1, vsync 0, graphics Null on Null Device\n", log);
        }

        [Fact]
        public void TheReportLeavesOutShadowDetailsWhenOffAndGivesThePixelArtTexture()
        {
            PerfSettings.Shadows.Value = ShadowChoice.Off;
            PerfSettings.WorldResolution.Value = RenderChoice.PixelArt;
            var log = game.Logged(() => Engine.Frame(65));
            // With shadows off, the distance and cascade details are left out; the 960x540 pixel
            // art texture is 1920x1080 divided by the pixel size of 2.
            Assert.Contains("\n  Shadows: off\n  World: PixelArt 960x540 on 1920x1080 (pixel size 2,", log);
            // Pixel art brings SimpleSpecular water, as the entry tests show.
            Assert.Contains("\n  Water SimpleSpecular,", log);
        }
    }
}

/*
 * Checks how the options rewrite the game's PC platform feature entry, and what shadow fitting,
 * ambient shading and lamp options then do in the scene. GraphicsTierConfig.ApplyTier is tested on
 * hand-built entries. For a PC entry it returns a changed copy, and for another platform it
 * returns the same object; the input is left unaltered in these cases. Set picks a menu option by
 * key and runs 20 frames, enough for the plug-in to reapply. Fields prints six entry fields in a
 * fixed order, so whole entries compare as one string.
 */
using System.Linq;
using HorizonBasedAmbientOcclusion;
using PI.NGSS;
using UnityEngine;
using Xunit;

namespace GK2Perf.Tests
{
    // The options written over the game's PC preset, and what the patches do after the game applies it.
    [Collection("Game")]
    public class GraphicsTests
    {
        readonly Game game;

        public GraphicsTests(Game game)
        {
            this.game = game;
            game.Reset();
        }

        static string Fields(PlatformFeatureEntry e) =>
            $"{e.shadowMode} {e.unityShadowPreset} {e.renderMode} {e.waterTier} {e.hbaoQuality} {e.pointLightMode}";

        /// <summary>
        /// Every light except directional ones, which leaves the sun out.
        /// </summary>
        static Light[] Lamps() => Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Where(l => l.type != LightType.Directional).ToArray();

        static void Set(string key, int choice)
        {
            // Single throws unless exactly one option has the key.
            PerfSettings.Menu.Single(o => o.Key == key).Set(choice);
            Engine.Frame(20);
        }

        [Fact]
        public void EveryTierTheGameAppliesTakesTheOverridesAndTheBaseEntryStaysTheGames()
        {
            // Only the last change goes through Set, so its 20 frames apply all four together.
            PerfSettings.Shadows.Value = ShadowChoice.Console;
            PerfSettings.WorldResolution.Value = RenderChoice.PixelArt;
            PerfSettings.AmbientShading.Value = ShadingChoice.Low;
            Set("Lamps", (int)LampChoice.Faked);
            // Water drops to SimpleSpecular alongside pixel art, and Low ambient shading maps to
            // QualityZero.
            Assert.Equal("Unity Console PixelArt SimpleSpecular QualityZero Faked", Fields(PlatformFeatures.Current));
            Assert.Equal("NGSS High Full Reflective QualityOne Real", Fields(PlatformFeatures.PcEntry));

            game.Reset();
            // Reset puts every option back to 0, and the game then holds the very same PC entry
            // object, not an equal copy.
            Assert.Same(PlatformFeatures.PcEntry, PlatformFeatures.Current);
        }

        // Each choice from an entry where it shows: Unity shadows, pixel art, HBAO and faked lamps.
        [Theory]
        [InlineData("Shadows", 1, "NGSS High PixelArt Reflective QualityOne Faked")]
        [InlineData("Shadows", 3, "Unity Low PixelArt Reflective QualityOne Faked")]
        [InlineData("Shadows", 4, "Disabled High PixelArt Reflective QualityOne Faked")]
        [InlineData("WorldResolution", 1, "Unity High Full Reflective QualityOne Faked")]
        [InlineData("AmbientShading", 1, "Unity High PixelArt Reflective QualityOne Faked")]
        [InlineData("AmbientShading", 3, "Unity High PixelArt Reflective Disabled Faked")]
        [InlineData("Lamps", 1, "Unity High PixelArt Reflective QualityOne Real")]
        [InlineData("Lamps", 2, "Unity High PixelArt Reflective QualityOne Real")]
        public void EachChoiceWritesItsPartOfACopy(string key, int choice, string expected)
        {
            // Each field is set away from the game's PC values, so each row shows which fields its
            // choice writes. For example, Shadows 3 changes only the preset to Low, and both lamp
            // choices 1 and 2 turn Faked into Real.
            var entry = new PlatformFeatureEntry { platform = GamePlatform.Pc, shadowMode = PlatformShadowMode.Unity, unityShadowPreset = PlatformUnityShadowPreset.High,
                renderMode = PlatformRenderMode.PixelArt, waterTier = PlatformWaterTier.Reflective, hbaoQuality = PlatformHBAOQuality.QualityOne,
                pointLightMode = PlatformPointLightMode.Faked };
            Set(key, choice);
            Assert.Equal(expected, Fields(GraphicsTierConfig.ApplyTier(entry)));
            // The input entry is unchanged, so the overrides went to a copy.
            Assert.Equal("Unity High PixelArt Reflective QualityOne Faked", Fields(entry));
        }

        [Fact]
        public void ANonPcEntryIsLeftAsItIs()
        {
            var entry = new PlatformFeatureEntry { platform = GamePlatform.PS5, shadowMode = PlatformShadowMode.Unity };
            Set("Shadows", (int)ShadowChoice.Off);
            // Off would disable shadows on a PC entry; here the PS5 entry comes back as the same
            // object with Unity shadows kept.
            Assert.Same(entry, GraphicsTierConfig.ApplyTier(entry));
            Assert.Equal(PlatformShadowMode.Unity, entry.shadowMode);
        }

        [Fact]
        public void FittedShadowsReachAsFarAsTheCameraShowsInOneCascade()
        {
            var ngss = LightsSystem.Instance.SunLight.GetComponent<NGSS_Directional>();
            Set("Shadows", (int)ShadowChoice.Fitted);
            // With the margin of 15 from Reset, one cascade reaches 70 for both Unity and NGSS.
            Assert.Equal((70f, 0, 70f), (QualitySettings.shadowDistance, QualitySettings.shadowCascades, ngss.parametersDistance));

            var log = game.Logged(() => { PerfSettings.ShadowMargin.Value = 55f; Engine.Frame(20); });
            // The figures fit the farthest ground point plus the margin, rounded up to a multiple
            // of ten: 46.8 + 15 = 61.8 gives 70, and 46.8 + 55 = 101.8 gives 110.
            Assert.Contains("Shadow range fitted to the camera: 70 -> 110 (farthest ground 46.8).", log);
            Assert.Equal((110f, 110f), (QualitySettings.shadowDistance, ngss.parametersDistance));
        }

        [Theory]
        [InlineData((int)ShadowChoice.Console)]
        [InlineData((int)ShadowChoice.Hard)]
        public void ConsoleAndHardShadowsAreFittedToo(int choice)
        {
            Set("Shadows", choice);
            Assert.Equal((70f, 0), (QualitySettings.shadowDistance, QualitySettings.shadowCascades));
        }

        [Fact]
        public void TheRangeWidensAtOnceAndNarrowsOnlyByMoreThanThirty()
        {
            Set("Shadows", (int)ShadowChoice.Fitted);
            var distances = new[] { 35f, 15f, 0f }.Select(margin => { PerfSettings.ShadowMargin.Value = margin; Engine.Frame(20); return QualitySettings.shadowDistance; }).ToArray();
            // Margin 35 gives 81.8, so 90; margin 15 wants 70, only 20 less, so 90 stays; margin 0
            // wants 50, 40 less, which is over thirty, so the range drops to 50.
            Assert.Equal(new[] { 90f, 90f, 50f }, distances);
        }

        [Fact]
        public void AViewThatReachesTheHorizonGivesTheFarthestRange()
        {
            var view = CameraSystem.Instance.MainCamera.transform;
            var forward = view.forward;
            // A level view sees ground out to the horizon; the finally block puts the direction
            // back because the camera is shared with every later test.
            view.forward = Vector3.forward;
            try
            {
                Set("Shadows", (int)ShadowChoice.Fitted);
                Assert.Equal(600f, QualitySettings.shadowDistance);
            }
            finally { view.forward = forward; }
        }

        [Fact]
        public void HalfResolutionAndLowHalveTheAmbientShadingAndGameRestoresItsOwn()
        {
            var hbao = CameraSystem.Instance.MainCamera.GetComponent<HBAO>();
            Set("AmbientShading", (int)ShadingChoice.HalfResolution);
            // HalfResolution only halves the resolution, Low also drops quality to Lowest, and
            // Game restores Medium at Full.
            Assert.Equal((HBAO.Quality.Medium, HBAO.Resolution.Half), (hbao.GetQuality(), hbao.GetResolution()));
            Set("AmbientShading", (int)ShadingChoice.Low);
            Assert.Equal((HBAO.Quality.Lowest, HBAO.Resolution.Half), (hbao.GetQuality(), hbao.GetResolution()));
            Set("AmbientShading", (int)ShadingChoice.Game);
            Assert.Equal((HBAO.Quality.Medium, HBAO.Resolution.Full), (hbao.GetQuality(), hbao.GetResolution()));
        }

        [Fact]
        public void LampsWithoutShadowsKeepTheSunsAndGameGivesThemBack()
        {
            Set("Lamps", (int)LampChoice.RealNoShadows);
            Assert.All(Lamps(), lamp => Assert.Equal((true, LightShadows.None), (lamp.enabled, lamp.shadows)));
            // The sun keeps soft shadows, so the choice touches the lamps only.
            Assert.Equal(LightShadows.Soft, LightsSystem.Instance.SunLight.shadows);
            Set("Lamps", (int)LampChoice.Game);
            Assert.All(Lamps(), lamp => Assert.Equal(LightShadows.Soft, lamp.shadows));
        }

        [Fact]
        public void RealLampsLightOnTheLowTierThatFakesThem()
        {
            // The tier is set directly, and Set's frames apply it along with the choice; Reset
            // returns High for later tests.
            GameSettings.Instance.graphicsTier = GraphicsTier.Low;
            Set("Lamps", (int)LampChoice.RealNoShadows);
            Assert.All(Lamps(), lamp => Assert.Equal((true, LightShadows.None), (lamp.enabled, lamp.shadows)));
            Set("Lamps", (int)LampChoice.Game);
            // Back on Game, the Low tier's lamps are off again.
            Assert.All(Lamps(), lamp => Assert.False(lamp.enabled));
        }
    }
}

/*
 * Builds a multi-line summary of the graphics state actually in effect and logs it once, a second
 * after Soon is called. PerfRunner calls Soon after scene loads and calls Tick every frame. The
 * summary reads Unity's quality settings, the game's platform features, the main camera and the
 * scene's lights, and includes MotionCheck.Describe.
 */
using System;
using PI.NGSS;
using UnityEngine;

namespace GK2Perf
{
    /// <summary>
    /// Writes what a graphics preset actually resulted in, for the log.
    /// </summary>
    internal static class Report
    {
        /// <summary>
        /// A negative time means no report is pending.
        /// </summary>
        static float dueAt = -1f;

        /// <summary>
        /// Calling again before the report fires moves it later rather than adding a second one.
        /// </summary>
        public static void Soon() => dueAt = Time.unscaledTime + 1f;

        public static void Tick()
        {
            if (dueAt < 0f || Time.unscaledTime < dueAt) return;
            // Cleared before describing, so a failure is logged once instead of every frame.
            dueAt = -1f;

            try { Plugin.Log.LogInfo(Describe()); }
            catch (Exception e) { Plugin.Log.LogDebug("Describing the graphics failed: " + e.Message); }
        }

        static string Describe()
        {
            var features = PlatformFeatures.Current;
            var settings = GameSettings.Instance;
            string tier = settings != null ? settings.graphicsTier.ToString() : "?";

            string shadows;
            // When shadows are disabled in the quality settings, the sun and shadow-filter details
            // are not gathered.
            if (QualitySettings.shadows == ShadowQuality.Disable)
            {
                shadows = "off";
            }
            else
            {
                shadows = string.Format("{0} ({1}): distance {2:0}, ",
                    features.shadowMode, PlatformFeatures.GetActiveUnityShadowPreset(), QualitySettings.shadowDistance)
                    + string.Format("cascades {0}, {1}, resolution {2}, pixel lights {3}",
                        QualitySettings.shadowCascades, QualitySettings.shadows,
                        QualitySettings.shadowResolution, QualitySettings.pixelLightCount);

                var lights = LightsSystem.Instance;
                var sun = lights != null ? lights.SunLight : null;
                var ngss = sun != null ? sun.GetComponent<NGSS_Directional>() : null;
                if (sun != null) shadows += string.Format("; sun {0}, custom map {1}", sun.shadows, sun.shadowCustomResolution);
                if (ngss != null && ngss.enabled)
                    shadows += string.Format("; NGSS samples {0}/{1}, PCSS {2}, map {3}",
                        ngss.NGSS_SAMPLING_TEST, ngss.NGSS_SAMPLING_FILTER, ngss.NGSS_PCSS_ENABLED, ngss.NGSS_SHADOWS_RESOLUTION);
            }

            // Both stay "?" when there is no main camera.
            string world = "?", ambient = "?";
            var system = CameraSystem.Instance;
            var camera = system != null ? system.MainCamera : null;
            if (camera != null)
            {
                var component = camera.Camera;
                world = camera.GetRenderType().ToString();
                if (camera.RenderTexture != null) world += string.Format(" {0}x{1}", camera.RenderTexture.width, camera.RenderTexture.height);
                world += string.Format(" on {0}x{1} (pixel size {2}", Screen.width, Screen.height, ResolutionConfig.PixelSize);
                // View size in world units: an orthographic size of 10 at an aspect of 16:9 gives
                // 35.6x20.0.
                if (component != null)
                    world += string.Format(", view {0:0.0}x{1:0.0}, clip {2:0.##}-{3:0}",
                        component.orthographicSize * 2f * component.aspect, component.orthographicSize * 2f,
                        component.nearClipPlane, component.farClipPlane);
                world += ")";

                var hbao = camera.GetComponent<HorizonBasedAmbientOcclusion.HBAO>();
                // "none" means the camera has no HBAO component; "off" means it has one that is
                // disabled.
                ambient = hbao == null ? "none" : hbao.enabled ? string.Format("{0} at {1} resolution", hbao.GetQuality(), hbao.GetResolution()) : "off";
            }

            // Count the lamps in the scene that are lit, and those that cast shadows.
            int lit = 0, casting = 0;
            // By default FindObjectsByType skips inactive objects, and with no sort it returns
            // them in no set order. Directional lights such as the sun are not counted as lamps.
            foreach (var light in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (light.type == LightType.Directional || !light.isActiveAndEnabled) continue;
                lit++;
                if (light.shadows != LightShadows.None) casting++;
            }

            // The first line carries the preset tier and this mod's choices; each later line is
            // indented by two spaces.
            return "In effect (Graphics preset " + tier + "; ours: " + PerfSettings.Describe() + ")\n"
                + "  Shadows: " + shadows + "\n"
                + "  World: " + world + "\n"
                + "  Ambient shading: " + ambient + "\n"
                + string.Format("  Lamps: {0}, {1} lit, {2} with shadows\n", features.pointLightMode, lit, casting)
                + "  Motion: " + MotionCheck.Describe() + "\n"
                + string.Format("  Water {0}, post-processing {1}, frame cap {2}, vsync {3}, graphics {4} on {5}",
                    features.waterTier, features.postProcessing, Application.targetFrameRate,
                    QualitySettings.vSyncCount, SystemInfo.graphicsDeviceType, SystemInfo.graphicsDeviceName);
        }
    }
}

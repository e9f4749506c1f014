using HarmonyLib;
using HorizonBasedAmbientOcclusion;
using System.Collections.Generic;
using PI.NGSS;
using UnityEngine;

namespace GK2Perf
{
	// The patches, at the game's own moments. Whatever is not one of the options below is the game's own, whatever the config says.

	/// <summary>
	/// The order of each enum's members must match the labels given to Choice, since the menu
	/// converts between them by position.
	/// </summary>
	internal enum ShadowChoice { Game, Fitted, Console, Hard, Off }
	internal enum RenderChoice { Game, Full, PixelArt }
	internal enum ShadingChoice { Game, HalfResolution, Low, Off }
	internal enum LampChoice { Game, Real, RealNoShadows, Faked }
	internal enum SnapChoice { Game, Off }

	internal static class Tuning
	{
		// The choices whose shadow range is fitted to the camera.
		public static bool FitsShadows => PerfSettings.Shadows.Value == ShadowChoice.Fitted
			|| PerfSettings.Shadows.Value == ShadowChoice.Console
			|| PerfSettings.Shadows.Value == ShadowChoice.Hard;

		// A PC tier entry with the config's choices written over it; the base entry is cloned first, so it stays the game's.
		public static PlatformFeatureEntry Override(PlatformFeatureEntry entry, PlatformFeatureEntry baseEntry)
		{
			// Only PC entries change, and only when some option differs from the game's own.
			if (entry == null || entry.platform != GamePlatform.Pc || !PerfSettings.AnyOverride)
				return entry;

			// The base entry is the game's shared one, so it is cloned before it is written to;
			// any other entry is written in place.
			var result = entry == baseEntry ? entry.Clone() : entry;
			switch (PerfSettings.Shadows.Value)
			{
				case ShadowChoice.Fitted: result.shadowMode = PlatformShadowMode.NGSS; break;
				case ShadowChoice.Console: result.shadowMode = PlatformShadowMode.Unity; result.unityShadowPreset = PlatformUnityShadowPreset.Console; break;
				case ShadowChoice.Hard: result.shadowMode = PlatformShadowMode.Unity; result.unityShadowPreset = PlatformUnityShadowPreset.Low; break;
				case ShadowChoice.Off: result.shadowMode = PlatformShadowMode.Disabled; break;
			}
			switch (PerfSettings.WorldResolution.Value)
			{
				case RenderChoice.Full: result.renderMode = PlatformRenderMode.Full; break;
				// The pixel-art render mode also takes the simple specular water tier.
				case RenderChoice.PixelArt: result.renderMode = PlatformRenderMode.PixelArt; result.waterTier = PlatformWaterTier.SimpleSpecular; break;
			}
			switch (PerfSettings.AmbientShading.Value)
			{
				case ShadingChoice.Low: result.hbaoQuality = PlatformHBAOQuality.QualityZero; break;
				case ShadingChoice.Off: result.hbaoQuality = PlatformHBAOQuality.Disabled; break;
			}
			switch (PerfSettings.Lamps.Value)
			{
				// Both real-lamp choices use real point lights; the shadows of the choice without
				// shadows are turned off in the light policy patch.
				case LampChoice.Real: case LampChoice.RealNoShadows: result.pointLightMode = PlatformPointLightMode.Real; break;
				case LampChoice.Faked: result.pointLightMode = PlatformPointLightMode.Faked; break;
			}
			return result;
		}

		// With a fitted range: no extra cascades, the fitted distance, and NGSS refreshed for it.
		public static void AfterShadowsApplied()
		{
			if (!FitsShadows || QualitySettings.shadows == ShadowQuality.Disable)
				return;

			// Zero cascades, so the fitted distance is a single shadow map.
			QualitySettings.shadowCascades = 0;
			QualitySettings.shadowDistance = ShadowFit.Distance;
			RefreshNgss();
		}

		// NGSS set not to update in play derives its parameters only when asked: asked here, after the range changed.
		public static void RefreshNgss()
		{
			var lights = LightsSystem.Instance;
			var light = lights != null ? lights.SunLight : null;
			var ngss = light != null ? light.GetComponent<NGSS_Directional>() : null;
			// Only NGSS set not to update in play needs asking; the others refresh on their own.
			if (ngss == null || !ngss.isActiveAndEnabled || !ngss.NGSS_NO_UPDATE_ON_PLAY)
				return;

			try { ngss.UpdateParameters(); }
			catch (System.Exception e) { Plugin.Log.LogDebug($"Refreshing NGSS failed: {e.Message}"); }
		}

		// Each effect's own resolution, remembered the first time it is seen; half resolution and Low use the half one.
		private static readonly Dictionary<int, HBAO.Resolution> hbaoResolutions = new Dictionary<int, HBAO.Resolution>();

		public static void AfterHbaoApplied()
		{
			var cameras = CameraSystem.Instance;
			var main = cameras != null ? cameras.MainCamera : null;
			var hbao = main != null ? main.GetComponent<HBAO>() : null;
			if (hbao == null)
				return;

			var id = hbao.GetInstanceID();
			// The first resolution seen is kept, so after a switch back to Game the effect returns
			// to it, not to Half.
			if (!hbaoResolutions.TryGetValue(id, out var own))
			{
				own = hbao.GetResolution();
				hbaoResolutions[id] = own;
			}
			var wanted = PerfSettings.AmbientShading.Value == ShadingChoice.HalfResolution || PerfSettings.AmbientShading.Value == ShadingChoice.Low
				? HBAO.Resolution.Half : own;
			// Set only when it differs from the wanted one.
			if (hbao.GetResolution() != wanted)
				hbao.SetResolution(wanted);
		}

		public static void Reapply()
		{
			// Nothing to apply before the game's settings exist.
			if (GameSettings.Instance == null)
				return;
			try
			{
				PlatformFeatures.ReapplyAll();
				Plugin.Log.LogInfo($"Applied: {PerfSettings.Describe()}");
				Report.Soon();
			}
			catch (System.Exception e) { Plugin.Log.LogError($"Applying the graphics options failed: {e}"); }
		}
	}

	// Every tier the game applies passes through the overrides.
	[HarmonyPatch(typeof(GraphicsTierConfig), nameof(GraphicsTierConfig.ApplyTier))]
	internal static class TierOverrides
	{
		private static void Postfix(PlatformFeatureEntry baseEntry, ref PlatformFeatureEntry __result)
		{
			// On failure the game's own entry stays the result.
			try { __result = Tuning.Override(__result, baseEntry); }
			catch (System.Exception e) { Plugin.Log.LogError($"Overriding the graphics preset failed: {e}"); }
		}
	}

	// After the game applies its shadow settings.
	[HarmonyPatch(typeof(PlatformFeatures), nameof(PlatformFeatures.ApplyShadowSettings))]
	internal static class FittedShadows
	{
		private static void Postfix()
		{
			try { Tuning.AfterShadowsApplied(); }
			catch (System.Exception e) { Plugin.Log.LogError($"Fitting the shadows failed: {e}"); }
		}
	}

	// After the game applies its ambient occlusion settings.
	[HarmonyPatch(typeof(PlatformFeatures), nameof(PlatformFeatures.ApplyHBAO))]
	internal static class HbaoResolution
	{
		private static void Postfix()
		{
			try { Tuning.AfterHbaoApplied(); }
			catch (System.Exception e) { Plugin.Log.LogError($"Setting the ambient shading resolution failed: {e}"); }
		}
	}

	// With real lamps without shadows, a local light's shadows are turned off instead of going through the game's policy.
	[HarmonyPatch(typeof(SwitchLightPolicy), nameof(SwitchLightPolicy.ApplyLocalLightShadowPolicy))]
	internal static class LampShadows
	{
		private static bool Prefix(Light light)
		{
			// Directional lights, and every choice but real lamps without shadows, go through the
			// game's policy.
			if (PerfSettings.Lamps.Value != LampChoice.RealNoShadows || light == null || light.type == LightType.Directional)
				return true;
			if (light.shadows != LightShadows.None)
				light.shadows = LightShadows.None;
			// The game's policy is skipped, so it can't turn these shadows back on.
			return false;
		}
	}
}

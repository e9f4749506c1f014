using HarmonyLib;
using UnityEngine;

namespace GK2Perf
{
	// Smooth pixels: the camera and the player are placed at their exact positions instead of rounded ones.

	internal static class Snapping
	{
		public static bool Off => PerfSettings.PixelSnapping.Value == SnapChoice.Off;
	}

	// The camera keeps its exact position; the subpixel part goes to the shaders as an offset.
	[HarmonyPatch(typeof(CameraController), nameof(CameraController.GetRoundedCameraPosition))]
	internal static class SmoothCamera
	{
		private static readonly AccessTools.FieldRef<bool> CanMoveBySubpixel = AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(typeof(CameraController), "canMoveBySubpixel"));
		private static readonly AccessTools.FieldRef<bool> SubpixelPosition = AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(typeof(CameraController), "subpixelPosition"));

		private static readonly int SubOffset = Shader.PropertyToID("_CameraSubOffset");
		private static readonly int Offset = Shader.PropertyToID("_CameraOffset");

		/// <summary>
		/// Used only while snapping is off and the game allows subpixel moves; otherwise the game's
		/// rounding runs.
		/// </summary>
		private static bool Prefix(Vector3 position, bool writeOffsetToShader, ref Vector3 __result)
		{
			if (!Snapping.Off || !CanMoveBySubpixel())
				return true;

			var rounded = VisualConsts.GetRoundedPosXYZ(position, 2, 1);
			// What the rounding would drop, scaled to the offset the shaders expect.
			var offset = Vector3.Scale(position - rounded, VisualConsts.XYZ_STEP_INV) * (ResolutionConfig.PixelSize / 2f);
			// The subpixel offset is always written: zero when subpixel positioning is off.
			Shader.SetGlobalVector(SubOffset, SubpixelPosition() ? offset : Vector3.zero);
			if (writeOffsetToShader)
				Shader.SetGlobalVector(Offset, offset);

			// The exact position is returned and the game's rounding is skipped.
			__result = position;
			return false;
		}
	}

	// With rounding at one pixel, the player's view takes its parent's exact position instead of the game's rounded one.
	[HarmonyPatch(typeof(PlayerView), "LateUpdate")]
	internal static class SmoothPlayer
	{
		private static readonly AccessTools.FieldRef<PlayerView, int> RoundingSize = AccessTools.FieldRefAccess<PlayerView, int>("pixelSizeForPosRounding");

		private static bool Prefix(PlayerView __instance)
		{
			// Only at a rounding size of 1; other sizes, or a view with no parent, keep the game's
			// own placement.
			if (!Snapping.Off || RoundingSize(__instance) != 1)
				return true;
			var parent = __instance.transform.parent;
			if (parent == null)
				return true;

			// The game's LateUpdate is skipped, so nothing else it does runs that frame.
			__instance.transform.position = parent.position;
			return false;
		}
	}
}

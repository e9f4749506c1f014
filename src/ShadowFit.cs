using UnityEngine;

namespace GK2Perf
{
	// How far the shadows reach, fitted now and then to where the camera's view meets the ground. A view that reaches the horizon keeps the
	// farthest case.
	internal static class ShadowFit
	{
		private static float nextCheck;
		private static float nextLookup;
		private static CameraSystem cameras;
		private static int logged;

		public static void Tick()
		{
			if (!Tuning.FitsShadows || Time.unscaledTime < nextCheck)
				return;
			// Measured at most four times a second, whatever the frame rate.
			nextCheck = Time.unscaledTime + CheckSeconds;

			float? reach;
			try { reach = Measure(); }
			catch (System.Exception e) { Plugin.Log.LogDebug($"Measuring the camera's view failed: {e.Message}"); cameras = null; return; }

			if (reach != null)
			{
				// Rounded up to a multiple of 10 within 30 to 600, for example a reach of 123.4
				// with a margin of 10 gives 140.
				var wanted = Mathf.Clamp(Mathf.Ceil((reach.Value + PerfSettings.ShadowMargin.Value) / 10f) * 10f, MinDistance, MaxDistance);
				// Widened at once, narrowed only when the range would drop by more than the minimum distance.
				if (wanted > Distance || wanted < Distance - MinDistance)
				{
					// At most 20 changes are logged, so a moving camera doesn't flood the log.
					if (logged < 20)
					{
						logged++;
						Plugin.Log.LogInfo($"Shadow range fitted to the camera: {Distance:0} -> {wanted:0} (farthest ground {reach.Value:0.0}).");
					}
					Distance = wanted;
				}
			}

			// Reapplied when the engine's range or cascades differ from the fitted ones.
			if (QualitySettings.shadows != ShadowQuality.Disable
				&& (Mathf.Abs(QualitySettings.shadowDistance - Distance) > 0.5f || QualitySettings.shadowCascades > 1))
				Tuning.AfterShadowsApplied();
		}

		// The farthest point, along the view, where the camera's four corners meet a plane a little below the camera's ground point.
		private static float? Measure()
		{
			var camera = WorldCamera();
			if (camera == null || !camera.isActiveAndEnabled)
				return null;

			var view = camera.transform;
			// The plane is lowered so that ground below the camera's ground point still lies
			// inside the range.
			var groundHeight = cameras.CameraGroundPos.y - LowerGround;
			var ground = new Plane(Vector3.up, new Vector3(0f, groundHeight, 0f));

			var reach = 0f;
			foreach (var corner in Corners)
			{
				var ray = camera.ViewportPointToRay(corner);
				// A corner that finds no ground is a view that goes to the horizon.
				if (!ground.Raycast(ray, out var distance))
					return MaxDistance;

				// Measured along the view direction.
				reach = Mathf.Max(reach, Vector3.Dot(ray.GetPoint(distance) - view.position, view.forward));
			}
			return reach;
		}

		private static Camera WorldCamera()
		{
			if (cameras == null)
			{
				// No camera system is no reason to look on every tick - only now and then, until a level comes on.
				if (Time.unscaledTime < nextLookup)
					return null;
				// The camera system is looked up at most every two seconds while none is found.
				nextLookup = Time.unscaledTime + 2f;
				cameras = CameraSystem.Instance;
				if (cameras == null)
					return null;
			}
			var main = cameras.MainCamera;
			return main != null ? main.Camera : null;
		}

		// How far below the camera's ground point the measuring plane lies.
		private const float LowerGround = 6f;

		private const float CheckSeconds = 0.25f;
		private const float MinDistance = 30f;
		private const float MaxDistance = 600f;

		private static readonly Vector3[] Corners = { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0) };

		public static float Distance { get; private set; } = 150f;
	}
}

/*
 * Measures how far the player body and the world camera move on screen while the character walks,
 * and logs summary statistics a limited number of times. Start hooks OnPreCull onto every camera's
 * pre-cull callback. PerfRunner's FixedUpdate calls CountStep, so each sampled frame also knows
 * how many physics steps ran since the previous one. Each sample gathers about four seconds of
 * walking and ends in Log, which clears the counters through Restart and pauses sampling for a
 * minute. Report includes Describe in its own summary.
 */
using Cinemachine;
using UnityEngine;

namespace GK2Perf
{
    /// <summary>
    /// Whether the world moves smoothly, frame by frame, as the character walks: measures how far
    /// the character and the camera move on screen each frame and logs it now and then.
    /// </summary>
    internal static class MotionCheck
    {
        /// <summary>
        /// Walking time, in unscaled seconds, that a sample gathers before Log writes it;
        /// PauseSeconds is the gap after each log, and MaxLogs caps how many are written.
        /// </summary>
        const float SampleSeconds = 4f;
        const float PauseSeconds = 60f;
        const int MaxLogs = 10;

        /// <summary>Below this, the character is taken to have stopped.</summary>
        const float WalkingSpeed = 0.5f;

        public static void Start()        => Camera.onPreCull += OnPreCull;
        public static void CountStep()    => physicsSteps++;

        static int physicsSteps;
        static bool hasLast;
        static Vector3 lastBody, lastCamera;
        static float nextSample;
        static int logs;
        static int lastFrame = -1;
        /// <summary>
        /// Starts at int.MinValue so that the first OnPreCull always sees a change, restarts the
        /// sample and begins measuring at once.
        /// </summary>
        static int measuredPacing = int.MinValue;

        /// <summary>Our part of the eventual log line, sampled from the scene rather than the config.</summary>
        public static string Describe()
        {
            string body = "no player";
            var player = PlayerBody();
            if (player != null && player.Rb != null)
                body = string.Format("player body {0}{1}", player.Rb.interpolation, player.Rb.isKinematic ? " (kinematic)" : "");

            string camera = "no camera brain", follow = "";
            var system = CameraSystem.Instance;
            var mainCamera = system != null ? system.MainCamera : null;
            var brain = mainCamera != null ? mainCamera.GetComponent<CinemachineBrain>() : null;
            if (brain != null) camera = string.Format("camera brain {0} (blends {1})", brain.m_UpdateMethod, brain.m_BlendUpdateMethod);
            var controller = system != null ? system.ActiveCameraController : null;
            var virtualCamera = controller != null ? controller.VirtualCamera : null;
            if (virtualCamera != null && virtualCamera.Follow != null) follow = ", camera follows '" + virtualCamera.Follow.name + "'";

            return string.Format("physics {0:0} Hz, {1}, {2}{3}", 1f / Time.fixedDeltaTime, body, camera, follow);
        }

        static PlayerPhysicalBody PlayerBody()
        {
            if (MainGame.Instance == null) return null;
            var controller = MainGame.PlayerController;
            return controller != null ? controller.PhysicalBody : null;
        }

        static Camera worldCamera;
        static float nextLookup;

        static void OnPreCull(Camera camera)
        {
            // Folds the frame cap and the vsync count into one number; for example, a cap of 60
            // with vsync 1 gives 601. The vsync count stays below 10, so a change to either
            // setting changes the value. A change throws away the partial sample and clears the
            // pause.
            int pacing = Application.targetFrameRate * 10 + QualitySettings.vSyncCount;
            if (pacing != measuredPacing) { measuredPacing = pacing; Restart(); nextSample = 0f; }

            // Takes at most one sample per frame, and none once MaxLogs is reached, during the
            // pause, or while game time is stopped.
            if (Time.frameCount == lastFrame || logs >= MaxLogs
                || Time.unscaledTime < nextSample || Time.timeScale <= 0f) return;

            try
            {
                // Sample the world camera's picture alone.
                if (camera != WorldCamera()) return;
                // Set only after the world camera matches, so cameras culled earlier in the same
                // frame don't use up the frame.
                lastFrame = Time.frameCount;

                // The steps counted since the previous sampled frame. The count is zeroed here on
                // every sampled frame, even one that is then skipped.
                int steps = physicsSteps;
                physicsSteps = 0;

                var player = PlayerBody();
                if (player == null || player.Rb == null || player.Rb.isKinematic)
                {
                    // Not walking as far as we can tell: ignore the break, don't log it.
                    hasLast = false;
                    return;
                }

                Transform t = camera.transform;
                Vector3 body = player.transform.position, position = t.position;
                bool walking = player.Rb.linearVelocity.magnitude > WalkingSpeed;

                // A stopped frame still updates the last positions below, so the first moving
                // frame afterwards measures one frame's movement, not the whole pause.
                if (hasLast && walking)
                {
                    // Taken on the screen's axes, so rounding of either the character or the
                    // camera shows through, whether it happens along them or across them.
                    float toPixels = Screen.height / (2f * camera.orthographicSize);
                    float playerMove = OnScreen(body - lastBody, t) * toPixels;
                    float cameraMove = OnScreen(position - lastCamera, t) * toPixels;

                    frames++;
                    walked += Time.unscaledDeltaTime;
                    // A frame that moves less than Still (0.01 px) counts as a frame without
                    // movement.
                    if (playerMove < Still) bodyStill++;
                    if (cameraMove < Still) cameraStill++;
                    if (steps == 0) noStep++;
                    if (steps > 1) manySteps++;
                    cameraSum += cameraMove;
                    cameraSquares += cameraMove * cameraMove;
                    cameraMax = Mathf.Max(cameraMax, cameraMove);

                    if (walked >= SampleSeconds) Log();
                }

                lastBody = body; lastCamera = position; hasLast = true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogDebug("Measuring movement failed: " + e.Message);
                // Raising logs to MaxLogs stops all further measuring after one failure.
                logs = MaxLogs;
            }
        }

        /// <summary>
        /// Unity's == treats a destroyed camera as null, so losing the cached camera brings back
        /// the throttled lookup.
        /// </summary>
        static Camera WorldCamera()
        {
            // Once we have it, keep it; otherwise look it up at most every two seconds.
            if (worldCamera == null && Time.unscaledTime >= nextLookup)
            {
                nextLookup = Time.unscaledTime + 2f;
                var system = MainGame.Instance != null ? CameraSystem.Instance : null;
                var world = system != null ? system.MainCamera : null;
                worldCamera = world != null ? world.Camera : null;
            }
            return worldCamera;
        }

        /// <summary>
        /// Drops any movement along the view direction, keeping only what shows on screen.
        /// </summary>
        static float OnScreen(Vector3 delta, Transform view)
        {
            float right = Vector3.Dot(delta, view.right), up = Vector3.Dot(delta, view.up);
            return Mathf.Sqrt(right * right + up * up);
        }

        const float Still = 0.01f;

        static float walked;
        static int frames, bodyStill, cameraStill, noStep, manySteps;
        static double cameraSum, cameraSquares;
        static float cameraMax;

        static void Log()
        {
            // Log runs only after at least one counted frame, so frames is never zero here. The
            // spread is the population standard deviation, computed as the mean of the squares
            // minus the squared mean. It is clamped at zero in case rounding leaves it slightly
            // negative.
            double average = cameraSum / frames;
            double spread = System.Math.Sqrt(System.Math.Max(0, cameraSquares / frames - average * average));

            logs++;
            Plugin.Log.LogInfo(string.Format(
                "Movement while walking ({0} frames, {1:0} fps): the character didn't move on {2} of frames, ",
                frames, frames / walked, Percent(bodyStill))
                + "the camera on " + Percent(cameraStill) + "; frames with no physics step " + Percent(noStep)
                + ", with two or more " + Percent(manySteps) + "; "
                + string.Format("camera step {0:0.0} px on average (spread {1:0.0}, largest {2:0.0}); ", average, spread, cameraMax)
                + string.Format("FPS limit {0}, vsync {1}. {2}.", Application.targetFrameRate, QualitySettings.vSyncCount, Describe()));

            // Restart leaves logs and nextSample alone, so the cap still holds and the one-minute
            // pause set next takes effect.
            Restart();
            nextSample = Time.unscaledTime + PauseSeconds;
        }

        static void Restart()
        {
            walked = 0f;
            frames = bodyStill = cameraStill = noStep = manySteps = 0;
            cameraSum = cameraSquares = 0;
            cameraMax = 0f;
            // With hasLast false, the next frame only records positions, so no movement is
            // measured across the reset.
            hasLast = false;
        }

        /// <summary>
        /// The share of the sample's counted frames; for example, 12 of 240 gives 5%.
        /// </summary>
        static string Percent(int count) { return string.Format("{0:0}%", 100f * count / frames); }
    }
}

using UnityEngine;
using UnityEngine.SceneManagement;

namespace GK2Perf
{
    /// <summary>
    /// Applies the options when they change and once after the first scene load with an override,
    /// and drives the per-frame helpers.
    /// </summary>
    internal sealed class PerfRunner : MonoBehaviour
    {
        public static PerfRunner Instance { get; private set; }

        bool applyPending;
        bool appliedOnLoad;
        float lastLoadReport = -1000f;

        void Awake()
        {
            Instance = this;
            // Changes are only flagged here and applied in the next Update, so several settings
            // changed together lead to one reapply.
            PerfSettings.Changed += () => applyPending = true;
            SceneManager.sceneLoaded += OnSceneLoaded;
            MotionCheck.Start();
        }

        void FixedUpdate() => MotionCheck.CountStep();

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // The first scene load while any override is set applies the options once; later loads
            // only report, at most once every 30 seconds.
            if (!appliedOnLoad && PerfSettings.AnyOverride)
            {
                appliedOnLoad = true;
                applyPending = true;
            }
            else if (Time.unscaledTime - lastLoadReport > 30f)
            {
                // Report what is in effect shortly after loads, for diagnostics.
                lastLoadReport = Time.unscaledTime;
                Report.Soon();
            }
        }

        void Update()
        {
            if (applyPending)
            {
                applyPending = false;
                // Cleared before reapplying, so a change raised during Reapply is picked up on the
                // following frame.
                Tuning.Reapply();
            }
            // Runs every frame whatever the settings; each helper decides for itself whether it
            // has work to do.
            ShadowFit.Tick();
            FpsCounter.Tick();
            Report.Tick();
        }

        void OnGUI() => FpsCounter.Draw();
    }
}

using UnityEngine;

namespace GK2Perf
{
    /// <summary>
    /// The frame rate and worst frame time, floating in the corner: the quickest way to compare the
    /// options side by side.
    /// </summary>
    internal static class FpsCounter
    {
        /// <summary>
        /// Counts accumulate for half a second of real time before the text is rebuilt, so the
        /// figures are averages over that window rather than single frames.
        /// </summary>
        const float Window = 0.5f;

        static int frames;
        static float elapsed;
        static float worst;

        static string text = "";

        static GUIStyle style, shadow;
        static int styledFor;

        /// <summary>Called every frame, whether or not the counter is shown.</summary>
        public static void Tick()
        {
            // While hidden, the counters are zeroed each frame, so turning the counter back on
            // starts a fresh window instead of averaging in stale time.
            if (!PerfSettings.FpsCounter.Value) { frames = 0; elapsed = 0f; worst = 0f; return; }

            // Unscaled time keeps the figures honest during pauses or slow motion, when the game's
            // time scale differs from real time.
            float delta = Time.unscaledDeltaTime;
            frames++;
            elapsed += delta;
            worst = Mathf.Max(worst, delta);

            if (elapsed < Window) return;

            // Frame rate is frames over seconds and frame time its inverse: 30 frames in 0.5 s
            // gives 60 fps and 16.7 ms.
            text = string.Format("{0:0} fps   {1:0.0} ms   worst {2:0.0} ms",
                frames / elapsed, elapsed * 1000f / frames, worst * 1000f);

            frames = 0; elapsed = 0f; worst = 0f;
        }

        /// <summary>Called from OnGUI; draws on repaint only.</summary>
        public static void Draw()
        {
            if (!PerfSettings.FpsCounter.Value || text.Length == 0) return;
            // OnGUI also runs for layout and input events; drawing only on repaint avoids doing
            // the labels more than once per frame.
            if (Event.current.type != EventType.Repaint) return;

            // The style is rebuilt only when the screen height changes, since the font size
            // follows it: at 1080 pixels, 1080 / 50 gives 21, and below 600 it stays at 12.
            if (style == null || styledFor != Screen.height)
            {
                styledFor = Screen.height;
                int size = Mathf.Max(12, Screen.height / 50);
                style = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = FontStyle.Bold,
                    wordWrap = false, alignment = TextAnchor.UpperRight };
                style.normal.textColor = Color.white;
                shadow = new GUIStyle(style);
                shadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
            }

            Rect position = new Rect(10, 6, Screen.width - 20, style.fontSize * 2);
            // The shadow copy is drawn two pixels down and right first, so the white text on top
            // stays readable on light backgrounds.
            GUI.Label(new Rect(position.x + 2, position.y + 2, position.width, position.height), text, shadow);
            GUI.Label(position, text, style);
        }
    }
}

/*
 * Declares the mod's settings as BepInEx config entries and a generic menu description built on
 * top of them. Bind creates the entries, hooks their change events and builds Menu, so it must run
 * before any entry or Menu is read; Plugin.Awake calls it first. Only changes to the four graphics
 * overrides raise Changed, which PerfRunner turns into a reapply on its next Update. The other
 * entries are read directly wherever they are used.
 */
using System;
using BepInEx.Configuration;

namespace GK2Perf
{
    /// <summary>
    /// One menu row. Get and Set exchange the index into Labels of the entry's current value.
    /// </summary>
    internal sealed class MenuOption
    {
        public string Key;
        public string Header;
        public string[] Labels;
        public Func<int> Get;
        public Action<int> Set;
    }

    internal static class PerfSettings
    {
        public static ConfigEntry<ShadowChoice> Shadows;
        public static ConfigEntry<RenderChoice> WorldResolution;
        public static ConfigEntry<SnapChoice> PixelSnapping;
        public static ConfigEntry<ShadingChoice> AmbientShading;
        public static ConfigEntry<LampChoice> Lamps;

        public static ConfigEntry<bool> FpsCounter;
        public static ConfigEntry<bool> InSettingsMenu;

        public static ConfigEntry<float> ShadowMargin;

        public static MenuOption[] Menu;

        public static event Action Changed;

        public static void Bind(ConfigFile config)
        {
            // Each Bind keys its entry by section and name in the config file and gives the
            // default used when the file has no value.
            Shadows = config.Bind("Graphics", "Shadows", ShadowChoice.Game,
                "Game: the Graphics preset's shadows (on PC: soft shadows reaching 3000 units in 4 layers, though the camera shows about 20). Fitted: the same soft shadows, reaching only as far as the camera shows, in one layer. Console: the shadows PS5 and Xbox Series use (simpler soft shadows, no lamp shadows). Hard: hard-edged shadows. Off: no shadows.");
            WorldResolution = config.Bind("Graphics", "WorldResolution", RenderChoice.Game,
                "Game: what the Graphics preset uses (Full on High to Low, Pixel art on Lowest). Full: the world at full screen resolution. Pixel art: the world at the game's pixel size (half resolution at 1080p, a quarter at 4K), scaled up. In Pixel art the camera follows the player rigidly and the water is the simpler kind, as on Lowest.");
            PixelSnapping = config.Bind("Graphics", "PixelSnapping", SnapChoice.Game,
                "Game: the camera and your character snap to whole screen pixels, so while walking the world moves in uneven pixel steps. Off: they move smoothly between pixels, so the world scrolls evenly; pixel-art edges may shimmer a little while moving. Only with the world at full resolution (Pixel art draws on the pixel grid anyway).");
            AmbientShading = config.Bind("Graphics", "AmbientShading", ShadingChoice.Game,
                "Ambient shading (HBAO, the soft darkening in corners and under objects). Game: the preset's. HalfResolution: the preset's quality, worked out at half resolution. Low: the lowest quality at half resolution. Off: none.");
            Lamps = config.Bind("Graphics", "Lamps", LampChoice.Game,
                "Lamps, torches and other point lights. Game: the preset's (real on High and Medium, faked on Low and Lowest). Real: real lights. RealNoShadows: real lights that cast no shadows. Faked: lights painted into a texture (cheaper).");
            FpsCounter = config.Bind("Display", "FpsCounter", false,
                "Show the frame rate and frame time in the top-right corner (to compare the options).");
            InSettingsMenu = config.Bind("Display", "InSettingsMenu", true,
                "Add these options to the game's Settings menu, under Graphics. Off: change them here only.");
            ShadowMargin = config.Bind("Advanced", "FittedShadowMargin", 15f,
                "With Fitted, Console or Hard shadows: how far past the farthest ground the camera shows the shadows still reach (in game units). Raise it if shadows vanish at the top of the screen.");

            // The entries whose changes raise Changed. Pixel snapping, the FPS counter, the menu
            // toggle and the shadow margin are left out.
            var graphics = new ConfigEntryBase[] { Shadows, WorldResolution, AmbientShading, Lamps };

            // Pixel snapping raises no Changed, so its change is only logged.
            PixelSnapping.SettingChanged += (sender, args) =>
                Plugin.Log.LogInfo("Pixel snapping: " + PixelSnapping.Value + ".");

            config.SettingChanged += (sender, args) =>
            {
                // The file-wide event fires for every entry in the config, so only changes to one
                // of the four graphics entries pass on to Changed.
                if (Array.IndexOf(graphics, args.ChangedSetting) < 0) return;
                Changed?.Invoke();
            };

            // Row order sets menu order. Setting Value through a row raises the config's change
            // events just as an edit of the file does.
            Menu = new MenuOption[]
            {
                Choice("Shadows", "Shadows", Shadows, "Game", "Fitted", "Console", "Hard", "Off"),
                Choice("WorldResolution", "World resolution", WorldResolution, "Game", "Full", "Pixel art"),
                Choice("PixelSnapping", "Pixel snapping", PixelSnapping, "Game", "Off"),
                Choice("AmbientShading", "Ambient shading", AmbientShading, "Game", "Half res", "Low", "Off"),
                Choice("Lamps", "Lamps", Lamps, "Game", "Real", "No shadows", "Faked"),
                new MenuOption { Key = "FpsCounter", Header = "FPS counter", Labels = new[] { "Off", "On" },
                    Get = () => FpsCounter.Value ? 1 : 0, Set = i => FpsCounter.Value = i == 1 },
            };
        }

        /// <summary>
        /// Pixel snapping is not counted, so changing it alone never triggers PerfRunner's one-time
        /// apply after the first scene load.
        /// </summary>
        public static bool AnyOverride =>
            Shadows.Value != ShadowChoice.Game || WorldResolution.Value != RenderChoice.Game
            || AmbientShading.Value != ShadingChoice.Game || Lamps.Value != LampChoice.Game;

        /// <summary>
        /// A one-line summary used in the load message and in Report's description.
        /// </summary>
        public static string Describe()
        {
            return string.Format("Shadows {0}, world resolution {1}, pixel snapping {2}, ambient shading {3}, lamps {4}.",
                Shadows.Value, WorldResolution.Value, PixelSnapping.Value, AmbientShading.Value, Lamps.Value);
        }

        /// <summary>
        /// Labels are positional: label i stands for the enum value whose integer is i. For
        /// example, Shadows' "Fitted" at index 1 sets ShadowChoice value 1, so the labels must
        /// follow the enum's order.
        /// </summary>
        static MenuOption Choice<T>(string key, string header, ConfigEntry<T> entry, params string[] labels)
            where T : struct, Enum =>
            new MenuOption
            {
                Key = key, Header = header, Labels = labels,
                Get = () => Convert.ToInt32(entry.Value),
                Set = i => entry.Value = (T)Enum.ToObject(typeof(T), i),
            };
    }
}

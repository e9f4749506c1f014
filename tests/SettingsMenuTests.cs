/*
 * Tests, run in the shared "Game" collection, drive the game's Settings window through Init and
 * Open, step its switch rows with key presses, and check the row labels, the PerfSettings values
 * and the lines the game logs. The constructor resets the game before each test, so settings
 * changed by one test do not reach the next. Rows are addressed by their index in hierarchy order,
 * for example 1 for Shadows and 6 for FPS counter.
 */
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using Xunit;

namespace GK2Perf.Tests
{
    // The options as rows of the game's Settings window.
    [Collection("Game")]
    public class SettingsMenuTests
    {
        readonly Game game;
        /// <summary>
        /// The field initializer runs before the constructor body, so window is read from
        /// GameLevel.SettingsWindow before Reset is called.
        /// </summary>
        readonly UIGameSettingsWindow window = GameLevel.SettingsWindow;

        public SettingsMenuTests(Game game)
        {
            this.game = game;
            game.Reset();
        }

        /// <summary>
        /// Passing true includes inactive rows, so the indexes hold whether or not the window is
        /// shown.
        /// </summary>
        UISwitchButton[] Switches() => window.GetComponentsInChildren<UISwitchButton>(true);

        /// <summary>
        /// Joins every label under the switch's parent row; a row labelled "Shadows" and "Game"
        /// gives "Shadows: Game".
        /// </summary>
        static string Texts(UISwitchButton button) =>
            string.Join(": ", button.transform.parent.GetComponentsInChildren<TextMeshProUGUI>(true).Select(label => label.text));

        [Fact]
        public void InitAddsSixRowsCopiedFromTheGraphicsRowOnce()
        {
            window.Init();
            // The second Init must add nothing, so the list still holds exactly eight rows.
            window.Init();
            window.Open(new LazyWidgetDataBase());
            Engine.Frame();
            Assert.Equal(new[] { "Graphics: High", "Shadows: Game", "World resolution: Game", "Pixel snapping: Game", "Ambient shading: Game",
                "Lamps: Game", "FPS counter: Off", "FPS lock: Off" }, Switches().Select(Texts));
            Assert.Equal("GK2Perf Shadows", Switches()[1].transform.parent.name);
            Assert.Null(Switches()[1].GetComponent<GamepadNavigationItem>().down);
        }

        [Fact]
        public void SteppingARowSetsItsOption()
        {
            window.Init();
            // Only the Shadows step runs inside Logged, so the single "Applied" line counted
            // belongs to that key press.
            var log = game.Logged(() => { Switches()[1].OnKeyPressed(GameKey.Right); Engine.Frame(); });
            Switches()[6].OnKeyPressed(GameKey.Right);
            Assert.Equal(1, Game.Count(log, "Applied: Shadows Fitted,"));
            Assert.True(PerfSettings.FpsCounter.Value);
        }

        [Fact]
        public void OpeningShowsValuesChangedElsewhereAndFitsTheRowsToTheScreen()
        {
            window.Init();
            PerfSettings.Lamps.Value = LampChoice.Faked;
            var log = game.Logged(() =>
            {
                // Both openings must log the shrink line, so fitting is redone on every Open;
                // 1015.2 / 1024 is about 0.9914, which the log rounds to 0.99.
                for (var i = 0; i < 2; i++)
                {
                    window.Open(new LazyWidgetDataBase());
                    Engine.Frame();
                }
            });
            Assert.Equal("Lamps: Faked", Texts(Switches()[5]));
            Assert.Equal(2, Game.Count(log, "The Settings panel (1024 of 1080 high) shrunk to 0.99 to fit the screen."));
            Assert.Equal(1015.2f / 1024f, Switches()[0].transform.parent.parent.localScale.y, 4);
        }

        [Fact]
        public void RowsTallerThanTheScreenAtTheFirstOpeningAreShrunk()
        {
            window.Init();
            // Works on a copy so the shared window keeps its rows; the copy is hidden afterwards.
            var copy = Object.Instantiate(window.gameObject, window.transform.parent, false).GetComponent<UIGameSettingsWindow>();
            var row = copy.GetComponentInChildren<UISwitchButton>(true).transform.parent;
            // The duplicated row makes the panel taller, and the expected scale is 1015.2 over
            // that larger height of 1152.
            Object.Instantiate(row.gameObject, row.parent, false);
            game.Logged(() => { copy.Open(new LazyWidgetDataBase()); Engine.Frame(); });
            copy.gameObject.SetActive(false);
            Assert.Equal(1015.2f / 1152f, row.parent.localScale.y, 4);
        }

        [Fact]
        public void WithoutAGraphicsSwitchTheFpsRowIsCopiedAndWithNeitherNone()
        {
            var copy = Object.Instantiate(window.gameObject, window.transform.parent, false).GetComponent<UIGameSettingsWindow>();
            PerfSettings.InSettingsMenu.Value = false;
            // With InSettingsMenu off, Init must log nothing at all.
            var off = game.Logged(copy.Init);
            PerfSettings.InSettingsMenu.Value = true;
            // Traverse clears private fields to force the fallbacks: first no Graphics switch,
            // then no FPS lock switch either.
            Traverse.Create(copy).Field("graphicsTierButton").SetValue(null);
            var fps = game.Logged(copy.Init);
            Traverse.Create(copy).Field("fpsLockButton").SetValue(null);
            var neither = game.Logged(copy.Init);

            Assert.Equal("", off);
            Assert.Contains("Added 6 options to the Settings window (copies of 'Rows/FPS lock', 1 controls each).", fps);
            Assert.Equal("[Warning:GK2 Performance] The Settings window has no Graphics switch to copy: the options are in the config file only.\n", neither);
        }
    }
}

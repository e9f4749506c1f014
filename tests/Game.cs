// The plug-in as the stand-in host loads it, once for all the tests: the level built, a config file that sets options,
// the plug-in added as BepInEx adds it and the scene loaded. Each test starts from the game's own options.
using System;
using System.IO;
using GK2Perf;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace GK2Perf.Tests
{
    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<Game> { }

    public sealed class Game
    {
        readonly StringWriter log = new StringWriter();

        public readonly string Startup;
        public readonly string ConfigFile;

        public Game()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            ConfigFile = Path.Combine("BepInEx", "config", "com.gk2perf.performance.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, "[Graphics]\nShadows = Fitted\nAmbientShading = HalfResolution\n\n[Display]\nFpsCounter = true\n");
            Console.SetOut(log);
            Startup = Logged(() =>
            {
                GameLevel.Build();
                new GameObject("BepInEx_Manager").AddComponent<Plugin>();
                SceneManager.LoadScene("Level");
                Engine.Frame();
            });
        }

        // What was logged while the action ran; nothing may have failed.
        public string Logged(Action action)
        {
            var start = log.GetStringBuilder().Length;
            action();
            var logged = log.ToString().Substring(start);
            Assert.DoesNotContain("[Error", logged);
            return logged;
        }

        public static int Count(string text, string part) => text.Split(part).Length - 1;

        // The game's own options on its High tier at 60 frames a second, the player standing, and a second for the report.
        public void Reset()
        {
            foreach (var option in PerfSettings.Menu)
                option.Set(0);
            PerfSettings.InSettingsMenu.Value = true;
            PerfSettings.ShadowMargin.Value = 15f;
            Application.targetFrameRate = -1;
            QualitySettings.vSyncCount = 0;
            GameSettings.Instance.graphicsTier = GraphicsTier.High;
            MainGame.PlayerController.PhysicalBody.Rb.linearVelocity = Vector3.zero;
            MainGame.PlayerController.PhysicalBody.Rb.isKinematic = false;
            PlatformFeatures.ReapplyAll();
            Engine.Frame(65);
        }
    }
}

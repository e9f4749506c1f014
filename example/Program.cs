// The start: plays BepInEx's part and the game's, and no more. The game's level is built, the plug-in loaded as BepInEx
// loads it and the scene loaded; the player walks, the Settings window opens, each menu key named on the command line
// (Shadows, WorldResolution, PixelSnapping, AmbientShading, Lamps, FpsCounter) steps its row's switch once as the
// player's key press does, and what the last frame drew on screen is printed.
using System;
using System.Linq;
using GK2Perf;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

GameLevel.Build();
// BepInEx adds each plug-in to one GameObject of its own.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
SceneManager.LoadScene("Level");

MainGame.PlayerController.PhysicalBody.Rb.linearVelocity = new Vector3(3f, 0f, 2f);
Engine.Frame(120);

var window = GameLevel.SettingsWindow;
window.Init();
window.Open(new LazyWidgetDataBase());
var switches = window.GetComponentsInChildren<UISwitchButton>(true);
foreach (var key in args)
{
    var row = switches.FirstOrDefault(button => button.transform.parent.name == "GK2Perf " + key);
    if (row == null)
    {
        Console.Error.WriteLine($"No row '{key}' in the Settings window.");
        return 1;
    }
    row.OnKeyPressed(GameKey.Right);
}
Engine.Frame(300);

Console.WriteLine("On screen:");
foreach (var button in window.GetComponentsInChildren<UISwitchButton>(false))
    Console.WriteLine("  " + string.Join(": ", button.transform.parent.GetComponentsInChildren<TextMeshProUGUI>(false).Select(label => label.text)));
foreach (var (position, text, _) in GUI.drawn)
    Console.WriteLine($"  at ({position.x}, {position.y}): {text}");
return 0;

// Does Unity's part: the scene's GameObjects, then frames until the Lua game is up, then pause, resume and quit.
// Usage: dotnet run --project example -- [Local|Server] [serverIP] [port]
using System;
using System.Threading;
using TMPro;
using UnityEngine;

var label = new GameObject("Canvas").AddComponent<TextMeshProUGUI>();
new GameObject("Dialogue");
var game = new GameObject("GameStart").AddComponent<GameStart>();
game.loadingState = label;
if (args.Length > 0) game.resType = Enum.Parse<GameStart.GameRes>(args[0], true);
if (args.Length > 1) game.serverIP = args[1];
if (args.Length > 2) game.port = int.Parse(args[2]);

string shown = null;
for (var frame = 0; frame < 3000; frame++)
{
    var done = game.IsInitialized || game.state == GameStart.State.Error;
    Host.Frame();
    if (label.text != shown) Console.WriteLine(shown = label.text);
    if (done) break;
    Thread.Sleep(10);
}
Host.Pause(true);
Host.Pause(false);
Host.Quit();

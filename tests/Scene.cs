using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Plugins.XAsset;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The scene, as the example makes it, with its own update folder.
sealed class Scene : IDisposable
{
    public readonly GameObject canvas = new GameObject("Canvas"), dialogue = new GameObject("Dialogue"), root = new GameObject("GameStart");
    public readonly TextMeshProUGUI label;
    public readonly GameStart game;
    public readonly List<string> labels = new List<string>();

    public Scene(GameStart.GameRes resType = GameStart.GameRes.Local, int port = 0)
    {
        Utility.updatePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
        label = canvas.AddComponent<TextMeshProUGUI>();
        game = root.AddComponent<GameStart>();
        game.loadingState = label;
        game.resType = resType;
        game.port = port;
    }

    public void RunUntil(Func<bool> done)
    {
        for (var i = 0; i < 2000 && !done(); i++)
        {
            Host.Frame();
            labels.Add(label.text);
            Thread.Sleep(5);
        }
        Assert.True(done());
    }

    public object Lua(string chunk) => game.luaEnv.DoString(chunk)[0];

    public void Dispose()
    {
        UnityEngine.Object.Destroy(canvas);
        UnityEngine.Object.Destroy(dialogue);
        UnityEngine.Object.Destroy(root);
    }
}

using System.IO;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void LocalStart_PreloadsRunsStartLuaAndInitsGame()
    {
        using var s = new Scene();
        s.RunUntil(() => s.game.IsInitialized);
        Assert.Equal("game init;", s.Lua("return trace"));
        Assert.Equal(1.7777778f / (1920f / 1080f), s.game.scale);
    }

    [Fact]
    public void Require_TakesPreloadedModuleElseResources()
    {
        Directory.CreateDirectory("Assets/Resources/t");
        File.WriteAllText("Assets/Resources/t/extra.lua.txt", "return 'from resources'");
        using var s = new Scene();
        s.RunUntil(() => s.game.IsInitialized);
        Assert.Equal(true, s.Lua("return require('game') == Game"));
        Assert.Equal("from resources", s.Lua("return require('t.extra')"));
    }

    [Fact]
    public void PauseAndQuit_ReachLuaGame()
    {
        using var s = new Scene();
        s.RunUntil(() => s.game.IsInitialized);
        Host.Pause(true);
        Host.Pause(false);
        Host.Quit();
        Assert.Equal("game init;game focus false;game focus true;game close;", s.Lua("return trace"));
    }

    [Fact]
    public void UIRootAndDialogue_AreTheirGameObjectsTransforms()
    {
        using var s = new Scene();
        Assert.Same(s.canvas.transform, s.game.UIRoot);
        Assert.Same(s.dialogue.transform, s.game.UIDialogue);
    }
}

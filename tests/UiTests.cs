using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class UiTests
{
    [Fact]
    public void GridWidthScale_ScalesWidthAndSpacingByGameScale()
    {
        Screen.SetResolution(1920, 1080, true);
        using var s = new Scene();
        s.RunUntil(() => s.game.IsInitialized);
        Screen.SetResolution(1080, 1920, true);
        var go = new GameObject("Grid");
        var grid = go.AddComponent<GridLayoutGroup>();
        grid.cellSize = new Vector2(100, 50);
        grid.spacing = new Vector2(10, 20);
        go.AddComponent<GridWidthScale>();
        Object.Destroy(go);
        var k = 1.7777778f / (1080f / 1920f);
        Assert.Equal((100 * k, 50f, 10 * k, 20 * k), (grid.cellSize.x, grid.cellSize.y, grid.spacing.x, grid.spacing.y));
    }

    [Fact]
    public void HintAnim_DestroysShownHintsOneSecondAfterFirstAdd()
    {
        var go = new GameObject("Hints");
        var hints = go.AddComponent<HintAnim>();
        for (var i = 0; i < 3; i++)
        {
            var child = new GameObject("hint" + i);
            child.transform.parent = go.transform;
            child.SetActive(false);
        }
        var last = go.transform.GetChild(2).gameObject;
        hints.Add();
        hints.Add();
        Host.Frame(0.5f);
        Assert.True(go.transform.GetChild(1).gameObject.activeSelf);
        Host.Frame(0.5f);
        Assert.Same(last.transform, go.transform.GetChild(0));
        Assert.Equal(1, go.transform.childCount);
        hints.Add();
        Assert.True(last.activeSelf);
        Host.Frame(1f);
        Assert.Equal(0, go.transform.childCount);
        Object.Destroy(go);
    }

    [Fact]
    public void NakamaHotfix_ListsNakamaTypes() => Assert.Contains(typeof(Nakama.Client), NakamaHotfix.LuaCallCSharp);
}

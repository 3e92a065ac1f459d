using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Plugins.XAsset;
using Xunit;

public class ServerTests
{
    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // The resource server: each answer held back a little, so downloads last a few frames.
    static HttpListener Serve(int port, Dictionary<string, string> files)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var c = await listener.GetContextAsync();
                await Task.Delay(50);
                c.Response.StatusCode = files.TryGetValue(c.Request.Url.AbsolutePath.TrimStart('/'), out var body) ? 200 : 404;
                c.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body ?? ""));
                c.Response.Close();
            }
        });
        return listener;
    }

    [Fact]
    public void Update_DownloadsChangedFilesSkipsOutsideAndStartsOnThem()
    {
        var port = FreePort();
        using var server = Serve(port, new Dictionary<string, string>
        {
            ["versions.txt"] = "Assets/Res/Lua/start.lua.txt:2\n../outside.txt:1\n",
            ["Assets/Res/Lua/start.lua.txt"] = "require('game') served = true",
            [Utility.GetPlatform()] = "platform",
        });
        using var s = new Scene(GameStart.GameRes.Server, port);
        s.RunUntil(() => s.game.IsInitialized);
        Assert.Equal("Completed:2 files has update.", s.label.text);
        Assert.Contains(s.labels, l => Regex.IsMatch(l, @"^Downloading:\d+%$"));
        Assert.Equal(true, s.Lua("return served"));
        Assert.Equal("Assets/Res/Lua/start.lua.txt:2", File.ReadAllText(Utility.updatePath + "versions.txt").Trim());
        Assert.True(File.Exists(Utility.updatePath + Utility.GetPlatform()));
        Assert.False(File.Exists(Utility.updatePath + "../outside.txt"));
    }

    [Fact]
    public void Update_NothingWhenLocalVersionsMatch()
    {
        var port = FreePort();
        using var server = Serve(port, new Dictionary<string, string> { ["versions.txt"] = "a.txt:1\n" });
        using var s = new Scene(GameStart.GameRes.Server, port);
        Directory.CreateDirectory(Utility.updatePath);
        File.WriteAllText(Utility.updatePath + "versions.txt", "a.txt:1\n");
        s.RunUntil(() => s.game.IsInitialized);
        Assert.Equal("Completed:nothing to update.", s.label.text);
    }

    [Fact]
    public void Update_ServerDownIsAnError()
    {
        using var s = new Scene(GameStart.GameRes.Server, FreePort());
        s.RunUntil(() => s.label.text?.StartsWith("Error:Connection refused") == true);
    }
}

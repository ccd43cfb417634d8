/*
 * Runs Updater against a small local HttpListener that serves fixed bodies by path. The Check test
 * covers a newer version, an equal version and an unreachable server. The Install test checks that
 * a download failing verification leaves no file behind. FreePort picks an unused port, and Serve
 * answers requests in the background until stopped.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PCGuard;
using Xunit;

[Collection("DataDir")]
public class UpdaterTests
{
    static int FreePort()
    {
        // Binding to port 0 lets the system choose a free port, which is read back and then
        // released for HttpListener to use.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>127.0.0.1 에서 경로별 응답을 주는 작은 서버</summary>
    static HttpListener Serve(int port, Dictionary<string, string> files)
    {
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        Task.Run(async () =>
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener is stopped, and that ends the loop.
                try { ctx = await http.GetContextAsync(); } catch { return; }
                if (files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body))
                {
                    byte[] b = Encoding.UTF8.GetBytes(body);
                    await ctx.Response.OutputStream.WriteAsync(b);
                }
                else ctx.Response.StatusCode = 404;
                // Closing the response sends it and frees the context for the next request.
                ctx.Response.Close();
            }
        });
        return http;
    }

    [Fact]
    public async Task Check_GivesOnlyANewerVersion()
    {
        int port = FreePort();
        using var http = Serve(port, new()
        {
            ["/new.json"] = "{\"version\":\"1.0.1\",\"notes\":\"고친 점\",\"url\":\"PCGuard-setup.exe\",\"sig\":\"AAAA\"}",
            ["/same.json"] = "{\"version\":\"" + Updater.AppVersion + "\",\"notes\":\"\",\"url\":\"PCGuard-setup.exe\",\"sig\":\"AAAA\"}",
        });
        var info = await Updater.Check(new Settings { updateUrl = $"http://127.0.0.1:{port}/new.json" });
        // Check returns info only when updateUrl is set, Sec.HasKey is true and the version is
        // greater than AppVersion. The test expects all three for 1.0.1.
        Assert.NotNull(info);
        Assert.Equal(("1.0.1", "고친 점"), (info!.version, info.notes));
        // An equal version is not greater, so Check returns null.
        Assert.Null(await Updater.Check(new Settings { updateUrl = $"http://127.0.0.1:{port}/same.json" }));
        http.Stop();
        // Nothing listens on the new port, so the request fails, the exception is caught, and
        // Check returns null.
        Assert.Null(await Updater.Check(new Settings { updateUrl = $"http://127.0.0.1:{FreePort()}/new.json" }));
    }

    [Fact]
    public async Task Install_BadSignature_SavesAndStartsNothing()
    {
        // A fresh DataDir means leftover files from other runs cannot affect the final check.
        Store.DataDir = Path.Combine(Path.GetTempPath(), "pcguard-" + Guid.NewGuid());
        int port = FreePort();
        using var http = Serve(port, new() { ["/PCGuard-setup.exe"] = "가짜 설치 파일" });
        var info = new Updater.Info { version = "1.0.1", url = "PCGuard-setup.exe", sig = Convert.ToBase64String(new byte[64]) };
        // info.url is resolved against updateUrl, so "PCGuard-setup.exe" relative to /update.json
        // becomes /PCGuard-setup.exe, which the server provides.
        Assert.False(await Updater.Install(info, new Settings { updateUrl = $"http://127.0.0.1:{port}/update.json" }));
        string dir = Path.Combine(Store.DataDir, "update");
        // Install creates the update folder only after Sec.Verify passes. The folder must be
        // absent, or empty if a previous run left it.
        Assert.True(!Directory.Exists(dir) || Directory.GetFiles(dir).Length == 0);
    }
}

/*
 * Exercises the services against real files on a temporary stick and a local HTTP server. Autorun
 * tests show which autorun.inf states are recognized and that a foreign file survives unless
 * replacement is forced. Update tests serve a feed and a download from memory and check that only
 * a verified download replaces the executable. Helper tests show a stick is found only by serial
 * and token together.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NeoLaunch.Core;
using NeoLaunch.Services;

namespace NeoLaunch.Tests;

public sealed class AutorunServiceTests
{
    [Fact]
    public void WriteThenRemove()
    {
        using var stick = new TempStick();
        var autorun = new AutorunService(stick.Context());
        Assert.Equal(AutorunState.Missing, autorun.GetState());

        autorun.Write("Büro-Stick", false);
        Assert.Equal(AutorunState.Ours, autorun.GetState());
        Assert.Contains("label=Büro-Stick", File.ReadAllLines(autorun.InfPath));
        // A context for a differently named executable reads the same file as ours but outdated.
        Assert.Equal(AutorunState.OursOutdated, new AutorunService(stick.Context("Moved.exe")).GetState());

        autorun.Remove();
        Assert.Equal(AutorunState.Missing, autorun.GetState());
    }

    [Fact]
    public void ForeignFileStaysUnlessReplaced()
    {
        using var stick = new TempStick();
        var autorun = new AutorunService(stick.Context());
        const string foreign = "[autorun]\r\nopen=setup.exe\r\n";
        File.WriteAllText(autorun.InfPath, foreign);
        Assert.Equal(AutorunState.Foreign, autorun.GetState());

        // Without the replace flag, Write leaves a foreign file byte for byte as it was.
        autorun.Write("Stick", false);
        Assert.Equal(foreign, File.ReadAllText(autorun.InfPath));

        autorun.Write("Stick", true);
        Assert.Equal(AutorunState.Ours, autorun.GetState());
    }
}

public sealed class UpdateServiceTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly string _url;

    /// <summary>Serves _files on 127.0.0.1 at a free port.</summary>
    public UpdateServiceTests()
    {
        // Port 0 lets the system pick a free port. The probe is stopped so HttpListener can
        // register that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(_url);
        _listener.Start();
        // Answers each request with the bytes stored under its path. Closing the listener in
        // Dispose makes GetContextAsync fail, which ends the loop.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                byte[] body = _files[context.Request.Url!.AbsolutePath];
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();

    private static string Feed(string version) =>
        $$"""
        { "programs": [ { "name": "NeoLaunch", "version": "{{version}}", "commit": "abcdef1",
          "files": { "exe": { "sha256": "{{new string('a', 64)}}", "url": "https://example.test/NeoLaunch.exe" } } } ] }
        """;

    [Fact]
    public async Task CheckTurnsTheServedFeedIntoAnOffer()
    {
        _files["/new.json"] = Encoding.UTF8.GetBytes(Feed("999.0"));
        _files["/old.json"] = Encoding.UTF8.GetBytes(Feed("0.0.1"));
        // 999.0 lies above and 0.0.1 below any running build, so the outcome does not depend on
        // the build.
        Assert.Equal("999.0", (await UpdateService.CheckAsync(_url + "new.json"))?.Version);
        Assert.Null(await UpdateService.CheckAsync(_url + "old.json"));
    }

    private sealed class Reports : IProgress<double>
    {
        public List<double> Values { get; } = new();
        public void Report(double value) => Values.Add(value);
    }

    private UpdateOffer Serve(byte[] exe, string sha)
    {
        _files["/NeoLaunch.exe"] = exe;
        return new UpdateOffer("2.0", "", "2.0", _url + "NeoLaunch.exe", sha, exe.Length, null);
    }

    [Fact]
    public async Task InstallReplacesTheExeAndTheNextStartRemovesTheOld()
    {
        using var stick = new TempStick();
        var ctx = stick.Context();
        File.WriteAllText(ctx.ExePath, "old");
        byte[] exe = RandomNumberGenerator.GetBytes(300_000);
        var reports = new Reports();

        // The expected hash is computed from the served bytes as lower-case hex, the form
        // UpdateCheck returns.
        await UpdateService.InstallAsync(ctx, Serve(exe, Convert.ToHexStringLower(SHA256.HashData(exe))), reports, default);

        Assert.Equal(exe, File.ReadAllBytes(ctx.ExePath));
        // Progress must end at exactly 1 and stay below 1 before that.
        Assert.Equal(1, reports.Values[^1]);
        Assert.All(reports.Values[..^1], p => Assert.True(p < 1));
        // RemoveOld is the cleanup App runs on a start with --updated. Afterwards only the new
        // executable remains in the folder.
        UpdateService.RemoveOld(ctx);
        Assert.Equal(new[] { ctx.ExePath }, Directory.GetFiles(Path.GetDirectoryName(ctx.ExePath)!));
    }

    [Fact]
    public async Task WrongHashThrowsAndLeavesTheExe()
    {
        using var stick = new TempStick();
        var ctx = stick.Context();
        File.WriteAllText(ctx.ExePath, "old");

        // A hash that does not match the served bytes must throw before anything is replaced.
        // Neither a download nor a backup may be left behind.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            UpdateService.InstallAsync(ctx, Serve(new byte[1000], new string('0', 64)), new Reports(), default));

        Assert.Equal("old", File.ReadAllText(ctx.ExePath));
        Assert.Equal(new[] { ctx.ExePath }, Directory.GetFiles(Path.GetDirectoryName(ctx.ExePath)!));
    }
}

public sealed class HelperServiceTests
{
    [Fact]
    public void FindsTheStickOnlyWhenSerialAndTokenMatch()
    {
        using var stick = new TempStick();
        var ctx = stick.Context();
        var config = new LauncherConfig();
        config.Save(ctx.ConfigPath);
        var registry = new HelperRegistry();
        registry.Upsert(new RegisteredStick { VolumeSerial = 7, Token = config.StickToken, ExeRelative = ctx.ExeRelative });

        // The registered relative path is joined to the given root. This happens only when the
        // serial matches and the config found there carries the registered token.
        Assert.Equal(ctx.ExePath, HelperService.FindLauncher(registry, stick.Root, 7));
        Assert.Null(HelperService.FindLauncher(registry, stick.Root, 8));
        // A fresh config generates a new token, so the same serial no longer matches.
        new LauncherConfig().Save(ctx.ConfigPath); // another stick's token
        Assert.Null(HelperService.FindLauncher(registry, stick.Root, 7));
    }

    [Fact]
    public void IsEnabledForReadsTheRegistryInTheLocalFolder()
    {
        using var local = new TempStick();
        // LocalApplicationData on Linux
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", local.Root);
        var registry = new HelperRegistry();
        registry.Upsert(new RegisteredStick { VolumeSerial = 7, Token = "t1" });
        Directory.CreateDirectory(Path.Combine(local.Root, "NeoLaunch"));
        File.WriteAllText(Path.Combine(local.Root, "NeoLaunch", "helper.json"), JsonSerializer.Serialize(registry));

        // Only the token is consulted here; the serial plays no part.
        Assert.True(HelperService.IsEnabledFor("t1"));
        Assert.False(HelperService.IsEnabledFor("t2"));
    }
}

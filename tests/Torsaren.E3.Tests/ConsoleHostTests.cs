/*
 * Tests the console host end to end over HTTP. Each test gets a fresh host process and a fresh E3
 * device stub, and reads a session token from /api/health before sending any command. Every
 * command goes through Post, which adds that token, so each refusal case removes or spoils a
 * header on one request. Run and Connect build command bodies that carry channel and bank.
 * Snapshot reads the device state the host mirrors, and that is how each command's effect is
 * checked.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Torsaren.DeviceStub;
using Xunit;

namespace Torsaren.E3.Tests;

/// <summary>The built ConsoleHost as a child process on a free port, beside an in-process E3 stand-in.</summary>
public sealed class ConsoleHostTests : IAsyncLifetime
{
    static readonly string Dll = Path.Combine(AppContext.BaseDirectory, "Torsaren.E3.ConsoleHost.dll");
    HttpClient http;
    StubServer device;
    Process host;
    string token;

    public async Task InitializeAsync()
    {
        device = await StubServer.StartAsync(StubOptions.Parse(new[] { "E3" }));
        // Another test's server may take the freed port before the host binds it; the host then exits and the next free port is tried.
        while (token == null)
        {
            // Binding port zero lets the system pick a free loopback port. The listener stops at
            // once so the host can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            host = Process.Start(new ProcessStartInfo("dotnet", $"\"{Dll}\" \"{Path.Combine(AppContext.BaseDirectory, "web")}\" {port}") { RedirectStandardOutput = true });
            http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            // The probe returns true once a token parses. On any failure it returns whether the
            // host has exited, so a host that lost the port ends the wait with the token still
            // null.
            await Rig.Until(() => { try { token = JsonNode.Parse(http.GetStringAsync("/api/health").Result)["token"].ToString(); return true; } catch { return host.HasExited; } });
        }
    }

    /// <summary>
    /// Kill(true) ends the whole process tree started through dotnet.
    /// </summary>
    public async Task DisposeAsync() { host.Kill(true); host.Dispose(); await device.DisposeAsync(); }

    /// <summary>
    /// Single quotes become double quotes so tests can write JSON inline. The token header is added
    /// before change runs, so change can remove it. The body is parsed for every status, so each
    /// response sent through here must carry JSON.
    /// </summary>
    async Task<(HttpStatusCode Code, JsonNode Body)> Post(string json, Action<HttpRequestMessage> change = null)
    {
        var m = new HttpRequestMessage(HttpMethod.Post, "/api/command") { Content = new StringContent(json.Replace('\'', '"'), Encoding.UTF8, "application/json") };
        m.Headers.Add("X-E3-Token", token); change?.Invoke(m);
        var r = await http.SendAsync(m);
        return (r.StatusCode, JsonNode.Parse(await r.Content.ReadAsStringAsync()));
    }

    /// <summary>Posts an action with channel and bank and returns the result's status.</summary>
    async Task<string> Run(string action, string more = "", int channel = 1, int bank = 1) =>
        (await Post($"{{'action':'{action}','channel':{channel},'bank':{bank}{more}}}")).Body["status"]?.ToString();

    async Task<JsonNode> Snapshot() => JsonNode.Parse(await http.GetStringAsync("/api/state"))["snapshot"];

    Task<string> Connect(string password = "admin", string endpoint = null) =>
        Run("connect", $",'endpoint':'{endpoint ?? device.Endpoint}','username':'admin','password':'{password}','https':false,'selfSigned':false");

    [Fact]
    public async Task ServesPageAndRefusesForeignRequests()
    {
        foreach (var file in new[] { "/e3", "/app.js", "/style.css", "/signals.json" })
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(file)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("{'action':'refresh'}", m => m.Headers.Remove("X-E3-Token"))).Code);
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("{'action':'refresh'}", m => m.Headers.Add("Origin", "http://example.invalid"))).Code);
        // The request still reaches the real port but claims host port 1, and that must be
        // refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("{'action':'refresh'}", m => m.Headers.Host = "127.0.0.1:1")).Code);
        // A body padded with 33 KiB of text is turned away as too large.
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await Post("{'action':'refresh','pad':'" + new string('x', 33 * 1024) + "'}")).Code);
    }

    [Fact]
    public async Task ConnectFailsFastOnWrongPasswordOrEndpointPath()
    {
        var watch = Stopwatch.StartNew();
        Assert.Equal("FAIL", await Connect("wrong"));
        // The wrong password must be reported within 10 s.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        Assert.Equal("FAIL", await Connect(endpoint: device.Endpoint + "/api"));
        Assert.Equal("PASS", await Connect());
    }

    [Fact]
    public async Task CommandsRoundTripThroughTheDevice()
    {
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("{'action':'refresh'}")).Code);
        Assert.Equal("PASS", await Connect());
        Assert.Equal("PASS", await Run("refresh"));
        Assert.Equal("PASS", await Run("requestMode", ",'mode':'sdi'"));
        Assert.Equal("PASS", await Run("cancel"));
        // Cancel dropped the pending sdi request, so there is nothing left to confirm.
        Assert.Equal("FAIL", await Run("confirm"));
        Assert.Equal("PASS", await Run("requestMode", ",'mode':'dual'"));
        Assert.Equal("PASS", await Run("confirm"));
        Assert.Equal("dual", (await Snapshot())["mode"].ToString());

        // Channel 2 with bank 2 shows up in the snapshot as the sdi channel's sub video settings.
        Assert.Equal("PASS", await Run("video", ",'codec':'H265','rateControl':'CBR','bitrate':'800','width':'1280','height':'720','fps':'25','gop':50", 2, 2));
        var sub = (await Snapshot())["channels"]["sdi"]["video"]["sub"];
        Assert.Equal("H265 800 1280 25", $"{sub["codec"]} {sub["bitrate"]} {sub["picWidth"]} {sub["fps"]}");

        // Row 2 maps to the zero-based streams[1] entry of that channel.
        Assert.Equal("PASS", await Run("stream", ",'page':1,'row':2,'id':'sdi-srt','start':true", 2));
        Assert.True((bool)(await Snapshot())["channels"]["sdi"]["streams"][1]["enable"]);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("{'action':'stream','channel':2,'bank':1,'page':1,'row':2,'id':'sdi-rtmp','start':false}")).Code);
        Assert.Equal("PASS", await Run("stream", ",'page':1,'row':2,'id':'sdi-srt','start':false", 2));
        Assert.False((bool)(await Snapshot())["channels"]["sdi"]["streams"][1]["enable"]);

        Assert.Equal("PASS", await Run("record", ",'start':true"));
        Assert.True((bool)(await Snapshot())["channels"]["hdmi"]["record"]["status"]);
        Assert.Equal("PASS", await Run("record", ",'start':false"));
        // A limit of 30 under time-loop reads back as limit_time 1800, that is 30 × 60.
        Assert.Equal("PASS", await Run("recordSettings", ",'format':'ts','prefix':'CAM','split':'time-loop','limit':30"));
        var settings = (await Snapshot())["recordSettings"];
        Assert.Equal("ts 1800", $"{settings["format"]} {settings["limit_time"]}");
        Assert.Equal("PASS", await Run("rename", ",'name':'E3-TEST'"));
        Assert.Equal("E3-TEST", (await Snapshot())["hostname"].ToString());

        Assert.Equal("PASS", await Run("requestReboot"));
        Assert.Equal("PASS", await Run("confirm"));
        Assert.Equal("PASS", await Run("disconnect"));
    }

    [Fact]
    public async Task SelfTestPassesAndExitsZero()
    {
        // Runs the host with only --self-test, with no web folder or port. It expects exit code
        // zero and no failed checks in the output.
        using var run = Process.Start(new ProcessStartInfo("dotnet", $"\"{Dll}\" --self-test") { RedirectStandardOutput = true });
        string output = await run.StandardOutput.ReadToEndAsync();
        await run.WaitForExitAsync();
        Assert.Equal(0, run.ExitCode);
        Assert.Contains(" passed, 0 failed", output);
    }
}

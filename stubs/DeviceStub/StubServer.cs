// Device stand-in program: the loopback HTTP(S) server and the base of every family device.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Torsaren.DeviceStub;

/// <summary>Start settings: the family, the port (0 picks a free one), TLS, credentials and family settings.</summary>
public sealed class StubOptions
{
    public string Family { get; set; } = "E3";
    public int Port { get; set; }
    public bool Https { get; set; }
    public string Username { get; set; } = "admin";
    public string Password { get; set; } = "admin";
    /// <summary>Family settings given as --name value, such as --model N6.</summary>
    public Dictionary<string, string> Settings { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string Setting(string name, string fallback) => Settings.TryGetValue(name, out var v) ? v : fallback;

    public static StubOptions Parse(string[] args)
    {
        var o = new StubOptions { Family = args[0] };
        for (int i = 1; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--")) throw new ArgumentException("Unexpected argument " + args[i]);
            string name = args[i][2..], value = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
            switch (name)
            {
                case "port": o.Port = int.Parse(value); break;
                case "https": o.Https = value == "true"; break;
                case "user": o.Username = value; break;
                case "password": o.Password = value; break;
                default: o.Settings[name] = value; break;
            }
        }
        return o;
    }
}

/// <summary>Kestrel on 127.0.0.1 handing every request to the family's StubDevice.</summary>
public sealed class StubServer : IAsyncDisposable
{
    private WebApplication _app;
    public int Port { get; private set; }
    public string Endpoint => "127.0.0.1:" + Port;

    public static async Task<StubServer> StartAsync(StubOptions options)
    {
        var device = StubDevice.Create(options);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
        builder.Logging.ClearProviders();
        X509Certificate2 certificate = options.Https ? SelfSigned() : null;
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, options.Port, l => { if (certificate != null) l.UseHttps(certificate); }));
        var app = builder.Build();
        app.UseWebSockets();
        app.Run(async context =>
        {
            // While restarting, the device drops every connection, as a rebooting unit would.
            if (device.Restarting) { context.Abort(); return; }
            await device.Handle(context);
        });
        await app.StartAsync();
        // Kestrel's bound address gives the real port, so a start with port 0 reports the free
        // port it picked.
        return new StubServer { _app = app, Port = new Uri(app.Urls.First()).Port };
    }

    /// <summary>A certificate made at start, for 127.0.0.1 and localhost, signed by itself.</summary>
    private static X509Certificate2 SelfSigned()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=Torsaren stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback); names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    /// <summary>Ends on Ctrl+C or SIGTERM.</summary>
    public Task WaitForShutdown() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}

/// <summary>One device family's API. State is guarded by Gate; handlers run on Kestrel threads.</summary>
public abstract class StubDevice
{
    protected readonly StubOptions Options;
    protected readonly object Gate = new();
    private DateTime _unavailableUntil;

    protected StubDevice(StubOptions options) { Options = options; }

    public static StubDevice Create(StubOptions options) => options.Family.ToUpperInvariant() switch
    {
        "E3" => new E3Device(options),
        "N50N60" => new N50N60Device(options),
        "N5N6" => new N5N6Device(options),
        "U4" => new U4Device(options),
        "D350" => new D350Device(options),
        "CUBER1" => new CubeR1Device(options),
        _ => throw new ArgumentException("Unknown family " + options.Family)
    };

    public abstract Task Handle(HttpContext context);

    /// <summary>True while a reboot, mode or network change keeps the API away.</summary>
    public bool Restarting { get { lock (Gate) return DateTime.UtcNow < _unavailableUntil; } }
    public void Restart(double seconds) { lock (Gate) _unavailableUntil = DateTime.UtcNow.AddSeconds(seconds); }

    protected static async Task<JsonNode> Body(HttpContext context)
    {
        using var reader = new StreamReader(context.Request.Body, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        // A body that is not valid JSON is treated like an empty one, so handlers get null and
        // answer with their own validation errors rather than a parse failure.
        try { return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); } catch { return null; }
    }

    protected static async Task Reply(HttpContext context, JsonNode body, int status = 200)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(body?.ToJsonString() ?? "");
    }

    protected static string Query(HttpContext context, string name) => context.Request.Query[name].ToString();
}

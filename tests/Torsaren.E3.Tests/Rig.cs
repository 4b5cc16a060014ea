using Torsaren.DeviceStub;
using Torsaren.E3.Crestron.Runtime;
#if !PROCESSOR
using Torsaren.E3.ConsoleHost;
using Torsaren.E3.Crestron.Core;
#endif

namespace Torsaren.E3.Tests;

/// <summary>
/// A device stand-in on a free loopback port and an E3RuntimeBridge joined as the ConsoleHost
/// joins it: E3Runtime.Initialize, then SessionRegistry.Initialize with PortableHttpTransport.
/// The processor tests link this file with PROCESSOR defined: there the bridge's constructor
/// initializes the processor E3Runtime, as a SIMPL+ program does, and the processor build's transport is used.
/// </summary>
public sealed class Rig : IAsyncDisposable
{
    public StubServer Device { get; private set; }
    public E3RuntimeBridge Bridge { get; } = new E3RuntimeBridge();
    public readonly List<(ushort Op, ushort Success, ushort Error, string Message)> Results = new();
    public volatile ushort Connection, Error;
    public volatile bool Authenticated;
    public string Adapter = "";

#if !PROCESSOR
    static Rig()
    {
        E3Runtime.Initialize();
        SessionRegistry.Initialize(new TransportFactory(() => new PortableHttpTransport()), new SystemClock());
    }
#endif

    /// <summary>Starts the family's stand-in with extra arguments such as "--model", "N6", and attaches a new session key.</summary>
    public static async Task<Rig> Start(string family, params string[] arguments)
    {
        var rig = new Rig { Device = await StubServer.StartAsync(StubOptions.Parse(new[] { family }.Concat(arguments).ToArray())) };
        rig.Bridge.ConnectionCallback = (c, a, adapter, e, m) => { rig.Connection = c; rig.Authenticated = a != 0; rig.Adapter = adapter; rig.Error = e; };
        rig.Bridge.OperationCallback = (o, s, e, m) => { lock (rig.Results) rig.Results.Add((o, s, e, m)); };
        rig.Bridge.Attach("test-" + Guid.NewGuid().ToString("N"));
        return rig;
    }

    /// <summary>Configures for the stand-in and connects, then waits for the given phase (3 = Online).</summary>
    public async Task Connect(string adapter, string password = "admin", bool https = false, bool selfSigned = false, ushort phase = 3)
    {
        Bridge.Configure(Device.Endpoint, "admin", password, "en", (ushort)(https ? 1 : 0), (ushort)(selfSigned ? 1 : 0), adapter);
        Bridge.Connect();
        await Until(() => Connection == phase);
    }

    /// <summary>Runs a bridge call and returns the next OperationCallback it causes.</summary>
    public async Task<(ushort Op, ushort Success, ushort Error, string Message)> Run(Action call, int timeoutMs = 30000)
    {
        int before;
        lock (Results) before = Results.Count;
        call();
        await Until(() => { lock (Results) return Results.Count > before; }, timeoutMs);
        lock (Results) return Results[before];
    }

    /// <summary>Runs a bridge call and asserts that it succeeded.</summary>
    public async Task Ok(Action call) { var r = await Run(call); Xunit.Assert.True(r.Success == 1, r.Op + ": " + r.Message); }

    /// <summary>Runs a bridge call and asserts that it failed with the error.</summary>
    public async Task Refused(Action call, ushort error) { var r = await Run(call); Xunit.Assert.True((r.Success, r.Error) == (0, error), r.Op + ": " + r.Error + " " + r.Message); }

    public static async Task Until(Func<bool> condition, int timeoutMs = 20000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met in time.");
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        Bridge.Dispose();
        await Device.DisposeAsync();
    }
}

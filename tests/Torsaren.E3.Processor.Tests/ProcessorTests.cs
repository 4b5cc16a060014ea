/*
 * Runs the processor build against device stubs started in the same process. One test drives a
 * full session on an E3 stub through the test rig. The others call the HTTP transport directly
 * over HTTP and HTTPS and through its failure paths. The Send helper turns the transport's
 * callback into an awaitable task, so every check awaits a result with a time limit.
 */
using System.Net;
using System.Net.Sockets;
using Torsaren.DeviceStub;
using Torsaren.E3.Crestron.Core;
using Torsaren.E3.Crestron.Runtime;
using Torsaren.E3.Tests;
using Xunit;

namespace Torsaren.E3.Processor.Tests;

public class ProcessorTests
{
    [Fact]
    public async Task E3SessionRunsOnTheProcessorBuild()
    {
        await using var rig = await Rig.Start("E3");
        await rig.Connect("E3");
        await Rig.Until(() => rig.Bridge.E3Text("info.version.product") == "E3");
        await rig.Ok(() => rig.Bridge.E3Rename("E3-HALL"));
        Assert.Equal("E3-HALL", rig.Bridge.E3Text("hostname"));
        rig.Bridge.E3Select(1, 1);
        await rig.Ok(() => rig.Bridge.E3ApplyVideo("H265", "VBR", "6000", "1920", "1080", "30", 60));
    }

    [Fact]
    public async Task TransportCarriesRequestsOverHttpAndHttps()
    {
        // The same login-then-read sequence runs once over HTTP and once over HTTPS, each against
        // its own stub, with the transport's last argument set to true.
        foreach (bool tls in new[] { false, true })
        {
            await using var device = await StubServer.StartAsync(StubOptions.Parse(tls ? new[] { "E3", "--https" } : new[] { "E3" }));
            using var transport = Transport(device.Endpoint, tls, true);
            var login = await Send(transport, new ApiRequest { Method = "POST", Path = "/api/systemctrl/users/login", ContentType = "application/json", Body = "{\"username\":\"admin\",\"password\":\"admin\"}" });
            var read = new ApiRequest { Method = "GET", Path = "api/systemctrl/system/getHostname" };
            // The token from the login reply goes out as the bare Authorization value, with no
            // scheme prefix.
            read.Headers["Authorization"] = JsonValue.Parse(login.Body).Get("data").Get("token").AsString("");
            var hostname = await Send(transport, read);
            Assert.True(hostname.Success);
            Assert.Equal("E3-STUDIO", JsonValue.Parse(hostname.Body).Get("data").Get("hostname").AsString(""));
            if (tls)
            {
                // With the last argument false, the same HTTPS read must fail, so the success
                // above depends on that argument.
                using var verifying = Transport(device.Endpoint, true, false);
                Assert.False((await Send(verifying, read)).Success);
            }
        }
    }

    [Fact]
    public async Task FailuresEndThroughTheCallback()
    {
        // Binding port 0 and stopping at once leaves a free loopback port with nothing listening,
        // so the connection is refused; the 5 second limit fails the test if the callback never
        // comes.
        var nothing = new TcpListener(IPAddress.Loopback, 0);
        nothing.Start();
        string free = nothing.LocalEndpoint.ToString();
        nothing.Stop();
        using var refused = Transport(free, false, false);
        var response = await Send(refused, new ApiRequest { Path = "/" }).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(0, response.StatusCode);
        Assert.False(string.IsNullOrEmpty(response.ErrorMessage));

        // Accepts connections and never answers.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            string endpoint = silent.LocalEndpoint.ToString();
            using var waiting = Transport(endpoint, false, false);
            var timedOut = Send(waiting, new ApiRequest { Path = "/" });
            using var aborted = Transport(endpoint, false, false);
            var abortedResponse = Send(aborted, new ApiRequest { Path = "/" });
            // This is not a using declaration because it is disposed by hand while its request is
            // still pending.
            var disposed = Transport(endpoint, false, false);
            var disposedResponse = Send(disposed, new ApiRequest { Path = "/" });
            // The delay lets all three requests get under way before two of them are cut off.
            await Task.Delay(500);
            aborted.Abort();
            disposed.Dispose();
            // Abort and Dispose must each end the pending request through the callback as a
            // failure that is not flagged as a timeout.
            foreach (var ended in await Task.WhenAll(abortedResponse, disposedResponse).WaitAsync(TimeSpan.FromSeconds(3)))
                Assert.True(!ended.Success && !ended.TimedOut);
            // The untouched request can only end by the transport's own timeout, which must arrive
            // within 15 seconds.
            var late = await timedOut.WaitAsync(TimeSpan.FromSeconds(15));
            Assert.True(late.TimedOut);
            Assert.Contains("timeout", late.ErrorMessage, StringComparison.OrdinalIgnoreCase);
        }
        finally { silent.Stop(); }
    }

    private static CrestronHttpTransport Transport(string endpoint, bool https, bool selfSigned)
    {
        var transport = new CrestronHttpTransport();
        transport.Configure(endpoint, https, selfSigned);
        return transport;
    }

    private static Task<TransportResponse> Send(ITransport transport, ApiRequest request)
    {
        // Continuations run asynchronously, so the awaiting test never runs inline on the
        // transport's callback thread; TrySetResult ignores any second callback.
        var done = new TaskCompletionSource<TransportResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        transport.Send(request, r => done.TrySetResult(r));
        return done.Task;
    }
}

// Device stand-in: one program that answers the HTTP API of every Torsaren device family (E3,
// N50N60, N5N6, U4, D350, CubeR1) on a loopback port, with state that writes change and reads
// return. It replaces the real hardware, which is not available here.
// Usage: Torsaren.DeviceStub <family> [--port 8080] [--https] [--user admin] [--password admin] [--name value ...]
namespace Torsaren.DeviceStub;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("Usage: Torsaren.DeviceStub <E3|N50N60|N5N6|U4|D350|CubeR1> [--port N] [--https] [--user U] [--password P] [--name value]"); return 2; }
        var options = StubOptions.Parse(args);
        if (options.Port == 0) options.Port = 8080;
        await using var server = await StubServer.StartAsync(options);
        Console.WriteLine($"{options.Family} stand-in listening on {(options.Https ? "https" : "http")}://{server.Endpoint} (user {options.Username})");
        await server.WaitForShutdown();
        return 0;
    }
}

namespace Torsaren.DeviceStub;

public sealed class U4Device : StubDevice
{
    public U4Device(StubOptions options) : base(options) { }
    public override Task Handle(HttpContext context) { context.Response.StatusCode = 404; return Task.CompletedTask; }
}

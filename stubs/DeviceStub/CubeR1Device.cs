namespace Torsaren.DeviceStub;

public sealed class CubeR1Device : StubDevice
{
    public CubeR1Device(StubOptions options) : base(options) { }
    public override Task Handle(HttpContext context) { context.Response.StatusCode = 404; return Task.CompletedTask; }
}

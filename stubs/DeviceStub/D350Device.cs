namespace Torsaren.DeviceStub;

public sealed class D350Device : StubDevice
{
    public D350Device(StubOptions options) : base(options) { }
    public override Task Handle(HttpContext context) { context.Response.StatusCode = 404; return Task.CompletedTask; }
}

namespace Torsaren.DeviceStub;

public sealed class N5N6Device : StubDevice
{
    public N5N6Device(StubOptions options) : base(options) { }
    public override Task Handle(HttpContext context) { context.Response.StatusCode = 404; return Task.CompletedTask; }
}

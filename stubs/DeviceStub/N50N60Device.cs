namespace Torsaren.DeviceStub;

public sealed class N50N60Device : StubDevice
{
    public N50N60Device(StubOptions options) : base(options) { }
    public override Task Handle(HttpContext context) { context.Response.StatusCode = 404; return Task.CompletedTask; }
}

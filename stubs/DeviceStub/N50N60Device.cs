using System.Text.Json.Nodes;

namespace Torsaren.DeviceStub;

/// <summary>
/// The N50/N60 API: the probe answer, login, the token on every other request. The encoder side
/// is routed here, the decoder and generic side in N50N60Device.Generic.cs.
/// </summary>
public sealed partial class N50N60Device : StubDevice
{
    private readonly string _token = Guid.NewGuid().ToString("N");
    /// <summary>"encode" or "decode": read by the work-mode path here, written by SetWorkMode on the generic side.</summary>
    private string _mode = "encode";

    public N50N60Device(StubOptions options) : base(options) { }

    private static JsonObject Ok(JsonNode data) => new() { ["result"] = "ok", ["data"] = data };

    public override async Task Handle(HttpContext context)
    {
        string path = context.Request.Path.Value ?? "";
        JsonNode body = context.Request.Method == "POST" ? await Body(context) : null;
        if (path == "/api/systemctrl/users/auth_info_get") { await Reply(context, Ok(new JsonObject { ["auth"] = true })); return; }
        if (path == "/api/systemctrl/users/login")
        {
            bool valid = body?["username"]?.ToString() == Options.Username && body?["password"]?.ToString() == Options.Password;
            await Reply(context, valid ? Ok(new JsonObject { ["token"] = _token, ["access_expires_in"] = 1800 })
                : new JsonObject { ["result"] = "loginFailed", ["msg"] = "Wrong username or password." });
            return;
        }
        if (context.Request.Headers.Authorization.ToString() != _token) { await Reply(context, new JsonObject { ["result"] = "Unauthorized" }, 401); return; }
        JsonNode data;
        lock (Gate) data = RouteEncoder(context, path, body) ?? RouteGeneric(context, path, body);
        if (data == null) await Reply(context, new JsonObject { ["result"] = "notFound" }, 404);
        else await Reply(context, Ok(data));
    }

    /// <summary>Answers an encoder-side path, or null when it is not one.</summary>
    private JsonNode RouteEncoder(HttpContext context, string path, JsonNode body) => null;
}

using System.Text.Json.Nodes;

namespace Torsaren.DeviceStub;

public sealed partial class N50N60Device
{
    /// <summary>Answers a decoder-side or generic path, or null when it is not one.</summary>
    private JsonNode RouteGeneric(HttpContext context, string path, JsonNode body) => null;
}

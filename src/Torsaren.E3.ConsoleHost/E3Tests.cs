/*
 * Runs a fixed table of named checks against the E3 adapter's static helpers, its request building
 * and write verification, the bridge's public snapshot, and session endpoint validation, all
 * without a device. Small helpers keep the table short: J lets test JSON be written with single
 * quotes, Build builds an E3 request with a fixed token, and Endpoint returns the error code a
 * fresh session's Configure reports. Run evaluates every entry in order, prints PASS or FAIL with
 * its name, then a tally, and turns the result into an exit code.
 */
using Torsaren.E3.Crestron.Core;
using Torsaren.E3.Crestron.Runtime;

namespace Torsaren.E3.ConsoleHost;

/// <summary>The E3 rules that need no device, run by --self-test.</summary>
public static class E3Tests
{
    /// <summary>
    /// Every apostrophe becomes a double quote, so "{'a':1}" parses as {"a":1}; test text therefore
    /// cannot contain an apostrophe inside a string.
    /// </summary>
    static JsonValue J(string text) => JsonValue.Parse(text.Replace('\'', '"'));
    /// <summary>
    /// Any exception of any type counts, so a check written with Throws cannot tell a validation
    /// error from some other failure.
    /// </summary>
    static bool Throws(Action call) { try { call(); return false; } catch { return true; } }
    /// <summary>
    /// Each call uses a new adapter and the token "t", which is the value the login check later
    /// expects in the Authorization header.
    /// </summary>
    static ApiRequest Build(DeviceOperation op, string args) => new E3Adapter().Build(op, J(args), new AuthContext { Token = "t" });
    /// <summary>
    /// The adapter family is forced to E3 so only the endpoint text decides the result, and the
    /// session is disposed when the method returns.
    /// </summary>
    static CanonicalError Endpoint(string endpoint)
    {
        using var session = new DeviceSession(new PortableHttpTransport(), new SystemClock());
        return session.Configure(new SessionConfiguration { Endpoint = endpoint, Username = "admin", Password = "admin", Language = "en", AdapterOverride = AdapterFamily.E3 });
    }

    /// <summary>
    /// Each entry joins several cases with &amp;&amp;, so the first failing case fails the whole
    /// entry and the cases after it are not evaluated.
    /// </summary>
    static readonly (string Name, Func<bool> Check)[] Checks =
    {
        ("Channel takes hdmi, sdi, pip, uvc only", () => E3Adapter.Channel(J("{'channel':'pip'}")) == "pip" && Throws(() => E3Adapter.Channel(J("{'channel':'HDMI'}"))) && Throws(() => E3Adapter.Channel(J("{}")))),
        ("Bank defaults to main and takes main or sub", () => E3Adapter.Bank(J("{}")) == "main" && E3Adapter.Bank(J("{'bank':'sub'}")) == "sub" && Throws(() => E3Adapter.Bank(J("{'bank':'both'}")))),
        ("Number refuses fractions, text and out of range", () => E3Adapter.Number(J("{'n':5}"), "n", 1, 10) == 5 && Throws(() => E3Adapter.Number(J("{'n':5.5}"), "n", 1, 10)) && Throws(() => E3Adapter.Number(J("{'n':'5'}"), "n", 1, 10)) && Throws(() => E3Adapter.Number(J("{'n':11}"), "n", 1, 10))),
        ("Boolean needs a JSON boolean", () => E3Adapter.Boolean(J("{'b':true}"), "b") && Throws(() => E3Adapter.Boolean(J("{'b':'true'}"), "b"))),
        ("Video read path names the bank, or both", () => Build(DeviceOperation.E3GetVideo, "{'channel':'sdi'}").Path == "/api/codec/sdi/venc/settings?venc_type=both" && Build(DeviceOperation.E3GetVideo, "{'channel':'sdi','bank':'sub'}").Path.EndsWith("venc_type=sub")),
        ("Rename escapes the name and limits it to 1-63 UTF-8 bytes", () => Build(DeviceOperation.SetHostname, "{'name':'E3 A'}").Path == "/api/systemctrl/system/setHostname?name=E3%20A" && Throws(() => Build(DeviceOperation.SetHostname, "{'name':''}")) && Throws(() => Build(DeviceOperation.SetHostname, "{'name':'" + new string('é', 32) + "'}"))),
        ("Stream enable posts id and enable; needs an id", () => { var r = Build(DeviceOperation.EnableStream, "{'channel':'hdmi','id':'a','enable':true}"); return r.Method == "POST" && r.Path == "/api/streamer/hdmi/stream/enable" && r.Body == "{\"id\":\"a\",\"enable\":true}" && Throws(() => Build(DeviceOperation.EnableStream, "{'channel':'hdmi','enable':true}")); }),
        ("Writes need a prepared body", () => Throws(() => Build(DeviceOperation.E3SetVideo, "{'channel':'hdmi','bank':'main'}")) && Throws(() => Build(DeviceOperation.SetRecordConfig, "{}"))),
        ("Login carries no token; other requests do", () => !new E3Adapter().Build(DeviceOperation.Authenticate, J("{'username':'a','password':'b'}"), new AuthContext { Token = "t" }).Headers.ContainsKey("Authorization") && Build(DeviceOperation.GetHostname, "{}").Headers["Authorization"] == "t"),
        ("Wanted sets the requested channels and clears the rest", () => E3Adapter.Wanted("dual").ToString() == "{\"hdmi\":true,\"sdi\":true,\"pip\":false,\"uvc\":false}" && E3Adapter.Wanted("uvc").Get("uvc").BooleanValue && Throws(() => E3Adapter.Wanted("HDMI"))),
        ("Mode reads dual, single, OFF and Unknown", () => E3Adapter.Mode(J("{'hdmi':true,'sdi':true}")) == "dual" && E3Adapter.Mode(J("{'pip':true}")) == "pip" && E3Adapter.Mode(J("{'hdmi':false}")) == "OFF" && E3Adapter.Mode(J("{'hdmi':true,'pip':true}")) == "Unknown"),
        ("Equal checks expected keys only; numbers match text, booleans do not", () => E3Adapter.Equal(J("{'a':12,'b':{'c':'x'}}"), J("{'a':'12','b':{'c':'x','d':1},'e':2}")) && !E3Adapter.Equal(J("{'a':true}"), J("{'a':'true'}")) && !E3Adapter.Equal(J("{'a':1}"), J("{'a':2}")) && !E3Adapter.Equal(J("{'a':{}}"), J("{'a':5}"))),
        ("Verify video reads the bank or the whole reply", () => E3Adapter.Verify(DeviceOperation.E3SetVideo, J("{'bank':'sub','prepared':{'bitrate':64}}"), J("{'main':{'bitrate':1},'sub':{'bitrate':64}}")) && E3Adapter.Verify(DeviceOperation.E3SetVideo, J("{'bank':'main','prepared':{'bitrate':64}}"), J("{'codec':'H264','bitrate':64}")) && !E3Adapter.Verify(DeviceOperation.E3SetVideo, J("{'bank':'main','prepared':{'bitrate':64}}"), J("{'main':{'bitrate':1}}"))),
        ("Verify stream, record, hostname and mode", () => E3Adapter.Verify(DeviceOperation.EnableStream, J("{'id':'a','enable':true}"), J("[{'id':'a','enable':true}]")) && !E3Adapter.Verify(DeviceOperation.EnableStream, J("{'id':'b','enable':false}"), J("[{'id':'a','enable':false}]"))
            && E3Adapter.Verify(DeviceOperation.StartRecord, J("{}"), J("{'status':true}")) && !E3Adapter.Verify(DeviceOperation.StopRecord, J("{}"), J("{'status':true}")) && E3Adapter.Verify(DeviceOperation.SetHostname, J("{'name':'x'}"), J("{'hostname':'x'}"))
            && E3Adapter.Verify(DeviceOperation.E3SetMode, J("{'mode':'sdi'}"), J("{'hdmi':false,'sdi':true,'pip':false,'uvc':false}")) && !E3Adapter.Verify(DeviceOperation.E3SetMode, J("{'mode':'sdi'}"), J("{'hdmi':true,'sdi':true,'pip':false,'uvc':false}")) && !E3Adapter.Verify(DeviceOperation.Reboot, J("{}"), J("{}"))),
        ("StorageReady needs a chosen, mounted disk with free space", () => E3Adapter.StorageReady(J("{'sd':[],'usb':[{'choose':true,'status':'mounted','free':5}]}")) && !E3Adapter.StorageReady(J("{'usb':[{'choose':false,'status':'mounted','free':5}]}")) && !E3Adapter.StorageReady(J("{'usb':[{'choose':true,'status':'mounted','free':0}]}")) && !E3Adapter.StorageReady(J("{'usb':[{'choose':true,'status':'unmounted','free':5}]}"))),
        ("Public snapshot keeps listed stream and disk fields and redacts", () =>
        {
            // The input holds a token, a stream whose name carries user and password in a URL plus
            // url and key fields, and a disk with a serial number.
            var s = E3RuntimeBridge.E3PublicSnapshot(J("{'token':'t','channels':{'hdmi':{'streams':[{'id':'a','name':'rtmp://u:p@h/app','url':'rtmp://h','key':'k'}]}},'disks':{'usb':[{'name':'U','free':1,'serialNumber':'S'}]}}"));
            var stream = s.Get("channels").Get("hdmi").Get("streams").ArrayValue[0];
            // Expected: the token masked as "****", the stream cut to seven fields with no url,
            // only the credentials in the name masked, and the disk reduced to name, choose,
            // status and free, with absent fields written as null.
            return s.Get("token").StringValue == "****" && stream.ObjectValue.Count == 7 && stream.Get("url").Kind == JsonKind.Missing && stream.Get("name").StringValue == "rtmp://****@h/app"
                && s.Get("disks").Get("usb").ArrayValue[0].ToString() == "{\"name\":\"U\",\"choose\":null,\"status\":null,\"free\":1}";
        }),
        ("Session takes an E3 endpoint of scheme, host and port only", () => Endpoint("127.0.0.1:8080") == CanonicalError.None && Endpoint("https://127.0.0.1") == CanonicalError.None
            && new[] { "127.0.0.1/api", "user@127.0.0.1", "ftp://127.0.0.1", "http://127.0.0.1?a=1", "" }.All(e => Endpoint(e) == CanonicalError.InvalidParameter)),
    };

    /// <summary>
    /// Returns 0 when every check passed and 1 otherwise, so the result can be used as a process
    /// exit code.
    /// </summary>
    public static int Run()
    {
        int passed = 0;
        foreach (var (name, check) in Checks)
        {
            // An exception thrown outside a check's own Throws calls is reported as FAIL instead
            // of stopping the remaining checks.
            bool ok; try { ok = check(); } catch { ok = false; }
            Console.WriteLine((ok ? "PASS " : "FAIL ") + name);
            if (ok) passed++;
        }
        Console.WriteLine($"{passed} passed, {Checks.Length - passed} failed");
        return passed == Checks.Length ? 0 : 1;
    }
}

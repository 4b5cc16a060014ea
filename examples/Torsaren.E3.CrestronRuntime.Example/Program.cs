// Host example for the processor build: does what a SIMPL+ program does with E3RuntimeBridge.
// It prints every callback as "Name: v1 | v2 ...", attaches, configures, connects, then runs one
// bridge call per line of standard input ("E3Select 2 1", "GetFeedback RealtimeStatus"; the last
// argument takes the rest of the line) and prints what it returns; "wait N" pauses N seconds.
// Usage: <endpoint> <username> <password> [adapter: Auto, E3, N50N60, N5N6, U4, D350, CubeR1]
// An https:// endpoint is used over TLS with the device's self-signed certificate accepted.
using System.Globalization;
using System.Linq.Expressions;
using Torsaren.E3.Crestron.Runtime;

if (args.Length < 3) { Console.Error.WriteLine("Usage: <endpoint> <username> <password> [adapter]"); return 2; }
var bridge = new E3RuntimeBridge();
// A line is printed when it differs from the last one of that callback and slot, as every state
// change republishes every callback.
var last = new Dictionary<string, string>();
Action<string, int, object[]> print = (name, slots, values) =>
{
    string key = name + " " + string.Join(" ", values.Take(slots)), line = name + ": " + string.Join(" | ", values);
    lock (last) { if (last.GetValueOrDefault(key) == line) return; last[key] = line; Console.WriteLine(line); }
};
string[] slotNames = { "index", "slot", "channel", "kind" };
foreach (var property in typeof(E3RuntimeBridge).GetProperties().Where(p => typeof(Delegate).IsAssignableFrom(p.PropertyType)))
{
    var parameters = property.PropertyType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
    var values = Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))));
    var slots = Expression.Constant(parameters.TakeWhile(p => slotNames.Contains(p.Name)).Count());
    property.SetValue(bridge, Expression.Lambda(property.PropertyType, Expression.Invoke(Expression.Constant(print), Expression.Constant(property.Name), slots, values), parameters).Compile());
}
ushort tls = (ushort)(args[0].StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
bridge.Attach("example-" + Environment.ProcessId);
bridge.Configure(args[0], args[1], args[2], "en", tls, tls, args.Length > 3 ? args[3] : "Auto");
bridge.Connect();
for (string line; (line = Console.ReadLine()) != null;)
{
    // The text after the last separating space is kept, even when it is empty.
    string[] words = line.TrimStart().Split(' ', 2);
    if (words[0].Length == 0) continue;
    if (words[0] == "wait") { Thread.Sleep((int)(double.Parse(words[1], CultureInfo.InvariantCulture) * 1000)); continue; }
    var method = typeof(E3RuntimeBridge).GetMethods().FirstOrDefault(m => m.Name == words[0] && m.DeclaringType == typeof(E3RuntimeBridge));
    if (method == null) { Console.WriteLine(words[0] + ": no such bridge call"); continue; }
    var types = method.GetParameters().Select(p => p.ParameterType).ToArray();
    string[] given = types.Length == 0 ? Array.Empty<string>() : (words.Length > 1 ? words[1] : "").Split(' ', types.Length);
    try
    {
        if (given.Length != types.Length) throw new ArgumentException(types.Length + " arguments expected");
        object result = method.Invoke(bridge, types.Select((t, i) => Convert.ChangeType(given[i], t, CultureInfo.InvariantCulture)).ToArray());
        if (method.ReturnType != typeof(void)) Console.WriteLine(words[0] + " = " + result);
    }
    catch (Exception e) { Console.WriteLine(words[0] + " failed: " + (e.InnerException ?? e).Message); }
}
bridge.Dispose();
return 0;

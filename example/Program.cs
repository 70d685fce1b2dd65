/*
 * Does the control system's part: links SOLNOTECHomey to a hub, prints what it reports, and acts as
 * the user with lines "DEVICE-ID MEMBER [VALUE...]" on standard input. MEMBER is a field or
 * property to set, or a method or callback to call, and may be a path such as
 * Capabilities.securitySystem.onSetArmingMode. An empty line or the end of input disposes it.
 * Usage: dotnet run --project example -- HOST:PORT TOKEN
 */
using System;
using System.Linq;
using System.Reflection;
using SOLNOTEC.Devices;
using SOLNOTEC.License;

if (args.Length < 2) { Console.WriteLine("usage: example HOST:PORT TOKEN"); return 2; }

var homey = new SOLNOTECHomey();
homey.onAdd = (d) => Console.WriteLine("add " + d);
homey.onUpdate = (d) => Console.WriteLine("update " + d);
homey.onEnd = () => Console.WriteLine("end");
homey.onError = (m) => Console.WriteLine("error " + m);
homey.onException = (w, e) => Console.WriteLine("exception " + w + ": " + e.Message);
homey.onInvalidIP = () => Console.WriteLine("invalid IP");
homey.onInvalidToken = () => Console.WriteLine("invalid token");

var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECHomey).Assembly, "Homey", false);
debug.onChanged = (on) => homey.setConsole(on ? debug.Log : null);
debug.Start();

Console.WriteLine("link " + homey.Link(args[0], args[1], true) + " " + homey);

string line;
while (!string.IsNullOrWhiteSpace(line = Console.ReadLine()))
{
    try
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        IHomeyDevice device;
        homey.Devices.TryGetValue(words[0], out device);
        if (device == null || words.Length < 2) { Console.WriteLine("no device " + words[0]); continue; }
        object target = device.Device;
        string[] path = words[1].Split('.');
        foreach (string name in path.Take(path.Length - 1)) target = get(target, name);
        string last = path.Last();
        string[] values = words.Skip(2).ToArray();
        MethodInfo method = target.GetType().GetMethods().FirstOrDefault(m => m.Name == last && m.GetParameters().Length >= values.Length);
        if (method == null && get(target, last) is Delegate callback) { target = callback; method = callback.GetType().GetMethod("Invoke"); }
        if (method != null) method.Invoke(target, method.GetParameters().Select((p, i) => i < values.Length ? convert(values[i], p.ParameterType) : null).ToArray());
        else set(target, last, values.FirstOrDefault());
        Console.WriteLine("did " + line.Trim());
    }
    catch (Exception ex) { Console.WriteLine("failed " + line.Trim() + ": " + (ex.InnerException ?? ex).Message); }
}

homey.Dispose();
debug.Dispose();
return 0;

static object get(object target, string name)
{
    Type type = target.GetType();
    return type.GetField(name)?.GetValue(target) ?? type.GetProperty(name)?.GetValue(target);
}

static void set(object target, string name, string value)
{
    FieldInfo field = target.GetType().GetField(name);
    if (field != null) field.SetValue(target, convert(value, field.FieldType));
    else target.GetType().GetProperty(name).SetValue(target, convert(value, target.GetType().GetProperty(name).PropertyType));
}

static object convert(string value, Type type)
{
    return type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
}

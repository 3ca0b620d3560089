// The phone stand-in (the host) for DrariTro: the console a person uses to start and drive the app.
// Run: dotnet run --project stubs/Device [-- options]
// Settings (option, else environment variable, else default):
//   --data <folder>        DEVICE_DATA     the phone's storage (Preferences, SecureStorage, app data, cache); default ./device-data
//   --gps <lat,lon>|none   DEVICE_GPS      the GPS position, or none for location off; default -36.85,174.76
//   --camera <file.jpg>    DEVICE_CAMERA   the picture the camera takes; default: a JPEG the phone generates
//   --network on|off       DEVICE_NETWORK  network state; default on
// Commands (one a line): tap <text> [#N], doubletap <text> [#N], type|fill <placeholder or label> <text>,
//   draw, answer <button or text>, back, network on|off, gps <lat,lon>|none, camera <file.jpg>|generated,
//   screen, help, quit
using DeviceStandIn;

string? Setting(string option, string env)
{
    var i = Array.IndexOf(args, option);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : Environment.GetEnvironmentVariable(env);
}

var echo = Console.IsInputRedirected;
var phone = Phone.Start(new PhoneOptions
{
    DataFolder = Setting("--data", "DEVICE_DATA") ?? "device-data",
    Gps = Setting("--gps", "DEVICE_GPS") ?? "-36.85,174.76",
    CameraPicture = Setting("--camera", "DEVICE_CAMERA"),
    Network = (Setting("--network", "DEVICE_NETWORK") ?? "on") != "off",
    Output = Console.WriteLine,
});
Console.WriteLine($"Phone started; data folder {phone.DataFolder}. Type help for the commands.");
await phone.Settle();
while (Console.ReadLine() is { } line)
{
    if (echo) Console.WriteLine("> " + line);
    if (line.Trim() == "quit") break;
    try { Console.WriteLine(await phone.Command(line)); }
    catch (Exception e) { Console.WriteLine("!! " + e.Message.Split('\n')[0]); }
}
phone.Stop();

namespace System.Runtime.CompilerServices
{
    /// <summary>Lets the PhotoFile type the camera makes at run time override an internal member of Essentials.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    sealed class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute { public string AssemblyName { get; } = assemblyName; }
}

// The phone stand-in (the host) for DrariTro: the console's commands, each run on the phone's
// UI thread, and the wait until the screen settles after one.
using System.Text.RegularExpressions;

namespace DeviceStandIn;

public sealed partial class Phone
{
    public const string Help = """
        tap <text> [#N]         tap a button, toolbar item, list row, tappable label/image, or the label beside a switch
        doubletap <text> [#N]   double-tap a label or image
        type <field> <text>     type into the entry named by its placeholder or label, then Enter (empty text clears)
        fill <field> <text>     the same without Enter
        draw                    draw a stroke on the signature pad
        answer <button|text>    answer the open alert, prompt or action sheet
        back                    the back button
        network on|off   gps <lat,lon>|none   camera <file.jpg>|generated
        screen   help   quit
        On screen: "=== < Title ===" (< : back goes back), (button), [field: text], [on]/[off] switch, <image> (tap),
        "  - " list row, "--- popup ---", "--- Alert ..." waiting for answer; ">> " messages (toasts, dialer, maps...).
        """;

    /// <summary>Runs one console command line; returns what to print, if anything.</summary>
    public async Task<string?> Command(string line)
    {
        line = line.Trim();
        var verb = line.Split(' ', 2)[0].ToLowerInvariant();
        var rest = line.Length > verb.Length ? line[(verb.Length + 1)..].Trim() : "";
        string? said = null;
        switch (verb)
        {
            case "": return null;
            case "tap" or "doubletap":
                var m = Regex.Match(rest, @"^(.*?)\s+#(\d+)$");
                var (text, n) = m.Success ? (m.Groups[1].Value, int.Parse(m.Groups[2].Value)) : (rest, 1);
                await (verb == "tap" ? Tap(text, n) : DoubleTap(text, n));
                break;
            case "type" or "fill":
                var names = await OnUi(() => Render().Fields.SelectMany(f => f.Names).ToList());
                var name = names.Where(x => rest.StartsWith(x, StringComparison.OrdinalIgnoreCase) && (rest.Length == x.Length || rest[x.Length] == ' '))
                    .OrderByDescending(x => x.Length).FirstOrDefault() ?? throw new InvalidOperationException($"No field on the screen begins \"{rest}\".");
                await Type(name, rest[name.Length..].Trim(), verb == "type");
                break;
            case "draw": await Draw(); break;
            case "answer": await Answer(rest); break;
            case "back": await Back(); break;
            case "network": Network = rest != "off"; said = "Network " + (Network ? "on" : "off"); break;
            case "gps": Gps = rest; said = "GPS " + Gps; break;
            case "camera":
                CameraPicture = rest is "" or "generated" ? null : File.Exists(rest) ? Path.GetFullPath(rest) : throw new FileNotFoundException("No such picture: " + rest);
                said = "Camera picture: " + (CameraPicture ?? "generated");
                break;
            case "screen": await Settle(); return await OnUi(() => { Print(Render().Text); return (string?)null; });
            case "help": return Help;
            default: return $"Unknown command \"{verb}\". Commands:\n{Help}";
        }
        await Settle();
        return said;
    }

    /// <summary>Waits until the screen stays the same for 300 ms (3 s at most), then prints it if it changed.</summary>
    public async Task Settle()
    {
        var last = Screen();
        var since = DateTime.UtcNow;
        for (var end = since.AddSeconds(3); DateTime.UtcNow < end && DateTime.UtcNow - since < TimeSpan.FromMilliseconds(300);)
        {
            await Task.Delay(50);
            var now = Screen();
            if (now != last) (last, since) = (now, DateTime.UtcNow);
        }
        await OnUi(() => { if (Render().Text is var t && t != printed) Print(t); });
    }
}

// The phone stand-in (the host) for DrariTro: starts the app as MAUI's platform host does (UI
// thread, dispatcher, Essentials, window with handlers, Appearing), and is the phone tests and the
// console drive: the settings (network, GPS, camera picture), the dialogs (alerts, prompts, action
// sheets), toasts and snackbars, and what was dialed, mapped or opened in the settings UI.
using System.Reflection;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace DeviceStandIn;

/// <summary>How a phone starts. Defaults: a fresh temporary data folder, GPS at Auckland,
/// a generated camera picture, network on, no output.</summary>
public sealed class PhoneOptions
{
    public string? DataFolder { get; set; }
    public string Gps { get; set; } = "-36.85,174.76";
    public string? CameraPicture { get; set; }
    public bool Network { get; set; } = true;
    /// <summary>Receives each printed screen and each message (toast, alert, dialer, error...).</summary>
    public Action<string>? Output { get; set; }
}

public sealed partial class Phone : IDisposable
{
    static Phone? current;
    readonly UiLoop loop = new();
    readonly UiDispatcher dispatcher = UiDispatcher.Current;
    readonly PhoneOptions options;
    readonly List<Dialog> dialogs = new();
    readonly List<string> messages = new();
    int consumed;
    MauiApp? mauiApp;
    MauiContext? context;
    Window? window;
    Page? shown;
    string? printed, lastTick;
    bool stopped;
    internal readonly NetState Net = new();
    internal readonly Gps Geo = new();
    internal readonly List<string> Dialed = new(), MapsOpened = new();
    internal int SettingsOpened;

    sealed record Dialog(string Text, string[] Buttons, Func<string, bool> Answer, Action Cancel);

    Phone(PhoneOptions o)
    {
        options = o;
        DataFolder = Path.GetFullPath(o.DataFolder ?? Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N")[..8]));
        Directory.CreateDirectory(DataFolder);
        Net.On = o.Network;
        Geo.Position = DeviceStandIn.Gps.Parse(o.Gps);
        CameraPicture = o.CameraPicture;
        loop.Error = e => Say($"Error: {e.GetType().Name}: {e.Message}");
    }

    /// <summary>Starts the app on a new phone (stopping the phone started before, if any).</summary>
    public static Phone Start(PhoneOptions? options = null)
    {
        current?.Stop();
        var phone = current = new Phone(options ?? new PhoneOptions());
        phone.loop.Run(() => { phone.Boot(); return Task.CompletedTask; }).GetAwaiter().GetResult();
        return phone;
    }

    public string DataFolder { get; }
    public bool Network { get => Net.On; set => OnUiNow(() => Net.On = value); }
    /// <summary>"lat,lon", or "none" for location off.</summary>
    public string Gps
    {
        get => Geo.Position is { } p ? FormattableString.Invariant($"{p.Latitude},{p.Longitude}") : "none";
        set { var p = DeviceStandIn.Gps.Parse(value); OnUiNow(() => Geo.Position = p); }
    }
    /// <summary>The JPEG the camera takes; null: a generated one.</summary>
    public string? CameraPicture { get; set; }
    public IReadOnlyList<string> DialedNumbers { get { lock (Dialed) return Dialed.ToList(); } }
    public IReadOnlyList<string> MapOpenings { get { lock (MapsOpened) return MapsOpened.ToList(); } }
    public int SettingsUiOpenings => SettingsOpened;
    /// <summary>Every message so far: toasts, snackbars, alerts, prompts, dialer, maps, errors.</summary>
    public IReadOnlyList<string> Messages { get { lock (messages) return messages.ToList(); } }

    void Boot()
    {
        dispatcher.Loop = loop;
        DispatcherProvider.SetCurrent(dispatcher);
        Essentials.Install(this, loop);
        DependencyService.Register<Microsoft.Maui.Controls.Internals.IFontNamedSizeService, FontSizes>();
        Toast.Showing += OnToast;
        Snackbar.Showing += OnSnackbar;
        mauiApp = DrariTro.MauiProgram.CreateMauiApp();
        context = new MauiContext(new HostServices(mauiApp.Services, new()
        {
            ["Microsoft.Maui.Controls.DisplayAlert"] = (Func<Page, AlertArguments, Task<bool>>)Alert,
            ["Microsoft.Maui.Controls.DisplayPrompt"] = (Func<Page, PromptArguments, Task<string>>)Prompt,
            ["Microsoft.Maui.Controls.DisplayActionSheet"] = (Func<Page, ActionSheetArguments, Task<string>>)ActionSheet,
        }));
        var app = mauiApp.Services.GetRequiredService<IApplication>();
        if (app is Element e) e.Handler = new StandInHandler(context);
        window = (Window)app.CreateWindow(null);
        window.Handler = new StandInHandler(context);
        if (window.Page is { } root) root.Handler ??= new StandInHandler(context);
        if (window.Page is Shell shell) shell.Navigated += (_, _) => ShowPage();
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        ShowPage();
        var timer = dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(100);
        timer.Tick += (_, _) => Tick();
        timer.Start();
    }

    /// <summary>Sends Disappearing/Appearing when the shown page changes, as the platform does.</summary>
    void ShowPage()
    {
        if (window?.Page is { } root) root.Handler ??= new StandInHandler(context!);
        if ((window?.Page as Shell)?.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
            content.GetOrCreateContent(); // the platform makes the shown ShellContent's page
        var page = ShownPage();
        if (page == shown) return;
        shown?.SendDisappearing();
        shown = page;
        if (page == null) return;
        page.Handler ??= new StandInHandler(context!);
        page.SendAppearing();
    }

    Page? ShownPage()
    {
        static Page? Inner(Page? p) => p switch
        {
            Shell s => s.CurrentPage,
            NavigationPage n => Inner(n.CurrentPage),
            _ => p,
        };
        if (window == null) return null;
        var modal = window.Navigation.ModalStack;
        return window.Page is not Shell && modal.Count > 0 ? Inner(modal[^1]) : Inner(window.Page);
    }

    void Tick()
    {
        ShowPage();
        var text = Render().Text;
        if (text != printed && text == lastTick) Print(text);
        lastTick = text;
    }

    void Print(string text) { printed = text; options.Output?.Invoke("\n" + text); }

    internal void Say(string message)
    {
        lock (messages) messages.Add(message);
        options.Output?.Invoke(">> " + message);
    }

    void OnToast(Toast t) => Say($"Toast: {t.Text} ({t.Duration})");

    void OnSnackbar(Snackbar s) => Say($"Snackbar: {s.Text}{(s.Action != null ? $" [{s.ActionButtonText}]" : "")} (background {s.VisualOptions.BackgroundColor?.ToArgbHex()}, " +
        $"text {s.VisualOptions.TextColor?.ToArgbHex()}, {s.Duration.TotalSeconds:0.#} s)");

    Task<T> Open<T>(string text, IEnumerable<string?> buttons, Func<string, TaskCompletionSource<T>, bool> answer, T cancelled)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var shownButtons = buttons.Where(b => !string.IsNullOrEmpty(b)).Select(b => b!).ToArray();
        var d = new Dialog(text, shownButtons, a => answer(a, done), () => done.TrySetResult(cancelled));
        lock (dialogs) dialogs.Add(d);
        Say(d.Text + " " + string.Concat(d.Buttons.Select(b => $"[{b}]")));
        return done.Task;
    }

    static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    Task<bool> Alert(Page page, AlertArguments a) =>
        Open($"Alert \"{a.Title}\": {a.Message}", [a.Accept, a.Cancel], (s, r) =>
            Same(s, a.Accept) ? r.TrySetResult(true) : Same(s, a.Cancel) && r.TrySetResult(false), false);

    Task<string> Prompt(Page page, PromptArguments a) =>
        Open<string>($"Prompt \"{a.Title}\": {a.Message} (placeholder \"{a.Placeholder}\")", [a.Accept, a.Cancel], (s, r) =>
            r.TrySetResult(Same(s, a.Cancel) ? null! : Same(s, a.Accept) ? a.InitialValue : s), null!);

    Task<string> ActionSheet(Page page, ActionSheetArguments a) =>
        Open($"Action sheet \"{a.Title}\":", [.. a.Buttons, a.Destruction, a.Cancel], (s, r) =>
            a.Buttons.Append(a.Destruction).Append(a.Cancel).FirstOrDefault(b => b != null && Same(b, s)) is { } b && r.TrySetResult(b), a.Cancel);

    /// <summary>The screen as text, as it is now.</summary>
    public string Screen() => loop.OnThread ? Render().Text
        : OnUi(() => Render().Text).WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();

    /// <summary>Taps the Nth (1-based) button, toolbar item, list row, tappable label or image, or
    /// the label beside a switch, whose text is the given text (else contains it).</summary>
    public Task Tap(string text, int n = 1) => OnUi(() => Find(text, n, false)());
    public Task DoubleTap(string text, int n = 1) => OnUi(() => Find(text, n, true)());

    /// <summary>Types text into the entry (or date picker) named by its placeholder or label, then
    /// presses Enter (an entry's Completed) unless enter is false.</summary>
    public Task Type(string field, string text, bool enter = true) => OnUi(() =>
    {
        var f = Render().Fields.FirstOrDefault(f => f.Names.Any(x => Same(x, field)))
            ?? throw new InvalidOperationException($"No field \"{field}\" on the screen.\n{Render().Text}");
        f.Set(text);
        if (enter) f.Enter?.Invoke();
    });

    /// <summary>Draws a stroke on the visible signature pad.</summary>
    public Task Draw() => OnUi(() =>
    {
        var pad = Render().Pad ?? throw new InvalidOperationException("No signature pad on the screen.");
        var k = pad.Lines.Count * 7;
        var line = new DrawingLine();
        foreach (var (x, y) in new (float, float)[] { (10.5f, 40), (30, 10.25f), (50, 45), (70, 15), (90, 40) }) line.Points.Add(new(x + k, y));
        pad.Lines.Add(line);
    });

    /// <summary>Answers the oldest open alert, prompt or action sheet: a button's text, or the typed text.</summary>
    public Task Answer(string answer) => OnUi(() =>
    {
        Dialog d;
        lock (dialogs) d = dialogs.FirstOrDefault() ?? throw new InvalidOperationException("No alert or prompt is open.");
        if (!d.Answer(answer)) throw new InvalidOperationException($"\"{answer}\" is none of {string.Join(", ", d.Buttons)}.");
        lock (dialogs) dialogs.Remove(d);
    });

    /// <summary>The back button: cancels the open alert or prompt, else closes the top popup, else pops the navigation.</summary>
    public Task Back() => OnUi(() =>
    {
        lock (dialogs) if (dialogs.Count > 0) { dialogs[0].Cancel(); dialogs.RemoveAt(0); return; }
        if (Popup.Open.Count > 0) { Popup.Open[^1].Close(); return; }
        var nav = window!.Page is Shell ? window.Page.Navigation : window.Navigation;
        if (nav.ModalStack.Count > 0) { _ = nav.PopModalAsync(); return; }
        if (window.Page?.SendBackButtonPressed() != true) Say("Back: nothing to go back to (the app would close)");
    });

    /// <summary>Waits until the screen, or a message not yet waited for, contains the text.</summary>
    public async Task<string> WaitFor(string text, TimeSpan? timeout = null)
    {
        var end = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(10));
        while (true)
        {
            var screen = Screen();
            if (screen.Contains(text, StringComparison.OrdinalIgnoreCase)) return screen;
            lock (messages)
                for (int i = consumed; i < messages.Count; i++)
                    if (messages[i].Contains(text, StringComparison.OrdinalIgnoreCase)) { consumed = i + 1; return messages[i]; }
            if (DateTime.UtcNow > end)
                throw new TimeoutException($"\"{text}\" did not show within {(timeout ?? TimeSpan.FromSeconds(10)).TotalSeconds} s. Screen:\n{screen}" +
                    $"\nMessages:\n{string.Join("\n", Messages.Skip(consumed))}");
            await Task.Delay(50);
        }
    }

    void OnUiNow(Action a) { if (loop.OnThread || stopped) a(); else OnUi(a).GetAwaiter().GetResult(); }
    Task OnUi(Action a) => OnUi(() => { a(); return true; });
    Task<T> OnUi<T>(Func<T> f) => stopped ? throw new ObjectDisposedException("Phone", "The phone is stopped.") : loop.Run(() => Task.FromResult(f()));

    public void Stop()
    {
        if (stopped) return;
        stopped = true;
        try
        {
            loop.Run(() =>
            {
                Toast.Showing -= OnToast;
                Snackbar.Showing -= OnSnackbar;
                foreach (var p in Popup.Open.ToList()) p.Close();
                lock (dialogs) { foreach (var d in dialogs) d.Cancel(); dialogs.Clear(); }
                dispatcher.StopTimers();
                Geo.StopListeningForeground();
                if (window != null)
                    try { ((IWindow)window).Deactivated(); ((IWindow)window).Stopped(); ((IWindow)window).Destroying(); } catch { }
                try { mauiApp?.Dispose(); } catch { }
                Application.Current = null;
                typeof(Routing).GetMethod("Clear", BindingFlags.Static | BindingFlags.NonPublic)?.Invoke(null, null);
                return Task.CompletedTask;
            }).Wait(TimeSpan.FromSeconds(5));
        }
        catch { }
        loop.Stop();
        if (current == this) current = null;
    }

    public void Dispose() => Stop();
}

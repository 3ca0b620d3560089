// The phone stand-in (the host) for DrariTro: the phone's UI thread (a SynchronizationContext
// message loop), its dispatcher and timers, the platform handler every shown element gets, and
// the services the handlers carry (the app's own, plus the alert, prompt and action-sheet dialogs),
// and the named font sizes the platform gives.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace DeviceStandIn;

/// <summary>The UI thread: runs posted work one item at a time, in order.</summary>
sealed class UiLoop : SynchronizationContext
{
    readonly BlockingCollection<(SendOrPostCallback Work, object? State)> queue = new();
    public readonly Thread Thread;
    public Action<Exception>? Error;

    public UiLoop()
    {
        Thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (work, state) in queue.GetConsumingEnumerable())
                try { work(state); } catch (Exception e) { Error?.Invoke(e); }
        }) { IsBackground = true, Name = "UI thread" };
        Thread.Start();
    }

    public bool OnThread => Thread.CurrentThread == Thread;

    public override void Post(SendOrPostCallback d, object? state)
    {
        try { queue.Add((d, state)); } catch (InvalidOperationException) { } // stopped: dropped
    }

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (OnThread) d(state);
        else Run(() => { d(state); return Task.CompletedTask; }).GetAwaiter().GetResult();
    }

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs f on the UI thread; the task ends when f's task does.</summary>
    public Task<T> Run<T>(Func<Task<T>> f)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(async _ => { try { done.SetResult(await f()); } catch (Exception e) { done.SetException(e); } }, null);
        return done.Task;
    }

    public Task Run(Func<Task> f) => Run(async () => { await f(); return true; });

    public void Stop() => queue.CompleteAdding();
}

/// <summary>IDispatcher and IDispatcherProvider: every thread gets the UI thread's dispatcher. One for
/// the process, posting to the loop of the phone started last (so elements kept in statics across
/// phones still reach a running UI thread).</summary>
sealed class UiDispatcher : IDispatcher, IDispatcherProvider
{
    public static readonly UiDispatcher Current = new();
    readonly List<UiTimer> timers = new();
    UiLoop loop = null!;
    public UiLoop Loop { set { loop = value; StopTimers(); } }
    public bool IsDispatchRequired => !loop.OnThread;
    public bool Dispatch(Action action) { loop.Post(_ => action(), null); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        var t = (UiTimer)CreateTimer();
        t.Interval = delay; t.IsRepeating = false;
        t.Tick += (_, _) => action();
        t.Start();
        return true;
    }
    public IDispatcherTimer CreateTimer() { var t = new UiTimer(this); lock (timers) timers.Add(t); return t; }
    public IDispatcher? GetForCurrentThread() => this;
    public void StopTimers() { lock (timers) { foreach (var t in timers) t.Stop(); timers.Clear(); } }
}

/// <summary>IDispatcherTimer whose Tick runs on the UI thread.</summary>
sealed class UiTimer(IDispatcher ui) : IDispatcherTimer
{
    Timer? timer;
    public TimeSpan Interval { get; set; } = TimeSpan.FromMilliseconds(100);
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning => timer != null;
    public event EventHandler? Tick;
    public void Start()
    {
        Stop();
        var ms = Math.Max(1, (long)Interval.TotalMilliseconds);
        timer = new Timer(_ => ui.Dispatch(() =>
        {
            if (timer == null) return;
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }), null, ms, IsRepeating ? ms : Timeout.Infinite);
    }
    public void Stop() { timer?.Dispose(); timer = null; }
}

/// <summary>The platform handler stand-in: it only carries the MauiContext (that is what makes
/// DisplayAlert and friends reach the phone's dialogs).</summary>
sealed class StandInHandler(IMauiContext context) : IViewHandler
{
    public IMauiContext? MauiContext { get; private set; } = context;
    public IElement? VirtualView { get; private set; }
    IView? IViewHandler.VirtualView => VirtualView as IView;
    public object? PlatformView => this;
    public object? ContainerView => null;
    public bool HasContainer { get; set; }
    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }
    public void Invoke(string command, object? args = null) { }
    public void DisconnectHandler() => VirtualView = null;
    public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
    public void PlatformArrange(Rect frame) { }
}

/// <summary>The services the handlers carry: the app's, plus the phone's dialogs under the keys
/// Microsoft.Maui.Controls looks for.</summary>
sealed class HostServices(IServiceProvider app, Dictionary<string, object> keyed) : IKeyedServiceProvider
{
    public object? GetService(Type serviceType) => app.GetService(serviceType);
    public object? GetKeyedService(Type serviceType, object? serviceKey) =>
        serviceKey is string k && keyed.TryGetValue(k, out var s) && serviceType.IsInstanceOfType(s) ? s
        : (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);
    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} keyed {serviceKey}");
}

/// <summary>Named font sizes (FontSize="Medium"), as a phone gives them.</summary>
sealed class FontSizes : Microsoft.Maui.Controls.Internals.IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22,
        NamedSize.Caption => 12, NamedSize.Subtitle => 16, NamedSize.Title => 24, _ => 14,
    };
}

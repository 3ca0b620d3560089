using DrariTro.Service;
using DrariTro.View;

namespace DrariTro;

public partial class App : Application
{
	/// <summary>The app's services, for the pages that the Shell or the code creates without them.</summary>
	public static IServiceProvider Services { get; private set; }

	public static AppShell AppShell { get; private set; }

	public static ScannerPage ScannerPage { get; } = new();

	public App(IServiceProvider services)
	{
		InitializeComponent();
		Services = services;
		// The phone keeps GPS tracking running in the background while the setting is on.
		services.GetRequiredService<GPSServiceManager>().CheckAndEnableGPSSetting();
	}

	protected override Window CreateWindow(IActivationState activationState) => new(AppShell = new AppShell());
}

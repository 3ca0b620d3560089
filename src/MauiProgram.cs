/*
 * Builds the app's host. The log is configured first, then each service, view model and page is
 * registered, so that App and the pages can get them from the container.
 */
using DrariTro.Helpers;
using DrariTro.Service;
using DrariTro.Services;
using DrariTro.SQL;
using DrariTro.View;
using DrariTro.ViewModel;

namespace DrariTro;

public static class MauiProgram
{
	/// <summary>The phone's MAUI host starts the app here.</summary>
	public static MauiApp CreateMauiApp()
	{
		// Runs before the builder, so the file target is already set when any service first logs.
		LoggingService.Configure();

		var builder = MauiApp.CreateBuilder();
		builder.UseMauiApp<App>();

		builder.Services.AddHttpClient();
		builder.Services.AddSingleton<DBStorageService>();
		builder.Services.AddSingleton<ISecureStorageService, SecureStorageService>();
		builder.Services.AddSingleton<ISettingsService, SettingsService>();
		builder.Services.AddSingleton<TokenService>();
		builder.Services.AddSingleton<RouteService>();
		// The same RouteService singleton is also handed out as IDataSyncService, so both names
		// share one instance and its state.
		builder.Services.AddSingleton<IDataSyncService>(services => services.GetRequiredService<RouteService>());
		builder.Services.AddSingleton<GPSServiceManager>();
		builder.Services.AddSingleton<VersionChecker>();

		builder.Services.AddSingleton<DriverRoutesViewModel>();
		// Transient: each request for these view models and pages gets a new instance, while
		// DriverRoutesViewModel above is one shared instance.
		builder.Services.AddTransient<OrderDetailsViewModel>();
		builder.Services.AddTransient<SettingsViewModel>();

		builder.Services.AddTransient<MainPage>();
		builder.Services.AddTransient<LoginPage>();
		builder.Services.AddTransient<AboutPage>();
		builder.Services.AddTransient<DriverRoutes>();
		builder.Services.AddTransient<SettingsPage>();

		return builder.Build();
	}
}

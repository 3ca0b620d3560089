/*
 * Builds the app's Shell: it loads its XAML, binds a new ShellViewModel and registers eight page
 * types as named routes for Shell navigation.
 */
using DrariTro.View;
using DrariTro.ViewModel;

namespace DrariTro;

public partial class AppShell : Shell
{
    private readonly ShellViewModel _vm;
    public AppShell()
    {
        InitializeComponent();
        BindingContext = _vm = new ShellViewModel();
        
        // Route names come from nameof, so navigation strings such as "SettingsPage" must match
        // each page's class name exactly.
        Routing.RegisterRoute(nameof(SettingsPage), typeof(SettingsPage));
        Routing.RegisterRoute(nameof(DriverRoutes), typeof(DriverRoutes));
        Routing.RegisterRoute(nameof(LoginPage), typeof(LoginPage));
        Routing.RegisterRoute(nameof(MainPage), typeof(MainPage));
        Routing.RegisterRoute(nameof(OrderDetails), typeof(OrderDetails));
        Routing.RegisterRoute(nameof(AboutPage), typeof(AboutPage));
        Routing.RegisterRoute(nameof(CreditModalPopup), typeof(CreditModalPopup));
        Routing.RegisterRoute(nameof(CameraView), typeof(CameraView));
    }
}

namespace DrariTro.View;

/// <summary>The root page: from here the driver signs in, or opens the settings or the about page.</summary>
public class MainPage : ContentPage
{
	public MainPage()
	{
		Title = "DrariTro";
		Content = new VerticalStackLayout
		{
			Padding = 30,
			Spacing = 20,
			Children =
			{
				new Label { Text = "Delivery Driver", Style = (Style)Application.Current.Resources["LargeLabel"], HorizontalOptions = LayoutOptions.Center },
				Go("Login", nameof(LoginPage)),
				Go("Settings", nameof(SettingsPage)),
				Go("About", nameof(AboutPage)),
			}
		};
	}

	static Button Go(string text, string route) =>
		new() { Text = text, Command = new Command(async () => await Shell.Current.GoToAsync(route)) };
}

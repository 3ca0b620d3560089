/*
 * Shows the app's name in the LargeLabel style and its version, both read from the platform's app
 * info.
 */
namespace DrariTro.View;

public class AboutPage : ContentPage
{
	public AboutPage()
	{
		Title = "About";
		Content = new VerticalStackLayout
		{
			Padding = 30,
			Spacing = 10,
			Children =
			{
				new Label { Text = AppInfo.Current.Name, Style = (Style)Application.Current.Resources["LargeLabel"] },
				new Label { Text = $"Version {AppInfo.Current.VersionString}" },
			}
		};
	}
}

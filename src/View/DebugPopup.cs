using CommunityToolkit.Maui.Views;

namespace DrariTro.View;

/// <summary>Shows the stored orders as JSON (Settings, Show Database Debug Window).</summary>
public class DebugPopup : Popup
{
	public DebugPopup(string json)
	{
		var close = new Button { Text = "Close" };
		close.Clicked += (s, e) => Close();
		Content = new VerticalStackLayout
		{
			Padding = 10,
			BackgroundColor = Colors.White,
			Children = { new ScrollView { HeightRequest = 500, Content = new Label { Text = json, FontSize = 10 } }, close }
		};
	}
}

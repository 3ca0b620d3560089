/*
 * Builds, in code, the card that the driver routes page shows for each order: an outer grid holds
 * a shadowed border, and inside it a five-row, two-column grid shows the customer, date, address,
 * custom text and subtitle next to a column of phone and navigation icons. Order values bind to
 * the card's own binding context. Commands and the show-delivered flag bind through
 * ViewModelBinding to the nearest ancestor whose context is a DriverRoutesViewModel.
 * DeliveredTrigger turns delivered orders green, and they collapse while the view model's flag is
 * false. GetResource looks up styles and colours in the page's resources first, then in the
 * application's.
 */
using DrariTro.ViewModel;
using CommunityToolkit.Maui.Behaviors;
using Microsoft.Maui.Controls.Internals;

namespace DrariTro.View;

/// <summary>
/// A page related to the driver routes view, shows the route's outstanding deliveries and, optionally, the delivered ones.
/// </summary>
public partial class DriverRoutes : ContentPage
{
    /// <summary>
    /// Builds the card shown for each order of the route.
    /// </summary>
    private Grid CreateOrderCard()
    {
        var card = new Grid
        {
            Padding = new Thickness(10, 8)
        };

        // Each card gets its own name scope, so the "CustomLabel" and "SubtitleLabel" names
        // registered below belong to that card and not to the other cards this method builds.
        var nameScope = new NameScope();
        NameScope.SetNameScope(card, nameScope);

        // Both conditions must hold for the card to hide. For example, Delivered true with
        // ShowDeliveredOrdersBool false hides the card and drops its requested height to 0. If the
        // flag is true, the card stays visible and shows the green delivered styling.
        var hideDeliveredTrigger = new MultiTrigger(typeof(Grid))
        {
            Conditions =
            {
                new BindingCondition { Binding = new Binding("Delivered"), Value = true },
                new BindingCondition { Binding = ViewModelBinding("ShowDeliveredOrdersBool"), Value = false }
            },
            Setters =
            {
                new Setter { Property = VisualElement.IsVisibleProperty, Value = false },
                new Setter { Property = VisualElement.HeightRequestProperty, Value = 0d }
            }
        };
        card.Triggers.Add(hideDeliveredTrigger);

        var border = new Border
        {
            Padding = 0,
            Style = (Style)GetResource("CardView"),
            Shadow = new Shadow
            {
                Brush = Brush.Black,
                Opacity = 0.8f,
                Radius = 10,
                Offset = new Point(1, 3)
            }
        };

        // The single-tap and double-tap recognizers sit on the same border. Each passes the whole
        // order (binding path ".") as its command parameter.
        var cardTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
        cardTap.SetBinding(TapGestureRecognizer.CommandProperty, ViewModelBinding("OrderCardTappedCommand"));
        cardTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
        border.GestureRecognizers.Add(cardTap);

        var cardDoubleTap = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
        cardDoubleTap.SetBinding(TapGestureRecognizer.CommandProperty, ViewModelBinding("OrderCardDoubleTappedCommand"));
        cardDoubleTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
        border.GestureRecognizers.Add(cardDoubleTap);

        // Column 0 takes the remaining width for text, and column 1 is fixed at 45 units for the
        // action icons. The star row 2 (address) absorbs any spare height, while the other rows
        // size to their content.
        var content = new Grid
        {
            Padding = 0,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(45))
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            }
        };
        content.Triggers.Add(DeliveredTrigger(typeof(Grid)));

        var customerLabel = new Label
        {
            Padding = new Thickness(5, 2),
            BackgroundColor = (Color)GetResource("Primary"),
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
            Style = (Style)GetResource("LargeLabel"),
            TextColor = (Color)GetResource("White")
        };
        // The customer name spans both columns of row 0, so it runs across the top, above the
        // action column that starts at row 1.
        Grid.SetRow(customerLabel, 0);
        Grid.SetColumn(customerLabel, 0);
        Grid.SetColumnSpan(customerLabel, 2);
        customerLabel.SetBinding(Label.TextProperty, new Binding("CustomerName"));
        // This extends the shared green-background trigger with a text setter. While Delivered is
        // true, the plain binding is replaced by a formatted one, so "Smith" shows as "(Delivered)
        // Smith".
        var customerDeliveredTrigger = DeliveredTrigger(typeof(Label));
        customerDeliveredTrigger.Setters.Add(new Setter
        {
            Property = Label.TextProperty,
            Value = new Binding("CustomerName", stringFormat: "(Delivered) {0}")
        });
        customerLabel.Triggers.Add(customerDeliveredTrigger);
        content.Children.Add(customerLabel);

        var dateLabel = new Label
        {
            Margin = 0,
            Padding = new Thickness(5, 0, 0, 0),
            FontSize = Device.GetNamedSize(NamedSize.Caption, typeof(Label)),
            LineBreakMode = LineBreakMode.WordWrap,
            Style = (Style)GetResource("MediumLabel"),
            TextColor = (Color)GetResource("White")
        };
        Grid.SetRow(dateLabel, 1);
        Grid.SetColumnSpan(dateLabel, 2);
        // The format gives a two-digit day, an abbreviated month name and a four-digit year.
        dateLabel.SetBinding(Label.TextProperty, new Binding("DeliveryDate", stringFormat: "{0:dd MMM yyyy}"));
        content.Children.Add(dateLabel);

        var addressLabel = new Label
        {
            Padding = new Thickness(5, 0, 0, 0),
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.WordWrap,
            Style = (Style)GetResource("MediumLabel"),
            TextColor = (Color)GetResource("White")
        };
        Grid.SetRow(addressLabel, 2);
        Grid.SetColumnSpan(addressLabel, 2);
        addressLabel.SetBinding(Label.TextProperty, new Binding("ConcatenatedAddress"));
        content.Children.Add(addressLabel);

        var customLabel = new Label
        {
            StyleId = "CustomLabel",
            Padding = 5,
            HorizontalOptions = LayoutOptions.Start,
            LineBreakMode = LineBreakMode.WordWrap,
            MaximumHeightRequest = 500,
            Style = (Style)GetResource("MediumLabel"),
            TextColor = (Color)GetResource("White")
        };
        ((INameScope)nameScope).RegisterName("CustomLabel", customLabel);
        // Only the row is set, so the label takes column 0 with no span, beside the action column.
        Grid.SetRow(customLabel, 3);
        customLabel.SetBinding(Label.TextProperty, new Binding("ConcatenatedCustomString"));
        content.Children.Add(customLabel);

        var subtitleLabel = new Label
        {
            StyleId = "SubtitleLabel",
            Padding = 5,
            BackgroundColor = (Color)GetResource("Gray700"),
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Fill,
            LineBreakMode = LineBreakMode.WordWrap,
            MaxLines = 5,
            MaximumHeightRequest = 500,
            Style = (Style)GetResource("MediumLabel"),
            TextColor = (Color)GetResource("White")
        };
        ((INameScope)nameScope).RegisterName("SubtitleLabel", subtitleLabel);
        Grid.SetRow(subtitleLabel, 4);
        // The subtitle shows only while the order's HasSubtitle is true. When it is shown and the
        // order is delivered, its grey background turns green.
        subtitleLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasSubtitle"));
        subtitleLabel.SetBinding(Label.TextProperty, new Binding("Subtitle"));
        subtitleLabel.Triggers.Add(DeliveredTrigger(typeof(Label)));
        content.Children.Add(subtitleLabel);

        var actions = new VerticalStackLayout
        {
            Padding = 8,
            BackgroundColor = (Color)GetResource("Primary")
        };
        // The actions occupy column 1 from row 1 through row 4. They are added to the grid after
        // the labels, so they draw above any label sharing those cells.
        Grid.SetRow(actions, 1);
        Grid.SetRowSpan(actions, 4);
        Grid.SetColumn(actions, 1);

        var phoneImage = new Image
        {
            Margin = 0,
            HeightRequest = 26,
            WidthRequest = 26,
            HorizontalOptions = LayoutOptions.Start,
            Source = ImageSource.FromFile("phone.svg"),
            Behaviors = { new IconTintColorBehavior { TintColor = Colors.LightGreen } }
        };
        // Tapping the phone icon runs the view model's phone command with the order as its
        // parameter.
        var phoneTap = new TapGestureRecognizer();
        phoneTap.SetBinding(TapGestureRecognizer.CommandProperty, ViewModelBinding("TapPhoneGestureCommand"));
        phoneTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
        phoneImage.GestureRecognizers.Add(phoneTap);
        actions.Children.Add(phoneImage);

        var navigationImage = new Image
        {
            Margin = new Thickness(-2, 15, 0, 0),
            HeightRequest = 30,
            WidthRequest = 30,
            HorizontalOptions = LayoutOptions.Start,
            Source = ImageSource.FromFile("navigation.svg"),
            Behaviors = { new IconTintColorBehavior { TintColor = Colors.LightGreen } }
        };
        // Tapping the navigation icon likewise runs the view model's navigation command with the
        // order as its parameter.
        var navigationTap = new TapGestureRecognizer();
        navigationTap.SetBinding(TapGestureRecognizer.CommandProperty, ViewModelBinding("TapNavigationGestureCommand"));
        navigationTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
        navigationImage.GestureRecognizers.Add(navigationTap);
        actions.Children.Add(navigationImage);

        content.Children.Add(actions);

        border.Content = content;
        card.Children.Add(border);

        return card;
    }

    /// <summary>
    /// FindAncestorBindingContext walks up the visual tree to the first ancestor whose
    /// BindingContext is a DriverRoutesViewModel and binds the path against that context. Until the
    /// card sits under such an ancestor, these bindings have no source.
    /// </summary>
    private static Binding ViewModelBinding(string path) =>
        new Binding(path, source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(DriverRoutesViewModel)));

    /// <summary>
    /// Every call builds a new trigger, so a caller that adds setters, as the customer label does,
    /// changes only its own copy.
    /// </summary>
    private static DataTrigger DeliveredTrigger(Type targetType) =>
        new DataTrigger(targetType)
        {
            Binding = new Binding("Delivered"),
            Value = true,
            Setters =
            {
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Green }
            }
        };

    private object GetResource(string key)
    {
        // Resources defined on the page take precedence over application-wide ones with the same
        // key.
        if (Resources.TryGetValue(key, out var value))
            return value;

        // Returns null when neither dictionary has the key or there is no current application.
        return Application.Current?.Resources.TryGetValue(key, out value) == true ? value : null;
    }
}

/*
 * A page for looking up a purchase order by camera scan or typed number, listing its lines as text
 * rows in PoLines and letting the user edit and then save or discard them. Text in OrderScanResult
 * drives every lookup: UpdatePoLines runs on entry completion or after a scan, RefreshLines runs
 * when the page appears with Refresh set, and OnFindItemsClicked filters the rows by a search
 * term. The loaders fill the shared lines and matched lists, which Cancel, Submit and the logging
 * handlers then read. Any numeric edit sets needsUpdate, and Submit and Cancel use that flag to
 * decide whether to touch the repository.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using CommunityToolkit.Maui.Views;
using DrariTro.SQL;
using DrariTro.Model;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using DrariTro.ViewModel;
using System.Collections.ObjectModel;

namespace DrariTro.View;

[QueryProperty(nameof(Refresh), "refresh")]
public partial class OrderDetails : ContentPage
{
    /// <summary>
    /// Set either through the Shell query key "refresh" or by OnDetailsClicked; OnAppearing reads
    /// it once and clears it, so only the next appearance reloads.
    /// </summary>
    public bool Refresh { get; set; }


    public OrderDetails()
    {
        InitializeComponent();
        // The view model comes from the app's service container; OnAppearing later checks it for a
        // loaded Order.
        BindingContext = App.Services.GetRequiredService<OrderDetailsViewModel>();
        DeliverySection.Content = CreateDeliverySection();
        PoLinesView.ItemsSource = PoLines;
        EditLines.ItemTemplate = CreateLineTemplate();
        // The button that toggles edit mode also shows its state in its own text; see
        // ToggleOnEdit.
        UpdateOrder.Clicked += (sender, e) => ToggleOnEdit();
        // Completed is raised when the user finishes typing in the entry, so a typed PO number
        // loads on confirm rather than on each keystroke.
        OrderScanResult.Completed += (sender, e) => UpdatePoLines();
        OrderScanResult.Text = "Scan PO to view order details";
        // These three buttons start hidden, and the loaders show them once an order has been
        // found.
        AddLine.IsVisible = false;
        RemoveLine.IsVisible = false;
        UpdateOrder.IsVisible = false;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // This runs before the Refresh check, so when the view model holds an order, its PO number
        // replaces the entry text that RefreshLines then looks up.
        if (BindingContext is OrderDetailsViewModel { Order: not null } viewModel)
        {
            viewModel.ResetState();
            OrderScanResult.Text = viewModel.Order.PurchaseOrderNumber;
        }
        if (Refresh)
        {
            RefreshLines();
            Refresh = false;
        }
    }

    /// <summary>
    /// Item template for an editable order line
    /// </summary>
    private DataTemplate CreateLineTemplate() => new DataTemplate(() =>
    {
        // Each template instance builds its own entries, bound by Line property names, so the
        // items shown through it are expected to be Line objects.
        var productCode = new Entry();
        productCode.SetBinding(Entry.TextProperty, nameof(Line.ProductCode));
        var description = new Entry();
        description.SetBinding(Entry.TextProperty, nameof(Line.Description));
        var quantityOrdered = new Entry { Keyboard = Keyboard.Numeric, Placeholder = "Qty Ordered" };
        quantityOrdered.SetBinding(Entry.TextProperty, nameof(Line.QuantityOrdered));
        var quantityAccepted = new Entry { Keyboard = Keyboard.Numeric, Placeholder = "Qty Accepted" };
        quantityAccepted.SetBinding(Entry.TextProperty, nameof(Line.QuantityAccepted));
        var quantityRejected = new Entry { Keyboard = Keyboard.Numeric, Placeholder = "Qty Rejected" };
        quantityRejected.SetBinding(Entry.TextProperty, nameof(Line.QuantityRejected));
        foreach (var quantity in new[] { quantityOrdered, quantityAccepted, quantityRejected })
        {
            // Each quantity entry gets its own behavior instance, and NumChanged goes to
            // OnEntryDataValidated, which marks the page as needing an update.
            var validation = new NumericValidationBehavior();
            validation.NumChanged += OnEntryDataValidated;
            quantity.Behaviors.Add(validation);
        }

        // Product code and the three quantities size to their content, and the description column
        // takes whatever width is left.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        grid.Add(productCode, 0);
        grid.Add(description, 1);
        grid.Add(quantityOrdered, 2);
        grid.Add(quantityAccepted, 3);
        grid.Add(quantityRejected, 4);
        return grid;
    });

    /// <summary>
    /// Performs barcode scanning using the camera
    /// </summary>
    private async void OnScanClicked(object? sender, EventArgs e)
    {
        try
        {
            // Request camera permissions
            var status = await Permissions.CheckStatusAsync<Permissions.Camera>();
            // The permission is checked first and requested only when it is not already granted,
            // so a second refusal ends in an alert with no scan.
            if (status != PermissionStatus.Granted)
            {
                status = await Permissions.RequestAsync<Permissions.Camera>();
                if (status != PermissionStatus.Granted)
                {
                    await DisplayAlertAsync("Permission Required", "Camera permission is required to scan barcodes.", "OK");
                    return;
                }
            }

            // Setting Text from code does not raise Completed, so UpdatePoLines is called directly
            // to load the scanned order.
            OrderScanResult.Text = await App.ScannerPage.ScanAsync();
            UpdatePoLines();
        }
        catch (Exception ex)
        {
            // Failures in either the permission step or the scan end here as an alert rather than
            // propagating out of the async void handler.
            await DisplayAlertAsync("Scan Error", $"An error occurred: {ex.Message}", "OK");
        }
    }

    private void UpdatePoLines()
    {
        // The rows and header labels are cleared first, so a lookup that finds nothing leaves them
        // blank.
        PoLines.Clear();
        DateCreated.Text = "";
        MatchStatus.Text = "";
        PoNumber.Text = "";
        if (OrderScanResult.Text == null) return;
        // Text made only of digits, such as "12345", is treated as a typed PO number and read from
        // the local repository; any other text, such as "PO-12345", goes to the CSV service.
        if (!Regex.IsMatch(OrderScanResult.Text, @"^\d+$")) // scanned a barcode
        {
            IOrdersService ordersService = new Services.CsvOrdersService();
            Order? displayPo = ordersService.GetOrderFromScan(OrderScanResult.Text);
            if (displayPo == null)
            {
                return;
            }
            // A null collection produces a placeholder row, but an empty, non-null one adds no
            // rows at all.
            if (displayPo.Matched == null) PoLines.Add("No Matched lines");

            foreach (Line matchLine in displayPo.Matched ?? [])
            {
                PoLines.Add($"{matchLine.ProductCode} {matchLine.Description} {matchLine.QuantityOrdered}");
            }
            if (displayPo.Lines == null) PoLines.Add("No Unmatched lines");

            foreach (Line poLine in displayPo.Lines ?? [])
            {
                PoLines.Add($"{poLine.ProductCode} {poLine.Description} {poLine.QuantityOrdered}");
            }
            DateCreated.Text = displayPo.DateCreated.ToString();
            PoNumber.Text = displayPo.PurchaseOrderNumber;
            MatchStatus.Text = $"Match Status: {displayPo.MatchedStatus}";
            AddLine.IsVisible = true;
            // Remove is offered only when at least one matched line exists; the typed-number
            // branch leaves its visibility as it was.
            RemoveLine.IsVisible = displayPo.Matched != null && displayPo.Matched.Count > 0;
            UpdateOrder.IsVisible = true;
            // Both paths fill lines and matched, so Cancel, Submit and the log handlers act on the
            // order shown.
            lines = displayPo.Lines ?? [];
            matched = displayPo.Matched ?? [];
        }
        else // entered a PO number
        {
            using var repository = new LocalRepository();
            Order? displayPo = repository.GetOrderByPoNumber(OrderScanResult.Text);
            // Lines are fetched with the same entry text used as the order id.
            Collection<Line>? poLines = repository.GetLinesByOrderId(OrderScanResult.Text);
            if (displayPo == null) // no PO found
            {
                OrderScanResult.Text = $"{OrderScanResult.Text} was not found.";
            }
            else
            {
                // Alignment widths give 20 right-aligned, 50 left-aligned and 10 right-aligned
                // characters; for example, a code of "ABC" gets 17 leading spaces. The rows below
                // use the same widths so the columns line up under this header.
                PoLines.Add($"{"SKU",20} {"Description",-50} {"Qty Ordered",10}");
                if (poLines == null) PoLines.Add("No Matched lines");

                foreach (Line? poLine in poLines ?? [])
                {
                    // Defined order display for tablet and computer
                    if (poLine == null) continue;
                    PoLines.Add($"{poLine.ProductCode,20} {poLine.Description,-50} {poLine.QuantityOrdered,10}");
                }
                DateCreated.Text = displayPo.DateCreated.ToString();
                PoNumber.Text = displayPo.PurchaseOrderNumber;
                MatchStatus.Text = $"Match Status: {displayPo.MatchedStatus}";
                AddLine.IsVisible = true;
                UpdateOrder.IsVisible = true;
                // lines becomes a new list of the fetched Line objects, and matched is emptied
                // because this source supplies no matched lines.
                lines = poLines?.ToList() ?? [];
                matched = [];
            }
        }
    }

    /// <summary>
    /// Handles the Details button click event
    /// </summary>
    private async void OnDetailsClicked(object? sender, EventArgs e)
    {
        // Opens a new instance with Refresh set and this page's PO number, which its OnAppearing
        // reloads through RefreshLines.
        var newPage = new OrderDetails();
        // Both values are set before the push, so the new page's OnAppearing sees them.
        newPage.OrderScanResult.Text = OrderScanResult.Text;
        newPage.Refresh = true;
        await Navigation.PushAsync(newPage);
    }

    /// <summary>
    /// Handles the Cancel button click event
    /// </summary>
    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        OnEdit = false;
        TbPoNumber.IsVisible = false;
        AddLine.IsVisible = true;
        UpdateOrder.IsVisible = true;
        // One log entry is written for each line held in lines.
        foreach (Line line in lines)
        {
            Logger logger = LogManager.GetCurrentClassLogger();
            logger.Info($"Removing {line.Description} from order {OrderScanResult.Text}");
        }
        if (needsUpdate)
        {
            
            using LocalRepository localRepository = new LocalRepository();
            // Only when an edit was recorded are both lists passed back to the repository, with
            // null as the second argument.
            await localRepository.UpdateOrderLines(lines, null);
            await localRepository.UpdateOrderLines(matched, null);
        }
        await DisplayAlertAsync("Update Order", "Changes were not saved", "Ok");
        // The navigation is not awaited, so the handler returns before the route change completes.
        App.AppShell!.GoToAsync("//Orders");
    }

    /// <summary>
    /// Handles the Submit button click event
    /// </summary>
    private async void OnSubmitClicked(object? sender, EventArgs e)
    {
        OnEdit = false;
        TbPoNumber.IsVisible = false;
        AddLine.IsVisible = true;
        UpdateOrder.IsVisible = true;
        if (needsUpdate)
        {
            
            using LocalRepository localRepository = new LocalRepository();
            // The repository calls here run when some line is new or existing; with none, the
            // edits are put back, the user is told they were not saved and the page is left.
            if (lines.Any(l => l.IsNewLine || l.IsExistingLine))
            {
                // Existing lines (updates)
                foreach (var line in lines.Where(m => m.IsExistingLine).ToList())
                    await localRepository.UpdateOrder(line);
                // New lines (adds)
                var newLines = lines.Where(m => m.IsNewLine).ToList();
                // New lines are added in a single call, keyed by the PO number shown in the header
                // label.
                if (newLines.Count > 0) await localRepository.AddLinesToOrder(PoNumber.Text, newLines);
            } else
            {
                await localRepository.UpdateOrderLines(lines, null);
                await localRepository.UpdateOrderLines(matched, null);
                await DisplayAlertAsync("Update Order", "Changes were not saved", "Ok");
                await App.AppShell!.GoToAsync("//Orders");
                return;
            }
        }
        // This alert is shown when the changes were written, and when needsUpdate is false and
        // nothing was written.
        await DisplayAlertAsync("Update Order", "Changes Saved", "Ok");
        // As in Cancel, this navigation is not awaited.
        App.AppShell!.GoToAsync("//Orders");
    }

    /// <summary>
    /// Handles the Data Validated event for entry fields by logging the order lines
    /// </summary>
    private void OnEntryDataValidated(object sender, NumericValidationBehavior.OnNumChangeArgs e)
    {
        // Any validated numeric change marks the page as dirty, which Cancel and Submit read.
        needsUpdate = true;
        // Every line in lines is logged, not only the one whose entry changed.
        foreach (Line line in lines)
        {
            Logger logger = LogManager.GetCurrentClassLogger();
            logger.Info($"Adding {line.Description} to order {OrderScanResult.Text}");
        }
    }

    /// <summary>
    /// Toggles the visibility of the Add Line button and PO Number entry
    /// </summary>
    private void OnTogglePoNumberVisibility(object sender, EventArgs e)
    {
        // Both flags are flipped on their own, so they stay opposite only if they started
        // opposite.
        AddLine.IsVisible = !AddLine.IsVisible;
        TbPoNumber.IsVisible = !TbPoNumber.IsVisible;
    }

    private void RefreshLines()
    {
        // This mirrors the typed-number branch of UpdatePoLines, but it adds no header row and
        // does not blank the labels first.
        PoLines.Clear();
        
        using var repository = new LocalRepository();
        Order? displayPo = repository.GetOrderByPoNumber(OrderScanResult.Text);
        Collection<Line>? poLines = repository.GetLinesByOrderId(OrderScanResult.Text);
        if (displayPo == null) // no PO found
        {
            OrderScanResult.Text = $"{OrderScanResult.Text} was not found.";
        }
        else
        {
            if (poLines == null) PoLines.Add("No Matched lines");

            foreach (Line? poLine in poLines ?? [])
            {
                // Defined order display for tablet and computer
                if (poLine == null) continue;
                PoLines.Add($"{poLine.ProductCode,20} {poLine.Description,-50} {poLine.QuantityOrdered,10}");
            }
            DateCreated.Text = displayPo.DateCreated.ToString();
            PoNumber.Text = displayPo.PurchaseOrderNumber;
            MatchStatus.Text = $"Match Status: {displayPo.MatchedStatus}";
            AddLine.IsVisible = true;
            UpdateOrder.IsVisible = true;
            lines = poLines?.ToList() ?? [];
            matched = [];
        }
    }

/// <summary>
/// Fires if product search button clicked. Populates OrderLines with products that match the search criteria.
/// </summary>
private async void OnFindItemsClicked(object? sender, EventArgs e)
{
    // filter list of items sorted & displayed in PoLines based on search text
    string searchText = SearchText.Text?.Trim() ?? "";
    // Only entry text that parses as an int runs the search; for example, "00123" becomes 123, and
    // the entry is later rewritten as "123". Text too large for an int does nothing.
    if (OrderScanResult.Text != null && int.TryParse(OrderScanResult.Text, out int orderNumber))
    {
        using var repository = new LocalRepository();
        // The local repository is tried first, and the sync services are asked only when the order
        // is not found locally.
        Order? displayPo = repository.GetOrderByPoNumber(OrderScanResult.Text);
        if (displayPo == null)
        {
            // Search each DataSyncService for order number match
            var services = App.Services?.GetServices<IDataSyncService>();
            if (services is null) return;
            // Services are tried from highest SyncSourcePriority down, stopping at the first one
            // that returns an order.
            foreach (var service in services.OrderByDescending(s => s.SyncSourcePriority))
            {
                displayPo = await service.FetchAndLogOrderDetailsAsync(orderNumber);
                if (displayPo != null)
                {
                    break;
                }
            }
        }
        if (displayPo != null)
        {
            PoLines.Clear();
            if (displayPo.Lines != null)
            {
                // An empty search keeps all lines. Otherwise the match is a case-insensitive
                // substring test on code or description, so "bolt" matches a code "BOLT-10" or a
                // description "Hex bolt".
                var matchedProductSearchResults = searchText == "" ? displayPo?.Lines : displayPo?.Lines
                    .Where(l => l.ProductCode?.ToLower().Contains(searchText.ToLower()) == true ||
                                l.Description?.ToLower().Contains(searchText.ToLower()) == true);

                if (matchedProductSearchResults != null)
                {
                    // Rows use the same column widths as the loaders. Unlike the loaders, this
                    // path does not change lines or matched, so Submit and Cancel still act on the
                    // order loaded before.
                    PoLines.ReplaceRange(matchedProductSearchResults.Select(l => $"{l.ProductCode,20} {l.Description,-50} {l.QuantityOrdered,10}"));
                }
            }
        }
        else
        {
            // When no source has the order, an alert is shown and the entry text is left as typed.
            await DisplayAlertAsync("Product Search", "Check order number", "Ok");
            return;
        }

        AddLine.IsVisible = displayPo != null;
        OrderScanResult.Text = orderNumber.ToString();
    }
}

    /// <summary>
    /// Toggles edit mode and logs the order changes when it is switched off
    /// </summary>
    private void ToggleOnEdit()
    {
        // Each call flips the mode, and the button text reports the new state.
        OnEdit = !OnEdit;
        UpdateOrder.Text = $"Edit Order: {(OnEdit ? "On" : "Off")}";
        if (!OnEdit)
        {
            // Switching edit mode off logs the current values of every line in lines.
            foreach (Line line in lines)
            {
                Logger logger = LogManager.GetCurrentClassLogger();                
                logger.Info($"tmp - Order Changes: Product {line.ProductCode}: \n\tDescription = {line.Description}, \n\tQuantity Ordered = {line.QuantityOrdered}, \n\tQuantity Accepted = {line.QuantityAccepted}, \n\tQuantity Rejected = {line.QuantityRejected}");
            }
        }
    }
}

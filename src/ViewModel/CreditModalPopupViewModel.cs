using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DrariTro.Messages;
using DrariTro.Model;
using DrariTro.Services;

namespace DrariTro.ViewModel;

/// <summary>A credit on a product line: how many of the ordered items the customer rejected.</summary>
public partial class CreditModalPopupViewModel : BaseViewModel
{
    private readonly Line line;

    [ObservableProperty]
    private int quantityRejected;

    public string Description => $"{line.ProductCode} {line.Description} (ordered {line.QuantityOrdered})";

    public CreditModalPopupViewModel(Line line, DBStorageService dbStorageService)
    {
        this.line = line;
        quantityRejected = line.QuantityRejected;
    }

    /// <summary>Puts the rejected quantity on the line, the rest accepted, and closes with true.</summary>
    [RelayCommand]
    private void Save()
    {
        line.QuantityRejected = QuantityRejected;
        line.QuantityAccepted = line.QuantityOrdered - QuantityRejected;
        WeakReferenceMessenger.Default.Send(new ClosePopupMessage(true));
    }

    [RelayCommand]
    private void Cancel() => WeakReferenceMessenger.Default.Send(new ClosePopupMessage(false));
}

/*
 * Holds a driver's notes and whether they may be edited, and ends its popup by message: Save sends
 * ClosePopupMessage(true) and Cancel sends false. Neither command stores the notes, and
 * DriverNotes keeps whatever text was typed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DrariTro.Messages;

namespace DrariTro.ViewModel;

public partial class NotesModalViewModel : BaseViewModel
{
    [ObservableProperty]
    private string driverNotes;

    /// <summary>False for a delivered order, whose notes are read-only.</summary>
    public bool IsEditable { get; }

    public NotesModalViewModel(string driverNotes, bool isEditable)
    {
        // The field is set directly, so construction raises no PropertyChanged.
        this.driverNotes = driverNotes;
        IsEditable = isEditable;
    }

    [RelayCommand]
    private void Save() => WeakReferenceMessenger.Default.Send(new ClosePopupMessage(true));

    [RelayCommand]
    private void Cancel() => WeakReferenceMessenger.Default.Send(new ClosePopupMessage(false));
}

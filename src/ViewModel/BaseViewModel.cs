using CommunityToolkit.Mvvm.ComponentModel;

namespace DrariTro.ViewModel;

public partial class BaseViewModel : ObservableObject
{
}

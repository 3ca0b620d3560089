/*
 * Shell view model deriving from BaseViewModel, with an empty parameterless constructor.
 */
namespace DrariTro.ViewModel
{
    public class ShellViewModel : BaseViewModel
    {
        public ShellViewModel()
        {
          
        }

    }
}

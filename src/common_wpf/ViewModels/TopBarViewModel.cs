using System.Windows.Input;

namespace common_wpf.ViewModels
{
    /// <summary>
    /// The commands of a window's top bar.
    /// </summary>
    public class TopBarViewModel
    {
        public TopBarViewModel(ICommand aboutCommand)
        {
            AboutCommand = aboutCommand;
        }

        public ICommand AboutCommand { get; }
    }
}

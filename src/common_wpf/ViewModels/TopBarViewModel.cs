using System.Windows.Input;

namespace common_wpf.ViewModels
{
    /// <summary>
    /// A window's top bar; nothing reads the about command it is given.
    /// </summary>
    public class TopBarViewModel
    {
        public TopBarViewModel(ICommand aboutCommand)
        {
        }
    }
}

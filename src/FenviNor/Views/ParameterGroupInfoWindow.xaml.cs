/*
 * Window that shows a titled block of info text, bound to its own properties.
 */
using System.Windows;

namespace FenviNor.Views
{
    public partial class ParameterGroupInfoWindow : Window, IParameterGroupInfoWindow
    {
        public string InfoText { get; }

        public ParameterGroupInfoWindow(string title, string info_text)
        {
            InitializeComponent();
            Title = title;
            InfoText = info_text;
            // InfoText has no change notification, so DataContext is set after it so that bindings
            // read the final value.
            DataContext = this;
        }

        void IParameterGroupInfoWindow.Show()
        {
            Show();
        }
    }
}

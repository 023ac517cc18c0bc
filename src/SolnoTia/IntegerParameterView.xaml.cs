using System.Windows;
using System.Windows.Controls;

namespace SolnoTia
{
  /// <summary>
  /// Interaction logic for IntegerParameterView.xaml
  /// </summary>
  public partial class IntegerParameterView : UserControl
  {
    public IntegerParameterView()
    {
      // Loads the layout declared in IntegerParameterView.xaml.
      InitializeComponent();
    }
  }
}

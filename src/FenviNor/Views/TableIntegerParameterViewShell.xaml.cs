using System.Windows.Controls;
using FenviNor.ViewModels;

namespace FenviNor.Views
{
    /// <summary>
    /// A User control shell for integer table based parameters.
    /// This view acts as a shell for Integer-type parameters, which is 
    /// Software driver specific control model for rows in the table.
    /// </summary>
    public partial class TableIntegerParameterViewShell : UserControl
    {
        /// <summary>
        /// The code-behind only loads the markup; the shell holds no logic of its own.
        /// </summary>
        public TableIntegerParameterViewShell()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for the SmartData grid that blocks edits the view model does not allow.
 */
using System.Windows.Controls;
using FenviNor.ViewModels;
using System.Windows;

namespace FenviNor.Views
{
    /// <summary>
    /// Interaction logic for SmartDataView.xaml
    /// </summary>
    public partial class SmartDataView : UserControl
    {
        public SmartDataView()
        {
            InitializeComponent();
        }


        private void DataGrid_BeginningEdit(object sender, System.Windows.Controls.DataGridBeginningEditEventArgs e)
        {
            // Diable editing readonly cells
            if (DataContext is ISmartDataViewModel vm)
            {
                
                // An edit goes ahead only when the view model allows the row and the column header
                // is exactly the string "Value"; a non-string header also cancels. If DataContext
                // is not the expected view model, no edit is blocked.
                if (!vm.IsDataGridRowEditable(e.Row.DataContext) 
                    || e.Column.Header as string != "Value")
                {
                    e.Cancel = true;
                }
            }
            
        }
    }
}

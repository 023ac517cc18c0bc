using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PELTATIA.Views
{
    /// <summary>
    /// Interaction logic for DipSwCurrentView.xaml
    /// </summary>
    public partial class DipSwCurrentView : UserControl
    {
        public DipSwCurrentView()
        {
            InitializeComponent();
        }

        private void DG1_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // The header text is read once, so both checks below compare the original property
            // name even after the rename.
            string header = e.Column.Header.ToString();

            if (header == "UiCurrent_mA")
            {
                e.Column.Header = "Current (mA)";
            }

            // Hide unnecessary/unwanted columns
            if (header == "DipswitchPositions" || header == "Current_mA")
            {
                e.Cancel = true;
            }

            // Hide nulls
            ((DataGridBoundColumn)e.Column).Binding.TargetNullValue = string.Empty;
        }
    }
}

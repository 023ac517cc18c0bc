namespace FenviNor.ViewModels
{
    /// <summary>
    /// What the smart data view asks its view model.
    /// </summary>
    public interface ISmartDataViewModel
    {
        bool IsDataGridRowEditable(object row_candidate);
    }
}

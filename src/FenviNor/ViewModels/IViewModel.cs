namespace FenviNor.ViewModels
{
    /// <summary>
    /// A view model the window shows through the data template of its type.
    /// </summary>
    public interface IViewModel
    {
    }
}

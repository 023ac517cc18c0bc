/*
 * Calls the main view model makes on its view.
 */
namespace PELTATIA
{
    internal interface IMainVMToView
    {
        void WindowRenderingComplete();

        bool CanChangeUpperComboboxSelection();
    }
}

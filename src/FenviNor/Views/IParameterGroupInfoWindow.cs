/*
 * A parameter group info window offers one operation: showing it.
 */
namespace FenviNor.Views
{
    public interface IParameterGroupInfoWindow
    {
        void Show();
    }
}

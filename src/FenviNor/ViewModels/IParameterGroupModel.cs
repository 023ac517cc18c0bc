/*
 * A parameter group exposes only a read-only display name.
 */
namespace FenviNor.ViewModels
{
    public interface IParameterGroupModel
    {
        string Name { get; }
    }
}

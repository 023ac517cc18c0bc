/*
 * Supplies the application's full and compact display names through IAppNames.
 */
using driver_config_common;

namespace Elvotra
{
    public class PELTATIANames : IAppNames
    {
        public string AppName { get; } = "TCI Configurator";

        public string AppNameCompact { get; } = "TCI/SolnoTia";
    }
}

/*
 * Adapts IColoredConsole to a callback taking text and a colour. Each severity maps to a
 * "#AARRGGBB" hex colour, so Error becomes opaque red "#ffff0000".
 */
using driver_config_common.src.CommandLine;
using System;
using System.Collections.Generic;

namespace FenviNor
{
    class UIConsole : IColoredConsole
    {
        public UIConsole(Action<string, string> console_write)
        {
            write_to_console = console_write;
        }
        public void WriteLine(string str, ConsoleSeverity consoleColor = ConsoleSeverity.Normal)
        {
            // A severity missing from the map throws KeyNotFoundException.
            write_to_console(str, map[consoleColor]);
        }

        Action<string, string> write_to_console;
        Dictionary<ConsoleSeverity, string> map = new Dictionary<ConsoleSeverity, string>
        {
            { ConsoleSeverity.Normal, "#ffffffff" },
            { ConsoleSeverity.Success, "#ff00ff00" },
            { ConsoleSeverity.Warning, "#ffffff00" },
            { ConsoleSeverity.Error, "#ffff0000" },
        };

    }
}

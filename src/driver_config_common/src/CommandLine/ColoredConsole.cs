using System;

namespace driver_config_common.src.CommandLine
{
    /// <summary>
    /// Severity of a console line. The callers spell the same severities in three styles, so the
    /// other spellings are aliases of the first four.
    /// </summary>
    public enum ConsoleSeverity
    {
        Normal,
        Success,
        Warning,
        Error,
        Debug,
        ERROR = Error,
        success = Success,
        warning = Warning,
        error = Error,
        info = Normal,
    }

    public interface IColoredConsole
    {
        void WriteLine(string str, ConsoleSeverity consoleColor = ConsoleSeverity.Normal);
    }

    /// <summary>
    /// Writes each line to the process console in the colour of its severity.
    /// </summary>
    public class ColoredConsole : IColoredConsole
    {
        private readonly object writeLock = new object();

        public void WriteLine(string str, ConsoleSeverity consoleColor = ConsoleSeverity.Normal)
        {
            lock (writeLock)
            {
                ConsoleColor previous = Console.ForegroundColor;
                Console.ForegroundColor = ToColor(consoleColor);
                Console.WriteLine(str);
                Console.ForegroundColor = previous;
            }
        }

        private static ConsoleColor ToColor(ConsoleSeverity severity)
        {
            switch (severity)
            {
                case ConsoleSeverity.Success:
                    return ConsoleColor.Green;
                case ConsoleSeverity.Warning:
                    return ConsoleColor.Yellow;
                case ConsoleSeverity.Error:
                    return ConsoleColor.Red;
                case ConsoleSeverity.Debug:
                    return ConsoleColor.DarkGray;
                default:
                    return ConsoleColor.Gray;
            }
        }
    }
}

using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace driver_config_common.src.MVVM
{
    /// <summary>
    /// Saves a log to a text file the user chooses, one line per entry.
    /// </summary>
    public static class Filer
    {
        public static void Save(IEnumerable<StatusInfo> log)
        {
            var dialog = new SaveFileDialog { Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*" };
            if (dialog.ShowDialog() == true)
            {
                File.WriteAllLines(dialog.FileName, log.Select(entry => entry.Text));
            }
        }
    }
}

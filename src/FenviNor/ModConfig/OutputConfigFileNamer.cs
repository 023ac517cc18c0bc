/*
 * Picks the output file name: the given name when not null, otherwise the base and mod file names
 * joined by "+".
 */
using System.IO;

namespace FenviNor.ModConfig
{
    static class OutputConfigFileNamer
    {
        public static string GetName(string? output_filename, string base_filename, string mod_filename)
        {
            // For example, a null output with "cfg/base.json" and "mod.json" yields
            // "base+mod.json"; the directory and extensions are dropped.
            return output_filename ?? Path.GetFileNameWithoutExtension(base_filename) + "+" + Path.GetFileNameWithoutExtension(mod_filename) + ".json";
        }
    }
}

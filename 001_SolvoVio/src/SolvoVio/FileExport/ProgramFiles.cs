using System.Collections.Generic;
using System.IO;
using SolvoVio.Interpreter;

namespace SolvoVio.FileExport
{
    /// <summary>
    /// The export of a project's programs as the .talsalia files that the controller runs.
    /// </summary>
    public static class ProgramFiles
    {
        public const string Extension = ".talsalia";

        /// <summary>
        /// Writes one file per program into folder, after removing the program files of an earlier
        /// export, so that the folder holds exactly the project's programs.
        /// </summary>
        public static void Export(IEnumerable<Program> programs, string folder)
        {
            Directory.CreateDirectory(folder);
            foreach (string old in Directory.GetFiles(folder, "*" + Extension))
            {
                File.Delete(old);
            }
            foreach (Program program in programs)
            {
                File.WriteAllText(Path.Combine(folder, program.ProgramName + Extension), program.ProgramContent ?? "");
            }
        }
    }
}

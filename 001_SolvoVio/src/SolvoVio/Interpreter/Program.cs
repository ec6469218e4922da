using System.IO;
using SolvoVio.FileExport;

namespace SolvoVio.Interpreter
{
    /// <summary>
    /// One interpreter program of a project.
    /// </summary>
    public class Program
    {
        public string ProgramName { get; set; }
        public string ProgramContent { get; set; }
        public double ScrollVoffset { get; set; }

        public Program()
        {
        }

        public Program(string programName, string programContent)
        {
            ProgramName = programName;
            ProgramContent = programContent;
        }

        /// <summary>
        /// Writes each program of the project to projectPath/tmp/&lt;ProgramName&gt;.talsalia, the
        /// files that the upload sends.
        /// </summary>
        public static void SaveProgramFiles(InterpreterProject project, string projectPath)
        {
            ProgramFiles.Export(project.ProgramList, Path.Combine(projectPath, "tmp"));
        }
    }
}

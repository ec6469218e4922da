using System.Collections.Generic;

namespace SolvoVio.Interpreter
{
    /// <summary>
    /// A project of interpreter programs, saved as XML by XMLSerialize.
    /// </summary>
    public class InterpreterProject
    {
        public string ProjectName { get; set; }
        /// <summary>
        /// The program now in the editor; empty when none is.
        /// </summary>
        public string ProgramName { get; set; }
        public List<Program> ProgramList { get; set; } = new List<Program>();
        /// <summary>
        /// What the create panel is for: "tsbCreate" for a new project, "NewProgram" for a new
        /// program.
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// Where the interpreter last stopped; PauseLine -1 means nowhere.
        /// </summary>
        public string PauseProgram { get; set; }
        public int PauseLine { get; set; } = -1;

        public InterpreterProject()
        {
        }

        public InterpreterProject(string projectName, string programName)
        {
            ProjectName = projectName;
            ProgramName = programName;
        }
    }
}

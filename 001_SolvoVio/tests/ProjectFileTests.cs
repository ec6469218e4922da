/*
 * Runs the project save-and-open path on disk: XML serialization of InterpreterProject, the
 * .talsalia export into tmp, the recent-projects record, and the small parsers for node kinds and
 * interpreter replies. NewFolder gives each test its own temp folder, so the tests share no files.
 */
using System.IO;
using System.Linq;
using SolvoVio.FileExport;
using SolvoVio.iniFiles;
using SolvoVio.Interpreter;
using SolvoVio.xmlSerialize;
using Xunit;

namespace SolvoVio.Tests
{
    public class ProjectFileTests
    {
        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void SavedProjectOpensWithItsProgramsAndLeavesProgramFilesForTheUpload()
        {
            // As MainWindow's SaveProject and ProjectToClass do.
            string folder = NewFolder();
            string projectFile = Path.Combine(folder, "Demo.talsaliaProject");
            InterpreterProject project = new InterpreterProject("Demo", "");
            // The content holds "\r\n" line breaks on purpose. Serialize2Xml writes carriage
            // returns as character references, and the later assertion proves that they survive
            // reading back.
            project.ProgramList.Add(new Program("Main", "a = 1\r\nCALL(Sub)\r\nb = 2") { ScrollVoffset = 3 });
            project.ProgramList.Add(new Program("Sub", "c = 3"));
            Directory.CreateDirectory(Path.Combine(folder, "tmp"));
            // This is a leftover program file. Export deletes every *.talsalia in tmp before
            // writing, so it must not appear among the listed files.
            File.WriteAllText(Path.Combine(folder, "tmp", "Deleted.talsalia"), "old");

            XMLSerialize.Serialize2Xml(projectFile, project);
            Program.SaveProgramFiles(project, folder);
            InterpreterProject opened = XMLSerialize.DeserializeFromXml<InterpreterProject>(projectFile);

            Assert.Equal("Demo", opened.ProjectName);
            Assert.Equal(new[] { "Main", "Sub" }, opened.ProgramList.Select(p => p.ProgramName));
            Assert.Equal("a = 1\r\nCALL(Sub)\r\nb = 2", opened.ProgramList[0].ProgramContent);
            Assert.Equal(3, opened.ProgramList[0].ScrollVoffset);
            // The files that the upload finds with MainWindow's pattern: exactly the programs.
            Assert.Equal(new[] { "Main.talsalia", "Sub.talsalia" },
                Recentfile.SeachKeyWordTxtFile(Path.Combine(folder, "tmp"), "*talsalia").Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("c = 3", File.ReadAllText(Path.Combine(folder, "tmp", "Sub" + ProgramFiles.Extension)));
        }

        [Fact]
        public void RecentRecordKeepsItsOrderAndDropsARemovedRecordButNotTheOpenOne()
        {
            Recentfile recent = new Recentfile(Path.Combine(NewFolder(), "RecentFile.ini"));
            Assert.Empty(recent.ReadRecord());
            // Records are read back in file order, so newest-first order is kept. ReadRecord
            // splits at the last '=', so a name may contain '=' but a value may not.
            recent.WriteRecord(new[]
            {
                new NamenValue { Name = @"C:\p\New_one.talsaliaProject", Value = "2026/12/18 10:00:00" },
                new NamenValue { Name = @"C:\p\Old.talsaliaProject", Value = "2026/12/17 09:00:00" }
            }.ToList());

            Assert.Equal(new[] { @"C:\p\New_one.talsaliaProject", @"C:\p\Old.talsaliaProject" }, recent.ReadRecord().Select(r => r.Name));
            Assert.Equal("2026/12/18 10:00:00", recent.ReadRecord()[0].Value);

            // The first call removes Old. The second is ignored because its path equals the open
            // project, so New_one stays.
            recent.RemoveRecentFileData(@"C:\p\Old.talsaliaProject", @"C:\p\New_one.talsaliaProject");
            recent.RemoveRecentFileData(@"C:\p\New_one.talsaliaProject", @"C:\p\New_one.talsaliaProject");
            Assert.Equal(new[] { @"C:\p\New_one.talsaliaProject" }, recent.ReadRecord().Select(r => r.Name));
        }

        [Fact]
        public void TakeoffMarkGivesTheNodeKindOfATypeName()
        {
            Assert.Equal("GroupNode", Recentfile.TakeoffMark("SolvoVio.TreeViewControl.GroupNode", '.', 2));
            Assert.Equal("ProjectNode", Recentfile.TakeoffMark("SolvoVio.TreeViewControl.ProjectNode", '.', 2));
            // "System.Object" splits into only two fields, so index 2 falls outside and gives
            // String.Empty.
            Assert.Equal("", Recentfile.TakeoffMark("System.Object", '.', 2));
        }

        [Fact]
        public void InterpreterRepliesParseIntoErrorsAndPositions()
        {
            // An error line is split into at most four fields, so the comma inside the message
            // stays in Message.
            var errors = IParseErrorInfo.ParsingError("error,Sub,7,unbalanced bracket, at (");
            Assert.Single(errors);
            Assert.Equal("Sub", errors[0].Source);
            Assert.Equal("7", errors[0].Line);
            Assert.Equal("unbalanced bracket, at (", errors[0].Message);

            var positions = IParsePasueInfo.ParsingPasue("msg,Main,3");
            Assert.Equal("Main", positions[0].Source);
            Assert.Equal(3, System.Convert.ToInt32(positions[0].Line));

            // Each parser takes only the lines whose first field is its own keyword, so a position
            // line yields no errors and "ok" yields no positions.
            Assert.Empty(IParseErrorInfo.ParsingError("msg,Main,3"));
            Assert.Empty(IParsePasueInfo.ParsingPasue("ok"));
        }
    }
}

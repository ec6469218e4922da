using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolvoVio.iniFiles
{
    public class NamenValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// The recent-projects record, kept newest first in RecentFile.ini beside the program as
    /// "path=time" lines, and small file helpers.
    /// </summary>
    public class Recentfile
    {
        private readonly string recordFile;

        public Recentfile()
            : this(Path.Combine(AppContext.BaseDirectory, "RecentFile.ini"))
        {
        }

        public Recentfile(string recordFile)
        {
            this.recordFile = recordFile;
        }

        /// <summary>
        /// Whether the file exists; with create, a missing one is made empty first.
        /// </summary>
        public bool CheckFileExists(string path, bool create)
        {
            if (!File.Exists(path) && create)
            {
                File.WriteAllText(path, "");
            }
            return File.Exists(path);
        }

        public List<NamenValue> ReadRecord()
        {
            if (!File.Exists(recordFile))
            {
                return new List<NamenValue>();
            }
            return File.ReadAllLines(recordFile)
                .Where(line => line.Contains('='))
                .Select(line => new NamenValue { Name = line.Substring(0, line.LastIndexOf('=')), Value = line.Substring(line.LastIndexOf('=') + 1) })
                .ToList();
        }

        public void WriteRecord(List<NamenValue> records)
        {
            File.WriteAllLines(recordFile, records.Select(record => record.Name + "=" + record.Value));
        }

        /// <summary>
        /// Drops the record of path, unless it is the project now open.
        /// </summary>
        public void RemoveRecentFileData(string path, string openProject)
        {
            if (path == openProject)
            {
                return;
            }
            WriteRecord(ReadRecord().Where(record => record.Name != path).ToList());
        }

        /// <summary>
        /// The index-th field of text split at mark, or String.Empty when there are fewer fields;
        /// ("SolvoVio.TreeViewControl.GroupNode", '.', 2) gives "GroupNode".
        /// </summary>
        public static string TakeoffMark(string text, char mark, int index)
        {
            string[] fields = text.Split(mark);
            return index < fields.Length ? fields[index] : String.Empty;
        }

        /// <summary>
        /// The files of folder whose names match pattern.
        /// </summary>
        public static List<string> SeachKeyWordTxtFile(string folder, string pattern)
        {
            return Directory.GetFiles(folder, pattern).ToList();
        }
    }
}

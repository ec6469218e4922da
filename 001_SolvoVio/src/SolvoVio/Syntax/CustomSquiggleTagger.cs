using System.Collections.Generic;
using ActiproSoftware.Text.Tagging.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor;

namespace SolvoVio.Syntax
{
    /// <summary>
    /// Marks the line of a reported error in the editor's document.
    /// </summary>
    public class CustomSquiggleTagger : TaggerBase
    {
        /// <summary>
        /// The 0-based lines now marked.
        /// </summary>
        public List<int> ErrorLines { get; } = new List<int>();

        public CustomSquiggleTagger(EditorDocument document)
            : base(document)
        {
        }

        public void CleanErrorSquiggleTag(SyntaxEditor editor)
        {
            ErrorLines.Clear();
        }

        /// <summary>
        /// Marks line (0-based) as the error line, in place of any earlier mark.
        /// </summary>
        public void RefreshErrorLineSquiggleTag(SyntaxEditor editor, int line)
        {
            ErrorLines.Clear();
            ErrorLines.Add(line);
        }
    }
}

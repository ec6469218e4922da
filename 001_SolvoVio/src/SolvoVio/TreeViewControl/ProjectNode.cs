using System.Collections.ObjectModel;
using System.Windows.Media;

namespace SolvoVio.TreeViewControl
{
    /// <summary>
    /// The project tree's root. ToString stays the type's full name, which the tree's right-click
    /// handler reads to tell node kinds apart.
    /// </summary>
    public class ProjectNode
    {
        public string Name { get; set; }
        public ImageSource ImageSource { get; set; }
        public ObservableCollection<GroupNode> Groups { get; set; }
    }

    /// <summary>
    /// A program of the project tree; GroupID is the program's name.
    /// </summary>
    public class GroupNode
    {
        public string Name { get; set; }
        public ImageSource ImageSource { get; set; }
        public int nodeType { get; set; }
        public string GroupID { get; set; }
    }
}

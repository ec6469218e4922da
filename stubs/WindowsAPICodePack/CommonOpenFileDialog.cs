// Stand-in for Microsoft.WindowsAPICodePack's CommonOpenFileDialog, which no package registry
// serves for .NET 10: the folder picker SolvoVio uses, handed on to WPF's own OpenFolderDialog.
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }
        public string Title { get; set; }
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            if (IsFolderPicker)
            {
                OpenFolderDialog dialog = new OpenFolderDialog { Title = Title };
                if (dialog.ShowDialog() != true) return CommonFileDialogResult.Cancel;
                FileName = dialog.FolderName;
            }
            else
            {
                OpenFileDialog dialog = new OpenFileDialog { Title = Title };
                if (dialog.ShowDialog() != true) return CommonFileDialogResult.Cancel;
                FileName = dialog.FileName;
            }
            return CommonFileDialogResult.Ok;
        }
    }
}

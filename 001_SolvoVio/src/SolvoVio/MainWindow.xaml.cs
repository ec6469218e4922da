/*
 * Runs the main editor window. A project of named programs is created, loaded from and saved to an
 * XML project file, shown as a two-level tree, and edited one program at a time in a single syntax
 * editor. Static fields hold the shared state: Project is the model, ProjectName is the full
 * project file path, ProjectPath is its folder, and Project.ProgramName names the program whose
 * text is in the editor. Selecting a tree node does the switching: Program_TreeViewSelectChange
 * selects a node, tvProject_SelectedItemChanged reacts, and ProgramSiwtchSave_n_Load writes the
 * editor text back into the previous program before loading the next. For debugging, the window
 * saves and uploads program files to a controller and opens a socket session;
 * ReceiveScoketServerMsg then matches each reply against the last command sent and turns it into
 * button states, an error list or a pause marker.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Linq;
using ActiproSoftware.Windows.Controls.Docking.Serialization;
using Microsoft.Win32;
using System.Threading.Tasks;
using SolvoVio.Interpreter;
using SolvoVio.Connection;
using SolvoVio.iniFiles;
using SolvoVio.DPI;
using ActiproSoftware.Windows.Controls.Docking;
using Newtonsoft.Json;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Text;
using ActiproSoftware.Windows.Controls;
using ActiproSoftware.Windows;
using SolvoVio.FileExport;
using SolvoVio.TreeViewControl;
using System.IO;
using ActiproSoftware.Text.Tagging.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Indicators;
using System.Diagnostics;
using ActiproSoftware.Windows.Controls.Docking.Primitives;
using SolvoVio.xmlSerialize;
using SolvoVio.Syntax;
using Newtonsoft.Json.Linq;

namespace SolvoVio
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Text shown in VersionLabel. A right double-click on the label copies it to the clipboard
        /// (label_MouseDoubleClick).
        /// </summary>
        static private string VersionText = "1.0.0 2023/05/17__1";

        /// <summary>
        /// Studio colours, set once in SetStudioColorStyle. Menu items built later (submenus and
        /// recent-file entries) swap them, using the font colour as background and the back colour
        /// as foreground.
        /// </summary>
        static private Brush PJ_backColor;
        static private Brush PJ_fontColor;

        /// <summary>
        /// Folder of the current project file, used for program output and for the tmp folder used
        /// by copy, paste and upload. Window_Loaded overwrites the initial value with the startup
        /// window title, and every load, create or Save As replaces it with a real folder.
        /// </summary>
        static private string ProjectPath = "Default";
        /// <summary>
        /// Full path of the .talsaliaProject file, not the project's display name. An empty string
        /// means no file has been chosen yet, and tsbLoad_Click hides the editor tab in that case.
        /// </summary>
        static private string ProjectName = "";
        /// <summary>
        /// Title of the editor document last treated as selected. EditTab_MouseUp compares against
        /// it so that clicking the tab already shown does not run a tree selection again.
        /// </summary>
        static private string SelectedWindowName = "Main";
        /// <summary>
        /// Type name of the node the context menu was last built for, set in CreateGeneralNodeMenu.
        /// RemoveTVprojectNode and RemoveNode act only when it is "GroupNode".
        /// </summary>
        static private string DeleteNodeType = "";
        /// <summary>
        /// Pending name for a rename. NewOPConfirmPanel seeds it with the original name,
        /// Messagelabel_TextChanged updates it on every edit, and RenameOkBtn_Click reads it.
        /// </summary>
        static private string TempTxtRecord = "";

        /// <summary>
        /// Set by any key press in the editor and cleared by the next text change. Only changes
        /// that follow a key press mark the project unsaved, so assigning a program's text while
        /// switching does not enable Save.
        /// </summary>
        static private bool IsTextChange = false;
        /// <summary>
        /// Null until tsbCreate_Click or a load creates it. Its ProgramName is the key that ties
        /// the editor text to one entry of ProgramList, and an empty ProgramName means no program
        /// owns the editor.
        /// </summary>
        static InterpreterProject Project;
        /// <summary>
        /// GetDPI is called in Window_Loaded. DpiX and DpiY then divide screen coordinates before a
        /// tool window is floated at them.
        /// </summary>
        static private DPI_Control DPI = new DPI_Control();

        /// <summary>
        /// setTVProject clears and rebuilds this collection, so it always holds exactly one root
        /// ProjectNode whose Groups mirror Project.ProgramList.
        /// </summary>
        static private ObservableCollection<ProjectNode> PrjctNdCll = new ObservableCollection<ProjectNode>();    // a collection of all the treeview items

        static private GroupNode CurrentSelectedNode = new GroupNode();

        /// <summary>
        /// Shared session object for the controller and the socket server. It is created in
        /// InitConnectionSettings and replaced by a fresh instance in RunInterpreter each time a
        /// debug session starts.
        /// </summary>
        static public ConnectionSettings ConnectionSetting;

        public CustomSyntaxLanguage CustomLanguage = new CustomSyntaxLanguage();
        /// <summary>
        /// Built in the constructor over the editor's document. Program_Paint, FocusProgram_Text
        /// and the message handlers use it to clear and draw error squiggles.
        /// </summary>
        public CustomSquiggleTagger SquiggTag;

        /// <summary>
        /// These initial instances are replaced in InitialEvent by named commands that carry the
        /// key gestures.
        /// </summary>
        static RoutedCommand SaveShortKeyCmd = new RoutedCommand();
        static RoutedCommand NewShortKeyCmd = new RoutedCommand();
        static RoutedCommand OpenShortKeyCmd = new RoutedCommand();

        /// <summary>
        /// InitializeComponent must run first because every later step touches named controls. The
        /// squiggle tagger is created last because it needs the editor document to exist.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            InitialEvent();
            InitConnectionSettings();
            SetStudioColorStyle();
            VersionLabel.Content = VersionText;
            EditTab.Visibility = System.Windows.Visibility.Hidden;
            SquiggTag = new CustomSquiggleTagger(InterpretertextBox.Document);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // DPI is read here rather than in the constructor, since it is first needed when
            // panels are floated after the window is shown.
            DPI.GetDPI();
            initProgreeBar(false);
            // ResetLanguSelPanel treats a title that still contains "dalnoRen" as the sign that no
            // project file has been loaded. A load or Save As replaces the title with the file
            // path.
            Title = "dalnoRen " + System.IO.Directory.GetCurrentDirectory();
            ProjectPath = Title;
            // A path given on the command line is passed as the sender itself, which tsbLoad_Click
            // handles in its "String" case.
            if (App.Args0 != String.Empty)
            {
                tsbLoad_Click(App.Args0, null);
            }

        }

        /// <summary>
        /// Binds Ctrl+S, Ctrl+N and Ctrl+O to the toolbar handlers. When these fire through a
        /// command binding, the window is the sender, and tsbCreate_Click and tsbLoad_Click
        /// recognise it by its type name "MainWindow".
        /// </summary>
        private void InitialEvent()
        {
            SaveShortKeyCmd = new RoutedCommand("SaveCmd", this.GetType());
            NewShortKeyCmd = new RoutedCommand("NewCmd", this.GetType());
            OpenShortKeyCmd = new RoutedCommand("OpenCmd", this.GetType());
            SaveShortKeyCmd.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Control));
            NewShortKeyCmd.InputGestures.Add(new KeyGesture(Key.N, ModifierKeys.Control));
            OpenShortKeyCmd.InputGestures.Add(new KeyGesture(Key.O, ModifierKeys.Control));
            CommandBindings.Add(new CommandBinding(SaveShortKeyCmd, tsbSave_Click));
            CommandBindings.Add(new CommandBinding(NewShortKeyCmd, tsbCreate_Click));
            CommandBindings.Add(new CommandBinding(OpenShortKeyCmd, tsbLoad_Click));
        }

        /// <summary>
        /// The static ReadAllSettings runs before the instance is built, so the static connection
        /// values are loaded when the instance and the window are tied together by SetComp.
        /// </summary>
        private void InitConnectionSettings()
        {
            ConnectionSettings.ReadAllSettings();
            ConnectionSetting = new ConnectionSettings();
            ConnectionSetting.SetComp(ref dalnoRenWindow);
        }

        private void SetStudioColorStyle()
        {
            BrushConverter brushConverter = new BrushConverter();
            PJ_backColor = (Brush)brushConverter.ConvertFromString("#003A4F");
            PJ_fontColor = (Brush)brushConverter.ConvertFromString("#C0C0C0");
            ChangeDisplayFormStyle(PJ_backColor, PJ_fontColor);
        }

        /// <summary>
        /// Applies one background and foreground pair across the chrome. The console and error list
        /// take the pair inverted. Second-level menu items use the static studio colours rather
        /// than the parameters, and entries that are not MenuItem objects (such as separators) are
        /// skipped.
        /// </summary>
        public void ChangeDisplayFormStyle(Brush NewBKColor, Brush NewFnColor)
        {
            MainStatusBar.Background = NewBKColor;
            MainStatusBar.Foreground = NewFnColor;
            StatusMessage.Foreground = NewFnColor;
            toolStrip2.Background = NewBKColor;
            toolStrip2.Foreground = NewFnColor;
            tvProject.Background = NewBKColor;
            tvProject.Foreground = NewFnColor;
            MenuBarDockPanel.Background = NewBKColor;
            menuStrip1.Background = NewBKColor;
            menuStrip1.Foreground = NewFnColor;
            QuickTab.Background = NewBKColor;
            ActiveTab.Background = NewBKColor;
            UploadTab.Background = NewBKColor;
            QuickTab_sub1.Background = NewBKColor;
            sysConsole.Background = NewFnColor;
            sysConsole.Foreground = NewBKColor;
            ErrorList.Background = NewFnColor;
            ErrorList.Foreground = NewBKColor;
            VersionLabel.Background = NewBKColor;
            VersionLabel.Foreground = NewFnColor;
            foreach (var Menu_item in menuStrip1.Items)
            {
                MenuItem item = Menu_item as MenuItem; if (item == null) { continue; }
                foreach (var item2 in item.Items)
                {
                    MenuItem Pitem = item2 as MenuItem; if (Pitem == null) { continue; }
                    Pitem.Background = PJ_fontColor;
                    Pitem.Foreground = PJ_backColor;
                }
            }
            ProgressBarMessage.Foreground = NewBKColor;
        }

        private void ProgreeBar_Reset()
        {
            // Called on a double-click of the bar and from the console's Clear All item.
            ProgressBarMessage.Text = "0 %";
            ProgreeBar.Value = 0;
        }

        /// <summary>
        /// Returns the bar to 0 % with the normal colour and fixed animation timings. Animation is
        /// turned on only while CompileLocking shows a running operation. Any exception is ignored,
        /// which leaves the bar partly reset.
        /// </summary>
        private void initProgreeBar(bool Animat)
        {
            try
            {
                ProgreeBar.Value = 0;
                ProgressBarMessage.Text = ProgreeBar.Value.ToString() + "%";
                ProgreeBar.Foreground = System.Windows.Media.Brushes.LawnGreen;
                ProgreeBar.IsAnimationEnabled = Animat;
                ProgreeBar.State = OperationState.Normal;
                ProgreeBar.DecreaseDuration = new TimeSpan(0, 0, 0, 0, 100);
                ProgreeBar.IncreaseDuration = new TimeSpan(0, 0, 0, 0, 200);
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Rebuilds the whole tree from Project: one root named after the project, then one program
        /// node per ProgramList entry in list order. Each node's GroupID equals its name, and
        /// rename and delete rely on that. Any exception leaves the tree as far as it got.
        /// </summary>
        private void setTVProject(string node = "")
        {
            try
            {
                PrjctNdCll.Clear();
                ProjectNode tempNode = new ProjectNode();
                tempNode.Name = Project.ProjectName;
                tempNode.ImageSource = new BitmapImage(new Uri("/Images/folder.png", UriKind.Relative));
                tempNode.Groups = new ObservableCollection<GroupNode>();
                PrjctNdCll.Add(tempNode);
                foreach (Program Pg in Project.ProgramList)
                {
                    GroupNode Subnode = new GroupNode();
                    Subnode.Name = Pg.ProgramName;
                    Subnode.ImageSource = new BitmapImage(new Uri("/Images/P.png", UriKind.Relative));
                    Subnode.nodeType = 1;
                    Subnode.GroupID = Pg.ProgramName;
                    tempNode.Groups.Add(Subnode);
                }
                // ItemsSource is assigned before expanding because SetNodeExpandedState works on
                // generated containers, which exist only once the items are bound.
                tvProject.ItemsSource = PrjctNdCll;
                SetNodeExpandedState(tvProject, true);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Walks the tree recursively and expands or collapses every container that has children.
        /// ContainerFromItem returns null for items whose containers are not generated yet, and
        /// those items are skipped. When collapsing, a node whose header text equals
        /// "talsalia_PLCEditor.ProjectNode" keeps its state; when expanding, every node is
        /// expanded.
        /// </summary>
        private static void SetNodeExpandedState(ItemsControl control, bool expandNode)
        {
            try
            {
                if (control != null)
                {
                    foreach (var item in control.Items)
                    {
                        TreeViewItem childControl = control.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                        if (childControl != null && childControl.HasItems)
                        {
                            if (childControl.Header.ToString() != "talsalia_PLCEditor.ProjectNode" || expandNode)
                            {
                                childControl.IsExpanded = expandNode;
                            }
                            // UpdateLayout forces the child containers to be generated, so the
                            // recursive call below can reach grandchildren of a node that was just
                            // expanded.
                            if (childControl.ItemContainerGenerator.Status != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                            {
                                childControl.UpdateLayout();
                            }
                            SetNodeExpandedState(childControl, expandNode);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Returns the chosen folder, or an empty string on cancel or an empty selection. Callers
        /// treat empty as "abort".
        /// </summary>
        private string SetProjectFolder()
        {
            //建立folderBrowsingDialog物件 
            CommonOpenFileDialog folderBrowsingDlg = new CommonOpenFileDialog();

            folderBrowsingDlg.IsFolderPicker = true;
            //設定>>描述
            folderBrowsingDlg.Title = "Please Select Project Folder";

            if (folderBrowsingDlg.ShowDialog() == CommonFileDialogResult.Ok)
            {
                if (string.IsNullOrEmpty(folderBrowsingDlg.FileName))
                {
                    MessageBox.Show(this, "Folder path cannot be empty", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return string.Empty;
                }
                return folderBrowsingDlg.FileName;
            }
            return string.Empty;
        }

        private void CheckProjectSave()
        {
            // The Save buttons are enabled only after Changed(true), so they serve as the unsaved
            // flag. There is no Cancel choice, so the calling action goes on after either answer.
            if ((Project != null) && (Project.ProgramList.Count > 0) && (tsbSave.IsEnabled || tsmiSave.IsEnabled))
            {
                MessageBoxResult Resutl = MessageBox.Show(this, "Do you wannt to save Project befor exit?", "Project has not been saved!", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (Resutl == MessageBoxResult.Yes)
                {
                    tsbSave_Click(null, null);
                }
            }
        }

        /// <summary>
        /// The document window's title is the program name. EditTab_MouseUp maps a clicked tab back
        /// to the tree node through it. If the window is not active, it is closed and rebuilt
        /// around InterpreterContent and cannot be closed by the user; an active window is only
        /// retitled. The declaration window is always closed.
        /// </summary>
        private void OpenEditWindow(string Title)
        {
            if (!Interpreter_EditWindow.IsActive)
            {
                Interpreter_EditWindow.Close();
                Interpreter_EditWindow = new DocumentWindow(dockSite, null, Title, null, InterpreterContent);
                Interpreter_EditWindow.Activate(); Interpreter_EditWindow.IsOpen = true;
                Interpreter_EditWindow.Visibility = System.Windows.Visibility.Visible;
                Interpreter_EditWindow.Name = "Interpreter_EditWindow";
                Interpreter_EditWindow.CanClose = false;
                EditTab.SelectedWindow = Interpreter_EditWindow;
            }
            else
            {
                Interpreter_EditWindow.Title = Title;
            }

            Plot_Asst_DecWindow.Close(); Plot_Asst_DecWindow.IsOpen = false;
        }

        /// <summary>
        /// One floating panel serves both "Create Project" and "Create Program". Its Yes button
        /// runs Create_NewProject, which picks the branch from Project.Status, and the title only
        /// sets the label. Hiding EditTab also makes NewProgramBtn_Click and RemoveTVprojectNode
        /// return early while the panel is open.
        /// </summary>
        private void LanguSelPanel_show(string Title)
        {
            Project_ConfigWindow.Close();
            LanguSelPanel.Visibility = System.Windows.Visibility.Visible;
            Project_ConfigWindow = new ToolWindow(dockSite, "tool", Title, null, LanguSelPanel);
            Project_ConfigWindow.SizeToContentModes = SizeToContentModes.Floating;
            if (Title == "Create Project")
            {
                lblProjectName.Content = "Project Name";
            }
            else
            {
                lblProjectName.Content = "Program Name";
            }
            // get the current mouse position and display the docking window near that position
            System.Windows.Point Pos = Mouse.GetPosition(Application.Current.MainWindow);
            var _MousePos = PointToScreen(new System.Windows.Point(Pos.X, Pos.Y));
            Project_ConfigWindow.CanClose = false;
            FloatToolWindowProcessToolw(Project_ConfigWindow);// local method used to float the dockingwindow
            // The panel is placed at point (200, 150) of QuickTab. The screen point is divided by
            // the DPI factors because Float takes device-independent units.
            _MousePos = QuickTab.PointToScreen(new System.Windows.Point(200, 150));  //movie it near to  the quick toolbar
            Project_ConfigWindow.Float(new System.Windows.Point(_MousePos.X / DPI.DpiX, _MousePos.Y / DPI.DpiY));
            ProjectNameText.Text = "";
            ProjectNameText.Focus();
            EditTab.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Stops the tool window from docking, becoming a document, or minimising or maximising, so
        /// it stays a free-floating dialog.
        /// </summary>
        private void FloatToolWindowProcessToolw(ToolWindow TW)
        {
            // float the windwo and display right at the point
            TW.CanDock = false;// set this to false to make the toolwanw not dock when mouse is moving around
            TW.CanBecomeDocument = false;
            TW.HasOptionsButton = false;
            TW.CanStandardMdiMinimize = false;
            TW.CanStandardMdiMaximize = false;
            TW.Activate();
        }

        /// <summary>
        /// The sender decides Project.Status, and Create_NewProject later reads it. Ctrl+N (the
        /// window) and a menu item whose text contains "_New Project" give "tsbCreate". The tree,
        /// passed on by the context menu's Add &gt; Program item, gives "NewProgram". A Button
        /// gives its own Name.
        /// </summary>
        private void tsbCreate_Click(object sender, RoutedEventArgs e)
        {
            // A placeholder project is made so that Status can be stored before anything has been
            // created or loaded.
            if (Project == null)
            {
                Project = new InterpreterProject("", "");
            }
            string objName = sender.ToString();
            if (objName.Contains("Controls.Button"))
            {
                Project.Status = ((Button)sender).Name;
            }
            else if (objName.Contains("MainWindow") || objName.Contains("_New Project"))
            {
                Project.Status = "tsbCreate";
            }
            else if (objName.Contains("TreeView"))
            {
                Project.Status = "NewProgram";
            }


            // Any status other than "NewProgram" starts a new project: the user may first save the
            // old one, then picks a folder, and cancelling the folder dialog ends the action.
            if (Project.Status != "NewProgram")
            {
                CheckProjectSave();
                string NewPrjctPath = SetProjectFolder();
                if (!string.IsNullOrEmpty(NewPrjctPath))
                {
                    ProjectPath = NewPrjctPath;
                    LanguSelPanel_show("Create Project");
                }
            }
            else
            {
                LanguSelPanel_show("Create Program");
            }

        }
        /// <summary>
        /// Handles the Yes button of the name panel. An existing ProgramList with a status other
        /// than "tsbCreate" adds a program; otherwise a new project replaces Project. Both paths
        /// end by rebuilding the tree, selecting the last program in the list and closing the
        /// panel.
        /// </summary>
        private void Create_NewProject(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(ProjectNameText.Text))
                {
                    MessageBox.Show(this, "Illegal Empty Name!!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if ((Project.ProgramList != null) && (Project.Status != "tsbCreate"))
                {
                    // The duplicate check is case-sensitive, while tree selection matches names
                    // regardless of case.
                    int index = Project.ProgramList.FindIndex(X => X.ProgramName == ProjectNameText.Text);
                    if (index != -1)
                    {
                        MessageBox.Show(this, "Duplicate Name!!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    Program newProgram = new Program(ProjectNameText.Text, "");
                    Project.ProgramList.Add(newProgram);
                }
                else
                {

                    // A new project gets one program named "Main", and its file path is built from
                    // the chosen folder and the entered name. For example, folder X and name Demo
                    // give X\Demo.talsaliaProject. The project is saved and added to the recent
                    // list at once.
                    Project = new InterpreterProject(ProjectNameText.Text, "");
                    Program newProgram = new Program("Main", "");
                    Project.ProgramList.Add(newProgram);
                    ProjectName = ProjectPath + "\\" + Project.ProjectName + ".talsaliaProject";
                    SaveProject();
                    WriteRecentFile(sender, e);
                    tsmiSave_as.IsEnabled = true;
                }
                setTVProject();
                Program_TreeViewSelectChange(tvProject, Project.ProgramList[Project.ProgramList.Count - 1].ProgramName, "GroupNode");//select the new created program
                // Records the active document title so that EditTab_MouseUp does not select the
                // same program again.
                SelectedWindowName = tabbedMdiHost.PrimaryWindow.Title;
                Project_ConfigWindow.Visibility = System.Windows.Visibility.Hidden;
                Project_ConfigWindow.IsOpen = false;
                Project_ConfigWindow.Close();
                ActiveTab.Visibility = System.Windows.Visibility.Visible;

            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// Loads a project from the path chosen by the sender type. A MenuItem whose header
        /// contains ".TALSALIAPROJECT" (in any case) is a recent-file entry and is loaded directly.
        /// Other menu items, buttons and Ctrl+O open a file dialog. A string (command line) is used
        /// only if its extension is exactly ".talsaliaProject". Every early return and the end of
        /// the method close the splash screen with a one-second fade.
        /// </summary>
        private void tsbLoad_Click(object sender, RoutedEventArgs e)
        {
            sysConsole.Text = "";
            // Show(false) stops the splash screen from closing on its own, so each exit path below
            // closes it.
            SplashScreen SS = new SplashScreen("/Images/LOADING.png"); SS.Show(false);
            initProgreeBar(false);//初始化進度條
            Project_ConfigWindow.Visibility = System.Windows.Visibility.Hidden;
            Project_ConfigWindow.IsOpen = false;
            Project_ConfigWindow.Close();
            Plot_Asst_DecWindow.Visibility = System.Windows.Visibility.Hidden;
            Plot_Asst_DecWindow.IsOpen = false;
            Plot_Asst_DecWindow.Close();
            try
            {
                CheckProjectSave();
                if (ProjectName == "")
                {
                    EditTab.Visibility = System.Windows.Visibility.Hidden;
                }


                #region "Load file by different command"
                switch (sender.GetType().Name)
                {
                    case "MenuItem":
                        MenuItem menuItem = (MenuItem)sender;
                        if (menuItem.Header.ToString().ToUpper().Contains(".TALSALIAPROJECT"))
                        {
                            ProjectName = menuItem.Header.ToString();
                            ProjectPath = System.IO.Path.GetDirectoryName(ProjectName);
                        }
                        else
                        {
                            if (ShowFilePathSelectWindow() == false)
                            {
                                SS.Close(TimeSpan.FromSeconds(1));
                                return;
                            };
                        }
                        break;
                    case "Button":
                        if (ShowFilePathSelectWindow() == false)
                        {
                            SS.Close(TimeSpan.FromSeconds(1));
                            return;
                        };
                        break;
                    case "MainWindow":
                        if (ShowFilePathSelectWindow() == false)
                        {
                            SS.Close(TimeSpan.FromSeconds(1));
                            return;
                        };
                        break;
                    case "String":
                        string cmdPathName = sender.ToString();
                        if (System.IO.Path.GetExtension(cmdPathName) != ".talsaliaProject")
                        {
                            SS.Close(TimeSpan.FromSeconds(1));
                            return;
                        }
                        ProjectName = cmdPathName;
                        ProjectPath = System.IO.Path.GetDirectoryName(ProjectName);
                        break;
                }

                #endregion
                // Only one sender type sets ProjectName above. For any other type, the current
                // ProjectName is loaded again.
                ProjectToClass();
                Title = ProjectName;
                tsmiSave_as.IsEnabled = true;
                WriteRecentFile(sender, e);
                setTVProject();
                if ((Project.ProgramList != null) && (Project.ProgramList.Count > 0))
                {
                    // Selecting the first program loads its text into the editor through
                    // tvProject_SelectedItemChanged.
                    Program_TreeViewSelectChange(tvProject, Project.ProgramList[0].ProgramName, "GroupNode");
                }
                ActiveTab.Visibility = System.Windows.Visibility.Visible;

            }
            catch (Exception)
            {

            }
            SS.Close(TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// ProjectName and ProjectPath change only when the dialog returns OK. Cancel returns false
        /// and leaves both as they were.
        /// </summary>
        private bool ShowFilePathSelectWindow()
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.DefaultExt = ".talsaliaProject";
            openFileDialog1.Filter = "talsalia Project(*.talsaliaProject)|*.talsaliaProject";
            bool? userClickOK = openFileDialog1.ShowDialog();
            if (userClickOK == true)
            {
                ProjectName = openFileDialog1.FileName;
                ProjectPath = System.IO.Path.GetDirectoryName(openFileDialog1.FileName);
            }
            else
            {
                return false;
            }
            return true;
        }


        private void ProjectToClass()
        {
            Project = XMLSerialize.DeserializeFromXml<InterpreterProject>(ProjectName);
            // Clearing ProgramName means no program owns the editor, so the first selection in the
            // new project loads its program without writing the old editor text into it.
            Project.ProgramName = "";
            ClearPauseInfo();
        }


        private void tsbSave_Click(object sender, RoutedEventArgs e)
        {
            SaveProject();
        }

        /// <summary>
        /// Saves under a new path and renames the project to the file name without its extension.
        /// The root tree node is renamed in place instead of rebuilding the tree, which keeps the
        /// current selection.
        /// </summary>
        private void tsmiSave_as_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog2 = new SaveFileDialog();
            saveFileDialog2.FileName = Project.ProjectName;
            saveFileDialog2.DefaultExt = ".talsaliaProject";
            saveFileDialog2.Filter = "talsalia Project(*.talsaliaProject)|*.talsaliaProject";
            bool? userClickOK = saveFileDialog2.ShowDialog();
            if (userClickOK == true)
            {
                Title = saveFileDialog2.FileName;
                ProjectName = saveFileDialog2.FileName;
                ProjectPath = System.IO.Path.GetDirectoryName(saveFileDialog2.FileName);
                Project.ProjectName = System.IO.Path.GetFileNameWithoutExtension(saveFileDialog2.FileName);
                SaveProject();
                WriteRecentFile(sender, e);
                if (tvProject.Items != null && tvProject.Items.Count > 0)
                {
                    ProjectNode Root = ((ProjectNode)tvProject.Items[0]);
                    Root.Name = Project.ProjectName;
                    tvProject.Items.Refresh();
                    SetNodeExpandedState(tvProject, true);
                }
                Changed(false, "tsbSaveAs_Click");
            }
        }

        /// <summary>
        /// Rebuilds the recent-projects submenu from the stored records each time the mouse event
        /// fires, and numbers the entries from 1 through their Icon.
        /// </summary>
        private void ReadRecentFile(object sender, MouseEventArgs e)
        {
            Recentfile ReadFilecs = new Recentfile();
            try
            {
                ReadFilecs.CheckFileExists(ProjectName, false);
                List<NamenValue> namenValues = ReadFilecs.ReadRecord();
                tsmiRecentPJ.Items.Clear();
                int Index1 = 1;
                foreach (NamenValue RecentTxt in namenValues)
                {
                    MenuItem HistroyMenu = new MenuItem();
                    // In a WPF menu header a single underscore marks an access key, so underscores
                    // are doubled to show the path literally. The click handler undoes this before
                    // loading.
                    if (RecentTxt.Name.Contains("_")) { HistroyMenu.Header = RecentTxt.Name.Replace("_", "__"); }//replace the original name with new name
                    else HistroyMenu.Header = RecentTxt.Name;
                    // Records hold UTC time strings, written by WriteRecentFile; the tooltip shows
                    // them in local time.
                    HistroyMenu.ToolTip = TimeZoneInfo.ConvertTimeFromUtc(Convert.ToDateTime(RecentTxt.Value), TimeZoneInfo.Local);
                    HistroyMenu.Icon = Index1; Index1++;
                    HistroyMenu.Background = PJ_fontColor;
                    HistroyMenu.Foreground = PJ_backColor;
                    tsmiRecentPJ.Items.Add(HistroyMenu);
                    HistroyMenu.Click += delegate (object sender2, RoutedEventArgs e2)
                    {
                        // Remove the House mark(_) before read file
                        string str_IconIndex = HistroyMenu.Header.ToString();
                        if (str_IconIndex.Contains("__"))
                        {
                            HistroyMenu.Header = str_IconIndex.Replace("__", "_");
                        }
                        string FilePathName = HistroyMenu.Header.ToString();
                        // A missing file is not loaded; the user is offered removal of its record.
                        // An existing file is loaded with this menu item as sender, so
                        // tsbLoad_Click takes the path from the header.
                        if (!System.IO.File.Exists(FilePathName))
                        {
                            MessageBoxResult Result = MessageBox.Show("Invalid path '" + FilePathName + "'" + Environment.NewLine + " Do you want to delete the path record?", "Can not find the file", MessageBoxButton.YesNo, MessageBoxImage.Error);
                            if (Result == MessageBoxResult.Yes)
                            {
                                ReadFilecs.RemoveRecentFileData(FilePathName, ProjectName);
                            }
                        }
                        else tsbLoad_Click(sender2, e2);
                    };
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Moves the current project to the top of the recent list with a UTC timestamp in
        /// "yyyy/MM/dd HH:mm:ss" form. An earlier record with the same path is removed first, so
        /// each path appears once. Nothing is written when CheckFileExists returns false, and any
        /// exception is ignored.
        /// </summary>
        private void WriteRecentFile(object sender, RoutedEventArgs e)
        {
            try
            {
                Recentfile WriteFilecs = new Recentfile();
                if (WriteFilecs.CheckFileExists(ProjectName, false))
                {
                    List<NamenValue> namenValues = WriteFilecs.ReadRecord();
                    NamenValue existing = namenValues.FirstOrDefault(x => x.Name == ProjectName);
                    if (existing != null)
                    {
                        namenValues.Remove(existing);
                    }
                    NamenValue NewNamenValue = new NamenValue();
                    NewNamenValue.Name = ProjectName.Trim();
                    NewNamenValue.Value = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss"); ;
                    namenValues.Insert(0, NewNamenValue);
                    WriteFilecs.WriteRecord(namenValues);
                }
                else
                {
                    return;
                };
            }
            catch (Exception)
            {
            }
        }

        private void Project_ConfigWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (Project_ConfigWindow.IsFloating)
            {
                Window win1 = GetWindow(Plot_Asst_DecWindow);
                win1.MinHeight = LanguSelPanel.Height; win1.MaxHeight = LanguSelPanel.Height;
            }
        }

        private void Project_Yesbtn_Click(object sender, RoutedEventArgs e)
        {
            Create_NewProject(sender, e);
        }

        /// <summary>
        /// Recursively selects every tree node whose name matches ProgramName, ignoring case; for
        /// example "main" matches the node "Main". Selection raises tvProject_SelectedItemChanged,
        /// so this is how code elsewhere switches the editor to a program. NodeType picks the
        /// header cast; a node of the other type fails the cast, and that failure is ignored for
        /// that node only.
        /// </summary>
        public void Program_TreeViewSelectChange(ItemsControl Control, string ProgramName, string NodeType = "")
        {
            try
            {
                if (Control != null)
                {
                    foreach (var item in Control.Items)
                    {
                        TreeViewItem childControl = Control.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                        try
                        {
                            if (NodeType == "ProjectNode")
                            {
                                if (ProgramName.ToUpper() == ((ProjectNode)childControl.Header).Name.ToUpper())
                                {
                                    childControl.IsSelected = true;
                                    childControl.Focus(); childControl.BringIntoView();
                                }
                            }
                            else if (NodeType == "GroupNode")
                            {
                                if (ProgramName.ToUpper() == ((GroupNode)childControl.Header).Name.ToUpper())
                                {
                                    childControl.IsSelected = true;
                                    childControl.Focus(); childControl.BringIntoView();
                                }
                            }
                        }
                        catch (Exception)
                        {

                        }

                        // Forces child containers to be generated so that the recursion can look
                        // into nodes whose children have never been shown.
                        if (childControl.ItemContainerGenerator.Status != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                        {
                            childControl.UpdateLayout();
                        }
                        Program_TreeViewSelectChange(childControl, ProgramName, NodeType);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Cancels the name panel. The editor tab comes back only when the title no longer holds
        /// the startup "dalnoRen" text, that is, after a project file has been loaded or saved
        /// under a new name.
        /// </summary>
        private void ResetLanguSelPanel(object sender, RoutedEventArgs e)
        {
            LanguSelPanel.Visibility = System.Windows.Visibility.Hidden;
            ProjectNameText.Text = "";
            Project_ConfigWindow.Close();
            if (!Title.Contains("dalnoRen"))
            {
                EditTab.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void ProjectNameText_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter with a non-empty name behaves like clicking Yes. Focus moves to the button
            // first, which takes focus away from the text box.
            if ((e.Key == Key.Return) && (ProjectNameText.Text != ""))
            {
                Project_YesBtn.Focus();
                Project_Yesbtn_Click(sender, null);
            }
        }

        private void ProgreeBar_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ProgreeBar_Reset();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Same unsaved test as CheckProjectSave, but with a Cancel choice that can stop the
            // window from closing.
            if ((Project != null) && (Project.ProgramList.Count > 0) && (tsbSave.IsEnabled || tsmiSave.IsEnabled))
            {

                var Resutl = MessageBox.Show(this, "Do you wannt to save Project befor exit?", "Project has not been saved!", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (Resutl == MessageBoxResult.Yes)
                {
                    tsbSave_Click(sender, null);
                }
                else if (Resutl == MessageBoxResult.Cancel)
                {
                    // Cancel keeps the window open, and the controller connection with it.
                    e.Cancel = true;
                    return;
                }
            }
            // Reached after Yes or No, so the socket session is closed whenever the window
            // actually closes.
            ConnectionSetting.DisconnectScoketServer();
        }


        private void tsmiExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// A program node loads that program. The root node clears ProgramName, so while the root
        /// is selected no program receives the editor text on focus loss or on the next switch. In
        /// Debug Mode, the pause marker and error position are then redrawn for the program just
        /// shown.
        /// </summary>
        private void tvProject_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            object selectedObj = tvProject.SelectedItem;
            e.Handled = true;
            if (selectedObj == null)
            {
                return;
            }
            string NodeType = tvProject.SelectedItem.GetType().Name;
            try
            {
                if (NodeType == "GroupNode")
                {
                    GroupNode GrpNode = (GroupNode)selectedObj;
                    int LoadIndexValue = ProgramSiwtchSave_n_Load(GrpNode);
                    // -1 means the node's name matched no program, and nothing else is updated.
                    if (LoadIndexValue == -1) { return; }
                    SelectedWindowName = tabbedMdiHost.PrimaryWindow.Title;
                    if (StatusMessage.Text == "Debug Mode")
                    {
                        Program_Paint();
                    }
                }
                else
                {
                    Project.ProgramName = "";
                    SelectedWindowName = "";
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Redraws the debug decorations after a switch. The current-statement marker is shown only
        /// if the program now in the editor is the paused one. PauseLine is 1-based, so a PauseLine
        /// of 5 marks Lines[4]. If the first error belongs to this program, that line is selected
        /// and squiggled.
        /// </summary>
        private void Program_Paint()
        {
            try
            {
                document.IndicatorManager.CurrentStatement.Clear();
                if (Project.ProgramName == Project.PauseProgram && Project.PauseLine > 0)
                {
                    int index = Project.PauseLine - 1;
                    document.IndicatorManager.CurrentStatement.SetInstance(new TextSnapshotRange(InterpretertextBox.ActiveView.CurrentSnapshot, InterpretertextBox.ActiveView.CurrentSnapshot.Lines[index].StartOffset));
                }

                SquiggTag.CleanErrorSquiggleTag(InterpretertextBox);
                if (ErrorList.Items.Count > 0)
                {
                    if (Project.ProgramName == ((IParseErrorInfo)ErrorList.Items[0]).Source)
                    {
                        int LinePOS = Convert.ToInt32(((IParseErrorInfo)ErrorList.Items[0]).Line);
                        if (LinePOS > 0)
                        {
                            FocusProgram_Text(InterpretertextBox, LinePOS);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the list index of the clicked program, or -1 if none matches. When it differs
        /// from the program in the editor, the editor text and scroll line are stored back first,
        /// and only then is the text overwritten. Doing this the other way round would lose the
        /// edits. The editor window is opened or retitled in every case.
        /// </summary>
        private int ProgramSiwtchSave_n_Load(GroupNode GrpNode)
        {
            int lIndex = -1, GrpIndex = -1;
            try
            {
                lIndex = Project.ProgramList.FindIndex(x => x.ProgramName == Project.ProgramName);
                GrpIndex = Project.ProgramList.FindIndex(x => x.ProgramName == GrpNode.Name);
                if (GrpIndex == -1) { return -1; }
                if (lIndex != GrpIndex)
                {
                    if (lIndex != -1)
                    {
                        SaveEditorProgram(lIndex);
                    }
                    InterpretertextBox.Text = Project.ProgramList[GrpIndex].ProgramContent;
                    // ScrollVoffset holds the top line recorded by SaveEditorProgram, so each
                    // program reopens at the line where it was left.
                    InterpretertextBox.ActiveView.Scroller.ScrollTo(new TextViewScrollState(new TextPosition((int)Project.ProgramList[GrpIndex].ScrollVoffset, 0)));
                    Project.ProgramName = Project.ProgramList[GrpIndex].ProgramName;
                }
                OpenEditWindow(GrpNode.Name);
            }
            catch (Exception)
            {
            }
            return GrpIndex;
        }

        /// <summary>
        /// store the st_Editor program content
        /// </summary>
        /// <param name="curProgramIndx"></param>
        private void SaveEditorProgram(int curProgramIndx)
        {
            // A negative index means no program owns the editor (ProgramName empty or not in the
            // list), so nothing is stored.
            if (curProgramIndx < 0)
            {
                return;
            }
            Project.ProgramList[curProgramIndx].ProgramContent = InterpretertextBox.Text;
            Project.ProgramList[curProgramIndx].ScrollVoffset = InterpretertextBox.ActiveView.ScrollState.Position.Line;
        }

        private void InterpretertextBox_DocumentTextChanged(object sender, EditorSnapshotChangedEventArgs e)
        {
            // Only a change that follows a key press counts as an edit. Resetting the flag
            // afterwards keeps later programmatic text changes from marking the project unsaved.
            if (IsTextChange)
            {
                Changed(true, "InterpretertextBox_DocumentTextChanged");
            }
            IsTextChange = false;
        }

        private void InterpretertextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            IsTextChange = true;
        }

        /// <summary>
        /// The enabled state of the two Save controls is the project's unsaved flag, which
        /// CheckProjectSave and Window_Closing read. A bar left at 100 % is reset so that a
        /// finished run does not keep showing after new edits. Caller is not used.
        /// </summary>
        public void Changed(bool value, string Caller = "")
        {
            tsbSave.IsEnabled = value;
            tsmiSave.IsEnabled = value;
            if (ProgreeBar.Value == 100)
            {
                initProgreeBar(false);
            }
        }

        private void SaveProject()
        {
            try
            {
                // Ctrl+S leaves the focus in the editor, so its text is stored here as on focus loss.
                SaveEditorProgram(Project.ProgramList.FindIndex(x => x.ProgramName == Project.ProgramName));
                // The XML file at ProjectName holds the whole project. Program files are written
                // beside it from ProjectPath, and UploadFileToInterpreterServer calls this method
                // before sending files from ProjectPath\tmp.
                XMLSerialize.Serialize2Xml(ProjectName, Project);
                Program.SaveProgramFiles(Project, ProjectPath);  //output program files
                Changed(false, "SaveProject");
            }
            catch (Exception ex)
            {
                // The Save buttons stay enabled, so the project still counts as unsaved.
                MessageBox.Show(this, "Project could not be saved: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Keeps the current Program object in step with the editor whenever focus leaves it, so
        /// menu actions such as Copy and Save see the latest text.
        /// </summary>
        private void InterpretertextBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            int lIndex = Project.ProgramList.FindIndex(x => x.ProgramName == Project.ProgramName);
            SaveEditorProgram(lIndex);
        }

        private void EditTab_MouseUp(object sender, MouseButtonEventArgs e)
            {
            // Clicking a document tab selects the tree node with the same title, and that
            // selection loads the program. Clicking the tab that is already current is ignored.
            if (e.Source is TabbedMdiContainer) //mouse select a new editor program
            {
                if (SelectedWindowName == EditTab.SelectedWindow.Title)  //same as the previos editor Program
                {
                    return;
                }
                Program_TreeViewSelectChange(tvProject, EditTab.SelectedWindow.Title, "GroupNode");
            }
        }

        #region TreeView
        /// <summary>
        /// Selects the node under the cursor before building its menu, so that the menu acts on
        /// that node. The click must land on a node's TextBlock; any other source throws, the
        /// exception is ignored and no menu is set, because the old menu was cleared first.
        /// </summary>
        private void tvProject_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                tvProject.ContextMenu = null;
                object selectedNode = new object();
                string StrTest = ((TextBlock)e.OriginalSource).Text;
                string strSourceType = ((TextBlock)e.OriginalSource).DataContext.ToString();
                strSourceType = Recentfile.TakeoffMark(strSourceType, '.', 2);
                Program_TreeViewSelectChange(tvProject, StrTest, strSourceType);
                if (((System.Windows.Controls.TreeView)e.Source).SelectedItem != null)
                {
                    selectedNode = ((System.Windows.Controls.TreeView)e.Source).SelectedItem;
                    if (selectedNode.GetType().Name == "GroupNode")
                    {
                        CurrentSelectedNode = ((GroupNode)selectedNode);
                    }
                }
                CreateGeneralNodeMenu(sender, e, selectedNode);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The root node gets Add &gt; Program and Paste. A program node gets Rename, Copy, Paste
        /// and Delete. Any other item gets no menu. DeleteNodeType records which kind of node the
        /// menu belongs to.
        /// </summary>
        private void CreateGeneralNodeMenu(object sender, MouseButtonEventArgs e, object selectedNode)
        {
            ContextMenu NodeMenu = new ContextMenu();  //rigth-click pop-up menu
            string MenuName = Recentfile.TakeoffMark(selectedNode.ToString(), '.', 2);
            DeleteNodeType = MenuName;
            //----create menuitem ADD-----
            MenuItem AddMenu = new MenuItem() { Header = "Add", Icon = new System.Windows.Controls.Image() { Source = new BitmapImage(new Uri("/Images/Add_32x32.png", UriKind.Relative)) } };
            MenuItem TaskMenu = new MenuItem() { Header = "Program", Icon = new System.Windows.Controls.Image() { Source = new BitmapImage(new Uri("/Images/POU32x32.png", UriKind.Relative)) } };
            TaskMenu.Click += delegate (object o, RoutedEventArgs args)
            {
                // The editor text is stored before the name panel opens, because creating a
                // program later switches the editor to the new program.
                int LoadIndexValue = Project.ProgramList.FindIndex(x => x.ProgramName == Project.ProgramName);
                SaveEditorProgram(LoadIndexValue);
                // Passes the tree as sender, which makes tsbCreate_Click choose "NewProgram".
                NewProgramBtn_Click(sender, null);
            };
            AddMenu.Items.Add(TaskMenu);

            //----create menuitem Rename-----
            MenuItem RenameMenu = new MenuItem() { Header = "Rename", Icon = new System.Windows.Controls.Image() { Source = new BitmapImage(new Uri("/Images/Rename32x32.png", UriKind.Relative)) } };
            RenameMenu.Click += delegate (object o, RoutedEventArgs args)
            {
                System.Windows.Point Pos = Mouse.GetPosition(tvProject);
                TVProject_NodeRename(Pos);
            };

            //----create menu Copy-----
            MenuItem Copy_MenuItem = new MenuItem() { Header = "Copy", Icon = new System.Windows.Controls.Image() { Source = new BitmapImage(new Uri("/Images/Copy16.png", UriKind.Relative)) } };
            Copy_MenuItem.Click += delegate (object o, RoutedEventArgs args)
            {
                Clipboard_ExportProgram();
            };

            //----create menu Paste-----
            MenuItem Paste_MenuItem = new MenuItem() { Header = "Paste", Icon = new System.Windows.Controls.Image() { Source = new BitmapImage(new Uri("/Images/Paste16.png", UriKind.Relative)) } };
            Paste_MenuItem.Click += delegate (object o, RoutedEventArgs args)
            {
                Clipboard_ImportProgram();
                // Paste adds a program, so the project is marked unsaved.
                Changed(true, "Import Prgogram");
            };
            //----create menu Delete-----
            MenuItem DeleteMenu = new MenuItem() { Header = "Delete", Icon = new System.Windows.Controls.Image() { Source = new BitmapImage(new Uri("/Images/Delete_32x32.png", UriKind.Relative)) } };
            DeleteMenu.Click += delegate (object o, RoutedEventArgs args)
            {
                RemoveTVprojectNode();
            };
            switch ((selectedNode.GetType().Name))
            {
                case "ProjectNode":
                    NodeMenu.Items.Add(AddMenu);
                    NodeMenu.Items.Add(Paste_MenuItem);
                    tvProject.ContextMenu = NodeMenu;
                    break;
                case "GroupNode":
                    NodeMenu.Items.Add(RenameMenu); NodeMenu.Items.Add(Copy_MenuItem);
                    NodeMenu.Items.Add(Paste_MenuItem);
                    NodeMenu.Items.Add(DeleteMenu);
                    tvProject.ContextMenu = NodeMenu;
                    break;
                default:
                    break;
            }
        }

        private void NewProgramBtn_Click(object sender, MouseButtonEventArgs e)
        {
            // A hidden editor tab means a name panel is open or no program is shown, and the
            // request is ignored.
            if (EditTab.Visibility == System.Windows.Visibility.Hidden)
            {
                return;
            }
            tsbCreate_Click(sender, null);
        }

        /// <summary>
        /// Opens a floating rename dialog at the given tree point. Only a program node gives an
        /// original name; any other node opens the dialog with an empty box. Escape closes the
        /// window.
        /// </summary>
        private void TVProject_NodeRename(System.Windows.Point POS)
        {
            try
            {
                object SelectedNode = tvProject.SelectedItem;
                string strSourceType = Recentfile.TakeoffMark(SelectedNode.ToString(), '.', 2);
                string OrgName = "";
                switch (strSourceType)
                {
                    case "GroupNode":
                        GroupNode GKTR = (GroupNode)SelectedNode;
                        OrgName = GKTR.Name;
                        break;
                }
                Project_ConfigWindow.Close();
                Project_ConfigWindow = new ToolWindow(dockSite, "tool", "Please input new name for modify", null, NewOPConfirmPanel(OrgName));
                Project_ConfigWindow.SizeToContentModes = SizeToContentModes.Floating;
                System.Windows.Point Pos = Mouse.GetPosition(Application.Current.MainWindow);
                var _MousePos = PointToScreen(new System.Windows.Point(POS.X, POS.Y));
                Project_ConfigWindow.Float(new System.Windows.Point(_MousePos.X / DPI.DpiX, _MousePos.Y / DPI.DpiY));
                Project_ConfigWindow.CanClose = false;
                FloatToolWindowProcessToolw(Project_ConfigWindow);// local method used to float the dockingwindow
                Project_ConfigWindow.KeyDown += delegate (object sender, KeyEventArgs args)
                {
                    if (args.Key == Key.Escape)
                    {
                        Project_ConfigWindow.Close();
                    }
                };

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Builds the fixed 260×100 rename panel. The box starts with the original name selected,
        /// and TempTxtRecord is seeded with it. Pressing OK without typing therefore finds the
        /// original name in the list and shows "Duplicate Name!!". IsDefault and IsCancel let Enter
        /// and Escape press the two buttons.
        /// </summary>
        private Grid NewOPConfirmPanel(string OrgName)
        {
            Grid NewGrid = new Grid();
            BrushConverter brushConverter = new BrushConverter();
            Brush BkColor = (Brush)brushConverter.ConvertFromString("#FFD3D3D3");
            NewGrid.Background = BkColor;
            NewGrid.Width = 260; NewGrid.Height = 100;
            NewGrid.VerticalAlignment = VerticalAlignment.Top; NewGrid.HorizontalAlignment = HorizontalAlignment.Left;
            TextBox value_OP = new TextBox();
            TempTxtRecord = OrgName;
            value_OP.Text = OrgName; value_OP.SelectAll(); value_OP.Width = 165; value_OP.Height = 23;
            value_OP.VerticalAlignment = VerticalAlignment.Top; value_OP.HorizontalAlignment = HorizontalAlignment.Left;
            value_OP.Margin = new Thickness() { Left = 30, Top = 30, Right = 0, Bottom = 0 };
            value_OP.TextChanged += new TextChangedEventHandler(Messagelabel_TextChanged);

            Button Ok_Btn = new Button();
            Ok_Btn.Content = "OK"; Ok_Btn.IsDefault = true;
            Ok_Btn.Width = 75; Ok_Btn.Height = 23;
            Ok_Btn.VerticalAlignment = VerticalAlignment.Top; Ok_Btn.HorizontalAlignment = HorizontalAlignment.Left;
            Ok_Btn.Margin = new Thickness() { Left = 30, Top = 70, Right = 0, Bottom = 0 };
            Ok_Btn.Click += new RoutedEventHandler(RenameOkBtn_Click);

            Button _Btn = new Button();
            _Btn.Content = "Cancel"; _Btn.IsCancel = true;
            _Btn.Width = 75; _Btn.Height = 23;
            _Btn.VerticalAlignment = VerticalAlignment.Top; _Btn.HorizontalAlignment = HorizontalAlignment.Left;
            _Btn.Margin = new Thickness() { Left = 120, Top = 70, Right = 0, Bottom = 0 };
            _Btn.Click += new RoutedEventHandler(GlobalValueCancel_Click);
            NewGrid.Children.Add(value_OP); NewGrid.Children.Add(Ok_Btn); NewGrid.Children.Add(_Btn);
            return NewGrid;
        }


        private void Messagelabel_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox OG_Codetxt = (sender as TextBox);
            TempTxtRecord = OG_Codetxt.Text;
        }

        /// <summary>
        /// Applies a rename from the panel. Empty text and any name already in ProgramList
        /// (compared case-sensitively) are refused with no change. Otherwise the node's Name and
        /// GroupID and the matching Program entry all take the new name, the project is marked
        /// unsaved, and the renamed node is selected again after the refresh.
        /// </summary>
        private void RenameOkBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                object SelectedNode = tvProject.SelectedItem;
                string strSourceType = Recentfile.TakeoffMark(SelectedNode.ToString(), '.', 2);
                string OrgName = "";
                string ID1 = "";
                switch (strSourceType)
                {
                    case "GroupNode":
                        GroupNode GKTR = (GroupNode)SelectedNode;
                        OrgName = GKTR.Name; ID1 = GKTR.GroupID;
                        break;
                }
                if (SelectedNode == null) return;
                if ((ID1 == null) || (TempTxtRecord == "")) return;
                int index = Project.ProgramList.FindIndex(X => X.ProgramName == TempTxtRecord);
                if (index != -1)
                {
                    MessageBox.Show(this, "Duplicate Name!!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                Changed(true, "BtnOk_Click:Program");
                switch (strSourceType)
                {
                    case "GroupNode":
                        ((GroupNode)SelectedNode).Name = TempTxtRecord;
                        ((GroupNode)SelectedNode).GroupID = TempTxtRecord;
                        int pID3 = Project.ProgramList.FindIndex(X => X.ProgramName == OrgName);
                        Project.ProgramList[pID3].ProgramName = TempTxtRecord;
                        break;
                }
                tvProject.Items.Refresh();
                SetNodeExpandedState(tvProject, true);
                Program_TreeViewSelectChange(tvProject, TempTxtRecord, "GroupNode");//select the new created program
                Project_ConfigWindow.Visibility = System.Windows.Visibility.Hidden;
                Project_ConfigWindow.Close();
                EditTab.Visibility = System.Windows.Visibility.Visible;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Shared Cancel for the rename and delete panels. The editor tab is shown again only if
        /// the project has at least one program.
        /// </summary>
        private void GlobalValueCancel_Click(object sender, RoutedEventArgs e)
        {
            Project_ConfigWindow.Close();
            if ((Project.ProgramList != null) && (Project.ProgramList.Count > 0))
            {
                EditTab.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Copy does not place program text on the clipboard. It writes the selected program as
        /// indented JSON to ProjectPath\tmp\&lt;name&gt;.txtProgram and copies that file path; null
        /// properties are left out. Paste then reads the path back, so programs can be copied
        /// between projects.
        /// </summary>
        private void Clipboard_ExportProgram()
        {
            Program ExportProgram = GetExportProgram();

            if (ExportProgram == null)
            {
                return;
            }
            string ProgramFilePath = GetProgramFilePath();
            string FilePathName = System.IO.Path.Combine(ProgramFilePath, ExportProgram.ProgramName + ".txtProgram");  // file path name = C:\ProjectFile + *.talsaliaProject
            // The right-click already made this program the one in the editor, so the live editor
            // text is exported rather than the last stored copy.
            ExportProgram.ProgramContent = InterpretertextBox.Text;
            var jsonSerializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
            };
            jsonSerializerSettings.PreserveReferencesHandling = PreserveReferencesHandling.Objects;
            string ProgramString = JsonConvert.SerializeObject(ExportProgram, Formatting.Indented, jsonSerializerSettings);
            System.IO.File.WriteAllText(FilePathName, ProgramString);
            Clipboard.SetText(FilePathName);
        }

        /// <summary>
        /// Imports the .txtProgram file named on the clipboard. If its name is already taken,
        /// NameID_Generator gives it the next free "_copyN" name. The program is appended, the tree
        /// is rebuilt and the new node is selected, which loads it into the editor.
        /// </summary>
        private void Clipboard_ImportProgram()
        {
            string ImportFilePath = GetImportProgramPath();
            if (ImportFilePath == String.Empty) { return; }
            string FileExtension = System.IO.Path.GetExtension(ImportFilePath);
            if (FileExtension == ".txtProgram")
            {
                string FileString = System.IO.File.ReadAllText(ImportFilePath);
                Program ImportProgram = JsonConvert.DeserializeObject<Program>(FileString);
                List<string> GroupNameList = Project.ProgramList.Select(x => x.ProgramName).ToList();
                string TmpName = ImportProgram.ProgramName;
                ImportProgram.ProgramName = NameID_Generator(ImportProgram.ProgramName, GroupNameList);
                Project.ProgramList.Add(ImportProgram);
                setTVProject();
                Program_TreeViewSelectChange(tvProject, ImportProgram.ProgramName, "GroupNode");//select the new created program
            }
        }

        /// <summary>
        /// Returns null unless the selected tree item is a program node whose name is found in
        /// ProgramList.
        /// </summary>
        private Program GetExportProgram()
        {
            string ProgramName;
            if (tvProject.SelectedItem.GetType().Name != "GroupNode") { return null; }
            ProgramName = ((GroupNode)tvProject.SelectedItem).Name;
            if (!Project.ProgramList.Exists(x => x.ProgramName == ProgramName))
            {
                return null;
            }
            else
            {
                Program program = Project.ProgramList.FirstOrDefault(x => x.ProgramName == ProgramName);

                return program;
            }
        }

        private string GetProgramFilePath()
        {
            string subPath_1 = System.IO.Path.Combine(ProjectPath, "tmp"); // path = C:\PLCProject
            if (!System.IO.Directory.Exists(subPath_1))         // check path C:\PLCProject folder is exist or not
            {
                System.IO.Directory.CreateDirectory(subPath_1); // if not exist Creat Directory
            }
            return subPath_1;
        }

        /// <summary>
        /// Returns the clipboard text only if it looks like an existing .txtProgram location. An
        /// empty string is returned for an empty clipboard, a different extension (compared
        /// case-sensitively), a path the Path methods reject, or a directory that does not exist.
        /// </summary>
        private string GetImportProgramPath()
        {
            string FilePath = Clipboard.GetText();
            if (string.IsNullOrEmpty(FilePath))
            {
                return string.Empty;
            }
            string FileName;
            try
            {
                FileName = System.IO.Path.GetFileName(FilePath);
                if (System.IO.Path.GetExtension(FilePath) != ".txtProgram")
                {
                    return string.Empty;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }

            string subPath_0 = System.IO.Path.GetDirectoryName(FilePath);
            if (!System.IO.Directory.Exists(subPath_0)) { return string.Empty; }

            return FilePath;
        }

        /// <summary>
        /// Returns Name unchanged when no existing name equals it; otherwise returns the lowest
        /// free "_copyN" suffix.
        /// </summary>
        public string NameID_Generator(string Name, List<string> NameGroup)
        {
            string nameBase;
            string result = Name;
            if (!NameGroup.Exists(X => X == Name)) return result;
            nameBase = Name + "_copy";
            // Example: with Name "A" and existing names "A", "A_copy1" and "A_copy3", the sorted
            // matches are A_copy1 and A_copy3. Slot 1 is taken and slot 2 differs from A_copy3, so
            // "A_copy2" is returned and the gap is filled. Shorter names sort first, so A_copy10
            // follows A_copy9.
            List<string> GroupKeyword = NameGroup.Where(x => x.Contains(nameBase)).OrderBy(y => y.Length).ThenBy(y => y).ToList();
            // No copies yet, so the first copy of "A" becomes "A_copy1".
            if (GroupKeyword.Count == 0)
            {
                return nameBase + "1";
            }
            for (int X = 0; X < GroupKeyword.Count; X++)
            {
                result = nameBase + (X + 1).ToString();
                if (!GroupKeyword[X].Equals(result))
                {
                    return result;
                }
            }

            // Every slot from 1 to Count was taken in order; for example "A_copy1" and "A_copy2"
            // lead to "A_copy3".
            return nameBase + (GroupKeyword.Count + 1).ToString();
        }

        /// <summary>
        /// Asks before deleting. This works only for a program node with a non-empty GroupID and
        /// only while the editor tab is visible. The declaration panel is closed first so that just
        /// one floating panel is shown.
        /// </summary>
        private void RemoveTVprojectNode()
        {
            try
            {
                if (EditTab.Visibility == System.Windows.Visibility.Hidden) { return; }
                string TaskName = "";
                string StrTest = "";
                switch (DeleteNodeType)
                {
                    case "GroupNode":
                        TaskName = ((GroupNode)tvProject.SelectedItem).GroupID;
                        StrTest = ((GroupNode)tvProject.SelectedItem).Name;
                        break;
                }
                if (TaskName == null || TaskName == "") return;
                CloseDeclarPanel();
                DeleteNodePanelShow("Delete", ": " + StrTest);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Clears both input boxes and hides the declaration panel along with its window.
        /// </summary>
        private void CloseDeclarPanel()
        {
            cmdBox.Text = ""; VRNameBox.Text = ""; DeclarPanel.Visibility = System.Windows.Visibility.Hidden;
            Plot_Asst_DecWindow.Close();
        }

        /// <summary>
        /// Floats the delete confirmation at the mouse position, converted through the DPI factors.
        /// Escape closes it without deleting.
        /// </summary>
        private void DeleteNodePanelShow(string Message1, string Message2)
        {
            Project_ConfigWindow.Close();
            Project_ConfigWindow = new ToolWindow(dockSite, "tool", "Delete node", null, NewDeleteNodeGrid(Message1, Message2));
            Project_ConfigWindow.SizeToContentModes = SizeToContentModes.Floating;
            // get the current mouse position and display the docking window near that position
            System.Windows.Point Pos = Mouse.GetPosition(Application.Current.MainWindow);
            var _MousePos = PointToScreen(new System.Windows.Point(Pos.X, Pos.Y));
            Project_ConfigWindow.Float(new System.Windows.Point(_MousePos.X / DPI.DpiX, _MousePos.Y / DPI.DpiY));
            Project_ConfigWindow.CanClose = false;
            FloatToolWindowProcessToolw(Project_ConfigWindow);// local method used to float the dockingwindow
            Project_ConfigWindow.KeyDown += delegate (object sender, KeyEventArgs args)
            {
                if (args.Key == Key.Escape)
                {
                    Project_ConfigWindow.Close();
                }
            };
        }

        /// <summary>
        /// Sizes the panel to the question: the measured width of the text in Arial Narrow at size
        /// 18, plus 10, with a floor of 234. A message measuring 300 gives 310, and one measuring
        /// 150 gives 234. The label doubles underscores so that they show literally instead of
        /// marking an access key.
        /// </summary>
        private Grid NewDeleteNodeGrid(string message1, string message2)
        {
            FormattedText MessageText = new FormattedText(message1 + message2 + "?", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Arial Narrow"), 18, Brushes.Black, 1);
            Grid NewGrid = new Grid();
            BrushConverter brushConverter = new BrushConverter();
            Brush BkColor = (Brush)brushConverter.ConvertFromString("#FFD3D3D3");
            NewGrid.Background = BkColor;
            double GridWidth = MessageText.WidthIncludingTrailingWhitespace + 10 > 234 ? MessageText.WidthIncludingTrailingWhitespace + 10 : 234;
            NewGrid.Width = GridWidth; NewGrid.Height = 100;
            NewGrid.VerticalAlignment = VerticalAlignment.Top; NewGrid.HorizontalAlignment = HorizontalAlignment.Left;
            System.Windows.Controls.Label TmpLabel1 = new System.Windows.Controls.Label();
            TmpLabel1.Content = message1 + message2.Replace("_", "__") + "?";
            TmpLabel1.Width = GridWidth - 5; TmpLabel1.VerticalAlignment = VerticalAlignment.Top; TmpLabel1.HorizontalAlignment = HorizontalAlignment.Left;
            TmpLabel1.Margin = new Thickness() { Left = 30, Top = 20, Right = 0, Bottom = 0 };
            Button Ok_Btn = new Button();
            Ok_Btn.Content = "OK"; Ok_Btn.IsDefault = true;
            Ok_Btn.Width = 75; Ok_Btn.Height = 23;
            Ok_Btn.VerticalAlignment = VerticalAlignment.Top; Ok_Btn.HorizontalAlignment = HorizontalAlignment.Left;
            Ok_Btn.Margin = new Thickness() { Left = 30, Top = 70, Right = 0, Bottom = 0 };
            Ok_Btn.Click += new RoutedEventHandler(DeleteNodeYesBtn_Click);

            Button _Btn = new Button();
            _Btn.Content = "Cancel"; _Btn.IsCancel = true;
            _Btn.Width = 75; _Btn.Height = 23;
            _Btn.VerticalAlignment = VerticalAlignment.Top; _Btn.HorizontalAlignment = HorizontalAlignment.Left;
            _Btn.Margin = new Thickness() { Left = 120, Top = 70, Right = 0, Bottom = 0 };
            _Btn.Click += new RoutedEventHandler(GlobalValueCancel_Click);
            NewGrid.Children.Add(TmpLabel1); NewGrid.Children.Add(Ok_Btn); NewGrid.Children.Add(_Btn);
            return NewGrid;
        }


        private void DeleteNodeYesBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RemoveNode();

                Project_ConfigWindow.Visibility = System.Windows.Visibility.Hidden;
                Project_ConfigWindow.Close();

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Deletes the program behind the selected node. The program is looked up by the node's
        /// name, its tree entry is removed, and Switch_To_NextNode removes it from the project and
        /// selects a neighbour.
        /// </summary>
        private void RemoveNode()
        {
            try
            {
                string TaskName = ""; string ChildNodename = ""; Program itemtoremove = new Program();
                switch (DeleteNodeType)
                {
                    case "GroupNode":
                        TaskName = ((GroupNode)tvProject.SelectedItem).GroupID;
                        ChildNodename = ((GroupNode)tvProject.SelectedItem).Name;
                        break;
                }
                if (TaskName == null || TaskName == "") return;

                #region "Delete Tag_Name Task"
                itemtoremove = Project.ProgramList.Find(x => x.ProgramName == ChildNodename);
                Program_TreeViewRemoveNode(tvProject, itemtoremove.ProgramName, "GroupNode");
                Switch_To_NextNode(itemtoremove);
                #endregion
            }
            catch (Exception)
            {

            }
        }

        public void Program_TreeViewRemoveNode(ItemsControl Control, string ProgramName, string NodeType = "")
        {
            try
            {
                if (Control != null)
                {
                    foreach (var item in Control.Items)
                    {
                        TreeViewItem childControl = Control.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                        try
                        {
                            if (NodeType == "GroupNode")
                            {
                                if (((GroupNode)childControl.Header).Name == ProgramName)
                                {
                                    Control.Items.Remove(childControl);
                                }
                            }
                        }
                        catch (Exception)
                        {

                        }

                        if (childControl.ItemContainerGenerator.Status != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                        {
                            childControl.UpdateLayout();
                        }
                        Program_TreeViewSelectChange(childControl, ProgramName, NodeType);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes the program and picks the one that takes its place. With [A, B, C], removing B
        /// (index 1) selects C, now at index 1. Removing C (index 2) leaves index equal to Count,
        /// so B is selected. When Output keeps a null ProgramName, the root is selected and the
        /// editor window is closed. The project is marked unsaved in every case.
        /// </summary>
        private Program Switch_To_NextNode(Program CurrProgram)
        {
            Program Output = new Program();
            int indextorem = Project.ProgramList.IndexOf(CurrProgram);
            Project.ProgramList.Remove(CurrProgram);
            Changed(true, "RemoveNode: Program");
            if (Project.ProgramList.Count != 0)
            {
                if (indextorem != -1 && indextorem < Project.ProgramList.Count)
                {
                    Output = Project.ProgramList[indextorem];
                }
                else
                {
                    if (indextorem == Project.ProgramList.Count)
                    { Output = Project.ProgramList[indextorem - 1]; }
                }
            }
            setTVProject();
            if (Output.ProgramName != null)
            {
                Program_TreeViewSelectChange(tvProject, Output.ProgramName, "GroupNode");
            }
            else
            {
                Program_TreeViewSelectChange(tvProject, Project.ProjectName, "ProjectNode");
                Interpreter_EditWindow.IsOpen = false; Interpreter_EditWindow.Close();
                Interpreter_EditWindow.Visibility = System.Windows.Visibility.Hidden;
            }
            return Output;
        }

        #endregion

        /// <summary>
        /// Opens the connection settings dialog modally, which blocks this window until it closes.
        /// </summary>
        private void MenuSetting_Options_Click(object sender, RoutedEventArgs e)
        {
            ConnectionSettingsWindow Connect = new ConnectionSettingsWindow();
            Connect.ShowDialog();
        }

        /// <summary>
        /// Used whenever the controller or interpreter cannot be reached. It shows the IP, returns
        /// the window to Edit Mode, clears errors, squiggles and pause state, and closes the
        /// socket.
        /// </summary>
        public void SeverNoResponse()
        {
            MessageBox.Show(this, "The host " + ConnectionSettings.ConnectionIP + " does not respond, please confirm whether the host is turned on!!", "No response", MessageBoxButton.OK, MessageBoxImage.Error);
            VisibleComp(false);
            SetStatusBar(false);
            ErrorList.ItemsSource = null;
            SquiggTag.CleanErrorSquiggleTag(InterpretertextBox);
            ClearPauseInfo();
            ConnectionSetting.DisconnectScoketServer();
        }

        #region "實際上 Connect to Controller Browms Area and Compile + 驗證"
        /// <summary>
        /// Runs one controller action with the UI locked behind a loading window and the progress
        /// bar showing 50, 75 and 100. A failed ping or a failed step calls SeverNoResponse and
        /// unlocks with a red bar; success unlocks with a green bar. Because the method is async
        /// void, callers go on at the first await and do not see its result.
        /// </summary>
        private async void ConnectInterpreterServer(string Sender)  //連控制器
        {

            LoadingWIN LW = new LoadingWIN();
            try
            {
                CompileLocking(LW, true, true);
                await ProgressUpdate(50);
                if (!ControllerSettings.PingController(ConnectionSettings.ConnectionIP))
                {
                    SeverNoResponse();
                    CompileLocking(LW, false, false);
                    return;
                }
                await ProgressUpdate(75);

                switch (Sender)
                {
                    case "UploadFile":
                        if (await UploadFileToInterpreterServer())
                        {
                            break;
                        }
                        else
                        {
                            SeverNoResponse();
                            CompileLocking(LW, false, false);
                            btnUpload.IsEnabled = true;
                            return;
                        }
                    case "RunInterpreter":
                        // Starts the socket session. A false result means the connection failed,
                        // and the UI is reset as for an unreachable host.
                        if (RunInterpreter())
                        {
                            break;
                        }
                        else
                        {
                            SeverNoResponse();
                            CompileLocking(LW, false, false);
                            btnUpload.IsEnabled = true;
                            return;
                        }
                    case "StopInterpreter":
                        StopInterpreter();
                        break;
                    case "StepInterpreter":
                        // The step command is sent on the existing session without checking a
                        // reply here; ReceiveScoketServerMsg handles the answer.
                        ConnectionSetting.WriteDataToScoketServer("cmd,step");
                        break;
                }
                await ProgressUpdate(100);
                CompileLocking(LW, false, true);
            }
            catch (Exception)
            {
                CompileLocking(LW, false, false);
            }

        }



        /// <summary>
        /// Saves the project, deletes the controller's existing .talsalia files under
        /// /interpreter/, then uploads every file in ProjectPath\tmp whose name ends in "talsalia".
        /// Failures in the delete step are ignored. Afterwards it either starts a debug session
        /// (not yet connected) or sends "cmd,int" on the open one. Any other exception re-enables
        /// Upload and returns false.
        /// </summary>
        private async Task<bool> UploadFileToInterpreterServer()
        {
            try
            {
                // Upload stays disabled after success until the interpreter answers. A position
                // report to "cmd,int" or an error report enables it again.
                btnUpload.IsEnabled = false;
                SaveProject();
                //Delete old file
                try
                {
                    JToken ControllerFiles = await ControllerSettings.GetFile(ConnectionSetting.ConnectionController, "/interpreter/");
                    foreach (JToken Item in ControllerFiles)
                    {
                        JToken LSfilename = Item["name"];
                        if (System.IO.Path.GetExtension(LSfilename.ToString()) == ".talsalia")
                        {
                            ConnectionSetting.ConnectionController.DeleteFile("/interpreter/" + LSfilename?.ToString());
                        }
                    }
                }
                catch (Exception)
                {

                }

                string PrpgramFilePath = System.IO.Path.Combine(ProjectPath, "tmp"); // path = C:\PLCProject
                List<string> ProgramPathFiles = Recentfile.SeachKeyWordTxtFile(PrpgramFilePath, "*talsalia");
                foreach (string Program in ProgramPathFiles)
                {
                    string FileName = System.IO.Path.GetFileName(Program);
                    ConnectionSetting.ConnectionController.UploadFile(Program, "/interpreter/" + FileName);
                }
                if (!ConnectionSetting.ConnectionClient.Connected)
                {
                    // This starts a second ConnectInterpreterServer run, with its own loading
                    // window, that is not awaited. This upload reports success as soon as that run
                    // has been started.
                    ConnectInterpreterServer("RunInterpreter");
                }
                else
                {
                    ConnectionSetting.WriteDataToScoketServer("cmd,int");
                }

                return true;
            }
            catch (Exception)
            {
                btnUpload.IsEnabled = true;
                return false;
            }
        }

        /// <summary>
        /// Each session uses a new ConnectionSettings instance. Only a successful connect switches
        /// the layout to debug and sets the status text to "Debug Mode".
        /// </summary>
        private bool RunInterpreter()
        {
            ConnectionSetting = new ConnectionSettings();
            if (!ConnectionSetting.ConnectScoketServer())
            {
                return false;
            }
            VisibleComp(true);
            SetStatusBar(true);
            return true;

        }

        private void StopInterpreter()
        {
            ConnectionSetting.DisconnectScoketServer();
            VisibleComp(false);
            SetStatusBar(false);
        }


        #endregion



        #region "Compile function"

        private void btnUpload_Click(object sender, RoutedEventArgs e)
        {
            // Uploading happens only when ConnectionSettings.IsUploadFile is set; otherwise the
            // click does nothing.
            if (ConnectionSettings.IsUploadFile)
            {
                ConnectInterpreterServer("UploadFile");
            }
        }

        /// <summary>
        /// Status true shows the modal-looking loading window, owned by this window, and animates
        /// the bar. False closes it, and isCompilOk picks a green or red bar. The owner is cleared
        /// before closing.
        /// </summary>
        private void CompileLocking(LoadingWIN LoadWIN, bool Status, bool isCompilOk = true) //compile程序中斷、介面鎖定等
        {
            if (Status)   //開始執行+進度條+元件不能動
            {
                initProgreeBar(true);
                LoadWIN.Owner = this;
                LoadWIN.Show();
            }
            else
            {
                if (!isCompilOk) { ProgreeBar.Foreground = System.Windows.Media.Brushes.Red; }
                else ProgreeBar.Foreground = System.Windows.Media.Brushes.LawnGreen;
                LoadWIN.Owner = null;
                LoadWIN.Close();
            }
        }

        public async Task<bool> ProgressUpdate(int Value)
        {
            // The short delay gives the dispatcher a chance to render each progress step before
            // the next one starts.
            await Task.Delay(10);
            ProgreeBar.Value = Value;
            ProgressBarMessage.Text = Value.ToString() + "%";

            if (sysConsole.LineCount > 1)
            {
                sysConsole.ScrollToLine(sysConsole.LineCount - 1);
            }
            return true;
        }
        #endregion

        /// <summary>
        /// In Edit Mode, this uploads and then starts a session through the upload path. In Debug
        /// Mode, it sends "cmd,run" and disables the button until the interpreter's "ok" reply sets
        /// the run-time buttons. A failed send re-enables the button.
        /// </summary>
        private void btnEnterInterpreter_Click(object sender, RoutedEventArgs e)
        {
            ClearPauseInfo();
            if (StatusMessage.Text == "Edit Mode")
            {
                if (ConnectionSettings.IsUploadFile)
                {
                    ConnectInterpreterServer("UploadFile");
                }
            }
            else
            {
                try
                {
                    btnEnterInterpreter.IsEnabled = false;
                    ConnectionSetting.WriteDataToScoketServer("cmd,run");
                }
                catch (Exception)
                {
                    btnEnterInterpreter.IsEnabled = true;
                }
            }
        }

        private void btnPauseInterpreter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ConnectionSetting.WriteDataToScoketServer("cmd,pause");
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// A PauseLine of -1 means nothing is paused; Program_Paint draws a marker only for values
        /// above 0.
        /// </summary>
        private void ClearPauseInfo()
        {
            Project.PauseProgram = "";
            Project.PauseLine = -1;
            document.IndicatorManager.CurrentStatement.Clear();
        }
        /// <summary>
        /// Appends KeyWord and Msg to the console and brings the console tab forward.
        /// Dispatcher.Invoke runs the update on the window's thread, so the method can be called
        /// from another thread.
        /// </summary>
        public void PrintScoketServerMsg(string Msg, string KeyWord)
        {
            this.Dispatcher.Invoke(() =>
            {
                sysConsole.Text = sysConsole.Text + KeyWord + Msg + "\n";
                if (sysConsole.LineCount > 0)
                {
                    sysConsole.ScrollToLine(sysConsole.LineCount - 1);
                }
                ConsoleDWContainer.SelectedWindow = OutputConsole;
            });
        }

        /// <summary>
        /// Handles a reply from the interpreter. The reply is interpreted against
        /// ConnectionSettings.WriteMsg, the last command recorded, which is cleared at the end so
        /// that a later reply is not matched to it. "ok" acts only after "cmd,run". "ng" is
        /// ignored. Text containing "error" fills the error list and jumps to the first error.
        /// Otherwise, text containing "msg" is a position report.
        /// </summary>
        public void ReceiveScoketServerMsg(string Msg, string OrgMsg)
        {
            switch (Msg)
            {
                case "ok":
                    switch (ConnectionSettings.WriteMsg)
                    {
                        case "cmd,run":
                            {
                                this.Dispatcher.Invoke(() =>
                                {
                                    btnEnterInterpreter.IsEnabled = false;
                                    btnPauseInterpreter.IsEnabled = true;
                                    btnStepInterpreter.IsEnabled = false;
                                    ClearPauseInfo();
                                    SquiggTag.CleanErrorSquiggleTag(InterpretertextBox);
                                    ErrorList.ItemsSource = null;
                                });
                                break;
                            }
                    }
                    break;
                case "ng":
                    break;
                default:
                    if (Msg.Contains("error"))  //interpreter reports an error
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            List<IParseErrorInfo> errList = IParseErrorInfo.ParsingError(Msg);  // set file content to error_item 
                            ErrorList.ItemsSource = errList;
                            SwitchToErrorProgram(errList[0]);
                            ConsoleDWContainer.SelectedWindow = ErrorListDW;
                            btnUpload.IsEnabled = true;
                            btnEnterInterpreter.IsEnabled = false;
                            btnPauseInterpreter.IsEnabled = false;
                            btnStepInterpreter.IsEnabled = false;
                            ClearPauseInfo();

                        });
                    }
                    else if (Msg.Contains("msg"))  //interpreter reports the current position
                    {
                        // After a position report, Run and Step are enabled and Pause is disabled.
                        // After "cmd,int", Upload is enabled as well.
                        switch (ConnectionSettings.WriteMsg)
                        {
                            case "cmd,int":
                                {
                                    this.Dispatcher.Invoke(() =>
                                    {
                                        btnUpload.IsEnabled = true;
                                        btnEnterInterpreter.IsEnabled = true;
                                        btnPauseInterpreter.IsEnabled = false;
                                        btnStepInterpreter.IsEnabled = true;
                                    });
                                }
                                break;
                            case "cmd,pause":
                                {
                                    this.Dispatcher.Invoke(() =>
                                    {
                                        btnStepInterpreter.IsEnabled = true;
                                        btnEnterInterpreter.IsEnabled = true;
                                        btnPauseInterpreter.IsEnabled = false;
                                    });

                                }
                                break;
                            case "cmd,step":
                                {
                                    this.Dispatcher.Invoke(() =>
                                    {
                                        btnStepInterpreter.IsEnabled = true;
                                        btnEnterInterpreter.IsEnabled = true;
                                        btnPauseInterpreter.IsEnabled = false;
                                    });
                                }
                                break;
                            default:
                                {
                                    this.Dispatcher.Invoke(() =>
                                    {
                                        btnStepInterpreter.IsEnabled = true;
                                        btnEnterInterpreter.IsEnabled = true;
                                        btnPauseInterpreter.IsEnabled = false;
                                    });

                                }
                                break;
                        }
                        // Any earlier error or pause display is cleared before the new pause
                        // position is parsed and shown.
                        this.Dispatcher.Invoke(() =>
                        {
                            ErrorList.ItemsSource = null;
                            SquiggTag.CleanErrorSquiggleTag(InterpretertextBox);
                            ClearPauseInfo();
                            List<IParsePasueInfo> pauseInfo = IParsePasueInfo.ParsingPasue(Msg);
                            SwitchToPauseProgram(pauseInfo[0]);
                        });
                    }
                    break;
            }
            ConnectionSettings.WriteMsg = "";
        }
        /// <summary>
        /// ConnectInterpreterServer returns at its first await, so the clearing below runs before
        /// StopInterpreter disconnects.
        /// </summary>
        private void btnStopInterpreter_Click(object sender, RoutedEventArgs e)
        {
            ConnectInterpreterServer("StopInterpreter");
            SquiggTag.CleanErrorSquiggleTag(InterpretertextBox);
            ErrorList.ItemsSource = null;
            ClearPauseInfo();
        }

        private void btnStepInterpreter_Click(object sender, RoutedEventArgs e)
        {
            ConnectInterpreterServer("StepInterpreter");
        }

        /// <summary>
        /// True shows the debug controls and hides QuickTab_sub1. False restores the edit layout
        /// and empties the error list and console. The File and Connect menus are disabled for the
        /// whole debug session.
        /// </summary>
        private void VisibleComp(bool IsVisible)
        {
            if (IsVisible)
            {
                QuickTab_sub1.Visibility = System.Windows.Visibility.Hidden;
                btnEnterInterpreter.IsEnabled = true;
                btnPauseInterpreter.Visibility = System.Windows.Visibility.Visible; btnPauseInterpreter.IsEnabled = false;
                btnStopInterpreter.Visibility = System.Windows.Visibility.Visible; ;
                btnStepInterpreter.Visibility = System.Windows.Visibility.Visible;
                UploadTab.Visibility = System.Windows.Visibility.Visible;
                btnUpload.IsEnabled = true;
            }
            else
            {
                QuickTab_sub1.Visibility = System.Windows.Visibility.Visible;
                btnEnterInterpreter.IsEnabled = true;
                btnPauseInterpreter.Visibility = System.Windows.Visibility.Hidden;
                btnPauseInterpreter.IsEnabled = false;
                btnEnterInterpreter.Visibility = System.Windows.Visibility.Visible;
                btnStopInterpreter.Visibility = System.Windows.Visibility.Hidden;
                btnStepInterpreter.Visibility = System.Windows.Visibility.Hidden;
                UploadTab.Visibility = System.Windows.Visibility.Hidden;
                btnUpload.IsEnabled = true;
                ErrorList.ItemsSource = null;
                sysConsole.Text = "";
            }
            File_Menu.IsEnabled = !IsVisible;
            MenuConnect.IsEnabled = !IsVisible;

        }

        /// <summary>
        /// StatusMessage.Text also serves as the mode flag. tvProject_SelectedItemChanged,
        /// btnEnterInterpreter_Click and Window_PreviewKeyDown compare against "Debug Mode" and
        /// "Edit Mode", so these strings must stay in step with them.
        /// </summary>
        private void SetStatusBar(bool IsDeubg)
        {
            if (IsDeubg)
            {
                StatusMessage.Text = "Debug Mode";
                StatusMessage.Foreground = System.Windows.Media.Brushes.Red;
                StatusMessage.FontWeight = FontWeights.Bold;
            }
            else
            {
                StatusMessage.Text = "Edit Mode";
                StatusMessage.Foreground = PJ_fontColor;
                StatusMessage.FontWeight = FontWeights.Bold;
            }
        }

        /// <summary>
        /// Preview handling catches the keys even while the editor has focus. e.Handled is not set,
        /// so the key still reaches the focused control.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (StatusMessage.Text == "Debug Mode")
                {
                    // Debug keys: F5 runs or pauses, Shift+F5 stops, F6 uploads and F11 steps.
                    // Each acts only if its button is enabled, which keeps the keys in step with
                    // the state set by ReceiveScoketServerMsg.
                    switch (e.Key)
                    {
                        case Key.F5:
                            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                            {
                                if (btnStopInterpreter.IsEnabled)
                                {
                                    btnStopInterpreter_Click(sender, null);
                                }
                            }
                            else
                            {
                                if (btnEnterInterpreter.IsEnabled)
                                {
                                    btnEnterInterpreter_Click(sender, null);
                                }
                                else if (btnPauseInterpreter.IsEnabled)
                                {
                                    btnPauseInterpreter_Click(sender, null);
                                }
                            }
                            break;
                        case Key.F6:
                            if (btnUpload.IsEnabled)
                            {
                                btnUpload_Click(sender, null);
                            }
                            break;
                        case Key.F9:
                            break;
                        case Key.F11:
                            if (btnStepInterpreter.IsEnabled)
                            {
                                btnStepInterpreter_Click(sender, null);
                            }
                            break;
                        case Key.F12:

                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    switch (e.Key)
                    {
                        case Key.F5:
                            // Outside debug mode, F5 starts the upload-and-run path, but only
                            // after a project has made ActiveTab visible.
                            if (ActiveTab.Visibility == System.Windows.Visibility.Visible)
                            {
                                btnEnterInterpreter_Click(sender, null);
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #region  "right click menu"
        private void sysConsole_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ConsoleMenuMsg(sender, e);
        }

        /// <summary>
        /// Only text box consoles get a menu; a ListView sender is accepted but nothing happens.
        /// </summary>
        private void ConsoleMenuMsg(object sender, MouseButtonEventArgs e)
        {
            if (sender.GetType().Name == "TextBox")
            {
                TextConsuleMenuMsg(sender, e);
            }
            else if (sender.GetType().Name == "ListView")
            {
            }
        }

        /// <summary>
        /// Builds a new two-item menu on each right-click and opens it at once. Clear All also
        /// resets the progress bar, and Copy selects all of the console text before copying.
        /// </summary>
        private void TextConsuleMenuMsg(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Controls.TextBox Console = (TextBox)sender;
            MenuItem mi1_copy = new MenuItem() { Header = "Clear All", Tag = Console.Name + " Clear All" };
            mi1_copy.Click += delegate (object sender2, RoutedEventArgs e2)
            {
                Console.Text = "";
                ProgreeBar_Reset();
            };
            MenuItem mi2_copy = new MenuItem() { Header = "Copy", Tag = Console.Name + "  Copy All" };
            mi2_copy.Click += delegate (object sender2, RoutedEventArgs e2)
            {
                Console.SelectAll();
                Console.Copy();
            };
            Console.ContextMenu = new ContextMenu();  //right-click pop-up menu
            Console.ContextMenu.Items.Add(mi1_copy);
            Console.ContextMenu.Items.Add(mi2_copy);
            Console.ContextMenu.IsOpen = true;

        }
        #endregion

        #region "Error list"
        private void ErrorList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ListBox ErrorLV = (ListBox)sender;
            IParseErrorInfo ErrInfo = ErrorLV.SelectedItem as IParseErrorInfo;
            if (ErrInfo != null)
            {
                SwitchToErrorProgram(ErrInfo);
            }
        }

        /// <summary>
        /// Selecting the program's node loads it into the editor first, so the line selection below
        /// applies to the right text. Line values of 0 or less only switch programs.
        /// </summary>
        private void SwitchToErrorProgram(IParseErrorInfo Error)
        {
            Program_TreeViewSelectChange(tvProject, Error.Source, "GroupNode");
            int LinePos = Convert.ToInt32(Error.Line);
            if (LinePos > 0)
            {
                FocusProgram_Text(InterpretertextBox, LinePos); //錯誤訊息跳轉到程式
            }

        }

        private void SwitchToPauseProgram(IParsePasueInfo Pasue)
        {
            try
            {
                Program_TreeViewSelectChange(tvProject, Pasue.Source, "GroupNode");
                int LinePos = Convert.ToInt32(Pasue.Line);
                if (LinePos > 0)
                {
                    int index = LinePos - 1;
                    document.IndicatorManager.CurrentStatement.SetInstance(new TextSnapshotRange(InterpretertextBox.ActiveView.CurrentSnapshot, InterpretertextBox.ActiveView.CurrentSnapshot.Lines[index].StartOffset));
                    TextViewScrollState ScrollState = new TextViewScrollState(new TextPosition(LinePos, 0), TextViewVerticalAnchorPlacement.Center);
                    InterpretertextBox.ActiveView.Scroller.ScrollTo(ScrollState);
                }
                Project.PauseProgram = Pasue.Source;
                Project.PauseLine = LinePos;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Scrolls a 1-based line to the centre, selects it and squiggles it. The loop moves Space1
        /// to just past the first character of the LinePOS-th line break in Text. Subtracting
        /// LinePOS then turns positions in Text, whose breaks are Environment.NewLine, into offsets
        /// that count each break once. For example, with lines "ab", "cd", "ef" and a LinePOS of 2
        /// (index 1), Space1 is 3, the start is 3 and the second value is 6 − 1 = 5.
        /// </summary>
        private void FocusProgram_Text(SyntaxEditor SE_txt, int LinePOS)
        {
            int Space1 = 0, LineSelectSPosition, LineSelectLength;
            LinePOS--;
            TextViewScrollState ScrollState = new TextViewScrollState(new TextPosition(LinePOS, 0), TextViewVerticalAnchorPlacement.Center);
            SE_txt.ActiveView.Scroller.ScrollTo(ScrollState);
            for (int X = 0; X < LinePOS; X++)
            {
                Space1 = SE_txt.Text.IndexOf(Environment.NewLine, Space1) + 1;
            }
            LineSelectSPosition = LinePOS > 0 ? (Space1 - LinePOS) + 1 : 0;
            LineSelectLength = SE_txt.Text.IndexOf(Environment.NewLine, Space1) - LinePOS;
            // On the last line no line break follows, the subtraction gives a value of 0 or less,
            // and the full text length is used instead.
            if (!(LineSelectLength > 0))
            {
                LineSelectLength = SE_txt.Text.Length;
            }
            SE_txt.ActiveView.Selection.SelectRange(new TextRange(LineSelectSPosition, LineSelectLength), SelectionModes.Reset);
            SquiggTag.RefreshErrorLineSquiggleTag(InterpretertextBox, LinePOS);
        }

        #endregion

        private void label_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a double-click with the right button copies the version text.
            if (e.ChangedButton == MouseButton.Right)
            {
                Clipboard.SetText(VersionLabel.Content.ToString());
            }
        }
    }
}

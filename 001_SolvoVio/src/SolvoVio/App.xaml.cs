using System;
using System.Windows;

namespace SolvoVio
{
    /// <summary>
    /// Starts MainWindow; a project file given on the command line is opened once it is loaded.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The first command-line argument, or String.Empty when there is none.
        /// </summary>
        public static string Args0 = String.Empty;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length > 0)
            {
                Args0 = e.Args[0];
            }
        }
    }
}

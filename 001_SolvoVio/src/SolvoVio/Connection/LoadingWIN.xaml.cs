using System.Windows;
using System.Windows.Controls;

namespace SolvoVio.Connection
{
    /// <summary>
    /// LoadingWIN.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class LoadingWIN : Window
    {
        public LoadingWIN()
        {
            // Builds the window from LoadingWIN.xaml; must run before touching its elements.
            InitializeComponent();
        }
    }
}

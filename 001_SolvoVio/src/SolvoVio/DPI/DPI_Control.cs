using System.Windows;
using System.Windows.Media;

namespace SolvoVio.DPI
{
    /// <summary>
    /// The screen's scale: device pixels per WPF unit, by which PointToScreen's points are divided.
    /// </summary>
    public class DPI_Control
    {
        public double DpiX { get; private set; } = 1;
        public double DpiY { get; private set; } = 1;

        public void GetDPI()
        {
            PresentationSource source = PresentationSource.FromVisual(Application.Current.MainWindow);
            if (source?.CompositionTarget != null)
            {
                Matrix toDevice = source.CompositionTarget.TransformToDevice;
                DpiX = toDevice.M11;
                DpiY = toDevice.M22;
            }
        }
    }
}

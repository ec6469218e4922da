// Stand-in for ActiproSoftware's shared WPF controls, which no package registry serves: the
// animated progress bar is WPF's own ProgressBar that keeps the settings MainWindow gives it.
using System;
using System.Windows.Controls;

namespace ActiproSoftware.Windows
{
    public enum OperationState
    {
        Normal
    }
}

namespace ActiproSoftware.Windows.Controls
{
    public class AnimatedProgressBar : ProgressBar
    {
        public bool IsAnimationEnabled { get; set; }
        public OperationState State { get; set; }
        public TimeSpan DecreaseDuration { get; set; }
        public TimeSpan IncreaseDuration { get; set; }
    }
}

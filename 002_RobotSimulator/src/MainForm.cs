/*
 * Builds the simulator window and sends every user action to one MachinePainter. The GLControl's
 * Load event sets the painter up and fills the model list; only after that can the Load button
 * load a model into LinkData.robotData. The arm selector, mode box, joint inputs and angle label
 * all index that data by armIndex. Each mouse event goes to the painter with its position and is
 * followed by a redraw, and Render does nothing until a model is loaded.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using OpenTK;
using OpenTK.Graphics;

namespace RobotSimulator
{
    /// <summary>
    /// The simulator's window: a GLControl driven by MachinePainter, and one control per job
    /// above it.
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// This entry is added after the model names; choosing it calls FindCurrentDirModels with
        /// no name instead of the selected one.
        /// </summary>
        private const string AllModels = "(all)";

        internal readonly MachinePainter painter = new MachinePainter();
        internal readonly GLControl glControl = new GLControl(new GraphicsMode(new ColorFormat(8, 8, 8, 8), 24));
        internal readonly ComboBox modelBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        internal readonly Button loadButton = new Button { Text = "Load" };
        internal readonly Button resetButton = new Button { Text = "Reset" };
        internal readonly NumericUpDown armIndex = new NumericUpDown { Width = 45 };
        internal readonly ComboBox modeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
        internal readonly NumericUpDown[] jointInputs = new NumericUpDown[6];
        internal readonly Button applyButton = new Button { Text = "Set angles", Width = 80 };
        internal readonly Label anglesLabel = new Label { AutoSize = true };

        public MainForm()
        {
            Text = "Robot Simulator";
            Width = 1000;
            Height = 760;

            // The item order is the operation mode as an int: Load and the arm selector cast the
            // arm's mode to this index, and the mode box hands the index back to SetOperationMode,
            // so the order must match the mode values.
            modeBox.Items.AddRange(new object[] { "None", "Dragging", "Numerical" });
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 64 };
            bar.Controls.AddRange(new Control[] { modelBox, loadButton, resetButton, new Label { Text = "Arm", AutoSize = true }, armIndex, modeBox });
            for (int i = 0; i < jointInputs.Length; i++)
            {
                jointInputs[i] = new NumericUpDown { Minimum = -360, Maximum = 360, DecimalPlaces = 1, Width = 60 };
                bar.Controls.Add(jointInputs[i]);
            }
            bar.Controls.Add(applyButton);
            bar.Controls.Add(anglesLabel);
            glControl.Dock = DockStyle.Fill;
            // The fill control is added before the top bar because WinForms docks the last-added
            // control first; the bar then takes the top and the GL view gets only the space left.
            Controls.Add(glControl);
            Controls.Add(bar);

            glControl.Load += (s, e) =>
            {
                // Setup waits for Load, when the control and its GL context exist; Resize is
                // hooked only afterwards, so AutoResize never runs before the painter is
                // initialised.
                painter.InitMachinePainter(glControl);
                painter.GetDirModel();
                modelBox.Items.AddRange(painter.FileName);
                modelBox.Items.Add(AllModels);
                modelBox.SelectedIndex = 0;
                painter.AutoResize();
                glControl.Resize += (r, a) => painter.AutoResize();
            };
            glControl.Paint += (s, e) => Render();
            glControl.MouseDown += (s, e) => { painter.MouseDown(new double[] { e.X, e.Y }, e.Button); Render(); };
            glControl.MouseUp += (s, e) => { painter.MouseUp(e.Button); Render(); };
            glControl.MouseMove += (s, e) => { painter.MouseMotion(new double[] { e.X, e.Y }); Render(); };
            glControl.MouseWheel += (s, e) => { painter.MouseWheel(e.Delta, new double[] { e.X, e.Y }); Render(); };

            loadButton.Click += (s, e) =>
            {
                if ((string)modelBox.SelectedItem == AllModels) painter.FindCurrentDirModels();
                else painter.FindCurrentDirModels((string)modelBox.SelectedItem);
                // Lowering Maximum also pulls the selector's Value down when fewer arms were
                // loaded, so the next line always indexes an existing arm.
                armIndex.Maximum = painter.LinkData.robotData.Length - 1;
                // Setting the index raises SelectedIndexChanged, which hands the same mode back to
                // SetOperationMode.
                modeBox.SelectedIndex = (int)painter.LinkData.robotData[(int)armIndex.Value].mode;
                Render();
            };
            resetButton.Click += (s, e) => { painter.Reset(); anglesLabel.Text = ""; };
            armIndex.ValueChanged += (s, e) =>
            {
                // Before a load, or after a reset, there is no arm data to read, so only the
                // redraw runs.
                if (painter.IsLoadModel) modeBox.SelectedIndex = (int)painter.LinkData.robotData[(int)armIndex.Value].mode;
                Render();
            };
            modeBox.SelectedIndexChanged += (s, e) => painter.SetOperationMode((int)armIndex.Value, modeBox.SelectedIndex);
            applyButton.Click += (s, e) =>
            {
                if (!painter.IsLoadModel) return;
                painter.SetArmJointAngle((int)armIndex.Value, jointInputs.Select(n => (double)n.Value).ToArray());
                Render();
            };
            FormClosing += (s, e) => painter.UnLoad();
        }

        private void Render()
        {
            if (!painter.IsLoadModel) return;
            painter.RenderScene();
            // Shows the current arm's angles with one decimal and two spaces between them; for
            // example, 10 and 12.34 give "10.0  12.3".
            anglesLabel.Text = string.Join("  ", painter.LinkData.robotData[(int)armIndex.Value].robotJointAngle.Select(a => a.ToString("0.0")));
        }
    }
}

/*
 * UI tests that open MainForm, load the sample arm and drive it as a user would. Open pumps
 * messages so the GLControl's Load fills the model list before the Load button is clicked. Mouse
 * and Drag raise mouse events through the control's protected On methods, and Project turns world
 * coordinates into window pixels from the current projection matrix. Reflection reads private
 * painter state such as the pick data and the arm models. A test that adds a second arm removes it
 * again, so "(all)" still finds one arm.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using Xunit;

namespace RobotSimulator.Tests
{
    /// <summary>
    /// The jobs of the simulator's window, driven through MainForm's controls and its GLControl's
    /// mouse events on the sample arm in Model/ (needs a display: .ci/run starts Xvfb).
    /// </summary>
    public class SimulatorWindowTests
    {
        private static MainForm Open(string model)
        {
            // Relative paths such as Model/SixAxisArm are resolved against the current directory,
            // so it is set to the application's base folder first.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            MainForm form = new MainForm();
            form.Show();
            // Lets the GLControl's Load handler run and fill modelBox; before that, the model name
            // could not be selected.
            Application.DoEvents();
            form.modelBox.SelectedItem = model;
            form.loadButton.PerformClick();
            return form;
        }

        private static void Mouse(MainForm form, string name, MouseButtons button, Point p)
        {
            // OnMouseDown and the other handlers are protected members of Control, so reflection
            // calls them, and each raises the event MainForm subscribed to; the click count is 1
            // and the wheel delta is 0.
            typeof(Control).GetMethod("On" + name, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form.glControl, new object[] { new MouseEventArgs(button, 1, p.X, p.Y, 0) });
        }

        private static void Drag(MainForm form, MouseButtons button, Point from, Point to)
        {
            Mouse(form, "MouseDown", button, from);
            Mouse(form, "MouseMove", button, new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2));
            Mouse(form, "MouseMove", button, to);
            Mouse(form, "MouseUp", button, to);
        }

        /// <summary>
        /// Window position of the world point (x, y, z) in the first, unturned view: the eye is on
        /// +x, so screen right is +y and screen up is +z.
        /// </summary>
        private static Point Project(MainForm form, double y, double z)
        {
            double[] projection = new double[16];
            // Only the x and y scale entries are used, which assumes no perspective and no offset.
            // For example, projection[0] = 0.002 on a 1000-pixel-wide control puts y = 50 at pixel
            // 550; the vertical value is flipped because pixel rows grow downward.
            GL.GetDouble(GetPName.ProjectionMatrix, projection);
            return new Point((int)((y * projection[0] + 1) / 2 * form.glControl.Width),
                             (int)((1 - z * projection[5]) / 2 * form.glControl.Height));
        }

        private static double[] Angles(MainForm form)
        {
            return form.painter.LinkData.robotData[0].robotJointAngle;
        }

        private static Vector3 ToolPosition(MainForm form, int arm = 0)
        {
            Pick pick = (Pick)typeof(MachinePainter).GetField("pick", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form.painter);
            Vector3 scale = new Vector3();
            Matrix4 transform = new Matrix4();
            // Part 7 is the last of the eight parts that the colour test counts; Row3 of an OpenTK
            // Matrix4 holds the translation, so Row3.Xyz is that part's world position.
            pick.armConfigures[arm].GetAbPartTransform(7, ref scale, ref transform, false);
            return transform.Row3.Xyz;
        }

        [Fact]
        public void LoadsOneArmOrAllArmsInDraggingMode()
        {
            foreach (string model in new[] { "SixAxisArm", "(all)" })
            {
                using (MainForm form = Open(model))
                {
                    Assert.True(form.painter.IsLoadModel);
                    // With only SixAxisArm under Model, "(all)" also loads exactly one arm.
                    Assert.Single(form.painter.LinkData.robotData);
                    Assert.Equal(OPERATION_MODE.DRAGGING_CONTROL, form.painter.LinkData.robotData[0].mode);
                    // Index 1 is "Dragging" in the mode box, which follows the loaded arm's mode.
                    Assert.Equal(1, form.modeBox.SelectedIndex);
                    Assert.Equal(new double[6], Angles(form));
                }
            }
        }

        [Fact]
        public void AttributeFileColourLineColoursEachPartInNameOrder()
        {
            using (MainForm form = Open("SixAxisArm"))
            {
                SixAxisArm3DModel[] arms = (SixAxisArm3DModel[])typeof(MachinePainter).GetField("sixAxisArm3DModel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form.painter);
                // The fifth line of the attribute file lists one ARGB integer per part, separated
                // by spaces.
                string[] colours = System.IO.File.ReadAllLines("Model/SixAxisArm/SixAxisArm.txt")[4].Split(' ');
                Assert.Equal(8, arms[0].BufferObject.Length);
                for (int i = 0; i < colours.Length; i++)
                    Assert.Equal(int.Parse(colours[i]), arms[0].BufferObject[i].color.ToArgb());
            }
        }

        [Fact]
        public void LeftDragOnTheTurretTurnsItsJoint()
        {
            using (MainForm form = Open("SixAxisArm"))
            {
                Point turret = Project(form, 50, 260);
                Drag(form, MouseButtons.Left, turret, new Point(turret.X + 60, turret.Y));

                Assert.True(Angles(form)[0] > 5, "joint 1 turned by " + Angles(form)[0]);
                for (int i = 1; i < 6; i++) Assert.Equal(0, Angles(form)[i]);
                // The label must begin with joint 1's angle in the format Render uses.
                Assert.StartsWith(Angles(form)[0].ToString("0.0"), form.anglesLabel.Text);
            }
        }

        [Fact]
        public void NumericalModeSetsTypedAnglesAndDraggingModeIgnoresThem()
        {
            using (MainForm form = Open("SixAxisArm"))
            {
                // Index 2 selects Numerical mode, and Apply then writes 10 to 60 to the six
                // joints.
                form.modeBox.SelectedIndex = 2;
                for (int i = 0; i < 6; i++) form.jointInputs[i].Value = 10 * (i + 1);
                form.applyButton.PerformClick();
                Assert.Equal(new double[] { 10, 20, 30, 40, 50, 60 }, Angles(form));

                // Back in Dragging mode, typed angles are ignored, so joint 1 keeps 10.
                form.modeBox.SelectedIndex = 1;
                form.jointInputs[0].Value = -45;
                form.applyButton.PerformClick();
                Assert.Equal(10, Angles(form)[0]);
            }
        }

        [Fact]
        public void RightDragOnTheHandleArrowMovesTheToolAlongIt()
        {
            using (MainForm form = Open("SixAxisArm"))
            {
                Point tool = Project(form, 0, 680);
                Point arrow = Project(form, 150, 700);
                // A left click on the tool picks it so the handle appears; the right drag then
                // starts on the handle's arrow at y = 150.
                Mouse(form, "MouseDown", MouseButtons.Left, tool);
                Mouse(form, "MouseUp", MouseButtons.Left, tool);
                Vector3 before = ToolPosition(form);

                Drag(form, MouseButtons.Right, arrow, new Point(arrow.X + 40, arrow.Y));
                form.painter.RenderScene();
                Vector3 after = ToolPosition(form);

                // The tool must move more than 50 along y and stay within 5 on x and z, and joint
                // 1 must have turned to get it there.
                Assert.True(after.Y - before.Y > 50, "tool moved from " + before + " to " + after);
                Assert.True(Math.Abs(after.X - before.X) < 5 && Math.Abs(after.Z - before.Z) < 5, "tool left the arrow: " + after);
                Assert.NotEqual(0, Angles(form)[0]);
            }
        }

        [Fact]
        public void ResetAfterPickingASecondArmLetsOneArmLoad()
        {
            // A second arm, its turret turned a quarter turn, beside the sample arm.
            string second = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Model", "TurnedArm");
            System.IO.Directory.CreateDirectory(second);
            foreach (string file in System.IO.Directory.GetFiles("Model/SixAxisArm"))
                System.IO.File.Copy(file, System.IO.Path.Combine(second, System.IO.Path.GetFileName(file)), true);
            string[] attributes = System.IO.File.ReadAllLines("Model/SixAxisArm/SixAxisArm.txt");
            // Replaces the first three characters of the first attribute line with "0 90" and
            // keeps the rest.
            attributes[0] = "0 90" + attributes[0].Substring(3);
            System.IO.File.WriteAllLines(System.IO.Path.Combine(second, "SixAxisArm.txt"), attributes);
            try
            {
                using (MainForm form = Open("(all)"))
                {
                    // A left-click on the tool of arm 1 picks it and shows its handle.
                    Vector3 tool = ToolPosition(form, 1);
                    Point click = Project(form, tool.Y, tool.Z - 20);
                    Mouse(form, "MouseDown", MouseButtons.Left, click);
                    Mouse(form, "MouseUp", MouseButtons.Left, click);
                    SixAxisArm3DModel[] arms = (SixAxisArm3DModel[])typeof(MachinePainter).GetField("sixAxisArm3DModel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form.painter);
                    // Arm 1's hit holds 7, the part that ToolPosition reads as the tool.
                    Assert.Equal(7, arms[1].hit);

                    form.resetButton.PerformClick();
                    form.modelBox.SelectedItem = "SixAxisArm";
                    // After a reset, loading one named model must work again, even though the
                    // previous load had two arms, one of them picked.
                    form.loadButton.PerformClick();
                    Assert.True(form.painter.IsLoadModel);
                }
            }
            finally
            {
                // The folder is deleted even on failure, so later tests that load "(all)" still
                // find only the sample arm.
                System.IO.Directory.Delete(second, true);
            }
        }

        [Fact]
        public void ResetLetsAModelLoadAgain()
        {
            using (MainForm form = Open("SixAxisArm"))
            {
                form.modeBox.SelectedIndex = 2;
                form.jointInputs[0].Value = 30;
                form.applyButton.PerformClick();
                form.resetButton.PerformClick();
                // Reset unloads the model; loading it again brings every angle back to 0.
                Assert.False(form.painter.IsLoadModel);

                form.loadButton.PerformClick();
                Assert.True(form.painter.IsLoadModel);
                Assert.Equal(new double[6], Angles(form));
            }
        }
    }
}

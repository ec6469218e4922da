/*
 * Loads one or more robot arms, each from a folder of STL part meshes plus a text file of
 * per-joint parameters, draws them with OpenTK immediate-mode OpenGL into a GLControl, and turns
 * mouse input into view changes and joint rotations. Loading goes through FindCurrentDirModels,
 * which sizes the arm array, the Pick instance and the LinkData slots to the same count, loads
 * each arm's parts in file-name order and then reads its attribute file; that file fixes colors,
 * joint axes and centers and may widen the camera and light range. RenderScene rebuilds the
 * look-at matrix from fixed eye values and applies the stored pan, zoom and rotation fields, which
 * the mouse handlers change between frames. It passes the same view transform and each part's
 * local transform to the picker, then draws the floor, the axes and the arms. InitMachinePainter
 * must run before any drawing, and the mouse handlers do nothing until a load has finished. Joint
 * angles and modes are mirrored into LinkData for outside readers.
 */
using BulletSharp;
using System;
using System.Drawing;
using System.Windows.Forms;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;
using System.IO;
using System.Text.RegularExpressions;


namespace RobotSimulator
{
    /// <summary>
    /// Holds every piece of state as instance fields, so a single painter serves one GLControl and
    /// one loaded set of arms at a time.
    /// </summary>
    public class MachinePainter
    {
        /// <summary>
        /// One entry per loaded arm. The same index addresses pick's arm slots and
        /// linkData.robotData, so all three must be sized together, as FindCurrentDirModels does.
        /// </summary>
        private volatile SixAxisArm3DModel[] sixAxisArm3DModel;

        /// <summary>
        /// Picker sized to the arm count. DrawObjects feeds it per-part transforms and RenderScene
        /// feeds it the view transform, so its ray tests line up with what was last drawn.
        /// </summary>
        private volatile Pick pick;
        /// <summary>
        /// Mirror of each arm's mode and six joint angles, exposed through the LinkData property;
        /// SetOperationMode, the angle setters and DrawObjects keep it in step with the models.
        /// </summary>
        private volatile LinkData linkData = new LinkData();
        /// <summary>
        /// Result of the last left-click ray test: element 0 is the arm index and element 1 the
        /// part index. It is null when nothing was hit, when the hit arm is not in dragging mode,
        /// or after Reset.
        /// </summary>
        private IntVector2 hitTable;
        /// <summary>
        /// World point where the pick ray met the part. MouseMotion moves it by the projected mouse
        /// motion on each step, so it keeps following the cursor around the joint axis.
        /// </summary>
        private Vector3 contactPoint = new Vector3();

        /// <summary>
        /// Set only at the end of a complete load and cleared by Reset. While it is false, mode
        /// changes and all mouse handlers are ignored, and the load methods run again.
        /// </summary>
        private bool loadModel = false;

        /// <summary>
        /// Opaque white diffuse color, shared by all four lights.
        /// </summary>
        private float[] lightDiffuse = new float[4];
        /// <summary>
        /// Four homogeneous light positions. A w of 1 makes each one a positional light placed at
        /// those coordinates rather than a direction.
        /// </summary>
        private float[][] lightPosition = { new float[4], new float[4], new float[4], new float[4] };

        private GLControl glControl_;

        /// <summary>
        /// Width divided by height. It is stored so the parameterless InitScene can rebuild the
        /// projection after cameraDistance changes without knowing the size.
        /// </summary>
        private double aspectRatio;
        /// <summary>
        /// Viewport size in pixels, used to turn mouse pixels into normalized device coordinates
        /// and to flip y for ReadPixels.
        /// </summary>
        private int width, height;
        /// <summary>
        /// Serves as both the eye distance along +x and the half-height of the orthographic volume.
        /// Raising it shows a larger area of the scene.
        /// </summary>
        private double cameraDistance;
        /// <summary>
        /// Radius used to place the lights. CheckSceneRange also treats half of it as the size
        /// limit that triggers a rescale.
        /// </summary>
        private double lightRadiusFromOrigin;

        /// <summary>
        /// Cursor position at the last handled event. Rotation deltas and drag steps are measured
        /// from it, and it is updated after each step so movement never accumulates twice.
        /// </summary>
        private Vector2d oldMousePosition = new Vector2d();
        private Vector2d wheelMousePosition = new Vector2d();

        /// <summary>
        /// sceneRight is the world y axis and sceneUp the world z axis; the view rotates about
        /// these. RenderScene's matrix copy hard-codes the same y and z axes.
        /// </summary>
        private Vector3d sceneRight, sceneUp, sceneCenter;
        /// <summary>
        /// Used only for the flip test in MouseMotion.
        /// </summary>
        private Matrix3d rotationMatrix;
        /// <summary>
        /// CPU copies of the GL projection and the base modelview. MouseCursorToWorld inverts their
        /// product, so they must always match what was loaded into GL.
        /// </summary>
        private Matrix4d orthMatrix, lookatMatrix;

        /// <summary>
        /// Accumulated view rotations in degrees, applied in RenderScene about sceneRight and then
        /// sceneUp.
        /// </summary>
        double rotateAroundUpAngle, rotateAroundRightAngle;
        /// <summary>
        /// Accumulated pan along world y (right) and z (up), in scene units.
        /// </summary>
        double translateUp, translateRight;

        /// <summary>
        /// Last button event. MouseMotion chooses between rotating, dragging a joint and dragging
        /// the six-DOF control based on this value.
        /// </summary>
        MOUSE_STATE mouseState;

        /// <summary>
        /// Accumulated zoom steps. The scale factor is 1 + scroll / zoomFactor, so with the
        /// defaults a scroll of -9 gives 0.9 and a scroll of 18 gives 1.2.
        /// </summary>
        double scroll;
        int scrollIncrement;
        public int zoomFactor;
        public double mouseSensitivity, translateSensitivity;

        #region Load
        /// <summary>
        /// Names of the Model subfolders, filled by GetDirModel; one of them can be passed to
        /// FindCurrentDirModels to load a single arm.
        /// </summary>
        public string[] FileName;
        #endregion

        #region Constructor & Destructor
        /// <summary>
        /// Sets only defaults and makes no GL calls, so it can run before a GL context exists.
        /// Reset restores the same camera values.
        /// </summary>
        public MachinePainter()
        {
            mouseState = MOUSE_STATE.NULL;
            cameraDistance = 170.0;
            lightRadiusFromOrigin = 100;

            mouseSensitivity = 0.9;
            translateSensitivity = 180.0;
            scroll = 0.0;
            translateRight = 0.0;
            translateUp = 0.0;
            rotateAroundRightAngle = 0.0;
            rotateAroundUpAngle = 0.0;

            scrollIncrement = 9;
            zoomFactor = 90;

            sceneRight = new Vector3d(0.0, 1.0, 0.0);
            sceneUp = new Vector3d(0.0, 0.0, 1.0);
            sceneCenter = new Vector3d(1, 0, 0);

            lightDiffuse[0] = 1f;
            lightDiffuse[1] = 1f;
            lightDiffuse[2] = 1f;
            lightDiffuse[3] = 1f;

            // initialize the position of first, second, third light
            lightPosition[0][0] = (float)(lightRadiusFromOrigin * Math.Cos(0));
            // With an angle of 0, cosine is 1 and sine is 0, so light 0 starts at (100, 0, 0) and
            // lights 1 and 2 both start at (-100, 0, 0). Light 3 stays at zero until InitOpenGl
            // sets it.
            lightPosition[0][1] = 0f;
            lightPosition[0][2] = (float)(lightRadiusFromOrigin * Math.Sin(0));
            lightPosition[0][3] = 1f;

            lightPosition[1][0] = (float)(0 - lightRadiusFromOrigin * Math.Cos(0) * Math.Cos(0));
            lightPosition[1][1] = (float)(0 - lightRadiusFromOrigin * Math.Cos(0) * Math.Sin(0));
            lightPosition[1][2] = (float)(lightRadiusFromOrigin * Math.Sin(0));
            lightPosition[1][3] = 1f;

            lightPosition[2][0] = (float)(0 - lightRadiusFromOrigin * Math.Cos(0) * Math.Cos(0));
            lightPosition[2][1] = (float)(lightRadiusFromOrigin * Math.Cos(0) * Math.Sin(0));
            lightPosition[2][2] = (float)(lightRadiusFromOrigin * Math.Sin(0));
            lightPosition[2][3] = 1f;
        }


        /// <summary>
        /// Empty finalizer; the picker is shut down only through UnLoad or Reset calling ExitPick.
        /// </summary>
        ~MachinePainter()
        {
        }
        #endregion


        public bool IsLoadModel
        {
            get { return loadModel; }
        }

        /// <summary>
        /// Returns the field itself, so callers see the values that DrawObjects and the setters
        /// write into it.
        /// </summary>
        public LinkData LinkData
        {
            get { return linkData; }
        }

        #region Member Function
        /// <summary>
        /// Maps 0, 1 and 2 to NULL, dragging and numerical control, writing the same mode to both
        /// the model and linkData. Any other value, or any call before a load, changes nothing.
        /// </summary>
        public void SetOperationMode(int index, int mode)
        {
            if (loadModel)
            {
                if (mode == 0)
                {
                    sixAxisArm3DModel[index].operationMode = OPERATION_MODE.NULL;
                    linkData.robotData[index].mode = OPERATION_MODE.NULL;
                }
                else if (mode == 1)
                {
                    sixAxisArm3DModel[index].operationMode = OPERATION_MODE.DRAGGING_CONTROL;
                    linkData.robotData[index].mode = OPERATION_MODE.DRAGGING_CONTROL;
                }
                else if (mode == 2)
                {
                    sixAxisArm3DModel[index].operationMode = OPERATION_MODE.NUMERICAL_CONTROL;
                    linkData.robotData[index].mode = OPERATION_MODE.NUMERICAL_CONTROL;
                }
            }
        }

        /// <summary>
        /// Takes effect only for an arm in numerical mode. DrawObjects rotates part j by theta[j],
        /// so slot 0 belongs to the base part and the six input angles go to slots 1 through 6. The
        /// input must hold at least six values.
        /// </summary>
        public void SetArmJointAngle(int index, double[] theta)
        {
            if (sixAxisArm3DModel[index].operationMode == OPERATION_MODE.NUMERICAL_CONTROL)
            {
                for (int i=0; i<6; i++)
                {
                    sixAxisArm3DModel[index].theta[i+1] = theta[i];
                    linkData.robotData[index].robotJointAngle[i] = theta[i];
                }
            }
        }

        /// <summary>
        /// Dragging-mode counterpart, called by RenderScene each frame to copy the six-DOF
        /// control's solved angles into the arm.
        /// </summary>
        private void PrivateSetArmJointAngle(int index, double[] theta)
        {
            if (sixAxisArm3DModel[index].operationMode == OPERATION_MODE.DRAGGING_CONTROL)
            {
                for (int i = 0; i < 6; i++)
                {
                    sixAxisArm3DModel[index].theta[i + 1] = theta[i];
                    linkData.robotData[index].robotJointAngle[i] = theta[i];
                }
            }
        }
        #endregion

        #region MachinePainter Control
        /// <summary>
        /// Must be called once before RenderScene or AutoResize. The control's context is made
        /// current first, because every GL call that follows targets the current context.
        /// </summary>
        public void InitMachinePainter(GLControl glCtrl)
        {
            glControl_ = glCtrl;

            glControl_.MakeCurrent();
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

            InitOpenGl();
            InitScene(0, 0, glControl_.Width, glControl_.Height);
        }
        #endregion

        #region Init
        /// <summary>
        /// Also re-run by CheckSceneRange after lightRadiusFromOrigin grows, so the four light
        /// positions move to the new radius.
        /// </summary>
        private void InitOpenGl()
        {
            GL.ClearColor(Color.Black);
            GL.ClearDepth(1.0);
            GL.Enable(EnableCap.DepthTest);
            GL.Enable(EnableCap.AutoNormal);
            GL.Enable(EnableCap.Normalize);

            GL.ShadeModel(ShadingModel.Smooth);

            // Standard alpha blending: the source color is weighted by its alpha and the
            // destination by one minus that alpha.
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            GL.Enable(EnableCap.Blend);

            // Lequal lets fragments at exactly the stored depth pass, so geometry drawn twice at
            // the same depth is not rejected.
            GL.DepthFunc(DepthFunction.Lequal);
            GL.Hint(HintTarget.PerspectiveCorrectionHint, HintMode.Nicest);

            lightPosition[0][0] = (float)(lightRadiusFromOrigin * Math.Cos(0));
            lightPosition[0][1] = 0.0f;
            lightPosition[0][2] = (float)(lightRadiusFromOrigin * Math.Sin(0));
            lightPosition[0][3] = 1f;

            lightPosition[1][0] = (float)(0 - lightRadiusFromOrigin * Math.Cos(0) * Math.Cos(0));
            lightPosition[1][1] = (float)(0 - lightRadiusFromOrigin * Math.Cos(0) * Math.Sin(0));
            lightPosition[1][2] = (float)(lightRadiusFromOrigin * Math.Sin(0));
            lightPosition[1][3] = 1f;

            lightPosition[2][0] = (float)(0 - lightRadiusFromOrigin * Math.Cos(0) * Math.Cos(0));
            lightPosition[2][1] = (float)(lightRadiusFromOrigin * Math.Cos(0) * Math.Sin(0));
            lightPosition[2][2] = (float)(lightRadiusFromOrigin * Math.Sin(0));
            lightPosition[2][3] = 1f;

            // Light 3 sits straight above the origin. It gets a color and a position below, but
            // only lights 0 to 2 are enabled.
            lightPosition[3][0] = 0f;
            lightPosition[3][1] = 0f;
            lightPosition[3][2] = (float)lightRadiusFromOrigin;
            lightPosition[3][3] = 1f;

            GL.Light(LightName.Light0, LightParameter.Diffuse, lightDiffuse);
            GL.Light(LightName.Light0, LightParameter.Position, lightPosition[0]);

            GL.Light(LightName.Light1, LightParameter.Diffuse, lightDiffuse);
            GL.Light(LightName.Light1, LightParameter.Position, lightPosition[1]);

            GL.Light(LightName.Light2, LightParameter.Diffuse, lightDiffuse);
            GL.Light(LightName.Light2, LightParameter.Position, lightPosition[2]);

            GL.Light(LightName.Light3, LightParameter.Diffuse, lightDiffuse);
            GL.Light(LightName.Light3, LightParameter.Position, lightPosition[3]);

            GL.Enable(EnableCap.Lighting);
            GL.Enable(EnableCap.Light0);
            GL.Enable(EnableCap.Light1);
            GL.Enable(EnableCap.Light2);

            // With ColorMaterial on, the GL.Color3 calls in DrawObjects set the ambient and
            // diffuse material of front faces, which is how each part's color shows under
            // lighting.
            GL.Enable(EnableCap.ColorMaterial);
            GL.ColorMaterial(MaterialFace.Front, ColorMaterialParameter.AmbientAndDiffuse);
        }

        /// <summary>
        /// Lists the subfolders of Model under the current working directory.
        /// GetFileNameWithoutExtension drops anything after the last dot, so a folder named
        /// "Arm.v1" is listed as "Arm". Nothing happens once a model is loaded.
        /// </summary>
        public void GetDirModel()
        {
            if (IsLoadModel == false)
            {
                string path = Environment.CurrentDirectory;
                path = path + @"\Model";
                string[] files = Directory.GetDirectories(path);
                FileName = new string[files.Length];
                for (int i = 0; i < files.Length; i++)
                {
                    FileName[i] = Path.GetFileNameWithoutExtension(files[i]);
                }
            }
        }

        /// <summary>
        /// An empty name loads every Model subfolder as a separate arm. Any other name loads one
        /// arm whose STL files and attribute file sit directly in Model\name. Each arm folder needs
        /// at least one .txt file, because the first one returned is read.
        /// </summary>
        public void FindCurrentDirModels(string FileName)
        {
            if (IsLoadModel == false)
            {
                if (FileName == "")
                {
                    string path = Environment.CurrentDirectory;
                    path = path + @"\Model";
                    string[] files = Directory.GetDirectories(path);
                    CreateArmInstance(files.Length);

                    pick = new Pick(files.Length);
                    linkData.InitRobotData(files.Length);

                    for (int i = 0; i < files.Length; i++)
                    {
                        DirectoryInfo TheFolder = new DirectoryInfo(files[i]);
                        FileInfo[] fileSTL = TheFolder.GetFiles("*.STL");
                        // Part index j comes from this order and decides which joint a mesh
                        // belongs to. The comparison is by string, not by number, so "10.STL"
                        // sorts before "2.STL".
                        Array.Sort(fileSTL, (f1, f2) => f1.Name.CompareTo(f2.Name));

                        // The model and the picker slot are created before the part loop, because
                        // LoadModel writes into both at index j.
                        InitArmModel(i, files[i], fileSTL.Length);
                        pick.InitArm(i, fileSTL.Length);

                        for (int j = 0; j < fileSTL.Length; j++)
                        {
                            string filePartPath = files[i] + @"\" + fileSTL[j].Name;
                            LoadModel(i, filePartPath, j);
                        }

                        FileInfo[] fileAttribute = TheFolder.GetFiles("*.txt");
                        // Read after all parts are loaded, because it assigns colors to the part
                        // buffers and CheckSceneRange walks their vertex arrays.
                        string fileAttributePath = files[i] + @"\" + fileAttribute[0].Name;
                        LoadAttributeFile(i, fileAttributePath);
                    }
                }
                else
                {
                    string path = Environment.CurrentDirectory;
                    path = path + @"\Model\" + FileName;
                    string[] files = Directory.GetDirectories(path);
                    CreateArmInstance(1);

                    pick = new Pick(1);
                    linkData.InitRobotData(1);

                    DirectoryInfo TheFolder = new DirectoryInfo(path);
                    FileInfo[] fileSTL = TheFolder.GetFiles("*.STL");
                    Array.Sort(fileSTL, (f1, f2) => f1.Name.CompareTo(f2.Name));

                    InitArmModel(0, path, fileSTL.Length);
                    pick.InitArm(0, fileSTL.Length);

                    for (int j = 0; j < fileSTL.Length; j++)
                    {
                        string filePartPath = path + @"\" + fileSTL[j].Name;
                        LoadModel(0, filePartPath, j);
                    }

                    FileInfo[] fileAttribute = TheFolder.GetFiles("*.txt");
                    string fileAttributePath = path + @"\" + fileAttribute[0].Name;
                    LoadAttributeFile(0, fileAttributePath);
                }

                // The first frame is drawn before loadModel is set, so mouse handlers stay
                // inactive until loading and that frame have finished.
                RenderScene();
                loadModel = true;
            }
        }


        /// <summary>
        /// Same as the empty-name case of the overload above: every Model subfolder becomes one
        /// arm.
        /// </summary>
        public void FindCurrentDirModels()
        {
            if (IsLoadModel == false)
            {
                string path = Environment.CurrentDirectory;
                path = path + @"\Model";
                string[] files = Directory.GetDirectories(path);
                CreateArmInstance(files.Length);

                pick = new Pick(files.Length);
                linkData.InitRobotData(files.Length);

                for (int i = 0; i < files.Length; i++)
                {
                    DirectoryInfo TheFolder = new DirectoryInfo(files[i]);
                    FileInfo[] fileSTL = TheFolder.GetFiles("*.STL");
                    Array.Sort(fileSTL, (f1, f2) => f1.Name.CompareTo(f2.Name));

                    InitArmModel(i, files[i], fileSTL.Length);
                    pick.InitArm(i, fileSTL.Length);

                    for (int j = 0; j < fileSTL.Length; j++)
                    {
                        string filePartPath = files[i] + @"\" + fileSTL[j].Name;
                        LoadModel(i, filePartPath, j);
                    }

                    FileInfo[] fileAttribute = TheFolder.GetFiles("*.txt");
                    string fileAttributePath = files[i] + @"\" + fileAttribute[0].Name;
                    LoadAttributeFile(i, fileAttributePath);
                }
                
                RenderScene();
                loadModel = true;
            }
        }

        /// <summary>
        /// Replaces the whole array, so any arms from an earlier load are dropped here.
        /// </summary>
        private void CreateArmInstance(int numOfArmModel)
        {
            sixAxisArm3DModel = new SixAxisArm3DModel[numOfArmModel];
        }

        /// <summary>
        /// New arms start in dragging mode with hit set to -1, meaning no part is selected. Their
        /// robotData entry is created at the same time.
        /// </summary>
        private void InitArmModel(int index, string name, int armMechanismNum)
        {
            sixAxisArm3DModel[index] = new SixAxisArm3DModel(armMechanismNum);
            sixAxisArm3DModel[index].operationMode = OPERATION_MODE.DRAGGING_CONTROL;
            sixAxisArm3DModel[index].hit = -1;
            linkData.robotData[index] = new RobotData();
            linkData.robotData[index].mode = OPERATION_MODE.DRAGGING_CONTROL;
        }

        /// <summary>
        /// After the part mesh loads, its flat x, y, z double array is regrouped into float vectors
        /// for the picker. For example, nine doubles become three vertices; integer division drops
        /// a trailing incomplete triple.
        /// </summary>
        private void LoadModel(int index, string path, int indexOfParts)
        {
            sixAxisArm3DModel[index].LoadPart(path, indexOfParts);

            Vector3[] newVerts = new Vector3[sixAxisArm3DModel[index].BufferObject[indexOfParts].vertexArray.Length / 3];
            for (int i = 0; i < newVerts.Length; i++)
            {
                newVerts[i][0] = (float)sixAxisArm3DModel[index].BufferObject[indexOfParts].vertexArray[i * 3 + 0];
                newVerts[i][1] = (float)sixAxisArm3DModel[index].BufferObject[indexOfParts].vertexArray[i * 3 + 1];
                newVerts[i][2] = (float)sixAxisArm3DModel[index].BufferObject[indexOfParts].vertexArray[i * 3 + 2];
            }
            pick.LoadModel(index, indexOfParts, newVerts);
        }

        /// <summary>
        /// Finds the farthest vertex from the origin after offsetting each part by its
        /// PartJointCenter, keeping a running maximum across parts. If that distance exceeds half
        /// the light radius, the light radius becomes five times it, the camera distance 1.2 times
        /// it, and lighting and projection are rebuilt. For example, with a radius of 100 and a
        /// farthest vertex at 80, the radius becomes 400 and the camera distance 96. The check sits
        /// inside the part loop, so it can fire more than once per arm.
        /// </summary>
        private void CheckSceneRange(int index)
        {
            double x = 0, y = 0, z = 0, distanceTemp = 0, distanceMax = 0;
            for (int j = 0; j < sixAxisArm3DModel[index].BufferObject.Length; j++)
            {
                BufferObject temp = sixAxisArm3DModel[index].BufferObject[j];
                for (int i = 0; i < temp.triangles * 3; i++)
                {
                    x = temp.vertexArray[3 * i + 0] + sixAxisArm3DModel[index].assemblyInfo.PartJointCenter[j][0];
                    y = temp.vertexArray[3 * i + 1] + sixAxisArm3DModel[index].assemblyInfo.PartJointCenter[j][1];
                    z = temp.vertexArray[3 * i + 2] + sixAxisArm3DModel[index].assemblyInfo.PartJointCenter[j][2];
                    distanceTemp = Math.Sqrt(Math.Pow(x, 2) + Math.Pow(y, 2) + Math.Pow(z, 2));
                    if (distanceTemp > distanceMax)
                        distanceMax = distanceTemp;
                }

                if (distanceMax > lightRadiusFromOrigin / 2)
                {
                    lightRadiusFromOrigin = distanceMax * 5;
                    cameraDistance = distanceMax * 1.2;
                    InitOpenGl();
                    // The parameterless InitScene reuses the stored aspectRatio, so
                    // InitMachinePainter must have run before any load.
                    InitScene();
                }
            }
        }

        /// <summary>
        /// Expects five space-separated lines: theta offsets, d, a, alpha, and ARGB colors. The
        /// entry count of the first line sets the joint count. Two spaces in a row produce an empty
        /// token, which Convert rejects with a FormatException, and numbers are parsed with the
        /// current culture's decimal separator. A later line with more entries than the first
        /// throws IndexOutOfRangeException.
        /// </summary>
        private void LoadAttributeFile(int index, string AttributeFilePath)
        {
            StreamReader sr = new StreamReader(AttributeFilePath);
            string str = sr.ReadLine();
            string[] strArray = Regex.Split(str, " ");
            int n = strArray.Length; //num of arm joint
            double[] thetaOffset = new double[n];
            double[] D = new double[n];
            double[] A = new double[n];
            double[] Alpha = new double[n];
            int[] colorValue = new int[n];
            if (str != null)
            {
                strArray = Regex.Split(str, " ");
                for (int j = 0; j < strArray.Length; j++)
                {
                    thetaOffset[j] = Convert.ToDouble(strArray[j]);
                }
            }
            if ((str = sr.ReadLine()) != null)
            {
                strArray = Regex.Split(str, " ");
                for (int j = 0; j < strArray.Length; j++)
                {
                    D[j] = Convert.ToDouble(strArray[j]);
                }
            }
            if ((str = sr.ReadLine()) != null)
            {
                strArray = Regex.Split(str, " ");
                for (int j = 0; j < strArray.Length; j++)
                {
                    A[j] = Convert.ToDouble(strArray[j]);
                }
            }
            if ((str = sr.ReadLine()) != null)
            {
                strArray = Regex.Split(str, " ");
                for (int j = 0; j < strArray.Length; j++)
                {
                    Alpha[j] = Convert.ToDouble(strArray[j]);
                }
            }
            if ((str = sr.ReadLine()) != null)
            {
                strArray = Regex.Split(str, " ");
                for (int j = 0; j < strArray.Length; j++)
                {
                    // Each integer is a packed 0xAARRGGBB value. For example, -16776961 is
                    // 0xFF0000FF, which is opaque blue. Color j goes to part j, so this line must
                    // not list more entries than the arm has parts.
                    colorValue[j] = Convert.ToInt32(strArray[j]);
                    sixAxisArm3DModel[index].BufferObject[j].color = ARGBConverter(colorValue[j]);
                }
            }

            // Assembly geometry is built from the same arrays that are then passed to the six-DOF
            // control.
            SetAssemblyInfo(index, thetaOffset, D, A, Alpha);

            sixAxisArm3DModel[index].sixDOFsControl.SetDHParameters(thetaOffset, D, A, Alpha);
            sr.Close();
        }
        
        /// <summary>
        /// Chains the standard DH step for each joint: translate d along z, rotate theta about z,
        /// translate a along x, rotate alpha about x. These matrices use column vectors, so after
        /// joint i the third column of the product is that frame's z axis (stored as PartAxis[i])
        /// and the fourth column is its origin (stored as PartJointCenter[i]). For example, a
        /// single joint with d = 100 and everything else 0 gives axis (0, 0, 1) and center (0, 0,
        /// 100).
        /// </summary>
        private void SetAssemblyInfo(int index, double[] thetaOffset, double[] d, double[] a, double[] alpha)
        {
            Matrix4d m = Matrix4d.Identity;
            for (int i = 0; i < thetaOffset.Length; i++)
            {
                m = m * GetTranslationMatrix(0.0, 0.0, d[i], false) * GetRotationMatrix(thetaOffset[i], "z", false) * GetTranslationMatrix(a[i], 0.0, 0.0, false) * GetRotationMatrix(alpha[i], "x", false);
                sixAxisArm3DModel[index].assemblyInfo.PartAxis[i][0] = m[0, 2];
                sixAxisArm3DModel[index].assemblyInfo.PartAxis[i][1] = m[1, 2];
                sixAxisArm3DModel[index].assemblyInfo.PartAxis[i][2] = m[2, 2];
                sixAxisArm3DModel[index].assemblyInfo.PartJointCenter[i][0] = m[0, 3];
                sixAxisArm3DModel[index].assemblyInfo.PartJointCenter[i][1] = m[1, 3];
                sixAxisArm3DModel[index].assemblyInfo.PartJointCenter[i][2] = m[2, 3];
            }

            sixAxisArm3DModel[index].assemblyInfo.AbsoluteToRelative();
            CheckSceneRange(index);
        }
        #endregion

        #region Paint
        /// <summary>
        /// Sets the viewport, stores the size for mouse math and builds an orthographic volume. If
        /// the window is wider than tall, x is widened by the aspect ratio; otherwise y is widened
        /// by its inverse. For example, 800 by 600 with a camera distance of 170 gives x in ±226.7,
        /// y in ±170 and depth in ±1700. A zero height yields an infinite or NaN ratio.
        /// </summary>
        private void InitScene(int x, int y, int width, int height)
        {
            GL.Viewport(x, y, width, height);
            aspectRatio = (double)width / (double)height;
            this.width = width;
            this.height = height;

            GL.MatrixMode(MatrixMode.Projection);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            GL.LoadIdentity();

            if (aspectRatio > 1.0)
            {
                GL.Ortho(-aspectRatio * cameraDistance, aspectRatio * cameraDistance, -cameraDistance, cameraDistance, -10.0 * cameraDistance, 10.0 * cameraDistance);
                // Kept identical to the GL.Ortho call so MouseCursorToWorld can undo the
                // projection on the CPU.
                orthMatrix = GetOrthMatrix(-aspectRatio * cameraDistance, aspectRatio * cameraDistance, -cameraDistance, cameraDistance, -10.0 * cameraDistance, 10.0 * cameraDistance);
            }
            else
            {
                GL.Ortho(-cameraDistance, cameraDistance, -cameraDistance / aspectRatio, cameraDistance / aspectRatio, -10.0 * cameraDistance, 10.0 * cameraDistance);
                orthMatrix = GetOrthMatrix(-cameraDistance, cameraDistance, -cameraDistance / aspectRatio, cameraDistance / aspectRatio, -10.0 * cameraDistance, 10.0 * cameraDistance);
            }
        }

        /// <summary>
        /// Rebuilds only the projection, reusing the last aspectRatio; the viewport is left
        /// unchanged.
        /// </summary>
        private void InitScene()
        {
            GL.MatrixMode(MatrixMode.Projection);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            GL.LoadIdentity();

            if (aspectRatio > 1.0)
            {
                GL.Ortho(-aspectRatio * cameraDistance, aspectRatio * cameraDistance, -cameraDistance, cameraDistance, -10.0 * cameraDistance, 10.0 * cameraDistance);
                orthMatrix = GetOrthMatrix(-aspectRatio * cameraDistance, aspectRatio * cameraDistance, -cameraDistance, cameraDistance, -10.0 * cameraDistance, 10.0 * cameraDistance);
            }
            else
            {
                GL.Ortho(-cameraDistance, cameraDistance, -cameraDistance / aspectRatio, cameraDistance / aspectRatio, -10.0 * cameraDistance, 10.0 * cameraDistance);
                orthMatrix = GetOrthMatrix(-cameraDistance, cameraDistance, -cameraDistance / aspectRatio, cameraDistance / aspectRatio, -10.0 * cameraDistance, 10.0 * cameraDistance);
            }
        }

        /// <summary>
        /// Call after the control is resized so the viewport, aspect ratio and orthMatrix follow
        /// the new size.
        /// </summary>
        public void AutoResize()
        {
            InitScene(0, 0, glControl_.Width, glControl_.Height);
            glControl_.SwapBuffers();
        }

        /// <summary>
        /// For each arm, the matrix is pushed once and each part's translate and rotate are applied
        /// without popping, so part j inherits every earlier part's transform, forming a kinematic
        /// chain. The same local transform is also built as an OpenTK matrix for the picker. The
        /// six joint angles are copied to the six-DOF control and linkData on every part pass.
        /// </summary>
        private void DrawObjects()
        {
            for (int i = 0; i < sixAxisArm3DModel.Length; i++)
            {
                GL.PushMatrix();

                if (sixAxisArm3DModel[i].BufferObject != null)
                {
                    for (int j = 0; j < sixAxisArm3DModel[i].BufferObject.Length; j++)
                    {
                        BufferObject temp = sixAxisArm3DModel[i].BufferObject[j];

                        GL.Translate(sixAxisArm3DModel[i].assemblyInfo.PartRelativeShift[j][0],
                                    sixAxisArm3DModel[i].assemblyInfo.PartRelativeShift[j][1],
                                    sixAxisArm3DModel[i].assemblyInfo.PartRelativeShift[j][2]);

                        // GL.Rotate takes degrees, which is the unit of theta. The picker copy
                        // below converts to radians because CreateFromAxisAngle expects them.
                        GL.Rotate(sixAxisArm3DModel[i].theta[j],
                                    sixAxisArm3DModel[i].assemblyInfo.PartAxis[j][0],
                                    sixAxisArm3DModel[i].assemblyInfo.PartAxis[j][1],
                                    sixAxisArm3DModel[i].assemblyInfo.PartAxis[j][2]);

                        // The transform above is applied even when a part buffer is null, so later
                        // parts in the chain stay in place.
                        if (temp != null)
                        {
                            GL.Color3(temp.color);
                            GL.NormalPointer(NormalPointerType.Double, 0, temp.normalArray);
                            GL.VertexPointer(3, VertexPointerType.Double, 0, temp.vertexArray);
                            GL.DrawArrays(PrimitiveType.Triangles, 0, temp.triangles * 3);
                        }

                        // Passing true transposes the translation into OpenTK's row-vector layout.
                        // r * t then rotates first and translates second, matching the GL
                        // Translate-then-Rotate order for column vectors.
                        Matrix4 t = ToMatrix4(GetTranslationMatrix(sixAxisArm3DModel[i].assemblyInfo.PartRelativeShift[j][0],
                                                                    sixAxisArm3DModel[i].assemblyInfo.PartRelativeShift[j][1],
                                                                    sixAxisArm3DModel[i].assemblyInfo.PartRelativeShift[j][2],
                                                                    true));

                        Matrix4 r = Matrix4.CreateFromAxisAngle(new Vector3((float)sixAxisArm3DModel[i].assemblyInfo.PartAxis[j][0],
                                                                                    (float)sixAxisArm3DModel[i].assemblyInfo.PartAxis[j][1],
                                                                                    (float)sixAxisArm3DModel[i].assemblyInfo.PartAxis[j][2]),
                                                                            (float)(sixAxisArm3DModel[i].theta[j] * Math.PI / 180));

                        pick.SetPartTransform(i, j, r * t);

                        double[] thetaOfArm = new double[6] { sixAxisArm3DModel[i].theta[1],
                                                              sixAxisArm3DModel[i].theta[2],
                                                              sixAxisArm3DModel[i].theta[3],
                                                              sixAxisArm3DModel[i].theta[4],
                                                              sixAxisArm3DModel[i].theta[5],
                                                              sixAxisArm3DModel[i].theta[6]};

                        sixAxisArm3DModel[i].sixDOFsControl.SetTheta(thetaOfArm);
                        // A new array is built on every pass, so an array a reader obtained
                        // earlier keeps its old values.
                        linkData.robotData[i].robotJointAngle = thetaOfArm;
                    }
                }

                GL.PopMatrix();
            }
        }

        /// <summary>
        /// The eye stays fixed at (cameraDistance, 0, 0) looking at the origin with z up. User pan,
        /// zoom and rotation are applied to the scene instead, in the order translate, scale,
        /// rotate about y, rotate about z. The same order is rebuilt as row-vector matrices (rUp *
        /// rRight * s * t) for the picker. The six-DOF control is drawn after PopMatrix, with its
        /// own transforms.
        /// </summary>
        public void RenderScene()
        {
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadIdentity();

            Vector3d eye = new Vector3d((float)(cameraDistance), 0, 0);
            Vector3d tar = new Vector3d(0, 0, 0);
            Vector3d up = new Vector3d(0, 0, 1);
            lookatMatrix = GetLookatMatrix(eye, tar, up);
            GL.LoadMatrix(ref lookatMatrix);

            GL.PushMatrix();
            GL.Translate(0, translateRight, translateUp);

            // For example, with zoomFactor 90, a scroll of 18 scales the scene by 1.2 and a scroll
            // of -45 by 0.5.
            GL.Scale(1 + scroll / zoomFactor, 1 + scroll / zoomFactor, 1 + scroll / zoomFactor);
            GL.Rotate(rotateAroundRightAngle, sceneRight);
            GL.Rotate(rotateAroundUpAngle, sceneUp);

            Matrix4d t = GetTranslationMatrix(0, translateRight, translateUp, true);
            Matrix4d s = GetScaleMatrix(1 + scroll / zoomFactor, 1 + scroll / zoomFactor, 1 + scroll / zoomFactor);
            // These hard-code the y and z axes that sceneRight and sceneUp hold, so the picker's
            // copy matches only while those fields keep their defaults.
            Matrix4d rRight = GetRotationMatrix(rotateAroundRightAngle, "y", true);
            Matrix4d rUp = GetRotationMatrix(rotateAroundUpAngle, "z", true);
            Matrix4 mouseTransform = ToMatrix4(rUp * rRight * s * t);

            // Each arm's slot gets the current view transform; pick.Update(0.1f) is called once
            // per arm.
            for (int i = 0; i < sixAxisArm3DModel.Length; i++)
            {
                pick.SetMouseTransform(i, mouseTransform);
                pick.Update(0.1f);
            }

            DrawPlane();
            DrawCoordinate();

            GL.EnableClientState(ArrayCap.NormalArray);
            GL.EnableClientState(ArrayCap.VertexArray);

            // Lighting and blending are turned off after the arms are drawn, so the next frame's
            // floor and axes are drawn unlit unless InitOpenGl runs in between.
            GL.Enable(EnableCap.Lighting);
            GL.Enable(EnableCap.Blend);
            DrawObjects();
            GL.Disable(EnableCap.Lighting);
            GL.Disable(EnableCap.Blend);

            GL.EnableClientState(ArrayCap.NormalArray);
            GL.EnableClientState(ArrayCap.VertexArray);

            GL.PopMatrix();

            if (hitTable != null)
            {
                // The six-DOF control appears only when the selected part is the arm's last part.
                // Any other selection hides it.
                if (sixAxisArm3DModel[hitTable[0]].hit == sixAxisArm3DModel[hitTable[0]].BufferObject.Length-1)
                {
                    Vector3 v = new Vector3();
                    Matrix4 hitTransform = new Matrix4();
                    // Gets the last part's absolute transform, which the control uses as its
                    // frame.
                    pick.armConfigures[hitTable[0]].GetAbPartTransform(sixAxisArm3DModel[hitTable[0]].hit, ref v, ref hitTransform, false);

                    Matrix4d rotate = rUp * rRight * s;

                    sixAxisArm3DModel[hitTable[0]].sixDOFsControl.scale = new Vector3d(6);
                    GL.Disable(EnableCap.Blend);
                    sixAxisArm3DModel[hitTable[0]].sixDOFsControl.DrawSixDOFsControl(rotate, lookatMatrix, ToMatrix4d(hitTransform));
                    sixAxisArm3DModel[hitTable[0]].sixDOFsControl.isShowing = true;

                    // Has an effect only in dragging mode; it copies the control's angles into the
                    // arm and linkData for the next frame.
                    PrivateSetArmJointAngle(hitTable[0], sixAxisArm3DModel[hitTable[0]].sixDOFsControl.theta);
                }
                else
                {
                    sixAxisArm3DModel[hitTable[0]].sixDOFsControl.isShowing = false;
                }

                
            }

            glControl_.SwapBuffers();
        }
        #endregion

        #region Window Attribute
        /// <summary>
        /// Restores the camera and input defaults and clears the loaded flag and selection, so a
        /// new load can run. aspectRatio and orthMatrix keep their last values, and GL.LoadIdentity
        /// acts on whichever matrix mode is current. The old arm array stays referenced until the
        /// next load replaces it.
        /// </summary>
        public void Reset()
        {
            GL.LoadIdentity();
            mouseState = MOUSE_STATE.NULL;
            cameraDistance = 170.0;
            lightRadiusFromOrigin = 100;

            mouseSensitivity = 0.9;
            translateSensitivity = 180.0;
            scroll = 0.0;
            translateRight = 0.0;
            translateUp = 0.0;
            rotateAroundRightAngle = 0.0;
            rotateAroundUpAngle = 0.0;

            scrollIncrement = 9;
            zoomFactor = 90;

            sceneRight = new Vector3d(0.0, 1.0, 0.0);
            sceneUp = new Vector3d(0.0, 0.0, 1.0);
            sceneCenter = new Vector3d(1, 0, 0);

            loadModel = false;
            hitTable = null;
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            glControl_.SwapBuffers();
            if (pick != null)
                pick.ExitPick();
        }
        #endregion


        #region Input
        /// <summary>
        /// Records which button was released. Releasing the right button also ends any six-DOF drag
        /// on the selected arm.
        /// </summary>
        public void MouseUp(MouseButtons button)
        {
            if (loadModel)
            {
                if (button == MouseButtons.Left)
                    mouseState = MOUSE_STATE.MOUSE_LEFT_STATE_UP;
                else if (button == MouseButtons.Middle)
                    mouseState = MOUSE_STATE.MOUSE_MIDDLE_UP;
                else if (button == MouseButtons.Right)
                {
                    mouseState = MOUSE_STATE.MOUSE_RIGHT_UP;
                    if (hitTable != null)
                        sixAxisArm3DModel[hitTable[0]].sixDOFsControl.DraggingDone();
                }

            }
        }

        /// <summary>
        /// Positions must hold exactly two values, x and y in pixels from the top-left; anything
        /// else is ignored. A left click casts a ray and keeps the selection only for an arm in
        /// dragging mode. A right click on a visible six-DOF control sends it the pixel color and
        /// near point under the cursor.
        /// </summary>
        public void MouseDown(double[] mousePos, MouseButtons button)
        {
            if (loadModel)
            {
                if (mousePos.Length == 2)
                {
                    Vector2d mousePosition = new Vector2d(mousePos[0], mousePos[1]);

                    if (button == MouseButtons.Middle)
                    {
                        mouseState = MOUSE_STATE.MOUSE_MIDDLE_DOWN;
                        oldMousePosition = mousePosition;
                    }
                    else if (button == MouseButtons.Left)
                    {
                        mouseState = MOUSE_STATE.MOUSE_LEFT_STATE_DOWN;
                        oldMousePosition = mousePosition;

                        Vector3d near;
                        Vector3d far;
                        // The near and far outputs are the ray's endpoints at the front and back
                        // of the orthographic volume.
                        MouseCursorToWorld(mousePosition, out near, out far);
                        Vector3 n = new Vector3((float)near[0], (float)near[1], (float)near[2]);
                        Vector3 f = new Vector3((float)far[0], (float)far[1], (float)far[2]);

                        // contactPoint is passed by reference; its value afterwards is the
                        // starting point for dragging in MouseMotion.
                        hitTable = pick.RayTest(n, f, ref contactPoint);
                        if (hitTable != null)
                        {
                            if (sixAxisArm3DModel[hitTable[0]].operationMode != OPERATION_MODE.DRAGGING_CONTROL)
                            {
                                hitTable = null;
                            }
                            else
                            {
                                // Storing the part index in hit is what RenderScene and
                                // MouseMotion test against later.
                                sixAxisArm3DModel[hitTable[0]].hit = hitTable[1];
                            }
                        }
                    }
                    else if (button == MouseButtons.Right)
                    {
                        mouseState = MOUSE_STATE.MOUSE_RIGHT_DOWN;
                        if (hitTable != null)
                        {
                            if (sixAxisArm3DModel[hitTable[0]].sixDOFsControl.isShowing)
                            {
                                byte[] pickColor = new byte[4];
                                // GL's pixel origin is at the bottom left, so y is flipped. For
                                // example, with a height of 600, cursor y 100 reads row 500.
                                GL.ReadPixels((int)mousePosition[0], height - (int)mousePosition[1], 1, 1, PixelFormat.Rgba, PixelType.UnsignedByte, pickColor);
                                Vector3d near;
                                Vector3d far;
                                MouseCursorToWorld(mousePosition, out near, out far);
                                sixAxisArm3DModel[hitTable[0]].sixDOFsControl.Click(pickColor, near);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles three cases by mouse state: the middle button rotates the view, the left button
        /// turns the selected joint, and the right button drags the six-DOF control. Only the first
        /// two update oldMousePosition.
        /// </summary>
        public void MouseMotion(double[] mousePos)
        {
            if (loadModel)
            {
                if (mousePos.Length == 2)
                {
                    Vector2d mousePosition = new Vector2d(mousePos[0], mousePos[1]);
                    if (mouseState == MOUSE_STATE.MOUSE_MIDDLE_DOWN)
                    {
                        Vector2d delta = mousePosition - oldMousePosition;
                        // Pixels become degrees through mouseSensitivity; a 10-pixel move gives 9
                        // degrees at the default 0.9.
                        Vector2d rotationSpeed = delta * mouseSensitivity;
                        Matrix3d rotationMatRight = GetAxisAngleRotationMatrix(sceneRight, rotateAroundRightAngle + rotationSpeed[1]);
                        Matrix3d rotationMatUp = GetAxisAngleRotationMatrix(sceneUp, rotateAroundUpAngle + rotationSpeed[0]);
                        rotationMatrix = Matrix3d.Mult(rotationMatRight, rotationMatUp);

                        // prevent flips
                        if (sceneUp[2] * rotationMatrix[2, 2] < 0)
                        {
                            // Builds the rotation this step would produce. If its z-to-z element
                            // has the opposite sign to sceneUp.z, the horizontal component is
                            // negated, so horizontal drag direction stays consistent when the view
                            // turns over.
                            rotationSpeed[0] = -rotationSpeed[0];
                        }
                        rotateAroundUpAngle += rotationSpeed[0];
                        rotateAroundRightAngle += rotationSpeed[1];
                        oldMousePosition = mousePosition;
                    }
                    else if (mouseState == MOUSE_STATE.MOUSE_LEFT_STATE_DOWN)
                    {
                        if (hitTable != null)
                        {
                            if (sixAxisArm3DModel[hitTable[0]].operationMode == OPERATION_MODE.DRAGGING_CONTROL)
                            {
                                // Part 0, the base, cannot be turned. A hit of -1 also passes this
                                // test but cannot occur here, because selection sets hit from a
                                // ray result.
                                if (sixAxisArm3DModel[hitTable[0]].hit != 0 && sixAxisArm3DModel[hitTable[0]].hit < sixAxisArm3DModel[hitTable[0]].BufferObject.Length)
                                {
                                    Vector3 v = new Vector3();
                                    Matrix4 hitNow = new Matrix4();
                                    Vector3d linearVector = new Vector3d();

                                    pick.armConfigures[hitTable[0]].GetAbPartTransform(sixAxisArm3DModel[hitTable[0]].hit, ref v, ref hitNow, false);
                                    // Returns the point on the joint axis nearest the contact
                                    // point and fills linearVector with the axis in world
                                    // coordinates.
                                    Vector3d originOfRotation = OriginOfRotation(hitTable[0], sixAxisArm3DModel[hitTable[0]].hit, ToMatrix4d(hitNow), ref linearVector);
                                    Vector3d worldNow = MouseDisplacementToWorld(mousePosition, oldMousePosition);

                                    // Only mouse motion perpendicular to the axis can turn the
                                    // joint, so the component along the axis is removed.
                                    Vector3d v1 = ProjectVectorToPlane(worldNow, linearVector);
                                    Vector3d startToAxis = ToVector3d(contactPoint) - originOfRotation;

                                    contactPoint = contactPoint + ToVector3(v1);
                                    Vector3d mouseToAxis = ToVector3d(contactPoint) - originOfRotation;

                                    // The cross product is taken before normalizing; only its
                                    // direction relative to the axis is used, to decide the sign
                                    // of the turn.
                                    Vector3d cross = Vector3d.Cross(startToAxis, mouseToAxis);
                                    startToAxis.Normalize();
                                    mouseToAxis.Normalize();
                                    double dot = Vector3d.Dot(startToAxis, mouseToAxis);
                                    // Rounding can push the dot product of two unit vectors
                                    // slightly past ±1, where Math.Acos returns NaN; clamping
                                    // prevents that.
                                    dot = dot < -1 ? -1 : dot;
                                    dot = dot > 1 ? 1 : dot;
                                    double theta = Math.Acos(dot) * 180 / Math.PI;

                                    // Example: around the z axis, the lever arm moving from (10,
                                    // 0, 0) to (10, 1, 0) gives a cross product of (0, 0, 10),
                                    // which points along the axis, so the angle of about 5.71
                                    // degrees is added.
                                    if (Vector3d.Dot(cross, linearVector) > 0)
                                    {
                                        // When the last part is selected, the previous part's
                                        // theta changes, so dragging the end part turns the joint
                                        // before it.
                                        if (sixAxisArm3DModel[hitTable[0]].hit == sixAxisArm3DModel[hitTable[0]].BufferObject.Length - 1)
                                            sixAxisArm3DModel[hitTable[0]].theta[sixAxisArm3DModel[hitTable[0]].hit - 1] += Math.Abs(theta);
                                        else
                                            sixAxisArm3DModel[hitTable[0]].theta[sixAxisArm3DModel[hitTable[0]].hit] += Math.Abs(theta);

                                    }
                                    else
                                    {
                                        if (sixAxisArm3DModel[hitTable[0]].hit == sixAxisArm3DModel[hitTable[0]].BufferObject.Length - 1)
                                            sixAxisArm3DModel[hitTable[0]].theta[sixAxisArm3DModel[hitTable[0]].hit - 1] -= Math.Abs(theta);
                                        else
                                            sixAxisArm3DModel[hitTable[0]].theta[sixAxisArm3DModel[hitTable[0]].hit] -= Math.Abs(theta);

                                    }
                                }
                            }

                        }

                        // Updated even when nothing is selected, so a selection made later does
                        // not jump by stale motion.
                        oldMousePosition = mousePosition;
                    }

                    else if (mouseState == MOUSE_STATE.MOUSE_RIGHT_DOWN)
                    {
                        if (hitTable != null)
                        {
                            if (sixAxisArm3DModel[hitTable[0]].sixDOFsControl.isShowing)
                            {
                                Vector3d near;
                                Vector3d far;
                                MouseCursorToWorld(mousePosition, out near, out far);

                                // The control receives the near point of the cursor ray.
                                sixAxisArm3DModel[hitTable[0]].sixDOFsControl.Dragging(near);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Wheel up (delta &gt; 0) lowers scroll, shrinking the scene, and pulls the pan 10 percent
        /// back toward center. Wheel down or zero enlarges the scene and pans toward the cursor.
        /// For example, width 800 and x 200 give (1 - 0.5) × 180 = 90 to the right; a cursor at the
        /// center adds nothing.
        /// </summary>
        public void MouseWheel(int delta, double[] wheelMousePos)
        {
            if (loadModel)
            {
                if (wheelMousePos.Length == 2)
                {
                    wheelMousePosition[0] = wheelMousePos[0];
                    wheelMousePosition[1] = wheelMousePos[1];
                    double translateTempRight = (1 - 2 * wheelMousePosition[0] / width) * translateSensitivity;
                    double translateTempUp = (-1 + 2 * wheelMousePosition[1] / height) * translateSensitivity;

                    if (delta > 0)
                    {
                        scroll -= scrollIncrement;
                        translateRight -= translateRight * 0.1;
                        translateUp -= translateUp * 0.1;
                    }
                    else if (delta <= 0)
                    {
                        scroll += scrollIncrement;
                        translateRight += translateTempRight;
                        translateUp += translateTempUp;
                    }
                    // Once scroll reaches -80 or below it is multiplied by 0.9, for example -81
                    // becomes -72.9. Starting above -80, a step of -9 cannot go below -89, which
                    // becomes above -80.1. With zoomFactor 90, the scale therefore stays above
                    // about 0.11 and never reaches zero or below.
                    scroll = scroll <= -80 ? scroll * 0.9 : scroll;
                }


            }
        }
        #endregion

        #region private member function
        /// <summary>
        /// Draws the x axis in red and the y axis in green, each 2700 units long from the origin;
        /// no z axis is drawn.
        /// </summary>
        private void DrawCoordinate()
        {
            GL.LineWidth(2);
            GL.Color3(Color.Red);
            GL.Begin(PrimitiveType.Lines);
            GL.Vertex3(0, 0, 0);
            GL.Vertex3(2700, 0, 0);
            GL.End();

            GL.Color3(Color.LightGreen);
            GL.Begin(PrimitiveType.Lines);
            GL.Vertex3(0, 0, 0);
            GL.Vertex3(0, 2700, 0);
            GL.End();
        }


        /// <summary>
        /// Draws a black 5400-unit square at z = 0 with a gray grid every 300 units. The loop runs
        /// from -2700 to 2700 inclusive, so there are 19 lines in each direction.
        /// </summary>
        private void DrawPlane()
        {
            GL.Color3(Color.Black);
            GL.Begin(PrimitiveType.Quads);
            GL.Vertex3(2700, 2700, 0);
            GL.Vertex3(2700, -2700, 0);
            GL.Vertex3(-2700, -2700, 0);
            GL.Vertex3(-2700, 2700, 0);
            GL.End();

            for (int i = -2700; i <= 2700; i += 300)
            {
                GL.Color3(Color.Gray);
                GL.Begin(PrimitiveType.Lines);
                GL.Vertex3(2700, i, 0);
                GL.Vertex3(-2700, i, 0);
                GL.End();

                GL.Begin(PrimitiveType.Lines);
                GL.Vertex3(i, 2700, 0);
                GL.Vertex3(i, -2700, 0);
                GL.End();
            }
        }
        #endregion

        #region UnLoad
        /// <summary>
        /// Only shuts down the picker; the loaded arms and GL state are left as they are.
        /// </summary>
        public void UnLoad()
        {
            if (pick != null)
                pick.ExitPick();
        }
        #endregion

        #region Rotation
        /// <summary>
        /// Rodrigues rotation about u by an angle in degrees; u should have unit length. For
        /// example, u = (0, 0, 1) at 90 degrees gives rows (0, -1, 0), (1, 0, 0), (0, 0, 1).
        /// </summary>
        private Matrix3d GetAxisAngleRotationMatrix(Vector3d u, double angle)
        {
            Matrix3d rotationMatrix = new Matrix3d();
            double cosTheta = Math.Cos(angle * Math.PI / 180);
            double sinTheta = Math.Sin(angle * Math.PI / 180);
            double versineTheta = 1.0 - cosTheta;

            rotationMatrix[0, 0] = u[0] * u[0] * versineTheta + cosTheta;
            rotationMatrix[0, 1] = u[0] * u[1] * versineTheta - u[2] * sinTheta;
            rotationMatrix[0, 2] = u[0] * u[2] * versineTheta + u[1] * sinTheta;

            rotationMatrix[1, 0] = u[0] * u[1] * versineTheta + u[2] * sinTheta;
            rotationMatrix[1, 1] = u[1] * u[1] * versineTheta + cosTheta;
            rotationMatrix[1, 2] = u[1] * u[2] * versineTheta - u[0] * sinTheta;

            rotationMatrix[2, 0] = u[0] * u[2] * versineTheta - u[1] * sinTheta;
            rotationMatrix[2, 1] = u[1] * u[2] * versineTheta + u[0] * sinTheta;
            rotationMatrix[2, 2] = u[2] * u[2] * versineTheta + cosTheta;

            return rotationMatrix;
        }

        /// <summary>
        /// Same values as GetAxisAngleRotationMatrix, returned as three row vectors instead of a
        /// matrix.
        /// </summary>
        private Vector3d[] GetAxisAngleRotationVector(Vector3d u, double angle)
        {
            Vector3d[] rotationVector = new Vector3d[3];
            for (int i = 0; i < rotationVector.Length; i++)
            {
                rotationVector[i] = new Vector3d();
            }

            double cosTheta = Math.Cos(angle * Math.PI / 180);
            double sinTheta = Math.Sin(angle * Math.PI / 180);
            double versineTheta = 1.0 - cosTheta;
            
            rotationVector[0][0] = u[0] * u[0] * versineTheta + cosTheta;
            rotationVector[0][1] = u[0] * u[1] * versineTheta - u[2] * sinTheta;
            rotationVector[0][2] = u[0] * u[2] * versineTheta + u[1] * sinTheta;

            rotationVector[1][0] = u[0] * u[1] * versineTheta + u[2] * sinTheta;
            rotationVector[1][1] = u[1] * u[1] * versineTheta + cosTheta;
            rotationVector[1][2] = u[1] * u[2] * versineTheta - u[0] * sinTheta;

            rotationVector[2][0] = u[0] * u[2] * versineTheta - u[1] * sinTheta;
            rotationVector[2][1] = u[1] * u[2] * versineTheta + u[0] * sinTheta;
            rotationVector[2][2] = u[2] * u[2] * versineTheta + cosTheta;

            return rotationVector;
        }
        #endregion

        #region Matrix
        /// <summary>
        /// Wraps CreateOrthographicOffCenter so orthMatrix is built from the same bounds as
        /// GL.Ortho.
        /// </summary>
        private Matrix4d GetOrthMatrix(double l, double r, double b, double t, double zN, double zF)
        {
            return Matrix4d.CreateOrthographicOffCenter(l, r, b, t, zN, zF);
        }

        /// <summary>
        /// Wraps Matrix4d.LookAt for the fixed eye in RenderScene.
        /// </summary>
        private Matrix4d GetLookatMatrix(Vector3d eye, Vector3d target, Vector3d up)
        {
            return Matrix4d.LookAt(eye, target, up);
        }
        /// <summary>
        /// The angle is in degrees. Without transposing, the matrix is in column-vector form for
        /// the DH chain; with transposing it suits OpenTK's row vectors. Any axis name other than
        /// "x", "y" or "z" returns the identity. For example, "z" at 90 degrees gives first rows
        /// (0, -1, 0, 0) and (1, 0, 0, 0).
        /// </summary>
        private Matrix4d GetRotationMatrix(double degreeOfAngle, string xOrYOrZ, bool IsTranspose)
        {
            double angle = degreeOfAngle * Math.PI / 180;
            double cAngle = Math.Cos(angle);
            double sAngle = Math.Sin(angle);

            if (xOrYOrZ == "x")
            {
                if (!IsTranspose)
                    return new Matrix4d
                    (
                        1, 0, 0, 0,
                        0, cAngle, -sAngle, 0,
                        0, sAngle, cAngle, 0,
                        0, 0, 0, 1
                    );
                else
                    return Matrix4d.Transpose
                        (
                            new Matrix4d
                            (
                              1, 0, 0, 0,
                              0, cAngle, -sAngle, 0,
                              0, sAngle, cAngle, 0,
                              0, 0, 0, 1
                            )
                        );
            }
            else if (xOrYOrZ == "y")
            {
                if (!IsTranspose)
                    return new Matrix4d
                    (
                        cAngle, 0, sAngle, 0,
                        0, 1, 0, 0,
                        -sAngle, 0, cAngle, 0,
                        0, 0, 0, 1
                    );
                else
                    return Matrix4d.Transpose
                        (
                            new Matrix4d
                            (
                                cAngle, 0, sAngle, 0,
                                0, 1, 0, 0,
                                -sAngle, 0, cAngle, 0,
                                0, 0, 0, 1
                            )
                        );
            }
            else if (xOrYOrZ == "z")
            {
                if (!IsTranspose)
                    return new Matrix4d
                    (
                        cAngle, -sAngle, 0, 0,
                        sAngle, cAngle, 0, 0,
                        0, 0, 1, 0,
                        0, 0, 0, 1
                    );
                else
                    return Matrix4d.Transpose
                        (
                            new Matrix4d
                            (
                                cAngle, -sAngle, 0, 0,
                                sAngle, cAngle, 0, 0,
                                0, 0, 1, 0,
                                0, 0, 0, 1
                            )
                        );
            }
            else
            {
                return Matrix4d.Identity;
            }
        }

        /// <summary>
        /// Without transposing, the offset sits in the last column (column-vector form);
        /// transposing moves it to Row3, where OpenTK's row-vector math expects it.
        /// </summary>
        private Matrix4d GetTranslationMatrix(double x, double y, double z, bool IsTranspose)
        {
            if (!IsTranspose)
                return new Matrix4d
                    (
                        1, 0, 0, x,
                        0, 1, 0, y,
                        0, 0, 1, z,
                        0, 0, 0, 1
                    );
            else
                return Matrix4d.Transpose
                    (
                        new Matrix4d
                        (
                            1, 0, 0, x,
                            0, 1, 0, y,
                            0, 0, 1, z,
                            0, 0, 0, 1
                        )
                    );
        }

        private Matrix4d GetScaleMatrix(double x, double y, double z)
        {
            return Matrix4d.Scale(x, y, z);
        }
        #endregion

        #region Type Converter
        /// <summary>
        /// Casting each element to float loses precision beyond single precision.
        /// </summary>
        private Matrix4 ToMatrix4(Matrix4d m)
        {
            return new Matrix4()
            {
                M11 = (float)m.M11,
                M12 = (float)m.M12,
                M13 = (float)m.M13,
                M14 = (float)m.M14,
                M21 = (float)m.M21,
                M22 = (float)m.M22,
                M23 = (float)m.M23,
                M24 = (float)m.M24,
                M31 = (float)m.M31,
                M32 = (float)m.M32,
                M33 = (float)m.M33,
                M34 = (float)m.M34,
                M41 = (float)m.M41,
                M42 = (float)m.M42,
                M43 = (float)m.M43,
                M44 = (float)m.M44
            };
        }

        private Matrix4d ToMatrix4d(Matrix4 m)
        {
            return new Matrix4d()
            {
                M11 = m.M11,
                M12 = m.M12,
                M13 = m.M13,
                M14 = m.M14,
                M21 = m.M21,
                M22 = m.M22,
                M23 = m.M23,
                M24 = m.M24,
                M31 = m.M31,
                M32 = m.M32,
                M33 = m.M33,
                M34 = m.M34,
                M41 = m.M41,
                M42 = m.M42,
                M43 = m.M43,
                M44 = m.M44
            };
        }

        private Vector3 ToVector3(Vector3d v)
        {
            return new Vector3((float)v.X, (float)v.Y, (float)v.Z);
        }

        private Vector3d ToVector3d(Vector3 v)
        {
            return new Vector3d(v.X, v.Y, v.Z);
        }

        /// <summary>
        /// Converts a pixel to normalized device coordinates, for example x 200 in a width of 800
        /// gives -0.5, and y is flipped. It then undoes view and projection with the inverse of
        /// lookatMatrix * orthMatrix, in that order because OpenTK uses row vectors. The endpoints
        /// are returned through the out parameters; callers in this class use only those and
        /// discard the returned direction.
        /// </summary>
        private Vector3d MouseCursorToWorld(Vector2d mousePos, out Vector3d rayNear, out Vector3d rayFar)
        {
            double TempWidth = 2.0 * mousePos.X / width - 1.0;
            double TempHeight = 1.0 - 2.0 * mousePos.Y / height;

            Vector4d hNear = new Vector4d(TempWidth, TempHeight, -1, 1);
            Vector4d hFar = new Vector4d(TempWidth, TempHeight, 1, 1);
            Matrix4d inverseMat = Matrix4d.Invert(lookatMatrix * orthMatrix);
            hNear = Vector4d.Transform(hNear, inverseMat);
            hFar = Vector4d.Transform(hFar, inverseMat);
            rayNear = hNear.Xyz;
            rayFar = hFar.Xyz;
            return Vector3d.Normalize(Vector3d.Divide(hFar.Xyz, hFar.W) - Vector3d.Divide(hNear.Xyz, hNear.W));
        }

        /// <summary>
        /// Unprojects both cursor positions on the near plane and subtracts them. Under an
        /// orthographic projection this gives the world motion parallel to the screen, without the
        /// scene's pan, zoom or rotation.
        /// </summary>
        private Vector3d MouseDisplacementToWorld(Vector2d mousePosNow, Vector2d mousePosOld)
        {
            Vector3d worldPoint = new Vector3d();
            double TempWidth = 2.0 * mousePosNow.X / width - 1.0;
            double TempHeight = 1.0 - 2.0 * mousePosNow.Y / height;

            Vector4d hNow = new Vector4d(TempWidth, TempHeight, -1, 1);

            TempWidth = 2.0 * mousePosOld.X / width - 1.0;
            TempHeight = 1.0 - 2.0 * mousePosOld.Y / height;
            Vector4d hOld = new Vector4d(TempWidth, TempHeight, -1, 1);

            Matrix4d inverseMat = Matrix4d.Invert(lookatMatrix * orthMatrix);
            hNow = Vector4d.Transform(hNow, inverseMat);
            hOld = Vector4d.Transform(hOld, inverseMat);

            worldPoint[0] = hNow.X - hOld.X;
            worldPoint[1] = hNow.Y - hOld.Y;
            worldPoint[2] = hNow.Z - hOld.Z;

            return worldPoint;
        }


        /// <summary>
        /// Transforms the vector by m and crosses the result with sceneCenter, which is the x axis
        /// by default.
        /// </summary>
        private Vector3d EffectiveDirection(Matrix4d m, double x, double y, double z)
        {
            Vector3d tempV = new Vector3d(x, y, z);
            tempV = Vector3d.Transform(tempV, m);
            tempV = Vector3d.Cross(tempV, sceneCenter);
            return new Vector3d(tempV.X, tempV.Y, tempV.Z);
        }

        /// <summary>
        /// m is the part's absolute transform in row-vector form, so Row3 holds the joint origin.
        /// Matrix4d is a struct, so zeroing Row3 here leaves the caller's matrix unchanged and lets
        /// only the rotation turn the axis. The contact point is then projected onto the axis line.
        /// For example, origin (0, 0, 0), axis z and contact (5, 3, 7) give (0, 0, 7).
        /// </summary>
        private Vector3d OriginOfRotation(int index, int indexOfPart, Matrix4d m, ref Vector3d linearVector)
        {
            Vector3d pO = new Vector3d(m.Row3);
            linearVector = new Vector3d(sixAxisArm3DModel[index].assemblyInfo.PartAxis[indexOfPart][0],
                                        sixAxisArm3DModel[index].assemblyInfo.PartAxis[indexOfPart][1],
                                        sixAxisArm3DModel[index].assemblyInfo.PartAxis[indexOfPart][2]);
            m.Row3[0] = 0;
            m.Row3[1] = 0;
            m.Row3[2] = 0;
            linearVector = Vector3d.Transform(linearVector, m);
            linearVector = Vector3d.Normalize(linearVector);
            Vector3d A = ToVector3d(contactPoint) - pO;
            Vector3d alongAxis = Vector3d.Dot(A, linearVector) * linearVector;
            return pO + alongAxis;
        }

        /// <summary>
        /// Removes the component along the normal. For example, v = (1, 2, 3) with normal (0, 0, 2)
        /// gives (1, 2, 0); the normal does not need unit length.
        /// </summary>
        private Vector3d ProjectVectorToPlane(Vector3d v, Vector3d normalV)
        {
            Vector3d normalizedVector = OpenTK.Vector3d.Normalize(normalV);
            Vector3d v1 = OpenTK.Vector3d.Dot(v, normalizedVector) * normalizedVector;
            return v - v1;
        }
        #endregion

        #region Type Converter
        /// <summary>
        /// Packs the color as a 0xAARRGGBB integer, the same layout that ARGBConverter reads.
        /// </summary>
        private int SystemDrawingColorConverter(System.Drawing.Color color)
        {
            return color.ToArgb();
        }

        /// <summary>
        /// Used for the attribute file's color line; the alpha comes from the top byte, so a value
        /// with a top byte of zero gives a fully transparent part once blending is on.
        /// </summary>
        private Color ARGBConverter(int value)
        {
            return Color.FromArgb(value);
        }
        #endregion
    }
}

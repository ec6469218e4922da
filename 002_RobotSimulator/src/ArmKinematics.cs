/*
 * Computes forward and inverse kinematics for a serial arm described by Denavit–Hartenberg rows.
 * Each DHParameter turns its joint angle in degrees into a 4×4 link transform. ArmKinematics
 * chains these transforms in the order the rows were added, returns the end pose as a position
 * plus a rotation vector, and records each joint's axis and origin and the end position in fields.
 * InverseKinematics builds its Jacobian from those fields, so ForwardKinematics must already have
 * run for the current pose, and it calls ForwardKinematics after every step to refresh them.
 * Matrices are indexed [row, column], with translation kept in column 3.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK;

namespace RobotSimulator
{
    /// <summary>
    /// One Denavit–Hartenberg row; alpha, theta and thetaOffset are in degrees, lengthD and lengthA
    /// in the arm's length unit.
    /// </summary>
    internal class DHParameter
    {
        /// <summary>
        /// Joint variable written by ForwardKinematics before each transform; thetaOffset is added
        /// to it, so a zero reading can still give a non-zero link angle.
        /// </summary>
        public double theta = 0;
        public double thetaOffset = 0;
        public double lengthD = 0;
        public double lengthA = 0;
        public double alpha = 0;

        public DHParameter()
        {
        }

        public DHParameter(double thetaOffset, double d, double a, double alpha)
        {
            this.thetaOffset = thetaOffset;
            this.lengthD = d;
            this.lengthA = a;
            this.alpha = alpha;
        }

        /// <summary>
        /// Builds Rz(theta+thetaOffset)·Tz(d)·Tx(a)·Rx(alpha) with translation in column 3. For
        /// theta+thetaOffset = 90, alpha = 0, a = 1 and d = 0.5, the rotation turns x into y and
        /// the translation column is (0, 1, 0.5).
        /// </summary>
        public void GetTransformation(out OpenTK.Matrix4d transform)//from previous info to current frame
        {
            transform = new Matrix4d();

            // Degrees are converted to radians before Math.Cos and Math.Sin.
            double jcos = Math.Cos((theta + thetaOffset) * Math.PI / 180.0);
            double jsin = Math.Sin((theta + thetaOffset) * Math.PI / 180.0);
            double acos = Math.Cos(alpha * Math.PI / 180.0);
            double asin = Math.Sin(alpha * Math.PI / 180.0);

            transform[0, 0] = jcos;
            transform[0, 1] = -jsin * acos;
            transform[0, 2] = jsin * asin;
            transform[0, 3] = lengthA * jcos;

            transform[1, 0] = jsin;
            transform[1, 1] = jcos * acos;
            transform[1, 2] = -jcos * asin;
            transform[1, 3] = lengthA * jsin;

            transform[2, 0] = 0;
            transform[2, 1] = asin;
            transform[2, 2] = acos;
            transform[2, 3] = lengthD;

            transform[3, 0] = 0;
            transform[3, 1] = 0;
            transform[3, 2] = 0;
            transform[3, 3] = 1;
        }
    }

    internal class ArmKinematics
    {
        /// <summary>
        /// Rows in joint order from the base outward; the count must equal the length of theta
        /// passed to ForwardKinematics.
        /// </summary>
        List<DHParameter> DHTable = new List<DHParameter>();

        /// <summary>
        /// Per joint, the z axis and origin of the frame that joint turns about, in base
        /// coordinates, plus the end position. ForwardKinematics sets them and the Jacobian in
        /// InverseKinematics reads them; the arrays are sized on first use and kept.
        /// </summary>
        OpenTK.Vector3d[] jointAxis;
        OpenTK.Vector3d[] jointPos;
        OpenTK.Vector3d endPos = new Vector3d();
        public ArmKinematics()
        {
        }

        /// <summary>
        /// Appends one row, so call it once per joint, base first, because the order sets the
        /// chain.
        /// </summary>
        public void SetDHTable(double thetaOffset, double d, double a, double alpha)
        {
            DHParameter dhParameter = new DHParameter(thetaOffset, d, a, alpha);
            DHTable.Add(dhParameter);
        }

        /// <summary>
        /// Convert 6 dof pos to a rotation matrix
        /// </summary>
        /// <param name="pos">pos[0] x,pos[1] y,pos[2] z position
        /// pos[3] pitch, pos[4] yaw, pos[5] roll</param>
        /// <returns></returns>
        public static OpenTK.Matrix4d PosToMatrix(double[] pos, out OpenTK.Matrix3d rotationMatrix, bool IsReturnHTM)
        {
            // pos[3..5] are in degrees; the rotation built below equals
            // Rz(roll)·Ry(yaw)·Rx(pitch).
            double pitch = pos[3] * Math.PI / 180;
            double yaw = pos[4] * Math.PI / 180;
            double roll = pos[5] * Math.PI / 180;

            rotationMatrix = new Matrix3d();

            // Only with IsReturnHTM is a homogeneous matrix returned, with pos[0..2] in column 3;
            // otherwise just rotationMatrix is filled and the returned Matrix4d is all zeros.
            if (IsReturnHTM)
            {
                OpenTK.Matrix4d result;
                result = new Matrix4d();

                result[0, 0] = Math.Cos(yaw) * Math.Cos(roll);
                rotationMatrix[0, 0] = result[0, 0];

                result[0, 1] = Math.Cos(roll) * Math.Sin(pitch) * Math.Sin(yaw) - Math.Cos(pitch) * Math.Sin(roll);
                rotationMatrix[0, 1] = result[0, 1];

                result[0, 2] = Math.Sin(pitch) * Math.Sin(roll) + Math.Cos(pitch) * Math.Cos(roll) * Math.Sin(yaw);
                rotationMatrix[0, 2] = result[0, 2];

                result[0, 3] = pos[0];

                result[1, 0] = Math.Cos(yaw) * Math.Sin(roll);
                rotationMatrix[1, 0] = result[1, 0];

                result[1, 1] = Math.Cos(pitch) * Math.Cos(roll) + Math.Sin(pitch) * Math.Sin(yaw) * Math.Sin(roll);
                rotationMatrix[1, 1] = result[1, 1];

                result[1, 2] = Math.Cos(pitch) * Math.Sin(yaw) * Math.Sin(roll) - Math.Cos(roll) * Math.Sin(pitch);
                rotationMatrix[1, 2] = result[1, 2];

                result[1, 3] = pos[1];

                result[2, 0] = -Math.Sin(yaw);
                rotationMatrix[2, 0] = result[2, 0];

                result[2, 1] = Math.Cos(yaw) * Math.Sin(pitch);
                rotationMatrix[2, 1] = result[2, 1];

                result[2, 2] = Math.Cos(pitch) * Math.Cos(yaw);
                rotationMatrix[2, 2] = result[2, 2];

                result[2, 3] = pos[2];

                result[3, 0] = 0;
                result[3, 1] = 0;
                result[3, 2] = 0;
                result[3, 3] = 1;

                return result;
            }
            else
            {
                rotationMatrix[0, 0] = Math.Cos(yaw) * Math.Cos(roll);
                rotationMatrix[0, 1] = Math.Cos(roll) * Math.Sin(pitch) * Math.Sin(yaw) - Math.Cos(pitch) * Math.Sin(roll);
                rotationMatrix[0, 2] = Math.Sin(pitch) * Math.Sin(roll) + Math.Cos(pitch) * Math.Cos(roll) * Math.Sin(yaw);

                rotationMatrix[1, 0] = Math.Cos(yaw) * Math.Sin(roll);
                rotationMatrix[1, 1] = Math.Cos(pitch) * Math.Cos(roll) + Math.Sin(pitch) * Math.Sin(yaw) * Math.Sin(roll);
                rotationMatrix[1, 2] = Math.Cos(pitch) * Math.Sin(yaw) * Math.Sin(roll) - Math.Cos(roll) * Math.Sin(pitch);

                rotationMatrix[2, 0] = -Math.Sin(yaw);
                rotationMatrix[2, 1] = Math.Cos(yaw) * Math.Sin(pitch);
                rotationMatrix[2, 2] = Math.Cos(pitch) * Math.Cos(yaw);

                return new OpenTK.Matrix4d();
            }
        }

        public OpenTK.Matrix4d ForwardKinematics(double[] theta, out double[] position)
        {
            // Entries 0–2 receive the end position and 3–5 the rotation vector, so theta needs at
            // least six entries.
            position = new double[theta.Length];
            if (jointAxis == null)
                jointAxis = new Vector3d[theta.Length];
            if (jointPos == null)
                jointPos = new Vector3d[theta.Length];
            // On a count mismatch an all-zero matrix is returned, position stays zeros and the
            // joint fields are not updated.
            if (DHTable.Count != theta.Length)
                return new OpenTK.Matrix4d();
            else
            {
                Matrix4d[] pTrans = new Matrix4d[DHTable.Count];

                //theta parameter add here
                for (int i = 0; i < theta.Length; i++)
                {
                    DHTable[i].theta = theta[i];
                    DHTable[i].GetTransformation(out pTrans[i]);
                }

                OpenTK.Matrix4d resultCal = Matrix4d.Identity;
                for (int i = 0; i < pTrans.Length; i++)
                {
                    // Axis and origin are read from the accumulated frame before multiplying in
                    // this joint's transform, because joint i turns about z of the preceding
                    // frame; for i = 0 this gives the base z axis (0, 0, 1) at the origin.
                    jointAxis[i] = new Vector3d(resultCal[0, 2], resultCal[1, 2], resultCal[2, 2]);
                    jointPos[i] = new Vector3d(resultCal[0, 3], resultCal[1, 3], resultCal[2, 3]);
                    resultCal = resultCal * pTrans[i];
                }

                position[0] = resultCal[0, 3];
                position[1] = resultCal[1, 3];
                position[2] = resultCal[2, 3];

                endPos[0] = position[0];
                endPos[1] = position[1];
                endPos[2] = position[2];

                // Values are narrowed to float, and the Matrix3 constructor keeps the upper-left
                // 3×3 rotation block.
                OpenTK.Matrix3 rotationMatrix = new OpenTK.Matrix3(ToMatrix4(resultCal));

                OpenTK.Quaternion result = OpenTK.Quaternion.FromMatrix(rotationMatrix);

                // Rounding can push W slightly above 1, where Math.Acos returns NaN; clamping
                // keeps the angle defined.
                if (result.W > 1.0f)
                    result.W = 1.0f;
                // The rotation vector is angle times the axis (X, Y, Z)/sin(angle/2), in radians.
                // A 90° turn about z gives W ≈ 0.7071, angle = π/2 and a z entry of magnitude ≈
                // 1.571. At zero angle entries 3–5 stay 0 from array initialization, which avoids
                // dividing by sin(0).
                double angle = Math.Acos(result.W) * 2.0f;
                if (!angle.Equals(0.0))
                {
                    position[3] = angle * result.X / Math.Sin(angle / 2.0);
                    position[4] = angle * result.Y / Math.Sin(angle / 2.0);
                    position[5] = angle * result.Z / Math.Sin(angle / 2.0);
                }

                return resultCal;
            }
        }

        /// <summary>
        /// Near means every position component within 0.001 and a rotation-vector length of at most
        /// 0.5 degrees; an error of (0, 0, 0.01) rad is 0.573° and so not near.
        /// </summary>
        bool IsPosNear(double[] deltaPos)
        {
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(deltaPos[i]) > 1E-3)
                {
                    return false;
                }
            }
            Vector3d rotationAxis = new Vector3d(deltaPos[3], deltaPos[4], deltaPos[5]);
            double angle = rotationAxis.Length * 180.0 / Math.PI;
            if (angle > 0.5) return false;
            else return true;
        }
        /// <summary>
        /// Calculate the joint angles by using Levenberg-Marquardt optimization method
        /// </summary>
        /// <param name="theta">Return the optimal joint angles as a vector</param>
        /// <param name="dstPos">Given destination end position</param>
        /// <param name="lastTheta">Given initial joint angles</param>
        /// <param name="lastPos">Given current end position</param>
        public void InverseKinematics(out double[] theta, double[] dstPos, double[] lastTheta, double[] lastPos)
        {
            // theta stays null until the end. dof comes from lastPos, so dstPos and lastTheta need
            // at least as many entries.
            theta = null;
            int dof = lastPos.Length;

            double[] deltaPos = new double[dof];
            double[] error = new double[dof];
            double[] q = new double[dof];
            double[] previousTheta = new double[dof];

            for (int i = 0; i < dof; i++)
            {
                deltaPos[i] = dstPos[i] - lastPos[i];
                q[i] = lastPos[i];
                previousTheta[i] = lastTheta[i];
            }

            // With a single stage the target written back into dstPos is lastPos plus deltaPos, so
            // the caller's dstPos array is rewritten with that value.
            int totalSteps = 1;
            double[] jointDelta = new double[previousTheta.Length];
            double[] p = new double[previousTheta.Length];
            int inc = 0;

            Matrix jacob = new Matrix(previousTheta.Length, previousTheta.Length);

            // Multi-stages
            for (int a = 0; a < totalSteps; a++)
            {
                inc = 0;
                for (int i = 0; i < dof; i++)//disturbance for testing current target
                {
                    dstPos[i] = lastPos[i] + deltaPos[i] * (a + 1);
                    error[i] = deltaPos[i];
                }

                // The Jacobian reads jointAxis, jointPos and endPos, so ForwardKinematics must
                // have been run with lastTheta first; if it never ran, jointAxis is null and
                // indexing it throws.
                while (!IsPosNear(error))
                {
                    //Calculate Jacobian
                    for (int i = 0; i < jointDelta.Length; i++)
                    {
                        Matrix temp = new Matrix(6, 1);
                        // Revolute-joint column: linear part zᵢ × (p_end − pᵢ), angular part zᵢ.
                        // The column has six rows, so jacob is square only for six joints.
                        Vector3d crossProduct = OpenTK.Vector3d.Cross(jointAxis[i], endPos - jointPos[i]);
                        for (int j = 0; j < 3; j++) //cross product
                            temp[j, 0] = crossProduct[j];
                        for (int j = 3; j < 6; j++) //axis vector
                            temp[j, 0] = jointAxis[i][j - 3];
                        jacob.SetCol(temp, i);
                    }
                    //LevenbergMarquardt algorithm
                    Matrix Lum = jacob * Matrix.Transpose(jacob) + 0.04 * Matrix.IdentityMatrix(6, 6);
                    Matrix finverse = new Matrix(6, 1);
                    Matrix errMatrix = new Matrix(6, 1);
                    for (int i = 0; i < 6; i++) errMatrix[i, 0] = error[i];
                    // Lum is J·Jᵀ + 0.04·I; the added diagonal keeps it from becoming singular at
                    // singular poses and limits the step. Taking SolveWith as solving Lum·f = e,
                    // Jᵀ·f is the damped least-squares step Jᵀ(J·Jᵀ + 0.04I)⁻¹·e, in radians.
                    finverse = Lum.SolveWith(errMatrix);
                    Matrix delta_q = Matrix.Transpose(jacob) * finverse;
                    for (int i = 0; i < previousTheta.Length; i++)//update joint angles
                    {
                        // The step is in radians and theta in degrees, as the DH rows read it.
                        previousTheta[i] += delta_q[i, 0] * 180 / Math.PI;
                    }
                    // Recomputes the pose and refreshes the joint fields, so the next Jacobian
                    // matches the new angles.
                    ForwardKinematics(previousTheta, out q);
                    for (int i = 0; i < 3; i++) error[i] = dstPos[i] - q[i];
                    //Input orientation error error[3],error[4],error[5]
                    Vector3 e = new Vector3((float)q[3], (float)q[4], (float)q[5]);
                    float angle = e.Length;
                    Vector3 axis2 = new Vector3((float)dstPos[3], (float)dstPos[4], (float)dstPos[5]);
                    float angle2 = axis2.Length;
                    Quaternion Q = new Quaternion((float)(e[0] * Math.Sin(angle / 2)), (float)(e[1] * Math.Sin(angle / 2)),
                        (float)(e[2] * Math.Sin(angle / 2)), (float)Math.Cos(angle / 2));
                    Quaternion Q2 = new Quaternion((float)(axis2[0] * Math.Sin(angle2 / 2)), (float)(axis2[1] * Math.Sin(angle2 / 2)),
                        (float)(axis2[2] * Math.Sin(angle2 / 2)), (float)Math.Cos(angle2 / 2));
                    OpenTK.Matrix3 MOrient = OpenTK.Matrix3.CreateFromQuaternion(Q);
                    OpenTK.Matrix3 MOrient2 = OpenTK.Matrix3.CreateFromQuaternion(Q2);

                    // The current and target rotation vectors are turned into quaternions using
                    // their lengths as angles. error_O = R_targetᵀ·R_current is their relative
                    // rotation, which is converted to angle times axis and stored as the
                    // orientation error.
                    OpenTK.Matrix3 error_O = OpenTK.Matrix3.Transpose(MOrient2) * MOrient;
                    OpenTK.Quaternion resultOrientation = OpenTK.Quaternion.FromMatrix(error_O);

                    // Same clamp as in ForwardKinematics, so Math.Acos stays in its domain.
                    if (resultOrientation.W > 1.0f)
                        resultOrientation.W = 1.0f;

                    double angleOrientation = Math.Acos(resultOrientation.W) * 2.0f;

                    // At zero angle there is no orientation error.
                    if (!angleOrientation.Equals(0.0))
                    {
                        OpenTK.Vector3d rotationalAxis = new OpenTK.Vector3d(resultOrientation.X / Math.Sin(angleOrientation / 2.0), resultOrientation.Y / Math.Sin(angleOrientation / 2.0), resultOrientation.Z / Math.Sin(angleOrientation / 2.0));

                        error[3] = angleOrientation * rotationalAxis[0];
                        error[4] = angleOrientation * rotationalAxis[1]; ;
                        error[5] = angleOrientation * rotationalAxis[2];
                    }
                    else
                    {
                        error[3] = error[4] = error[5] = 0;
                    }

                    inc++;
                    // Caps the loop at 501 iterations so it ends even when the error stalls, for
                    // example at a singular pose; the angles reached so far are still returned.
                    if (inc > 500)//indicates it touches the singularity
                    {
                        break;
                    }

                }

            }
            theta = new double[previousTheta.Length];
            // C# % keeps the dividend's sign: 370 gives 10, −370 gives −10 and 720 gives 0, so
            // each angle lands in (−360, 360).
            for (int i = 0; i < previousTheta.Length; i++) previousTheta[i] = previousTheta[i] % 360d;
            for (int i = 0; i < theta.Length; i++) theta[i] = previousTheta[i];
        }

        /// <summary>
        /// Gauss–Jordan elimination on an augmented n×(n+1) matrix, which is modified in place.
        /// Example: [[2,1,5],[1,3,10]] becomes [[2,1,5],[0,2.5,7.5]], then [[2,0,2],[0,2.5,7.5]],
        /// so x = (1, 3).
        /// </summary>
        Matrix PerformRawOperation(Matrix a, int n)
        {
            int i, j;
            int currentColume = 0;
            Matrix x = new Matrix(n, 1);

            // Loop over columns of matrix
            for (i = 0; i < n; i++)
            {
                // For a zero pivot, the first row below with a non-zero entry in this column is
                // swapped in, across all n+1 columns.
                if (a[i, i] == 0)
                {
                    int k = 1;
                    while (a[i + k, i] == 0 && i + k < n)
                    {
                        k++;
                    }

                    // If no such row exists, elimination stops and x is computed from the partly
                    // reduced rows.
                    if (i + k == n)
                    {
                        break;
                    }

                    j = i;
                    currentColume = 0;
                    while (currentColume <= n)
                    {
                        double temp = a[j, currentColume];
                        a[j, currentColume] = a[j + k, currentColume];
                        a[j + k, currentColume] = temp;
                        currentColume++;
                    }
                }

                j = 0;
                while (j < n)
                {
                    if (i != j)
                    {
                        // Subtracting ratio times the pivot row clears column i in every other
                        // row, above and below, so the left block ends up diagonal.
                        double ratio = a[j, i] / a[i, i];
                        currentColume = 0;
                        while (currentColume <= n)
                        {
                            a[j, currentColume] = a[j, currentColume] - a[i, currentColume] * ratio;
                            currentColume++;
                        }
                    }
                    j++;
                }
            }

            for (i = 0; i < n; i++)
            {
                // With a diagonal left block, each unknown is its right-hand entry divided by its
                // pivot.
                x[i, 0] = a[i, n] / a[i, i];
            }

            return x;
        }

        /// <summary>
        /// Each element is narrowed from double to float, which loses precision.
        /// </summary>
        OpenTK.Matrix3 ToMatrix3(OpenTK.Matrix3d m)
        {
            OpenTK.Matrix3 result = new Matrix3
            {
                M11 = (float)m.M11,
                M12 = (float)m.M12,
                M13 = (float)m.M13,

                M21 = (float)m.M21,
                M22 = (float)m.M22,
                M23 = (float)m.M23,

                M31 = (float)m.M31,
                M32 = (float)m.M32,
                M33 = (float)m.M33,
            };

            return result;
        }

        /// <summary>
        /// Element-wise narrowing to float; ForwardKinematics uses this for its float Matrix3 and
        /// Quaternion steps, so the rotation vector it returns carries only float precision.
        /// </summary>
        OpenTK.Matrix4 ToMatrix4(OpenTK.Matrix4d m)
        {
            OpenTK.Matrix4 result = new Matrix4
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
                M44 = (float)m.M44,
            };

            return result;
        }
    }
}

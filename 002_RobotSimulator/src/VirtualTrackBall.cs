using OpenTK;
using System;

namespace RobotSimulator
{
    class VirtualTrackBall
    {
        private Vector3d origin;
        //半径
        private double radius = 50;

        //if shpere's scale is not (1, 1, 1), then have to add a matrix for the ball's rotation 
        private Matrix4d rotationMatrix;

        public VirtualTrackBall()
        {
            origin = new Vector3d();
            rotationMatrix = Matrix4d.Identity;
        }

        public void SetScale(Vector3d scale)
        {
            // Only the x component of scale is used, so the sphere stays round. A scale of 2 gives
            // a radius of 100.
            radius = 50.0 * scale[0];
        }

        public void SetOrigin(Vector3d newOrigin)
        {
            origin = newOrigin;
        }

        public void SetRotationMatrix(Matrix4d r)
        {
            rotationMatrix = r;
        }

        /// <summary>
        /// The y and z of the cursor lie on the sphere's face and x is solved for depth. With
        /// radius 50 and offsets of 30 and 0, x is 40.
        /// </summary>
        public Vector3d GetVector(Vector3d cursorPoint, out bool isOutOfSphere)
        {
            //鼠标点位是否处于球体上（z^2+y^2<r.Pow(2)）
            if (Math.Pow(cursorPoint[1] - origin[1], 2.0) + Math.Pow(cursorPoint[2] - origin[2], 2.0) < Math.Pow(radius, 2.0))
            {
                isOutOfSphere = false;
                //处于球体上时，pos.x根据z^2+y^2 + x^2=r^2得来
                return new Vector3d(Math.Sqrt(Math.Pow(radius, 2.0) - Math.Pow(cursorPoint[1] - origin[1], 2.0) - Math.Pow(cursorPoint[2] - origin[2], 2.0)), cursorPoint[1] - origin[1], cursorPoint[2] - origin[2]);
            }
            else
            {
                isOutOfSphere = true;
                //超出球体，不考虑
                return new Vector3d();
            }
        }

        //实际上计算的是刚才所选择之际，球心到球体上的向量，以及当前，球心到球体上的向量（两个向量可能不同的方向）
        public void GetRotationInfo(Vector3d Pa, Vector3d Pc, out Vector3d axisOfRotation, out double theta)
        {
            Pa = Vector3d.Transform(Pa, rotationMatrix);
            Pc = Vector3d.Transform(Pc, rotationMatrix);
            axisOfRotation = Vector3d.Cross(Pa, Pc);
            // atan2 of the cross length and the dot gives the angle between the vectors in [0, π],
            // and it stays stable near 0 and π where acos of a normalised dot would not.
            theta = Math.Atan2(axisOfRotation.Length, Vector3d.Dot(Pa, Pc));
            // Normalise after theta is taken, because theta needs the unnormalised cross length.
            // Parallel vectors give a zero axis, which is left as it is.
            if (axisOfRotation.Length > 0) axisOfRotation.Normalize();
        }
    }
}

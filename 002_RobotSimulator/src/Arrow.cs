using System;
using OpenTK;

namespace RobotSimulator
{
    /// <summary>
    /// One axis arrow of the six-axis handle: a shaft and a cone along +z, as flat triangle arrays
    /// for GL.VertexPointer and GL.NormalPointer. The colour doubles as the pick colour that
    /// SixDOFsControl.Click reads back, and ID is that colour packed with red lowest.
    /// </summary>
    class Arrow
    {
        private const int segments = 16;
        private const double shaftRadius = 2.5, shaftLength = 40, headRadius = 6, headLength = 12;

        public double[] arrowVertices;
        public double[] arrowNormal;
        public int numOfTri;
        public byte[] color;
        public int ID;
        /// <summary>
        /// The arrow's direction as drawn, set by Transform.
        /// </summary>
        public Vector3d vector;

        public Arrow(byte[] pickColor)
        {
            color = pickColor;
            ID = color[0] + (color[1] << 8) + (color[2] << 16) + (color[3] << 24);

            // Per segment: two shaft triangles, one head-base triangle and one cone triangle.
            numOfTri = segments * 4;
            arrowVertices = new double[numOfTri * 9];
            arrowNormal = new double[numOfTri * 9];
            int n = 0;
            for (int i = 0; i < segments; i++)
            {
                double a0 = 2 * Math.PI * i / segments, a1 = 2 * Math.PI * (i + 1) / segments;
                Vector3d d0 = new Vector3d(Math.Cos(a0), Math.Sin(a0), 0), d1 = new Vector3d(Math.Cos(a1), Math.Sin(a1), 0);
                Vector3d top = new Vector3d(0, 0, shaftLength + headLength);
                Vector3d headAxis = new Vector3d(0, 0, shaftLength);
                Vector3d coneNormal0 = Vector3d.Normalize(d0 * headLength + new Vector3d(0, 0, headRadius));
                Vector3d coneNormal1 = Vector3d.Normalize(d1 * headLength + new Vector3d(0, 0, headRadius));

                n = Add(n, d0 * shaftRadius, d0, d1 * shaftRadius, d1, d1 * shaftRadius + headAxis, d1);
                n = Add(n, d0 * shaftRadius, d0, d1 * shaftRadius + headAxis, d1, d0 * shaftRadius + headAxis, d0);
                n = Add(n, headAxis + d1 * headRadius, -Vector3d.UnitZ, headAxis + d0 * headRadius, -Vector3d.UnitZ, headAxis, -Vector3d.UnitZ);
                n = Add(n, headAxis + d0 * headRadius, coneNormal0, headAxis + d1 * headRadius, coneNormal1, top, Vector3d.Normalize(coneNormal0 + coneNormal1));
            }
        }

        private int Add(int n, Vector3d a, Vector3d na, Vector3d b, Vector3d nb, Vector3d c, Vector3d nc)
        {
            foreach (Vector3d[] pair in new[] { new[] { a, na }, new[] { b, nb }, new[] { c, nc } })
            {
                for (int k = 0; k < 3; k++)
                {
                    arrowVertices[n + k] = pair[0][k];
                    arrowNormal[n + k] = pair[1][k];
                }
                n += 3;
            }
            return n;
        }

        /// <summary>
        /// Sets vector to the direction of axis under the rotation of matrix (its translation
        /// ignored, its scale normalised away).
        /// </summary>
        public void Transform(Vector3d axis, Matrix4d matrix)
        {
            vector = Vector3d.Normalize(Vector3d.TransformVector(axis, matrix));
        }
    }
}

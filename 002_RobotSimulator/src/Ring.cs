using System;

namespace RobotSimulator
{
    /// <summary>
    /// The rotation ring of the six-axis handle: a flat band in the y-z plane around the origin
    /// whose outer edge is the trackball's radius, facing the eye on +x.
    /// </summary>
    class Ring
    {
        private const int segments = 64;
        private const double outerRadius = 50, innerRadius = 47;

        public double[] ringVertices;
        public double[] ringNormal;
        public int numOfTri;
        public byte[] color = new byte[] { 255, 255, 0, 255 };

        public Ring()
        {
            numOfTri = segments * 2;
            ringVertices = new double[numOfTri * 9];
            ringNormal = new double[numOfTri * 9];
            for (int i = 0; i < ringNormal.Length; i += 3)
                ringNormal[i] = 1;
            int n = 0;
            for (int i = 0; i < segments; i++)
            {
                double a0 = 2 * Math.PI * i / segments, a1 = 2 * Math.PI * (i + 1) / segments;
                double[][] corners =
                {
                    new[] { innerRadius, a0 }, new[] { outerRadius, a0 }, new[] { outerRadius, a1 },
                    new[] { innerRadius, a0 }, new[] { outerRadius, a1 }, new[] { innerRadius, a1 }
                };
                foreach (double[] c in corners)
                {
                    ringVertices[n + 1] = c[0] * Math.Cos(c[1]);
                    ringVertices[n + 2] = c[0] * Math.Sin(c[1]);
                    n += 3;
                }
            }
        }
    }
}

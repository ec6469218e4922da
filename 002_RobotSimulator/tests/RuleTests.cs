using System;
using System.IO;
using Xunit;

namespace RobotSimulator.Tests
{
    public class RuleTests
    {
        private static string WriteStl(int declaredTriangles, int writtenTriangles)
        {
            string path = Path.GetTempFileName();
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(new byte[80]);
                writer.Write((uint)declaredTriangles);
                for (int t = 0; t < writtenTriangles; t++)
                {
                    for (int f = 0; f < 12; f++) writer.Write((float)(t * 12 + f));
                    writer.Write((short)0x0843);
                }
            }
            return path;
        }

        [Fact]
        public void ReadStlReadsMatchingFilesAndRefusesALengthThatDoesNotMatchTheCount()
        {
            int count;
            string header;
            Facet[] facets = ReadSTL.LoadSTL(WriteStl(2, 2), out count, out header);
            Assert.Equal(2, count);
            Assert.Equal(new float[] { 12, 13, 14 }, facets[1].normal);
            Assert.Equal(new float[] { 21, 22, 23 }, facets[1].vertex3);
            Assert.True(facets[1].colorValid);
            Assert.Equal(new float[] { 1, 1, 1 }, facets[1].color);

            Assert.Null(ReadSTL.LoadSTL(WriteStl(3, 2), out count, out header));
            Assert.Equal(0, count);
            Assert.Null(header);
        }

        [Fact]
        public void InverseKinematicsSolvesBackToAPoseThatForwardKinematicsGave()
        {
            // The sample arm's rows 2 to 7, as SixDOFsControl.SetDHParameters enters them.
            ArmKinematics kinematics = new ArmKinematics();
            kinematics.SetDHTable(0, 350, 50, -90);
            kinematics.SetDHTable(-90, 0, 400, 0);
            kinematics.SetDHTable(0, 0, 50, -90);
            kinematics.SetDHTable(0, 350, 0, 90);
            kinematics.SetDHTable(90, 0, 0, -90);
            kinematics.SetDHTable(0, 100, 0, 0);

            double[] target;
            kinematics.ForwardKinematics(new double[] { 10, 5, -5, 8, 12, -6 }, out target);
            double[] start = { 0, 0, 0, 0, 0, 0 };
            double[] startPose;
            kinematics.ForwardKinematics(start, out startPose);

            double[] solved;
            kinematics.InverseKinematics(out solved, (double[])target.Clone(), start, startPose);
            double[] reached;
            kinematics.ForwardKinematics(solved, out reached);

            for (int i = 0; i < 3; i++) Assert.Equal(target[i], reached[i], 2);
            for (int i = 3; i < 6; i++) Assert.Equal(target[i], reached[i], 2);
        }
    }
}

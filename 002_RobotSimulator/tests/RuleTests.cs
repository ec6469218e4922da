/*
 * Unit tests for four pieces that need no window: the binary STL reader, the ray pick across arms
 * and parts, the trackball's rotation from two points, and inverse kinematics, checked by running
 * its answer back through forward kinematics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OpenTK;
using Xunit;

namespace RobotSimulator.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Writes a binary STL: an 80-byte blank header, the declared triangle count as uint32,
        /// then for each triangle twelve floats (normal and three vertices) and a 16-bit attribute.
        /// The floats count up from 0, so triangle 1 holds 12 to 23.
        /// </summary>
        private static string WriteStl(int declaredTriangles, int writtenTriangles, short attribute = 0x0843)
        {
            string path = Path.GetTempFileName();
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(new byte[80]);
                writer.Write((uint)declaredTriangles);
                for (int t = 0; t < writtenTriangles; t++)
                {
                    for (int f = 0; f < 12; f++) writer.Write((float)(t * 12 + f));
                    writer.Write(attribute);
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
            // Triangle 1's floats are 12 to 23: the normal is 12, 13, 14, and the last vertex is
            // 21, 22, 23.
            Assert.Equal(new float[] { 12, 13, 14 }, facets[1].normal);
            Assert.Equal(new float[] { 21, 22, 23 }, facets[1].vertex3);
            Assert.True(facets[1].colorValid);
            Assert.Equal(new float[] { 1, 1, 1 }, facets[1].color);

            // A strong first channel sets the attribute's top bit.
            Assert.Equal(new float[] { 31, 1, 1 }, ReadSTL.LoadSTL(WriteStl(1, 1, unchecked((short)0xF843)), out count)[0].color);

            // The file declares 3 triangles but holds 2, so it is shorter than the count implies;
            // the reader returns null with count 0 and no header.
            Assert.Null(ReadSTL.LoadSTL(WriteStl(3, 2), out count, out header));
            Assert.Equal(0, count);
            Assert.Null(header);
            // The refused file is closed again.
            string mismatched = WriteStl(3, 2);
            Assert.Null(ReadSTL.LoadSTL(mismatched, out count));
            // Opening with FileShare.None throws if the reader still holds the file open.
            File.Open(mismatched, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void RayTestNamesTheArmAndPartOfAMovedMeshPart()
        {
            List<Vector3> triangle = new List<Vector3> { new Vector3(0, -1, -1), new Vector3(0, 1, -1), new Vector3(0, 0, 1) };
            List<int> indices = new List<int> { 0, 1, 2 };
            Pick pick = new Pick(2);
            for (int arm = 0; arm < 2; arm++)
            {
                pick.InitArm(arm, 1);
                pick.LoadModel(arm, 0, triangle, indices);
            }
            // Both triangles lie in the x = 0 plane; arm 1's is moved 10 along y, while arm 0's
            // stays between y = -1 and 1.
            pick.SetPartTransform(1, 0, Matrix4.CreateTranslation(0, 10, 0));

            Vector3 contact = new Vector3();
            // The ray runs along -x at y = 10 and z = 0, so it meets only the moved triangle, at
            // (0, 10, 0).
            IntVector2 hit = pick.RayTest(new Vector3(5, 10, 0), new Vector3(-5, 10, 0), ref contact);
            Assert.Equal(1, hit[0]);
            Assert.Equal(0, hit[1]);
            Assert.Equal(new Vector3(0, 10, 0), contact);
        }

        [Fact]
        public void TrackBallTurnsAboutTheAxisBetweenTwoPointsAndNotForParallelOnes()
        {
            VirtualTrackBall trackBall = new VirtualTrackBall();
            Vector3d axis;
            double theta;
            // Going from (1,0,0) to (0,1,0) gives the cross product (0,0,1) and a quarter turn.
            trackBall.GetRotationInfo(new Vector3d(1, 0, 0), new Vector3d(0, 1, 0), out axis, out theta);
            Assert.Equal(new Vector3d(0, 0, 1), axis);
            Assert.Equal(Math.PI / 2, theta, 9);

            // Parallel points have no defined axis; the expected result is a zero axis and a zero
            // angle.
            trackBall.GetRotationInfo(new Vector3d(1, 0, 0), new Vector3d(2, 0, 0), out axis, out theta);
            Assert.Equal(Vector3d.Zero, axis);
            Assert.Equal(0, theta);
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
            // The target pose comes from forward kinematics of known angles. Solving from all
            // zeros must reach that pose to two decimals, not necessarily the same angles.
            kinematics.ForwardKinematics(new double[] { 10, 5, -5, 8, 12, -6 }, out target);
            double[] start = { 0, 0, 0, 0, 0, 0 };
            double[] startPose;
            kinematics.ForwardKinematics(start, out startPose);

            double[] solved;
            // A copy is passed in, so target keeps the forward result for the final comparison.
            kinematics.InverseKinematics(out solved, (double[])target.Clone(), start, startPose);
            double[] reached;
            kinematics.ForwardKinematics(solved, out reached);

            for (int i = 0; i < 3; i++) Assert.Equal(target[i], reached[i], 2);
            for (int i = 3; i < 6; i++) Assert.Equal(target[i], reached[i], 2);
        }
    }
}

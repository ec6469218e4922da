/*
 * Holds per-robot state, six joint angles and an operation mode, plus a container whose robot
 * array stays null until InitRobotData sizes it.
 */
namespace RobotSimulator {
    // ロボット情報
    public class RobotData {
        public double[] robotJointAngle = new double[6];
        public OPERATION_MODE mode = OPERATION_MODE.NULL;

        public RobotData() {
        }

        ~RobotData() {
        }
    }

    // ロボット情報
    public class LinkData {
        public RobotData[] robotData = null;

        public LinkData() {
        }

        /// <summary>
        /// ロボット情報初期化
        /// </summary>
        internal void InitRobotData(int numOfRobot) {
            // Each slot starts null; no RobotData objects are created here, so callers must fill
            // the slots before reading them, and calling again discards the previous array.
            this.robotData = new RobotData[numOfRobot];
        }

        ~LinkData() {
        }
    }
}

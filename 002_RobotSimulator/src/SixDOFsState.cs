/*
 * Which handle a drag began on: an axis arrow, the trackball, or NULL.
 */
namespace RobotSimulator {
	enum SixDOFsState {
		NULL,
		X_Click,
		Y_Click,
		Z_Click,
		Rotation_Click
	}
}

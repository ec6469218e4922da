/*
 * Names press and release states for the left, middle and right mouse buttons, plus NULL.
 */
namespace RobotSimulator {
	enum MOUSE_STATE {
		NULL,
		MOUSE_LEFT_STATE_UP,
		MOUSE_LEFT_STATE_DOWN,
		MOUSE_MIDDLE_UP,
		MOUSE_MIDDLE_DOWN,
		MOUSE_RIGHT_UP,
		MOUSE_RIGHT_DOWN
	}
}

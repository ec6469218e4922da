/*
 * Names the two ways a part is controlled, dragging or numerical, plus NULL.
 */
namespace RobotSimulator {
	public enum OPERATION_MODE {
		NULL,
		DRAGGING_CONTROL,
		NUMERICAL_CONTROL
	}
}

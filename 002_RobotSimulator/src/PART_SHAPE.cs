/*
 * Names two shape kinds for a part, GIMPACTMESH and CONVEXHULL, plus NULL.
 */
namespace RobotSimulator {
	enum PART_SHAPE {
		NULL,
		GIMPACTMESH,
		CONVEXHULL
	}
}

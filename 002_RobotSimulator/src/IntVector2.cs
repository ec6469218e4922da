namespace RobotSimulator
{
    /// <summary>
    /// A pair of integers read by index: Pick stores (arm index, part index) in it. It is a class,
    /// so null can mean that nothing was hit.
    /// </summary>
    class IntVector2
    {
        private readonly int[] values = new int[2];

        public IntVector2(int x, int y)
        {
            values[0] = x;
            values[1] = y;
        }

        public int this[int index]
        {
            get { return values[index]; }
        }
    }
}

/*
 * A small dense matrix of doubles, stored in a two-dimensional array addressed as [row, col]. The
 * operators check sizes, throw ArgumentException on a mismatch, and return a new matrix without
 * changing their inputs. SolveWith solves a square linear system by Gaussian elimination on copies
 * of both sides.
 */
using System;

namespace RobotSimulator
{
    /// <summary>
    /// Dense row-major matrix of doubles used by ArmKinematics for the Jacobian and the
    /// Levenberg-Marquardt step.
    /// </summary>
    class Matrix
    {
        private readonly double[,] data;

        public Matrix(int rows, int cols)
        {
            // A new matrix is all zeros, which the product relies on when it sums into each entry.
            data = new double[rows, cols];
        }

        public int Rows
        {
            get { return data.GetLength(0); }
        }

        public int Cols
        {
            get { return data.GetLength(1); }
        }

        public double this[int row, int col]
        {
            get { return data[row, col]; }
            set { data[row, col] = value; }
        }

        /// <summary>
        /// Copies the first column of col into column index.
        /// </summary>
        public void SetCol(Matrix col, int index)
        {
            // Reads only column 0 of col, which must have at least Rows rows.
            for (int r = 0; r < Rows; r++)
                data[r, index] = col[r, 0];
        }

        public static Matrix IdentityMatrix(int rows, int cols)
        {
            Matrix result = new Matrix(rows, cols);
            // Rectangular shapes are allowed: a 2×3 result has ones at (0,0) and (1,1) and zeros
            // elsewhere.
            for (int i = 0; i < Math.Min(rows, cols); i++)
                result[i, i] = 1;
            return result;
        }

        public static Matrix Transpose(Matrix m)
        {
            Matrix result = new Matrix(m.Cols, m.Rows);
            for (int r = 0; r < m.Rows; r++)
                for (int c = 0; c < m.Cols; c++)
                    result[c, r] = m[r, c];
            return result;
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            if (a.Cols != b.Rows)
                throw new ArgumentException("Matrix sizes do not match for multiplication");
            Matrix result = new Matrix(a.Rows, b.Cols);
            // Each entry is the dot product of a row of a with a column of b; for example, a 6×3
            // matrix times a 3×1 matrix gives a 6×1 matrix.
            for (int r = 0; r < a.Rows; r++)
                for (int c = 0; c < b.Cols; c++)
                    for (int k = 0; k < a.Cols; k++)
                        result[r, c] += a[r, k] * b[k, c];
            return result;
        }

        public static Matrix operator *(double s, Matrix m)
        {
            Matrix result = new Matrix(m.Rows, m.Cols);
            for (int r = 0; r < m.Rows; r++)
                for (int c = 0; c < m.Cols; c++)
                    result[r, c] = s * m[r, c];
            return result;
        }

        public static Matrix operator +(Matrix a, Matrix b)
        {
            if (a.Rows != b.Rows || a.Cols != b.Cols)
                throw new ArgumentException("Matrix sizes do not match for addition");
            Matrix result = new Matrix(a.Rows, a.Cols);
            for (int r = 0; r < a.Rows; r++)
                for (int c = 0; c < a.Cols; c++)
                    result[r, c] = a[r, c] + b[r, c];
            return result;
        }

        /// <summary>
        /// Solves this * x = b for x by Gaussian elimination with partial pivoting. This matrix
        /// must be square and not singular.
        /// </summary>
        public Matrix SolveWith(Matrix b)
        {
            int n = Rows;
            if (Cols != n || b.Rows != n)
                throw new ArgumentException("SolveWith needs a square matrix and a right-hand side of the same height");
            // Both sides are copied, so elimination leaves this matrix and b unchanged, and every
            // column of b is solved in the same pass.
            double[,] a = (double[,])data.Clone();
            Matrix x = new Matrix(n, b.Cols);
            for (int r = 0; r < n; r++)
                for (int c = 0; c < b.Cols; c++)
                    x[r, c] = b[r, c];

            for (int col = 0; col < n; col++)
            {
                // Partial pivoting picks the row at or below the diagonal with the largest
                // absolute entry in this column, so each step divides by the largest available
                // value, which limits rounding growth.
                int pivot = col;
                for (int r = col + 1; r < n; r++)
                    if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col]))
                        pivot = r;
                // Only an exact zero pivot throws; a tiny nonzero pivot is still divided through.
                if (a[pivot, col] == 0)
                    throw new InvalidOperationException("Matrix is singular");
                // Rows of a and x are swapped together, so each equation keeps its own right-hand
                // side.
                for (int c = 0; c < n; c++)
                {
                    double t = a[col, c]; a[col, c] = a[pivot, c]; a[pivot, c] = t;
                }
                for (int c = 0; c < b.Cols; c++)
                {
                    double t = x[col, c]; x[col, c] = x[pivot, c]; x[pivot, c] = t;
                }
                for (int r = col + 1; r < n; r++)
                {
                    double ratio = a[r, col] / a[col, col];
                    // Entries left of col are already zero in these rows, so the update starts at
                    // col.
                    for (int c = col; c < n; c++)
                        a[r, c] -= ratio * a[col, c];
                    for (int c = 0; c < b.Cols; c++)
                        x[r, c] -= ratio * x[col, c];
                }
            }
            // Back substitution runs from the last row up. Example: a = [[0,1],[2,3]] and b =
            // [1,5] swap to [[2,3],[0,1]] with x = [5,1]; then x1 = 1 and x0 = (5 − 3·1)/2 = 1.
            for (int r = n - 1; r >= 0; r--)
            {
                for (int c = 0; c < b.Cols; c++)
                {
                    double sum = x[r, c];
                    for (int k = r + 1; k < n; k++)
                        sum -= a[r, k] * x[k, c];
                    x[r, c] = sum / a[r, r];
                }
            }
            return x;
        }
    }
}

/*
 * Solves a square linear system in the constructor. A copy of A and b is reduced to
 * upper-triangular form, with rows swapped so that the largest remaining entry of each column
 * becomes the pivot, and back substitution then fills XVector.
 */
using System;

namespace Gauss
{
    /// <summary>
    /// Solves A·x = b by Gaussian elimination with partial pivoting; the solution is XVector.
    /// A pivot whose magnitude is below epsilon means the system is singular.
    /// </summary>
    public class LinearSystem
    {
        public double[] XVector { get; private set; }

        public LinearSystem(double[,] A, double[] b)
            : this(A, b, 1e-12)
        {
        }

        public LinearSystem(double[,] A, double[] b, double epsilon)
        {
            int n = b.Length;
            // The copies leave the caller's A and b unchanged. Because n is taken from b, A must
            // have at least n rows and n columns.
            double[,] a = (double[,])A.Clone();
            double[] y = (double[])b.Clone();
            for (int k = 0; k < n; k++)
            {
                int pivot = k;
                for (int i = k + 1; i < n; i++)
                    if (Math.Abs(a[i, k]) > Math.Abs(a[pivot, k]))
                        pivot = i;
                // With the default epsilon of 1e-12, a column whose best pivot is 1e-13 throws
                // here instead of dividing by that value.
                if (Math.Abs(a[pivot, k]) < epsilon)
                    throw new GaussSolutionNotFound("вырожденная матрица, столбец " + k);
                for (int j = 0; j < n; j++)
                {
                    double t = a[k, j]; a[k, j] = a[pivot, j]; a[pivot, j] = t;
                }
                double tb = y[k]; y[k] = y[pivot]; y[pivot] = tb;
                for (int i = k + 1; i < n; i++)
                {
                    double m = a[i, k] / a[k, k];
                    // Entries left of column k are already zero below the diagonal, so the update
                    // can start at column k.
                    for (int j = k; j < n; j++)
                        a[i, j] -= m * a[k, j];
                    y[i] -= m * y[k];
                }
            }
            double[] x = new double[n];
            for (int i = n - 1; i >= 0; i--)
            {
                double s = y[i];
                for (int j = i + 1; j < n; j++)
                    s -= a[i, j] * x[j];
                // Each a[i,i] is a pivot that passed the epsilon test, so this division never
                // divides by zero.
                x[i] = s / a[i, i];
            }
            XVector = x;
        }
    }
}

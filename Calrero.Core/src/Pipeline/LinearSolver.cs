using System;

namespace Calrero.Core.Pipeline
{
    /// <summary>
    /// Small dense linear solvers for the Levenberg–Marquardt normal equations.
    /// The system sizes here are tiny (a few to a few dozen parameters), so clarity
    /// beats any blocked or sparse cleverness.
    /// </summary>
    internal static class LinearSolver
    {
        /// <summary>
        /// Solve M·x = b for symmetric positive-definite M by Cholesky
        /// (M = L·Lᵀ, then forward and back substitution). Costs half the
        /// flops of the pivoted elimination below. Returns null if a pivot is not
        /// positive — the matrix is not positive-definite — which a caller reads as
        /// a failed step.
        /// </summary>
        public static double[] SolveSymmetric(double[,] M, double[] b)
        {
            int n = b.Length;
            double[,] l = new double[n, n];
            for (int i = 0; i < n; i++)
            {
                for (int k = 0; k <= i; k++)
                {
                    double s = M[i, k];
                    for (int j = 0; j < k; j++) s -= l[i, j] * l[k, j];
                    if (i == k)
                    {
                        // Zero or negative pivots, including NaN-free singular cases, are rejected
                        // before the square root.
                        if (s <= 0) return null;
                        l[i, i] = Math.Sqrt(s);
                    }
                    else
                    {
                        // l[k, k] is positive here, because each diagonal entry is checked before
                        // later rows use it.
                        l[i, k] = s / l[k, k];
                    }
                }
            }
            double[] y = new double[n];
            for (int i = 0; i < n; i++)
            {
                double s = b[i];
                for (int k = 0; k < i; k++) s -= l[i, k] * y[k];
                y[i] = s / l[i, i];
            }
            double[] x = new double[n];
            // Back substitution with Lᵀ reads L transposed (l[k, i]) instead of building a copy.
            for (int i = n - 1; i >= 0; i--)
            {
                double s = y[i];
                for (int k = i + 1; k < n; k++) s -= l[k, i] * x[k];
                x[i] = s / l[i, i];
            }
            return x;
        }

        /// <summary>Gaussian elimination with partial pivoting. Returns null if singular.</summary>
        public static double[] SolveGeneral(double[,] M, double[] b)
        {
            int n = b.Length;
            double[,] a = (double[,])M.Clone();
            double[] rhs = (double[])b.Clone();

            for (int c = 0; c < n; c++)
            {
                int piv = c;
                double best = Math.Abs(a[c, c]);
                for (int r = c + 1; r < n; r++)
                {
                    double v = Math.Abs(a[r, c]);
                    if (v > best) { best = v; piv = r; }
                }
                // Only an exactly or nearly zero pivot column counts as singular, so an
                // ill-conditioned matrix may still produce huge values, which the check below
                // catches.
                if (best < 1e-300) return null;

                if (piv != c)
                {
                    for (int k = 0; k < n; k++)
                    {
                        double t = a[c, k]; a[c, k] = a[piv, k]; a[piv, k] = t;
                    }
                    double tr = rhs[c]; rhs[c] = rhs[piv]; rhs[piv] = tr;
                }

                for (int r = c + 1; r < n; r++)
                {
                    double f = a[r, c] / a[c, c];
                    if (f == 0) continue;
                    for (int k = c; k < n; k++) a[r, k] -= f * a[c, k];
                    rhs[r] -= f * rhs[c];
                }
            }

            double[] x = new double[n];
            for (int r = n - 1; r >= 0; r--)
            {
                double s = rhs[r];
                for (int k = r + 1; k < n; k++) s -= a[r, k] * x[k];
                x[r] = s / a[r, r];
            }

            // Overflow in the substitution leaves Inf or NaN, and the result is then reported as
            // singular.
            for (int i = 0; i < n; i++)
                if (double.IsNaN(x[i]) || double.IsInfinity(x[i])) return null;

            return x;
        }
    }
}

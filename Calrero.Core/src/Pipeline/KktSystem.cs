using System;

namespace Calrero.Core.Pipeline
{
    /// <summary>
    /// A square sparse system assembled incrementally: a banded block for
    /// the unknowns that need no coupling, plus a dense border for the few
    /// that couple to everything.
    ///
    /// Everything is accumulated by (i, j) from every term's local Jacobian,
    /// so the assembler never re-orders: it hands out variable indices and
    /// adds entries. When the border is empty the system is a pure band and
    /// solving is linear-time; otherwise it is block-eliminated on the small
    /// dense border. Small systems are solved as one dense system.
    /// </summary>
    internal sealed class KktSystem
    {
        /// <summary>Half bandwidth of the banded block. Entries outside it
        /// would be dropped silently, which is why Add checks.</summary>
        public const int HalfBand = 6;

        private readonly int _n;
        private readonly int _nb;       // banded unknowns
        private readonly int _border;   // dense unknowns
        private readonly bool _dense;   // tiny / awkward: solve as one dense system

        // band storage: 3*HalfBand+1 doubles per row, row i covering columns
        // i-HalfBand .. i+2*HalfBand (the extra upper part holds pivoting fill)
        private readonly double[][] _band;
        private readonly double[][] _e;  // nb x border coupling
        private readonly double[][] _f;  // border x nb coupling
        private readonly double[,] _d;   // border x border
        private readonly double[,] _full; // dense fallback

        public readonly double[] Rhs;

        private const int Width = 3 * HalfBand + 1;

        public KktSystem(int n, int border, bool dense)
        {
            _n = n;
            _border = border;
            _nb = n - border;
            // Systems of at most 24 unknowns always go dense, and so does a bordered system whose
            // band part has fewer than 3*HalfBand rows, where the border split would save nothing.
            _dense = dense || n <= 24 || (border > 0 && _nb < 3 * HalfBand);
            Rhs = new double[n];

            if (_dense)
            {
                _full = new double[n, n];
                return;
            }

            _band = new double[_nb][];
            for (int i = 0; i < _nb; i++) _band[i] = new double[Width];
            if (border > 0)
            {
                _e = new double[_nb][];
                for (int i = 0; i < _nb; i++) _e[i] = new double[border];
                _f = new double[border][];
                for (int i = 0; i < border; i++) _f[i] = new double[_nb];
                _d = new double[border, border];
            }
        }

        public bool IsDense { get { return _dense; } }
        public int Size { get { return _n; } }

        public void Clear()
        {
            Array.Clear(Rhs, 0, _n);
            if (_dense) { Array.Clear(_full, 0, _full.Length); return; }
            for (int i = 0; i < _nb; i++) Array.Clear(_band[i], 0, Width);
            if (_border > 0)
            {
                for (int i = 0; i < _nb; i++) Array.Clear(_e[i], 0, _border);
                for (int i = 0; i < _border; i++) Array.Clear(_f[i], 0, _nb);
                Array.Clear(_d, 0, _d.Length);
            }
        }

        public void Add(int i, int j, double v)
        {
            // Exact zeros are skipped, so a zero entry outside the band never throws.
            if (v == 0.0) return;
            if (_dense) { _full[i, j] += v; return; }
            if (i < _nb && j < _nb)
            {
                int dj = j - i;
                if (dj < -HalfBand || dj > HalfBand)
                    throw new InvalidOperationException("KKT entry outside the band");
                // Column j of row i is stored at offset j-i+HalfBand, so the diagonal sits at
                // HalfBand; for example i=10, j=13 lands at 9.
                _band[i][dj + HalfBand] += v;
            }
            else if (i < _nb) _e[i][j - _nb] += v;
            else if (j < _nb) _f[i - _nb][j] += v;
            else _d[i - _nb, j - _nb] += v;
        }

        /// <summary>Solve, returning null on a singular system or when the
        /// solution is not finite.</summary>
        public double[] Solve()
        {
            if (_dense) return LinearSolver.SolveGeneral(_full, Rhs);

            // One banded solve carrying the right-hand side plus, for each
            // border unknown, its coupling column E[:,k] in the band rows.
            int nrhs = 1 + _border;
            var b = new double[_nb][];
            for (int i = 0; i < _nb; i++)
            {
                b[i] = new double[nrhs];
                b[i][0] = Rhs[i];
                for (int k = 0; k < _border; k++) b[i][1 + k] = _e[i][k];
            }
            // After this call, column 0 of b holds A^-1*rhs_a and column 1+k holds A^-1*E[:,k],
            // where A is the band block.
            if (!BandSolve(_band, b, _nb, nrhs)) return null;

            var x = new double[_n];
            if (_border == 0)
            {
                for (int i = 0; i < _n; i++) x[i] = b[i][0];
                // Singularity is not the only failure: an overflowing but non-singular solve also
                // returns null.
                return Finite(x) ? x : null;
            }

            // Schur: S = D - F*(A^-1*E), g = rhs_b - F*(A^-1*rhs_a), S*x_b = g
            int nd = _border;
            var S = new double[nd, nd];
            var g = new double[nd];
            for (int a = 0; a < nd; a++)
            {
                g[a] = Rhs[_nb + a];
                for (int c = 0; c < nd; c++) S[a, c] = _d[a, c];
                double[] fa = _f[a];
                for (int i = 0; i < _nb; i++)
                {
                    double v = fa[i];
                    if (v == 0.0) continue;
                    g[a] -= v * b[i][0];
                    // Builds the Schur complement S = D - F*A^-1*E; it is only border x border, so
                    // a dense solve of it costs little.
                    for (int c = 0; c < nd; c++) S[a, c] -= v * b[i][1 + c];
                }
            }
            double[] xb = LinearSolver.SolveGeneral(S, g);
            if (xb == null) return null;

            // Recovers the band unknowns as x_a = A^-1*rhs_a - (A^-1*E)*x_b.
            for (int i = 0; i < _nb; i++)
            {
                double v = b[i][0];
                for (int c = 0; c < nd; c++) v -= b[i][1 + c] * xb[c];
                x[i] = v;
            }
            for (int a = 0; a < nd; a++) x[_nb + a] = xb[a];
            return Finite(x) ? x : null;
        }

        private static bool Finite(double[] x)
        {
            for (int i = 0; i < x.Length; i++)
                if (double.IsNaN(x[i]) || double.IsInfinity(x[i])) return false;
            return true;
        }

        /// <summary>
        /// Gaussian elimination on a band matrix with partial pivoting, which
        /// grows the band's upper part by at most the pivot distance - pivots
        /// are confined to within <see cref="HalfBand"/> rows, so the band
        /// fills to at most 3*HalfBand without changing shape.
        /// </summary>
        private static bool BandSolve(double[][] band, double[][] rhs, int n, int nrhs)
        {
            for (int k = 0; k < n; k++)
            {
                int lastRow = Math.Min(k + HalfBand, n - 1);
                int piv = k;
                double best = Math.Abs(band[k][HalfBand]);
                for (int i = k + 1; i <= lastRow; i++)
                {
                    double v = Math.Abs(band[i][k - i + HalfBand]);
                    if (v > best) { best = v; piv = i; }
                }
                // The negated test also rejects a NaN pivot, which fails every comparison.
                if (!(best > 1e-300)) return false;

                // After row swaps a pivot row can reach HalfBand columns further than its own
                // band, so updates run out to k+2*HalfBand, which is why each row stores
                // 3*HalfBand+1 entries.
                int lastCol = Math.Min(k + 2 * HalfBand, n - 1);
                if (piv != k)
                {
                    double[] rk = band[k], rp = band[piv];
                    for (int j = k; j <= lastCol; j++)
                    {
                        // Column j lies at a different offset in row k and in row piv because each
                        // row's storage is centred on its own diagonal.
                        int dk = j - k + HalfBand, dp = j - piv + HalfBand;
                        double tmp = rk[dk]; rk[dk] = rp[dp]; rp[dp] = tmp;
                    }
                    // The right-hand row is swapped with the matrix row, including the border
                    // coupling columns.
                    var tr = rhs[k]; rhs[k] = rhs[piv]; rhs[piv] = tr;
                }

                double[] rowK = band[k];
                double pivot = rowK[HalfBand];
                double[] rhsK = rhs[k];
                for (int i = k + 1; i <= lastRow; i++)
                {
                    double[] ri = band[i];
                    int di = k - i + HalfBand;
                    double f = ri[di] / pivot;
                    if (f == 0.0) continue;
                    // The eliminated entry is set to exactly zero instead of being left as
                    // rounding residue.
                    ri[di] = 0.0;
                    for (int j = k + 1; j <= lastCol; j++)
                        ri[j - i + HalfBand] -= f * rowK[j - k + HalfBand];
                    var rr = rhs[i];
                    for (int c = 0; c < nrhs; c++) rr[c] -= f * rhsK[c];
                }
            }

            // Back substitution reads the fill region too, since pivoting can leave nonzeros up to
            // 2*HalfBand right of the diagonal.
            for (int i = n - 1; i >= 0; i--)
            {
                double[] row = band[i];
                var rr = rhs[i];
                int last = Math.Min(i + 2 * HalfBand, n - 1);
                for (int j = i + 1; j <= last; j++)
                {
                    double v = row[j - i + HalfBand];
                    if (v == 0.0) continue;
                    var rj = rhs[j];
                    for (int c = 0; c < nrhs; c++) rr[c] -= v * rj[c];
                }
                double pivot = row[HalfBand];
                for (int c = 0; c < nrhs; c++) rr[c] /= pivot;
            }
            return true;
        }
    }
}

/*
 * Resamples an ordered chain at even arc-length spacing, each sample being the mean of the raw
 * points whose S lies within window of it. Smooth fixes the count and spacing, and Accumulate sums
 * the points it finds by binary search in the ascending S array. A closed chain also gathers the
 * parts of the window that wrap past its seam.
 */
using System;
using System.Collections.Generic;
using Calrero.Core.Geometry;

namespace Calrero.Core.Pipeline
{
    /// <summary>
    /// Re-samples an ordered raw chain at uniform arc length, smoothing with a
    /// symmetric moving average of the configured half-width.
    /// </summary>
    public static class ChainSmoother
    {
        public static SmoothChain Smooth(IReadOnlyList<Vec2> raw, OrderedChain chain,
                                         double step, double window)
        {
            int n = chain.RawIndices.Length;
            double total = chain.Closed ? chain.Length : chain.S[n - 1] - chain.S[0];
            // The count rounds total/step and never drops below 2 (3 for a closed chain), so a
            // chain shorter than step still yields samples.
            int count = Math.Max(2, (int)Math.Round(total / step));
            if (chain.Closed) count = Math.Max(3, count);

            // A closed chain divides its length by count because a sample after the last would
            // repeat the first. An open one divides by count-1 so the last sample lands on S[n-1]:
            // total 100 and step 30 give count 3, h 50 and samples at S[0], S[0]+50 and S[0]+100.
            double h = chain.Closed ? chain.Length / count : total / (count - 1);

            Vec2[] samples = new Vec2[count];
            double[] s = new double[count];
            double start = chain.Closed ? 0 : chain.S[0];

            for (int i = 0; i < count; i++)
            {
                double c = start + i * h;
                s[i] = c;

                double sumX = 0, sumY = 0;
                int cnt = 0;
                Accumulate(raw, chain, c - window, c + window, ref sumX, ref sumY, ref cnt);

                // The window may cross the seam of a closed chain; bring the two
                // out-of-range halves in by one full length.
                if (chain.Closed)
                {
                    if (c - window < 0)
                        Accumulate(raw, chain, (c - window) + chain.Length, chain.Length + 1, ref sumX, ref sumY, ref cnt);
                    if (c + window > chain.Length)
                        Accumulate(raw, chain, -1, (c + window) - chain.Length, ref sumX, ref sumY, ref cnt);
                }

                // A window narrower than the gaps between raw points catches none of them, so the
                // raw point nearest in S is used instead of a mean.
                if (cnt == 0)
                {
                    int nearest = NearestInS(chain, c);
                    samples[i] = raw[chain.RawIndices[nearest]];
                }
                else
                {
                    samples[i] = new Vec2(sumX / cnt, sumY / cnt);
                }
            }

            return new SmoothChain
            {
                Samples = samples,
                S = s,
                Closed = chain.Closed,
                Length = chain.Closed ? chain.Length : total,
                Step = h,
            };
        }

        private static void Accumulate(IReadOnlyList<Vec2> raw, OrderedChain chain,
                                       double lo, double hi,
                                       ref double sx, ref double sy, ref int cnt)
        {
            int n = chain.S.Length;
            // Both ends of the range are inclusive, and the search needs S in ascending order.
            for (int j = LowerBound(chain.S, lo); j < n && chain.S[j] <= hi; j++)
            {
                Vec2 p = raw[chain.RawIndices[j]];
                sx += p.X;
                sy += p.Y;
                cnt++;
            }
        }

        private static int LowerBound(double[] arr, double v)
        {
            int lo = 0, hi = arr.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (arr[mid] < v) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        private static int NearestInS(OrderedChain chain, double s)
        {
            int idx = LowerBound(chain.S, s);
            // Past the last entry LowerBound returns S.Length, which is clamped before the
            // comparison with the previous entry.
            if (idx >= chain.S.Length) idx = chain.S.Length - 1;
            if (idx > 0 && Math.Abs(chain.S[idx - 1] - s) < Math.Abs(chain.S[idx] - s))
                idx--;
            return idx;
        }
    }
}

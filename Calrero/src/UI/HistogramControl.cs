using System;
using System.Globalization;
using Eto.Drawing;
using Eto.Forms;

namespace Calrero.UI
{
    /// <summary>
    /// Deviation histogram of the panel: one bar per Palette bucket (deviation relative to the
    /// tolerance), labelled with the bucket and its count.
    /// </summary>
    public class HistogramControl : Drawable
    {
        private int[] _counts;
        private string _toleranceText = "";

        public HistogramControl()
        {
            Height = 90;
            Paint += (s, e) => Draw(e.Graphics);
        }

        /// <summary>Null deviations clear the histogram. Tolerance is in mm; toDoc converts it to document units for the label.</summary>
        public void SetData(double[] deviations, double tolerance, double toDoc, string unit)
        {
            if (deviations == null)
            { _counts = null; }
            else
            {
                _counts = new int[Palette.BucketCount];
                foreach (double d in deviations)
                { _counts[Palette.Bucket(d / tolerance)]++; }
                _toleranceText = "Tolerance " + (tolerance * toDoc).ToString("0.###", CultureInfo.InvariantCulture) + " " + unit;
            }
            Invalidate();
        }

        private void Draw(Graphics g)
        {
            if (_counts == null) return;
            Font font = SystemFonts.Default();
            float lineHeight = font.LineHeight;
            float barTop = lineHeight + 2;
            float barBottom = Height - lineHeight - 2;
            float slot = (float)Width / Palette.BucketCount;
            int max = 1;
            foreach (int c in _counts) max = Math.Max(max, c);

            g.DrawText(font, Colors.Black, 2, 0, _toleranceText);
            for (int i = 0; i < Palette.BucketCount; i++)
            {
                var c = Palette.BucketColors[i];
                float h = (barBottom - barTop) * _counts[i] / max;
                float x = i * slot + 2;
                g.FillRectangle(Color.FromArgb(c.R, c.G, c.B), x, barBottom - h, slot - 4, h);
                g.DrawText(font, Colors.Black, x, barBottom - h - lineHeight, _counts[i].ToString(CultureInfo.InvariantCulture));
                g.DrawText(font, Colors.Black, x, barBottom + 2, Palette.BucketLabels[i]);
            }
        }
    }
}

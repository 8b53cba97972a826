/*
 * Draws a horizontal progress bar as a rounded track plus a rounded gradient fill whose width is
 * Value's share of the span between Minimum and Maximum. Each setter stores its value and
 * invalidates, and OnPaint recomputes all geometry from the current size.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanTransfer {
    /// <summary>ProgressBar clone but with our thin, fully-rounded look:
    /// pale track + blue fill.</summary>
    public class SlimBar : Control {
        private int _value, _min, _max = 100;
        public SlimBar() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 10; MinimumSize = new Size(0, 8); BackColor = Ui.Bg;
            SetStyle(ControlStyles.SupportsTransparentBackColor, false);
        }
        /// <summary>
        /// Clamped against the range in force when set; changing Minimum or Maximum later does not
        /// re-clamp it.
        /// </summary>
        public int Value { get { return _value; } set { _value = value < _min ? _min : (value > _max ? _max : value); Invalidate(); } }
        public int Maximum { get { return _max; } set { _max = value < 1 ? 1 : value; Invalidate(); } }
        public int Minimum { get { return _min; } set { _min = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Bar thickness is Height-2 capped at 10 and at least 4: a 10-high control gives 8, a
            // 30-high one gives 10.
            int h = Math.Max(4, Math.Min(Height - 2, 10));
            Rectangle track = new Rectangle(0, (Height - h) / 2, Width - 1, h);
            using (GraphicsPath gp = Ui.Round(track, h / 2))
            using (SolidBrush br = new SolidBrush(Ui.Track)) g.FillPath(br, gp);

            // At least 1, so the division below never divides by zero, even when Minimum is not
            // below Maximum.
            int max = Math.Max(1, _max - _min);
            // Value 25 in 0..100 on a 201-wide control gives a 200-wide track and a 50-pixel fill.
            int fw = (int)Math.Round((double)(_value - _min) / max * track.Width);
            // Fills of 2 pixels or less are skipped; wider ones are at least h wide so both
            // rounded ends fit.
            if (fw > 2) {
                Rectangle fill = new Rectangle(track.X, track.Y, Math.Max(h, fw), track.Height);
                // The gradient runs top to bottom from Ui.Primary to Ui.PrimaryDark over a
                // rectangle one pixel taller than the fill.
                using (GraphicsPath gp = Ui.Round(fill, h / 2))
                using (LinearGradientBrush br = new LinearGradientBrush(
                        new Rectangle(fill.X, fill.Y, fill.Width, fill.Height + 1),
                        Ui.Primary, Ui.PrimaryDark, 90))
                    g.FillPath(br, gp);
            }
        }
    }
}

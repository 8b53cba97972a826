/*
 * Draws a rounded custom button whose colors come from Kind and from its hover, pressed, enabled
 * and focus state, and which can serve as a form's accept or cancel button through IButtonControl.
 * Mouse, focus and enable events update the hover and down flags and call Invalidate, so OnPaint
 * repaints from those flags. Mouse clicks, Space or Return, and PerformClick all reach OnClick,
 * which copies a DialogResult other than None to the containing form. With AutoSize on, changes to
 * Text, Font or Padding resize the control to GetPreferredSize.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanTransfer {
    /// <summary>Rounded button. Primary = blue fill, Secondary = white, Danger = red,
    /// Ghost = text-only.</summary>
    public class FlatButton : Control, IButtonControl {
        /// <summary>
        /// Picks the color scheme in OnPaint; any value other than Primary, Danger or Ghost paints
        /// as Secondary.
        /// </summary>
        public BtnKind Kind;
        /// <summary>
        /// Also widens the preferred size and narrows the label area so the text leaves room for
        /// the triangle.
        /// </summary>
        public bool ShowCaret;          // draws the small drop-down triangle
        /// <summary>
        /// Set by mouse events and read only in OnPaint; down changes only the Primary fill, and
        /// leaving the control clears both.
        /// </summary>
        private bool hover, down;
        private DialogResult _dlg = DialogResult.None;

        public FlatButton() {
            // UserPaint with double buffering means OnPaint draws everything itself, and
            // Selectable lets the button take focus for keyboard use.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Ui.FBody();
            Padding = new Padding(16, 8, 16, 8);
            Cursor = Cursors.Hand;
            BackColor = Ui.Card;          // for the ghost corner blend
            TabStop = true;
        }

        // ---- IButtonControl (for AcceptButton / CancelButton) ----
        public DialogResult DialogResult { get { return _dlg; } set { _dlg = value; } }
        /// <summary>
        /// Left empty, so the button has no separate default-button look.
        /// </summary>
        public void NotifyDefault(bool value) { }
        /// <summary>
        /// Does nothing while disabled or hidden, so a form's AcceptButton or a key press cannot
        /// fire it then.
        /// </summary>
        public void PerformClick() { if (Enabled && Visible) OnClick(EventArgs.Empty); }

        /// <summary>
        /// Always reports GrowAndShrink and ignores any assignment.
        /// </summary>
        public AutoSizeMode AutoSizeMode { get { return AutoSizeMode.GrowAndShrink; } set { } }
        public override Size GetPreferredSize(Size proposedSize) {
            // Empty text is measured as one space so the height still follows the font.
            Size t = TextRenderer.MeasureText(string.IsNullOrEmpty(Text) ? " " : Text, Font);
            int caret = ShowCaret ? (int)(13 * Ui.S) : 0;
            // For text measuring 60x17 with the default 16/8 padding and no caret, this gives
            // 60+32=92 by 17+16+2=35.
            return new Size(t.Width + Padding.Horizontal + caret, t.Height + Padding.Vertical + 2);
        }
        // WinForms uses GetPreferredSize only as a layout HINT when AutoSize=True;
        // it does NOT resize on its own, so size must follow Text/Font/Padding changes.
        private void AdjustSize() {
            // Without AutoSize, a size set by the designer or by layout is left alone.
            if (!AutoSize) return;
            Size p = GetPreferredSize(Size.Empty);
            if (Width != p.Width || Height != p.Height) Size = p;
        }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); AdjustSize(); Invalidate(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); AdjustSize(); Invalidate(); }
        protected override void OnPaddingChanged(EventArgs e) { base.OnPaddingChanged(e); AdjustSize(); Invalidate(); }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Clearing down here keeps the pressed look from sticking when the mouse leaves before
        /// release.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Taking focus on press lets a clicked button show focus and then respond to Space or
        /// Return.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { down = true; Focus(); Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnKeyDown(KeyEventArgs e) {
            // Keys go through PerformClick, so the enabled and visible check applies to them as
            // well.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { PerformClick(); e.Handled = true; }
            base.OnKeyDown(e);
        }
        // Fire Click + DialogResult here (not only on mouse-up) so that AcceptButton /
        // CancelButton work even when the button is triggered programmatically / by key.
        protected override void OnClick(EventArgs e) {
            base.OnClick(e);
            if (_dlg != DialogResult.None) {
                // Setting DialogResult on a modal form closes it; a button with no parent form
                // only raises Click.
                Form f = FindForm();
                if (f != null) f.DialogResult = _dlg;
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float s = Ui.S;
            // One pixel smaller than the client area so the border stroke stays inside the
            // control.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            // Never below 3; with Ui.S at 1.5, for example, 7*1.5 truncates to 10.
            int pill = Math.Max(3, (int)(7 * s)); // visibly rounded 7px, not a 999 capsule

            // border stays Color.Empty when no outline should be drawn, which the check after the
            // switch relies on.
            Color fill, fg, border = Color.Empty;
            switch (Kind) {
                case BtnKind.Primary:
                    // Primary darkens on hover or press, while Danger reacts only to hover.
                    fill = !Enabled ? Color.FromArgb(201, 208, 234) : (down || hover ? Ui.PrimaryDark : Ui.Primary);
                    fg = Color.White; border = fill; break;
                case BtnKind.Danger:
                    fill = !Enabled ? Color.FromArgb(231, 195, 193) : (hover ? Color.FromArgb(216, 90, 84) : Ui.Danger);
                    fg = Color.White; border = fill; break;
                case BtnKind.Ghost:
                    // Ghost ignores Enabled for fill and border and only grays the text.
                    fill = hover ? Ui.Soft : Ui.Card;
                    fg = !Enabled ? Ui.Muted : (hover ? Ui.Primary : Ui.Ink2);
                    border = hover ? Ui.Soft : Color.Empty; // faint hover highlight
                    break;
                default: // Secondary: white + soft border
                    fill = !Enabled ? Ui.LineSoft : (hover ? Ui.Soft : Ui.Card);
                    fg = !Enabled ? Ui.Muted : Ui.Ink2;
                    border = hover ? Color.FromArgb(201, 208, 234) : Ui.Line; break;
            }

            // The fill uses the full size while the outline uses r, so the border sits on the
            // fill's edge.
            using (GraphicsPath gp = Ui.Round(new Rectangle(0, 0, Width, Height), pill))
            using (SolidBrush br = new SolidBrush(fill)) g.FillPath(br, gp);
            if (border != Color.Empty)
                using (GraphicsPath gp = Ui.Round(r, pill))
                using (Pen p = new Pen(border, Math.Max(1f, s))) g.DrawPath(p, gp);

            // label
            Rectangle tr = ClientRectangle;
            // Shifts the centered label left so it does not overlap the triangle; at Ui.S 1 the
            // label area loses 14 pixels.
            if (ShowCaret) tr.Width -= (int)(14 * s);
            TextRenderer.DrawText(g, Text, Font, tr, fg,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);

            // drop-down triangle for the split button
            if (ShowCaret) {
                // At Ui.S 1 on a 40-pixel-high button the points are (cx-4,18), (cx+4,18) and
                // (cx,23), a downward triangle 12 pixels from the right edge.
                int cx = Width - (int)(12 * s), cy = Height / 2;
                Point[] pts = new Point[] {
                    new Point(cx - (int)(4 * s), cy - (int)(2 * s)),
                    new Point(cx + (int)(4 * s), cy - (int)(2 * s)),
                    new Point(cx,                cy + (int)(3 * s))
                };
                using (SolidBrush br = new SolidBrush(fg)) g.FillPolygon(br, pts);
            }
            // Drawn only when the button is focused and the control reports that keyboard focus
            // cues should show.
            if (Focused && ShowFocusCues) {
                // At Ui.S 1 on a 92x35 button this is a rectangle at (4,4) sized 83x26.
                Rectangle fr = new Rectangle((int)(4 * s), (int)(4 * s), Width - (int)(9 * s), Height - (int)(9 * s));
                ControlPaint.DrawFocusRectangle(g, fr, fg, fill);
            }
        }
    }
}

/*
 * Owner-drawn WinForms pieces for the remote window's toolbar: a loader for the embedded window
 * icon, an enum that picks which line glyph a button draws, and three self-painting controls.
 * JallaZoPill and JallaZoChromeButton each get a rounded outline from JallaZoDrawing.RoundedRect,
 * fill it with BackColor, stroke it, and then draw their text over it. The logo mark does the same
 * with fixed colours and a fixed letter. Each control first clears to its parent's BackColor, so
 * the area outside the rounded path blends with the surface behind it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace LanviLor.RdpFastPath
{
    static class JallaZoResources
    {
        /// <summary>
        /// The window icon embedded in the assembly; the icon is a blank placeholder.
        /// </summary>
        public static Icon LoadJallaZoIcon()
        {
            // The resource is looked up by its full manifest name, and the using block disposes
            // the stream when the method returns.
            using (Stream stream = typeof(JallaZoResources).Assembly.GetManifestResourceStream("LanviLor.RdpFastPath.JallaZo.ico"))
            {
                return new Icon(stream);
            }
        }
    }

    /// <summary>
    /// Each value selects one drawing branch in JallaZoChromeButton.DrawIcon. A value outside these
    /// six matches no branch, so the button draws no glyph.
    /// </summary>
    enum JallaZoIconKind
    {
        Tools,
        FullScreen,
        Disconnect,
        Minimize,
        Maximize,
        Close
    }

    /// <summary>
    /// A label painted as a rounded pill: BackColor fills it, BorderColor outlines it, and the
    /// corners show the parent's colour.
    /// </summary>
    sealed class JallaZoPill : Label
    {
        /// <summary>
        /// This border colour applies until BorderColor is set.
        /// </summary>
        private Color _borderColor = Color.FromArgb(203, 213, 225);

        public Color BorderColor
        {
            get { return _borderColor; }
            // Invalidate makes a new border colour show on the next paint without waiting for
            // another change.
            set { _borderColor = value; Invalidate(); }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Clearing to the parent's colour is what makes the corners outside the pill look
            // transparent. With no parent, the corners take the pill's own fill colour.
            e.Graphics.Clear(Parent == null ? BackColor : Parent.BackColor);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Subtracting one from each side keeps the one-pixel stroke on the right and bottom
            // edges inside the control. For example, an 80x24 pill paints in a 79x23 rectangle.
            Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Half the rectangle height is passed as the corner value, using integer division. For
            // a 23-pixel-high rectangle that is 11.
            using (GraphicsPath path = JallaZoDrawing.RoundedRect(bounds, bounds.Height / 2))
            using (SolidBrush fill = new SolidBrush(BackColor))
            using (Pen border = new Pen(_borderColor))
            {
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(border, path);
            }
            // The text is centred in the same bounds as the outline and ends in an ellipsis when
            // it is too wide.
            TextRenderer.DrawText(e.Graphics, Text, Font, bounds, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// A flat toolbar button with a rounded background, a line icon of its kind and its text; with
    /// IconOnly the icon is centred and the text is left to the tooltip and accessible name.
    /// </summary>
    sealed class JallaZoChromeButton : Button
    {
        /// <summary>
        /// This is a backing field, so that changing IconOnly also triggers a repaint.
        /// </summary>
        private bool _iconOnly;

        public JallaZoChromeButton()
        {
            // A flat style with zero border size and no visual-style background is used because
            // OnPaint draws the whole face itself and never calls the base painter.
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            Cursor = Cursors.Hand;
        }

        public JallaZoIconKind IconKind { get; set; }

        public bool IconOnly
        {
            get { return _iconOnly; }
            set { _iconOnly = value; Invalidate(); }
        }

        /// <summary>
        /// When this is left empty, OnPaint strokes the outline in BackColor, so no separate border
        /// shows. CreateWindowButton relies on this.
        /// </summary>
        public Color BorderColor { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            // The button clears to its parent's colour so the corners outside the rounded face
            // match the toolbar.
            graphics.Clear(Parent == null ? BackColor : Parent.BackColor);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);
            // Toolbar buttons use a fixed corner value of 6, unlike the pill, whose corner value
            // follows its height.
            using (GraphicsPath path = JallaZoDrawing.RoundedRect(bounds, 6))
            using (SolidBrush fill = new SolidBrush(BackColor))
            using (Pen border = new Pen(BorderColor.IsEmpty ? BackColor : BorderColor))
            {
                graphics.FillPath(fill, path);
                graphics.DrawPath(border, path);
            }
            // The icon is 12 pixels square. Icon-only buttons centre it horizontally; for example,
            // a width of 32 gives a left edge of 10. Buttons with text inset it a fixed 10 pixels.
            // Vertically it is centred the same way in both cases.
            int iconLeft = _iconOnly ? (Width - 12) / 2 : 10;
            DrawIcon(graphics, new Rectangle(iconLeft, (Height - 12) / 2, 12, 12));
            if (!_iconOnly)
            {
                // The text box starts 18 pixels right of the icon's left edge (12 for the icon
                // plus a 6-pixel gap) and keeps 6 pixels clear on the right. For a width of 116 it
                // starts at 28 and is 82 wide, ending at 110.
                Rectangle textBounds = new Rectangle(iconLeft + 18, 0, Width - iconLeft - 24, Height);
                TextRenderer.DrawText(graphics, Text, Font, textBounds, ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
        }

        private void DrawIcon(Graphics graphics, Rectangle r)
        {
            // The glyph uses ForeColor, so it matches the text colour, at a 1.5-pixel stroke.
            using (Pen pen = new Pen(ForeColor, 1.5f))
            {
                switch (IconKind)
                {
                    case JallaZoIconKind.Tools:
                        // Three full-width bars are drawn, 4 pixels apart.
                        graphics.DrawLine(pen, r.Left, r.Top + 2, r.Right, r.Top + 2);
                        graphics.DrawLine(pen, r.Left, r.Top + 6, r.Right, r.Top + 6);
                        graphics.DrawLine(pen, r.Left, r.Top + 10, r.Right, r.Top + 10);
                        break;
                    case JallaZoIconKind.FullScreen:
                        // Four corner brackets are drawn, each with two arms 4 pixels long.
                        graphics.DrawLines(pen, new[] { new Point(r.Left, r.Top + 4), new Point(r.Left, r.Top), new Point(r.Left + 4, r.Top) });
                        graphics.DrawLines(pen, new[] { new Point(r.Right - 4, r.Top), new Point(r.Right, r.Top), new Point(r.Right, r.Top + 4) });
                        graphics.DrawLines(pen, new[] { new Point(r.Right, r.Bottom - 4), new Point(r.Right, r.Bottom), new Point(r.Right - 4, r.Bottom) });
                        graphics.DrawLines(pen, new[] { new Point(r.Left + 4, r.Bottom), new Point(r.Left, r.Bottom), new Point(r.Left, r.Bottom - 4) });
                        break;
                    case JallaZoIconKind.Disconnect:
                        // The arc starts at 300 degrees and sweeps 300 degrees, ending at 240.
                        // That leaves a 60-degree gap centred at the top, and the vertical line
                        // through x = Left + 6 fills that gap.
                        graphics.DrawArc(pen, r, 300, 300);
                        graphics.DrawLine(pen, r.Left + 6, r.Top - 1, r.Left + 6, r.Top + 6);
                        break;
                    case JallaZoIconKind.Minimize:
                        // A single bar is drawn at row 8 of the 12-pixel box, inset 1 pixel at
                        // each end.
                        graphics.DrawLine(pen, r.Left + 1, r.Top + 8, r.Right - 1, r.Top + 8);
                        break;
                    case JallaZoIconKind.Maximize:
                        graphics.DrawRectangle(pen, r.Left + 1, r.Top + 1, r.Width - 2, r.Height - 2);
                        break;
                    case JallaZoIconKind.Close:
                        // Two diagonals, each inset 1 pixel, form the cross.
                        graphics.DrawLine(pen, r.Left + 1, r.Top + 1, r.Right - 1, r.Bottom - 1);
                        graphics.DrawLine(pen, r.Right - 1, r.Top + 1, r.Left + 1, r.Bottom - 1);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// The small brand mark at the left of the remote window's toolbar, in the companion toolbar's
    /// mark colours.
    /// </summary>
    sealed class JallaZoLogoMark : Control
    {
        /// <summary>
        /// Double buffering paints the mark off-screen first, so the clear-then-fill sequence does
        /// not flicker.
        /// </summary>
        public JallaZoLogoMark()
        {
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent == null ? BackColor : Parent.BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = JallaZoDrawing.RoundedRect(bounds, 7))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(224, 242, 254)))
            using (Font font = new Font("Segoe UI", 9.5f, FontStyle.Bold))
            {
                e.Graphics.FillPath(fill, path);
                // A single fixed letter is drawn, centred, in a fixed text colour over the filled
                // shape.
                TextRenderer.DrawText(e.Graphics, "S", font, bounds, Color.FromArgb(14, 116, 144), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }
}

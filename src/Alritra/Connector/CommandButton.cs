/*
 * Replaces the standard painting of a button and a checkbox with flat custom drawing. Each OnPaint
 * fills the client area, draws a frame or check glyph, then draws the text with TextRenderer. When
 * the control is disabled, it switches to fixed dimmer colors.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Alritra.Connector
{
    internal class CommandButton : Button
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            using (var background = new SolidBrush(Enabled ? BackColor : Color.FromArgb(24, 35, 43)))
            {
                e.Graphics.FillRectangle(background, ClientRectangle);
            }
            using (var pen = new Pen(Enabled ? Color.FromArgb(81, 116, 124) : Color.FromArgb(48, 65, 73)))
            {
                // Width - 1 and Height - 1 keep the right and bottom border lines inside the
                // client area, so a 100×30 button gets a frame from 0,0 to 99,29.
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
                Enabled ? ForeColor : Color.FromArgb(151, 169, 176),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // The focus rectangle sits 3 pixels in from each edge so it does not overlap the
            // border.
            if (Focused)
            {
                ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(3, 3, Width - 6, Height - 6));
            }
        }
    }

    internal class ReadableCheckBox : CheckBox
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            // The parent's background is used instead of the control's own, so Parent must be set
            // whenever the control paints.
            using (var background = new SolidBrush(Parent.BackColor))
            {
                e.Graphics.FillRectangle(background, ClientRectangle);
            }
            // The 14-pixel glyph is centered vertically: for Height 24 it starts at y = 5. The
            // text starts at x = 20, leaving 6 pixels after the box.
            ControlPaint.DrawCheckBox(e.Graphics, new Rectangle(0, (Height - 14) / 2, 14, 14),
                Checked ? ButtonState.Checked : ButtonState.Normal);
            TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(20, 0, Width - 20, Height),
                Enabled ? Color.White : Color.FromArgb(151, 169, 176), TextFormatFlags.VerticalCenter);
        }
    }
}

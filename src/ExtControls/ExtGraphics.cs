/*
 * Shared pens and brushes, helpers that swap a drawing object for a new one and a checkbox
 * painter.
 */
using System.Drawing;

namespace ExtControls
{
    public class ExtGraphics
    {
        public static readonly Pen blackPen = new Pen(Color.Black);
        public static readonly Pen grayPen = new Pen(Color.Gray);
        public static readonly Brush blackBrush = new SolidBrush(Color.Black);
        public static readonly Brush whiteBrush = new SolidBrush(Color.White);
        public static readonly Brush blueBrush = new SolidBrush(Color.Blue);
        public static readonly Brush hint_bush = new SolidBrush(Color.LightYellow);
        public static readonly Brush link_brush = new SolidBrush(Color.Blue);

        /// <summary>
        /// Disposes the old brush before returning the new one, so callers must replace their
        /// reference; null is skipped.
        /// </summary>
        public static Brush createBrush(Brush old_brush, Color color)
        {
            if (old_brush != null)
                old_brush.Dispose();

           return new SolidBrush(color);
        }

        public static Pen createPen(Pen old_pen, Color color)
        {
            if (old_pen != null)
                old_pen.Dispose();

            return new Pen(color);
        }

        /// <summary>
        /// Always uses Arial, so only size and style vary.
        /// </summary>
        public static Font createFont(Font old_font, int size, FontStyle style)
        {
            if (old_font != null)
                old_font.Dispose();

            return new Font("Arial", size, style);
        }

        /// <summary>
        /// Draws a white box with a gray border, plus a blue check polygon only when checked.
        /// </summary>
        public static void drawChecker(Graphics g, Rectangle r, bool isChecked)
        {
            g.FillRectangle(whiteBrush, r);
            g.DrawRectangle(grayPen, r);

            if (!isChecked)
                return;

            int side = r.Width;
            // For r = (0,0,12,12): little_side 5, mid_h 4, mid_v 10, giving points (4,12), (11,1),
            // (4,7) and (1,4).
            int little_side = side / 3 + 1;

            Point[] p = new Point[4];

            int mid_h = r.Left + r.Width / 3;
            int mid_v = r.Bottom - little_side / 2;

            p[0] = new Point(mid_h, (2 * mid_v + little_side) / 2);
            p[1] = new Point(r.Right - 1, r.Top + r.Height / 10);
            p[2] = new Point(mid_h, (2 * mid_v - little_side) / 2);
            p[3] = new Point(r.Left + 1, r.Top + r.Height / 3);

            g.FillPolygon(blueBrush, p);
        }
    }
}

/*
 * A borderless, topmost, light-yellow popup that shows wrapped text beside a VisComponent. The
 * constructor measures the text, places the form next to the component and shows it right away.
 * OnPaint then draws a border and the text inside the rectangle the constructor stored.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VisTool
{
    public class PopupForm : Form
    {
        VisComponent root;
        const int maxWidth = 500;
        string text;
        const int margin = 3;
        const int padding = 5;
        const int borderWeight = 2;
        RectangleF rect;
        SizeF size;
        StringFormat format = new StringFormat();
        public PopupForm(string text, VisComponent root)
        {
            this.root = root;
            this.text = text;

            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;

            this.FormBorderStyle = FormBorderStyle.None;

            this.TopMost = true;
            BackColor = Color.LightYellow;

            Point p = root.PointToScreen(new Point(0, 0));
            int mouseX = MousePosition.X;
            int mouseY = MousePosition.Y;

            //measure the size of this form
            Graphics g = Graphics.FromImage(new Bitmap(1, 1));

            size = g.MeasureString(text, new Font("Tahoma", 8.2f * SystemItems.Zoom2), maxWidth, format);
            // Padding is scaled by zoom and added on both sides, so at a zoom of 1 the size grows
            // by 10 pixels each way.
            size.Height += 2 * padding * SystemItems.Zoom2;
            size.Width += 2 * padding * SystemItems.Zoom2;

            // A wide component gets the popup above it, with its right edge at the mouse. A tall
            // one gets it to the left, with its bottom edge at the mouse.
            if (root.height < root.width)
            {
                this.Top = p.Y - (int)size.Height - padding;
                this.Left = mouseX - (int)size.Width;
            }
            else
            {
                this.Top = mouseY - (int)size.Height;
                this.Left = p.X - (int)size.Width - padding;
            }

            // Only the top and left screen edges are clamped.
            if (this.Top < 0) this.Top = 0;
            if (this.Left < 0) this.Left = 0;

            this.Height = (int)size.Height;
            this.Width = (int)size.Width;
            Show();

            this.Height = (int)size.Height;
            this.Width = (int)size.Width;

            rect = new RectangleF(new PointF(margin, margin), size);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The pen width is subtracted so the right and bottom strokes stay inside the form.
            using (Pen pen = new Pen(Color.Black, borderWeight))
                e.Graphics.DrawRectangle(pen, 0, 0, this.Width - borderWeight, this.Height - borderWeight);
            using (Font font = new Font("Tahoma", 8.2f * SystemItems.Zoom2))
            using (Brush brush = new SolidBrush(Color.Black))
                e.Graphics.DrawString(text, font, brush, rect, format);
            base.OnPaint(e);
        }
    }
}

/*
 * Shows the designer's selection as outline windows laid over components. BlueBox is a borderless,
 * topmost window with a transparent background, so only its dashed blue frame shows. SelectionBox
 * ties one component and its template to a BlueBox. It keeps every live selection in a static
 * dictionary keyed by template, marks one of them as selected and holds the drag offsets that the
 * hook states share. Its hit tests decide whether a screen point falls on a selection, on one of
 * its edges or inside it.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using VisTool;

namespace uVisStudio.VisDesigner
{
    /// <summary>
    /// Nothing means the point lies on none of the four edges.
    /// </summary>
    public enum HookResizeMode { Nothing, West, East, North, South }

    public class BlueBox : Form
    {
        private const int BorderWidth = 2;
        public int Htrim;
        public int Vtrim;
        public BlueBox(Point screenLoc, Size size)
        {
            ShowInTaskbar = false;
            ControlBox = false;
            FormBorderStyle = FormBorderStyle.None; 
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            //small objects get a padded frame
            Htrim = size.Width > 10 ? 0 : 5 - size.Width / 2;
            Vtrim = size.Height > 10 ? 0 : 5 - size.Height / 2;
            // Shifting the box back by the trim keeps the component centered inside it. Example:
            // width 4 gives Htrim 3 and a 10-pixel box, width 7 gives 2 and 11, and widths of 10
            // or more give 0.
            Left = screenLoc.X - Htrim;
            Top = screenLoc.Y - Vtrim;
            // Using the background color as the transparency key leaves only the painted dashed
            // frame visible.
            TransparencyKey = BackColor;
            Show();
            Width = size.Width + 2 * Htrim;
            Height = size.Height + 2 * Vtrim;
            Paint += new PaintEventHandler(OnPaint);
        }

        public void OnPaint(object sender, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.HighSpeed;
            Pen pBlue = new Pen(Color.CornflowerBlue, BorderWidth);
            pBlue.DashStyle = DashStyle.Dash;
            // Drawing a 2-pixel dashed pen from (1, 1), with the size reduced by the pen width,
            // keeps the stroke inside the window; the pen is created and disposed on each paint.
            e.Graphics.DrawRectangle(pBlue, 1, 1, Width - BorderWidth, Height - BorderWidth);
            pBlue.Dispose();
        }
    }

    public class SelectionBox
    {
        /// <summary>
        /// Hit tolerance in pixels around a selection, also used for the thickness of its edge
        /// zones.
        /// </summary>
        private const int weight = 3;
        /// <summary>
        /// Outline used while drawing a new component; it is never placed in selections.
        /// </summary>
        public static BlueBox DrawingBox;
        public BlueBox blueBox;
        public VisComponent cmp;
        public Template tpl;
        public VisForm frm;
        public Form form;
        public int relativeX;//symetric from topleft
        public int relativeY;
        /// <summary>
        /// Holds one entry per template; the constructor and DeleteBox keep it matched to the open
        /// BlueBox windows.
        /// </summary>
        public static Dictionary<Template, SelectionBox> selections = new Dictionary<Template,SelectionBox>(10);
        public static SelectionBox selected = null;
        public static int dragOffsetX = 0;
        public static int dragOffsetY = 0;
        /// <summary>
        /// Any old box for the same template is closed first, so Add never meets a duplicate key;
        /// the new selection then becomes selected.
        /// </summary>
        public SelectionBox(VisComponent cmp)
        {
            this.cmp = cmp;
            tpl = cmp.tpl;
            DeleteBox(tpl);
            frm = cmp.Form();
            form = frm.GuiInstance as Form;
            Size size = cmp is VisForm ? form.ClientSize : new Size(VisComponent.PhyS(cmp.width), VisComponent.PhyS(cmp.height));
            Point loc = cmp.PointToScreen(new Point(0, 0));
            // Offset of the component's screen origin from the form window's corner; for a VisForm
            // this is where its client area starts.
            relativeX = loc.X - form.Left;
            relativeY = loc.Y - form.Top;
            blueBox = new BlueBox(loc, size);
            selections.Add(tpl, this);
            selected = this;
        }
        /// <summary>
        /// If boxes remain after the removal, selected falls to the first remaining entry in
        /// dictionary order; a template with no box is ignored.
        /// </summary>
        public static void DeleteBox(Template tpl)
        {
            SelectionBox selection;
            if (selections.TryGetValue(tpl, out selection))
            {
                selection.blueBox.Close();
                selections.Remove(tpl);
                if (selections.Count == 0) { selected = null; }
                else
                {
                    foreach (KeyValuePair<Template, SelectionBox> tu in selections)
                    {
                        selected = tu.Value;
                        break;
                    }
                }
            }
        }
        public static void DeleteAll()
        {
            foreach (KeyValuePair<Template, SelectionBox> tu in selections)
            {
                tu.Value.blueBox.Close();
            }
            selections.Clear();
            selected = null;
        }
        /// <summary>
        /// Moves and sizes each box to match its component's current screen origin and size.
        /// </summary>
        public static void ResetAll()
        {
            foreach (KeyValuePair<Template, SelectionBox> tu in selections)
            {
                SelectionBox selection = tu.Value;
                VisComponent cmp = selection.cmp;
                Size size = cmp is VisForm ? selection.form.ClientRectangle.Size : new Size(VisComponent.PhyS(cmp.width), VisComponent.PhyS(cmp.height));
                Point loc = cmp.PointToScreen(new Point(0, 0));
                selection.blueBox.Location = loc;
                selection.blueBox.Size = size;
                selection.blueBox.Invalidate();
            }
        }
        /// <summary>
        /// Returns the first selection whose component rectangle, widened by weight on every side,
        /// contains point. Example: a component at (100, 100) that is 50 by 20 is hit anywhere from
        /// (97, 97) to (152, 122).
        /// </summary>
        public static SelectionBox SelectionClicked(Point point)
        {
            foreach (KeyValuePair<Template, SelectionBox> tu in selections)
            {
                SelectionBox selection = tu.Value;
                VisComponent cmp = selection.cmp;
                Size cmpSize = cmp is VisForm ? selection.form.ClientRectangle.Size : new Size(VisComponent.PhyS(cmp.width), VisComponent.PhyS(cmp.height));
                Point cmpCoord = cmp.PointToScreen(new Point(0, 0));
                Rectangle rectangle = new Rectangle(cmpCoord.X - weight, cmpCoord.Y - weight, cmpSize.Width + 2 * weight, cmpSize.Height + 2 * weight);
                if (rectangle.Contains(point)) return tu.Value;
            }
            return null;
        }

        /// <summary>
        /// Each edge strip is weight + 1 = 4 pixels thick; the west and north strips lie just
        /// outside the box and the east and south strips just inside its far edges. At a corner
        /// West wins over North, and North over East and South. Forms use their client size.
        /// </summary>
        public HookResizeMode ResizeMode(Point point)
        {
            BlueBox box = blueBox;
            Point boxLoc = box.Location;
            int width = cmp is VisForm ? form.ClientRectangle.Width : box.Width;
            int height = cmp is VisForm ? form.ClientRectangle.Height : box.Height;
            Rectangle westRect  = new Rectangle(boxLoc.X - weight, boxLoc.Y, weight + 1, height);
            Rectangle northRect = new Rectangle(boxLoc.X, boxLoc.Y - weight, width, weight + 1);
            Rectangle eastRect  = new Rectangle(boxLoc.X + width - weight, boxLoc.Y, weight + 1, height);
            Rectangle southRect = new Rectangle(boxLoc.X, boxLoc.Y + height - weight, width, weight + 1);
            if (westRect.Contains(point)) return HookResizeMode.West;
            if (northRect.Contains(point)) return HookResizeMode.North;
            if (eastRect.Contains(point)) return HookResizeMode.East;
            if (southRect.Contains(point)) return HookResizeMode.South;
            return HookResizeMode.Nothing;
        }

        /// <summary>
        /// True when point lies within the box's area shifted one pixel to the right.
        /// </summary>
        public Boolean IsMoveable(Point point)
        {
            BlueBox box = blueBox;
            Point boxLoc = box.Location;
            Size size = cmp is VisForm ? form.ClientRectangle.Size : new Size(box.Width, box.Height);
            Rectangle moveWindow = new Rectangle(boxLoc.X + 1, boxLoc.Y, box.Width, box.Height);
            return moveWindow.Contains(point);
        }
    }
}

/*
 * Draws a single shape chosen by an integer code inside the component's left, top, width and
 * height: a line, ellipse, triangle, box, pentagon, hexagon or downward triangle. The Shape
 * property evaluates its formula once and returns the cached result until the property state drops
 * below Updated. On each Paint the previous GraphicsPath, pen and brush are disposed. One create
 * method then builds a new Path in physical coordinates, plus the Points array for the line and
 * polygon shapes. The shape gets an optional BorderColor border and is filled with BackColor.
 */
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VisTool;

namespace VisTool
{
    // Design: This is NOT a control at all, even though it is used as a control.
    // NameDesc fields: 
    // [0] shape type, into 'shape'
    // [1] parameters that define the shape, into point[]

    [VisClassAtt(ToolboxCategory = "Control", Icon = "glyph.png", ShortHelp = "Circle, triangle . . . according to the Shape property")]
    public class Glyph : VisComponent
    {
        /// <summary>
        /// Slot of the Shape property in propertyValues, shared by every Glyph; both the getter and
        /// the setter index with it.
        /// </summary>
        public static int ShapeID;

        /// <summary>
        /// Starts as Triangle. Paint switches on this field, not on the Shape property, so it draws
        /// whatever value the Shape getter or setter stored last.
        /// </summary>
        int shape = (int)ShapeTypes.Triangle;
        /// <summary>
        /// Vertices of the last line or polygon built. createEllipse and createRectangle do not
        /// assign it, so after them it still holds the previous shape's points.
        /// </summary>
        public PointF[] Points;
        public GraphicsPath Path = null;
        public Pen pen;
        public Brush brush;

        /// <exclude />
        public Glyph(int targetCount, DataRow row, Template tpl)
            : base(targetCount, row, tpl) { }

        [VisPropAtt(VisPropAtt.PropertyType.Property, "3", LongHelp="The glyph shape. 1: Line, 2: Ellipse, 3: Triangle, 4: Box, 5: Pentagon, 6: Hexagon, 7: TopDownTriangle",
            PropertyCategory = "Special", ShowInitially = true, ShortHelp = "The glyph shape. 1: Line, 2: Ellipse, 3: Triangle, 4: Box, 5: Pentagon, 6: Hexagon, 7: TopDownTriangle", Position = 0)]
        public int Shape
        {
            get
            {
                CmpProp cp = propertyValues[ShapeID];
                // Once evaluated (state Updated or later), the cached field is returned without
                // re-evaluating the formula.
                if (cp.state >= State.Updated) return shape;
                // Assigning through the setter stores the value and marks the property Updated, so
                // the next read takes the early return.
                Shape = toPosInt32(EvalProp(ShapeID, 0), 0);
                return shape;
            }
            set { shape = value; SetUpdated(ref propertyValues[ShapeID]); }
        }

        // Start of Paint methods for shapes
        void createLine()
        {
            Points = new PointF[2];
            // The line runs diagonally from the top-left to the bottom-right corner of the box.
            // Each coordinate goes through RelativeX/RelativeY and PhyS to physical units.
            Points[0] = new Point(RelativeX(left), RelativeY(top));
            Points[1] = new Point(RelativeX(left) + PhyS(width), RelativeY(top) + PhyS(height));
            Path = new GraphicsPath();
            Path.AddLine(Points[0], Points[1]);
        }

        void createEllipse()
        {
            Path = new GraphicsPath();
            Rectangle r = new Rectangle(RelativeX(left), RelativeY(top), PhyS(width), PhyS(height));
            Path.AddEllipse(r);
        }

        void createTriangle()
        {
            Points = new PointF[3];
            // Apex at top centre, then bottom right and bottom left. For example, width 100 and
            // height 60 from (x, y) give (x+50, y), (x+100, y+60) and (x, y+60).
            Points[0] = new PointF((RelativeX(left) + PhyS(width) / 2f), RelativeY(top));
            Points[1] = new PointF(RelativeX(left) + PhyS(width), RelativeY(top) + PhyS(height));
            Points[2] = new PointF(RelativeX(left), RelativeY(top) + PhyS(height));
            Path = new GraphicsPath();
            Path.AddPolygon(Points);
        }

        void createDownTriangle()
        {
            Points = new PointF[3];
            // Mirror of createTriangle: the apex sits at bottom centre and the base runs along the
            // top edge.
            Points[0] = new PointF(RelativeX(left) + PhyS(width) / 2f, RelativeY(top) + PhyS(height));
            Points[1] = new PointF(RelativeX(left) + PhyS(width), RelativeY(top));
            Points[2] = new PointF(RelativeX(left), RelativeY(top));
            Path = new GraphicsPath();
            Path.AddPolygon(Points);
        }

        void createRectangle()
        {
            Path = new GraphicsPath();
            Rectangle r = new Rectangle(RelativeX(left), RelativeY(top), PhyS(width), PhyS(height));
            Path.AddRectangle(r);
        }

        void createPentagon()
        {
            Points = new PointF[5];
            Points[0] = new PointF(RelativeX(left) + PhyS(width) / 2f, RelativeY(top));
            // Integer arithmetic here, unlike the float points around it. A height of 55 gives
            // 55*4/10 = 22, so the side vertices sit at 40% of the height, rounded down.
            Points[1] = new Point(RelativeX(left) + PhyS(width), RelativeY(top) + PhyS(height) * 4 / 10);
            // Bottom vertices are inset 20% from each side; width 100 puts them at x+80 and x+20.
            Points[2] = new PointF(RelativeX(left) + ((float)PhyS(width) * 8 / 10), RelativeY(top) + PhyS(height));
            Points[3] = new PointF(RelativeX(left) + ((float)PhyS(width) * 2 / 10), RelativeY(top) + PhyS(height));
            Points[4] = new PointF(RelativeX(left), RelativeY(top) + PhyS(height) * 4 / 10);
            Path = new GraphicsPath();
            Path.AddPolygon(Points);
        }

        void createHexagon()
        {
            Points = new PointF[6];
            // Flat top and bottom span 25% to 75% of the width, with side points at mid height.
            // Width 100 and height 60 give (25,0), (75,0), (100,30), (75,60), (25,60), (0,30)
            // relative to the corner.
            Points[0] = new PointF(RelativeX(left) + (float)PhyS(width) * 25 / 100, RelativeY(top));
            Points[1] = new PointF(RelativeX(left) + (float)PhyS(width) * 75 / 100, RelativeY(top));
            Points[2] = new PointF(RelativeX(left) + PhyS(width), RelativeY(top) + ((float)PhyS(height) * 50 / 100));
            Points[3] = new PointF(RelativeX(left) + (float)PhyS(width) * 75 / 100, RelativeY(top) + PhyS(height));
            Points[4] = new PointF(RelativeX(left) + (float)PhyS(width) * 25 / 100, RelativeY(top) + PhyS(height));
            Points[5] = new PointF(RelativeX(left), RelativeY(top) + ((float)PhyS(height) * 50 / 100));
            Path = new GraphicsPath();
            Path.AddPolygon(Points);
        }

        // End of paint methods

        /// <exclude />
        public override void Paint(PaintEventArgs e)
        {
            // Hidden components return before anything is disposed or rebuilt, so Path, pen and
            // brush keep their last values.
            if (!visible) return;
            base.Paint(e);
            if (Path != null) Path.Dispose(); // The path of the previous paint is replaced below.

            switch (shape)
            {
                case (int)ShapeTypes.Line:
                    createLine();
                    break;
                case (int)ShapeTypes.Ellipse:
                    createEllipse();
                    break;
                case (int)ShapeTypes.Triangle:
                    createTriangle();
                    break;
                case (int)ShapeTypes.Box:
                    createRectangle();
                    break;
                case (int)ShapeTypes.Pentagon:
                    createPentagon();
                    break;
                case (int)ShapeTypes.Hexagon:
                    createHexagon();
                    break;
                case (int)ShapeTypes.TopDownTriangle:
                    createDownTriangle();
                    break;
                // Any unlisted code, including 0, draws a line.
                default:
                    createLine();
                    break;
            }

            // Set up pen and brush for Path. Draw border and fill shape
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // A new pen and brush are created on every paint and kept in public fields; the previous
            // ones are disposed.
            if (pen != null) { pen.Dispose(); brush.Dispose(); }
            pen = new Pen(BorderColor);
            // The border width is scaled by PhyS like the coordinates, so it stays in proportion
            // to the shape.
            pen.Width = (float)PhyS(borderWeight);
            brush = new SolidBrush(BackColor);
            if (borderWeight > 0)
                e.Graphics.DrawPath(pen, Path);  // I intentionally omit setting up the pen color if not borderweight.
            // The pen is centred on the path, so filling after drawing paints over the inner half
            // of the border stroke and only the outer half stays visible.
            e.Graphics.FillPath(brush, Path);
        }


    }
}

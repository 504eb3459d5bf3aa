/*
 * Draws an open polyline, optionally filled, from a start point and a list of per-vertex
 * increments on each axis. The Xpositions and Ypositions getters evaluate their list formulas once
 * into integer arrays. They sum the increments to find the extreme coordinates and push the
 * resulting bounds into Left, Width, Right, Top, Height and Bottom. Whichever axis getter runs
 * second sets PointCount to the shorter array length. The read-only bound getters force that
 * evaluation before returning a field. The static Set*Formula methods rewrite only the head
 * element of a position formula when the polygon is moved. Paint reads the cached arrays and
 * PointCount.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Data;

namespace VisTool
{
	[VisClassAtt(ToolboxCategory = "Control", ShortHelp = "A polygon with a starting point and a list of increments", Icon="polygon.png")]
	public class Polygon : VisComponent
	{
        /// <summary>
        /// Slots of the three properties in propertyValues and tpl.valPropArray, shared by every
        /// Polygon.
        /// </summary>
        public static int XpositionsID, YpositionsID, FillID;

        /// <summary>
        /// Number of vertices Paint draws: the shorter of the two arrays, recomputed by whichever
        /// position getter runs second.
        /// </summary>
        int PointCount = 0;
        /// <summary>
        /// The head is the absolute start coordinate; each later entry is an increment from the
        /// previous vertex.
        /// </summary>
        public int[] xpositions = new int[0];
        public int[] ypositions = new int[0];
        public bool fill = false;

        /// <exclude />
        public Polygon(int targetCount, DataRow row, Template tpl) : base(targetCount, row, tpl) { }

        [VisPropAtt(VisPropAtt.PropertyType.Property, null, ShowInitially = true, Position = 3,
            ShortHelp = "The starting X position and a list of X increments, e.g. a V starting at (40, 30): 40, 10, 10")]
        public int[] Xpositions
        {
            get
            {
                CmpProp cpX = propertyValues[XpositionsID];
                CmpProp cpY = propertyValues[YpositionsID];
                // Already evaluated: the cached array is returned, and the bound fields still hold
                // what was computed with it.
                if (cpX.state >= State.Updated) return xpositions;
                TplProperty tp = tpl.valPropArray[XpositionsID];
                object[] objs = toArray(EvalListProp(tp, cpX));
                // When VisEngine.ExitNow is set, a one-element array is returned without storing
                // anything or changing the bounds.
                if (VisEngine.ExitNow != null) return new int[1];      // Re-evaluation located a circularity
                // With fewer than two entries there is no segment to draw. An error is logged, and
                // the default V (30, 10, 10) is both stored and used by the loop below.
                if (objs.Length < 2)
                {
                    ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, "Xpositions", "There must be at least two Xpositions", null, Index());
                    xpositions = new int[] { 30, 10, 10 };
                    objs = new object[] { 30, 10, 10 };
                }
                else if (objs.Length != xpositions.Length) xpositions = new int[objs.Length];
                // PointCount is set here only if Ypositions is already evaluated; otherwise the
                // Ypositions getter sets it later. A length mismatch is logged, but drawing uses
                // the shorter count.
                if (cpY.state >= State.Updated)
                {
                    PointCount = Math.Min(xpositions.Length, ypositions.Length);
                    if (xpositions.Length != ypositions.Length)
                        ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, "Xpositions", "There are " + ypositions.Length + " Ypositions and " + xpositions.Length + " Xpositions. Must be the same.", null, Index());
                }
                int step, pos;

                // Running sum of increments: 40, 10, 10 visits x = 40, 50, 60, giving left 40,
                // right 60 and Width 20. The values 30 and 10 are passed to toInt32 for the head
                // and the increments.
                xpositions[0] = step = toInt32(objs[0], 30);
                pos = step; right = step; left = step;
                for (int i = 1; i < xpositions.Length; i++)
                {
                    xpositions[i] = step = toInt32(objs[i], 10);
                    pos += step;
                    if (left > pos) left = pos;
                    if (right < pos) right = pos;
                }
                // The extents go through the Left, Width and Right setters, which this class
                // leaves to the base; the overridden getters read the fields back.
                Left = left;
                Width = right - left;
                Right = right;
                // Keeps PointCount within this array when it shrank on re-evaluation.
                if (PointCount > xpositions.Length) PointCount = xpositions.Length;
                return xpositions;
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Property, null, ShowInitially = true, Position = 2,
            ShortHelp = "The starting Y position and a list of Y increments, e.g. a V starting at (40, 30): 30, 15, -15")]
        public int[] Ypositions
        {
            get
            {
                CmpProp cpX = propertyValues[XpositionsID];
                CmpProp cpY = propertyValues[YpositionsID];
                // Mirrors Xpositions for the vertical axis, with defaults 30, 15, -15 and bounds
                // top and bottom.
                if (cpY.state >= State.Updated) return ypositions;
                TplProperty tp = tpl.valPropArray[YpositionsID];
                object[] objs = toArray(EvalListProp(tp, cpY));
                if (VisEngine.ExitNow != null) return new int[1];      // Re-evaluation located a circularity
                if (objs.Length < 2)
                {
                    ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, "Ypositions", "There must be at least two Ypositions", null, Index());
                    ypositions = new int[] { 30, 15, -15 };
                    objs = new object[] { 30, 15, -15 };
                }
                else if (objs.Length != ypositions.Length) ypositions = new int[objs.Length];
                if (cpX.state >= State.Updated)
                {
                    PointCount = Math.Min(xpositions.Length, ypositions.Length);
                    if (xpositions.Length != ypositions.Length)
                        ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, "Xpositions", "There are " + ypositions.Length + " Ypositions and " + xpositions.Length + " Xpositions. Must be the same.", null, Index());
                }
                int step, pos;

                // For example, 30, 15, -15 visits y = 30, 45, 30, giving top 30, bottom 45 and
                // Height 15. Combined with the X example this is a V with vertices (40,30),
                // (50,45), (60,30).
                ypositions[0] = step = toInt32(objs[0], 30);
                pos = step; bottom = step; top = step;
                for (int i = 1; i < ypositions.Length; i++)
                {
                    ypositions[i] = step = toInt32(objs[i], 15);
                    pos += step;
                    if (top > pos) top = pos;
                    if (bottom < pos) bottom = pos;
                }
                Top = top;
                Height = bottom - top;
                Bottom = bottom;
                if (PointCount > ypositions.Length) PointCount = ypositions.Length;
                return ypositions;
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Property, null, ShowInitially = true, Position = 4,
            ShortHelp = "When true, I fill the polygon with BackColor.")]
        public virtual bool Fill
        {
            get 
            {
                CmpProp cp = propertyValues[FillID];
                // Evaluates once with false as the fallback and stores through the setter, which
                // marks the property Updated so later reads return the field.
                if (cp.state >= State.Updated) return fill;
                Fill = toBool(EvalProp(FillID, false), false);
                return fill;                
            }
            set
            {
                fill = value;
                SetUpdated(ref propertyValues[FillID]);
            } 
        }

        [VisPropAtt(VisPropAtt.PropertyType.Property, " ' The top of the entire polygon (Internal formula)",
            PropertyCategory = "Common", ReadOnly = true, ShowInitially = false, Position = 5,
            ShortHelp = "The top of the entire polygon.")]
        public override int Top
        {
            // Reading Ypositions runs its evaluation if needed, which sets top, bottom and height.
            // Left, Width and Right below rely on Xpositions the same way.
            get
            {
                int[] ints = Ypositions;         // Force evaluation
                return top;
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Property, " ' The height of the entire polygon (Internal formula)",
            PropertyCategory = "Common", ReadOnly = true, ShowInitially = false, Position = 6,
            ShortHelp = "The height of the entire polygon.")]
        public override int Height
        {
            get
            {
                int[] ints = Ypositions;         // Force evaluation
                return height;
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Property, " ' The bottom of the entire polygon (Internal formula)",
            PropertyCategory = "Common", ReadOnly = true, ShowInitially = false,
            ShortHelp = "The bottom of the entire polygon.", Position = 7)]
        public override int Bottom
        {
            get
            {
                int[] ints = Ypositions;         // Force evaluation
                return bottom;
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Property, " ' The left of the entire polygon (Internal formula)",
            PropertyCategory = "Common", ReadOnly = true, ShowInitially = false,
            ShortHelp = "The left of the entire polygon.", Position = 8)]
        public override int Left
        {
            get
            {
                int[] ints = Xpositions;         // Force evaluation
                return left;
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Property, " ' The width of the entire polygon (Internal formula)",
            PropertyCategory = "Common", ReadOnly = true, ShowInitially = false,
            ShortHelp = "The width of the entire polygon.", Position = 9)]
        public override int Width
        {
            get
            {
                int[] ints = Xpositions;         // Force evaluation
                return width;
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Property, " ' The right of the entire polygon (Internal formula)",
            PropertyCategory = "Common", ReadOnly = true, ShowInitially = false,
            ShortHelp = "The right of the entire polygon.", Position = 10)]
        public override int Right
        {
            get
            {
                int[] ints = Xpositions;         // Force evaluation
                return right;
            }
        }

        /// <summary>
        /// Moves the polygon vertically by rewriting only the head (start) element of the
        /// Ypositions formula, leaving the increments as written.
        /// </summary>
        public static bool SetTopFormula(ComponentInfo componentInfo, Template tpl, Template oldTpl, int pos, int oldPos)
        {
            TplProperty tp = tpl.valPropArray[YpositionsID];
            if (tp.Formula == null)
            {
                // No formula on this row: a default V starting at the new position is written.
                // Execution then continues into the rewrite below, whereas SetLeftFormula returns
                // at this point.
                tp.Formula = pos.ToString() + ", 15, -15";
            }
            // Only a comma-separated list can be split into head and increments; for any other
            // formula nothing is changed and false is returned.
            if (!(tp.expr is ExpressionList)) return false;
            Token t = tp.startChain;
            while (t.next.val != ",") t = t.next;           // Locate the comma after the head element
            // The chain is cut after the head: the head's token list now ends in an EOL token,
            // while tCommaToCut still links to the rest, e.g. ", 15, -15".
            Token tCommaToCut = t.next;
            t.next = new Token(0);
            t.next.kind = Parser.TkKind.EOL;
            // The new formula is the head text from AdjustConstant followed by the text rebuilt
            // from the cut tail. It is then stored on the template property.
            string poly = AdjustConstant(tp, pos, oldPos) + Parser.GetFormulaFromTokens(tCommaToCut);
            VisEngine.CreateOrSetTemplateProperty(tp.tpl, tp.Name, poly);
            return true;
        }

        /// <summary>
        /// Height is read-only and follows from the increments, so there is nothing to rewrite;
        /// true is returned only when the value is unchanged.
        /// </summary>
        public static bool SetHeightFormula(ComponentInfo componentInfo, Template tpl, Template oldTpl, int pos, int oldPos)
        {
            return pos == oldPos;
        }
        public static bool SetLeftFormula(ComponentInfo componentInfo, Template tpl, Template oldTpl, int pos, int oldPos)
        {
            TplProperty tp = tpl.valPropArray[XpositionsID];
            if (tp.Formula == null)    // Not defined on this row
            {
                tp.Formula = pos.ToString() + ", 10, 10";
                // Returns straight after writing the default, skipping the head rewrite.
                return true;
            }
            if (!(tp.expr is ExpressionList)) return false;
            Token t = tp.startChain;
            while (t.next.val != ",") t = t.next;           // Locate the comma after the head element
            Token tCommaToCut = t.next;
            t.next = new Token(0);
            t.next.kind = Parser.TkKind.EOL;
            string poly = AdjustConstant(tp, pos, oldPos) + Parser.GetFormulaFromTokens(tCommaToCut);
            VisEngine.CreateOrSetTemplateProperty(tp.tpl, tp.Name, poly);
            return true;
        }
        public static bool SetWidthFormula(ComponentInfo componentInfo, Template tpl, Template oldTpl, int pos, int oldPos) 
        {
            return pos == oldPos;
        }

        /// <exclude />
        public override void Paint(PaintEventArgs e)
        {
            if (!visible) return;
            GraphicsPath path = new GraphicsPath();
            Point[] points;
            // HighSpeed rather than AntiAlias, so edges are not smoothed.
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
            points = new Point[PointCount];
            // Vertices are rebuilt from the fields left by the position getters. The walk starts
            // at the head coordinates and adds one increment pair per vertex, up to PointCount.
            int X = xpositions[0], Y = ypositions[0];
            points[0] = new Point(RelativeX(X), RelativeY(Y));

            for (int i = 1; i < PointCount; i++)
            {
                X += xpositions[i];
                Y += ypositions[i];
                points[i] = new Point(RelativeX(X), RelativeY(Y));
            }
            // AddLines makes an open figure, so no closing segment is drawn unless the increments
            // return to the start; FillPath still fills it as if closed.
            path.AddLines(points);
            Pen pen = new Pen(BorderColor)
            {
                Width = PhyS(borderWeight)
            };

            e.Graphics.DrawPath(pen, path);               // Draw the polygon that defines the shape
            if (fill)
            {
                Brush brush = new SolidBrush(backColor);
                e.Graphics.FillPath(brush, path);        // Fill the shape with the background color
                brush.Dispose();
            }
            // Pen, brush and path are created on each paint and disposed before returning.
            pen.Dispose();
            path.Dispose();
        }
	}
}

/*
 * Draws one of seven fixed shapes inside the component's left, top, width and height box. The
 * Shape property is evaluated from its formula once per compute pass and cached in shape. Paint
 * then reads that cached field, rebuilds Path through one of the create methods, and strokes and
 * fills it with a pen and brush recreated on every paint. Points holds the vertices of the most
 * recent line or polygon.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Design;
using System.Data.SqlClient; 
using System.Xml.XPath; 
using System.IO; 
using System.Xml.Serialization;
using System.Drawing.Drawing2D; 

namespace VisTool{
 [VisClassAtt(ToolboxCategory="Control", Icon="glyph.png", ShortHelp="Circle, triangle . . . according to the Shape property")]
 public class Glyph: VisComponent{
 /// <summary>
 /// Index of the Shape entry in propertyValues; it is static, so all Glyph instances share it.
 /// </summary>
 public static int ShapeID;
 public Pen pen;
 public Brush brush;
 /// <summary>
 /// Cached shape code, which is 3 (triangle) until Shape is first evaluated, matching the
 /// attribute's default.
 /// </summary>
 private int shape = 3;
 
 public GraphicsPath Path = null;
 public Glyph(int targetCount, DataRow row, Template tpl):base(targetCount, row, tpl)
 { }
 
 [VisPropAtt(VisPropAtt.PropertyType.Int32, "3", PropertyCategory = "Special", ShowInitially = true,  Position = 0, LongHelp = "The glyph shape. 1: Line, 2: Ellipse, 3: Triangle, 4: Box, 5: Pentagon, 6: Hexagon, 7: TopDownTriangle", ShortHelp = "The glyph shape. 1: Line, 2: Ellipse, 3: Triangle, 4: Box, 5: Pentagon, 6: Hexagon, 7: TopDownTriangle")]
          public int Shape
 { get { CmpProp cpr = propertyValues[ShapeID]; if (cpr.state >= State.UpdatedByCompute) return shape;
           // Converts the evaluated formula with a fallback of 0 and stores it through the setter,
           // which marks the property updated so later reads in the same pass skip evaluation.
           // Paint draws 0, or any code outside 1 to 7, as a line.
           Shape = toPosInt32(EvalProp(ShapeID, 0), 0); return shape; }
    set{ shape = value;  SetUpdated(ref propertyValues[ShapeID]);}
 }  
 public PointF[] Points;
 
 void createLine()
 {
  Points = new PointF[2];
  // The line runs from the box's top-left corner to its bottom-right corner; the integer Points
  // convert implicitly to PointF.
  Points[0] = new Point(RelativeX(left), RelativeY(top));

  Points[1] = new Point(RelativeX(left) + PhyS(width), RelativeY(top) + PhyS(height));
   Path = new System.Drawing.Drawing2D.GraphicsPath();
  Path.AddLine(Points[0], Points[1]);
 }
 
 void createEllipse()
 {
  // The ellipse and the rectangle build Path straight from the box and leave Points holding
  // whatever the previous shape stored.
  Path = new System.Drawing.Drawing2D.GraphicsPath();
  Path.AddEllipse(new Rectangle(RelativeX(left), RelativeY(top), PhyS(width), PhyS(height)));
 }
 
 void createTriangle()
 {
  Points = new PointF[3];
  // The apex sits at the top centre and the base along the bottom edge: a box at (0,0) sized 40 by
  // 30 gives (20,0), (40,30), (0,30).
  Points[0] = new PointF(RelativeX(left) + (PhyS(width) / 2f), RelativeY(top));
  Points[1] = new PointF(RelativeX(left) + (PhyS(width)), RelativeY(top) + (PhyS(height)));
  Points[2] = new PointF(RelativeX(left), RelativeY(top) + (PhyS(height)));
   Path = new System.Drawing.Drawing2D.GraphicsPath();
  Path.AddPolygon(Points);
 }
  void createDownTriangle()
  {
   Points = new PointF[3];
   // Mirror of createTriangle, with the point at the bottom centre and the flat side along the top
   // edge.
   Points[0] = new PointF(RelativeX(left) + (PhyS(width) / 2f), RelativeY(top) + (PhyS(height)));
   Points[1] = new PointF(RelativeX(left) + (PhyS(width)), RelativeY(top));
   Points[2] = new PointF(RelativeX(left), RelativeY(top) );
   Path = new System.Drawing.Drawing2D.GraphicsPath();
   Path.AddPolygon(Points);
  }
 
 void createRectangle()
 {
  Path = new System.Drawing.Drawing2D.GraphicsPath();
  Path.AddRectangle(new Rectangle(RelativeX(left), RelativeY(top), PhyS(width), PhyS(height)));

 }
 
 void createPentagon()
 {
  Points = new PointF[5];
  // The apex is at the top centre, the shoulders at 40% of the height and the base corners at 20%
  // and 80% of the width. The height fractions use integer division, so a height of 25 puts the
  // shoulders at 10.
  Points[0] = new PointF(RelativeX(left) + (PhyS(width) /2f), RelativeY(top));
  Points[1] = new PointF(RelativeX(left) + (PhyS(width)), RelativeY(top) + PhyS(height) * 4 / 10);
  Points[2] = new PointF(RelativeX(left) + PhyS(width) * 8f / 10f, RelativeY(top) + (PhyS(height)));
  Points[3] = new PointF(RelativeX(left) + PhyS(width) * 2f/ 10f, RelativeY(top) + (PhyS(height)));
  Points[4] = new PointF(RelativeX(left) , RelativeY(top) + PhyS(height) * 4 / 10);
   Path = new System.Drawing.Drawing2D.GraphicsPath();
  Path.AddPolygon(Points);
 }

  void createHexagon()
  {
   Points = new PointF[6];
   // The flat top and bottom edges span 25% to 75% of the width, and the side points sit at
   // mid-height.
   Points[0] = new PointF(RelativeX( left) + (PhyS(width) * 25/100f), RelativeY(top));
   Points[1] = new PointF(RelativeX(left) + (PhyS(width) * 75f/100f), RelativeY(top));
   Points[2] = new PointF(RelativeX(left) + (PhyS(width)), RelativeY(top) + (PhyS(height) * 50f/100f));
   Points[3] = new PointF(RelativeX( left) + (PhyS(width) * 75f/100f), RelativeY(top) + (PhyS(height)));
   Points[4] = new PointF(RelativeX(left) + (PhyS(width) * 25f/100f), RelativeY(top) + (PhyS(height)));
   Points[5] = new PointF(RelativeX(left), RelativeY(top) + (PhyS(height) *50f/100f));

   Path = new System.Drawing.Drawing2D.GraphicsPath();
  Path.AddPolygon(Points);
   
  }
  
  public override void Paint(PaintEventArgs e)
 {
  // A hidden glyph neither draws nor rebuilds its path.
  if (!visible) return;
  base.Paint(e);
  // The previous path is disposed before it is replaced, so each paint holds only one
  // GraphicsPath.
  if (Path != null) Path.Dispose();
  // The switch reads the cached field, not the Shape property, so the shape must already have been
  // evaluated during the compute pass.
  switch(shape)
  {
   case 1: createLine(); break;
   case 2: createEllipse(); break;
   case 3: createTriangle(); break;
   case 4: createRectangle(); break;
   case 5: createPentagon(); break;
   case 6: createHexagon(); break;
   case 7: createDownTriangle(); break;
   default: createLine(); break;
  }
  e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
  // The pen and brush from the previous paint are disposed and rebuilt, so changes to colour and
  // border weight take effect.
  if (pen != null) pen.Dispose();
  if (brush != null) brush.Dispose();
  pen = new Pen(BorderColor);
  pen.Width = PhyS(borderWeight);
  brush = new SolidBrush(BackColor);
  // The outline is skipped when the weight is zero or negative. The fill is painted afterwards, so
  // it lies over the inner half of a wide border.
  if (borderWeight > 0) e.Graphics.DrawPath(pen, Path);
  e.Graphics.FillPath(brush, Path);
 }

}
}

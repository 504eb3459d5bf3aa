/*
 * Draws a polyline or a filled polygon whose vertices are given as a starting coordinate followed
 * by increments, one list for X and one for Y. The Xpositions and Ypositions getters evaluate
 * their list formulas, store the values, derive the bounding box from the running sums and set
 * PointCount. The read-only Top, Left, Width, Height, Right and Bottom overrides read those
 * getters only to force that computation. The static Set...Formula methods rewrite the starting
 * value of a list formula to a new position, and Paint walks the cached arrays to build the path.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel; 
using System.Drawing.Design;
using System.Data.SqlClient; 
using System.Xml.XPath; 
using System.Xml.Serialization;
using System.Drawing.Drawing2D; 
namespace VisTool{
 [VisClassAtt(ToolboxCategory="Control", ShortHelp="A polygon with a starting point and a list of increments", Icon="polygon.png")]
 public class Polygon: VisComponent{
 /// <summary>
 /// Indices into propertyValues and tpl.valPropArray for the three properties specific to this
 /// class.
 /// </summary>
 public static int XpositionsID, YpositionsID, FillID;
 /// <summary>
 /// Number of vertices Paint draws: the shorter of the two lists, set only once both lists have
 /// been evaluated.
 /// </summary>
 private int PointCount = 0;
 
 /// <summary>
 /// Element 0 of each array is an absolute coordinate, and each later element is an increment from
 /// the previous vertex.
 /// </summary>
 public int[] xpositions = new int[0], ypositions = new int[0];
 public Polygon(int targetCount, DataRow row, Template tpl):base(targetCount, row, tpl)
 {
 }

[VisPropAtt(VisPropAtt.PropertyType.Int32, null, ShowInitially = true, Position = 3, 
  ShortHelp="The starting X position and a list of X increments, e.g. a V starting at (40, 30): 40, 10, 10")]
public  int[] Xpositions
 { get {
   CmpProp cpr = propertyValues[XpositionsID];
   CmpProp ypr = propertyValues[YpositionsID];
   // Once the property has been computed in this pass, the cached array is returned without
   // evaluating the formula again.
   if (cpr.state >= State.UpdatedByCompute) return xpositions;
   TplProperty tprx = tpl.valPropArray[XpositionsID];
   object[] elements = toArray(EvalListProp(tprx, cpr));
   // While the engine is exiting, a one-element placeholder is returned and no state is changed.
   if (VisEngine.ExitNow != null) return new int[1];
   // Fewer than two entries cannot form a segment, so the error is logged and the V example from
   // the help text is used instead. Otherwise the array is reallocated only when the length
   // changes, so a list of the same length reuses the existing array.
   if (elements.Length < 2)
   { ErrorLog.Log(ErrorMode.Error, Priority.Normal, VisEngine.curTemplate, "Xpositions", "There must be at least two Xpositions", null, Index()); xpositions = new int[] {30, 10, 10}; elements = new object[]{30, 10, 10}; }
   else
    if (elements.Length != xpositions.Length) xpositions = new int[elements.Length];
    // This block runs after either branch above. It sets PointCount only if Ypositions has already
    // been computed, so whichever getter runs second sets the vertex count. A length mismatch is
    // logged, and the extra entries are ignored.
    if (ypr.state >= State.UpdatedByCompute)
    {
     PointCount = Math.Min( xpositions.Length, ypositions.Length);
     if (xpositions.Length != ypositions.Length) ErrorLog.Log(ErrorMode.Error, Priority.Normal, VisEngine.curTemplate, "Xpositions", "There are " + ypositions.Length + " Ypositions and " + xpositions.Length + " Xpositions. Must be the same.", null, Index());
    }
   // Entries that cannot be converted fall back to 30 for the start and 10 for an increment. The
   // running sum is each vertex's X, and its minimum and maximum give the horizontal extent: 40,
   // 10, 10 gives vertices at 40, 50 and 60, so left is 40, right is 60 and width is 20.
   int sum = xpositions[0] = toInt32(elements[0], 30);
   int j;
   right = left = sum;
   for( j = 1; j < xpositions.Length; j++)
    { xpositions[j] = toInt32(elements[j], 10);
     sum += xpositions[j];
     if (left > sum) left = sum;
     if (right < sum) right = sum;
    }
    // The extent goes through the base-class setters, because the overrides in this class are
    // read-only.
    Left = left;
    Width = right - left;
    Right = right;
    // Keeps PointCount within this array's length when the list has shrunk since PointCount was
    // last set.
    if (PointCount > xpositions.Length) PointCount = xpositions.Length;
  return xpositions;
 }}
 [VisPropAtt(VisPropAtt.PropertyType.Int32, null, ShowInitially = true, Position = 2, 
  ShortHelp="The starting Y position and a list of Y increments, e.g. a V starting at (40, 30): 30, 15, -15")]
public  int[] Ypositions
 { get {
   CmpProp cpr = propertyValues[XpositionsID];
   CmpProp ypr = propertyValues[YpositionsID];
   // Mirrors Xpositions for the vertical axis, with fallbacks of 30 for the start and 15 for an
   // increment.
   if (ypr.state >= State.UpdatedByCompute) return ypositions;
   TplProperty tpry = tpl.valPropArray[YpositionsID];
   object[] elements = toArray(EvalListProp(tpry, ypr));
   if (VisEngine.ExitNow != null) return new int[1];
   if (elements.Length < 2)
   { ErrorLog.Log(ErrorMode.Error, Priority.Normal, VisEngine.curTemplate, "Ypositions", "There must be at least two Ypositions", null, Index()); ypositions = new int[] {30, 15, -15}; elements = new object[]{30, 15, -15}; }
   else
    if (elements.Length != ypositions.Length) ypositions = new int[elements.Length];
    if (cpr.state >= State.UpdatedByCompute)
    {
     PointCount = Math.Min(xpositions.Length, ypositions.Length);
     if (xpositions.Length != ypositions.Length) ErrorLog.Log(ErrorMode.Error, Priority.Normal, VisEngine.curTemplate, "Xpositions", "There are " + ypositions.Length + " Ypositions and " + xpositions.Length + " Xpositions. Must be the same.", null, Index());
    }
   int sum = ypositions[0] = toInt32(elements[0], 30);
   int j;
   // With the default 30, 15, -15 the vertices lie at 30, 45 and 30, so top is 30, bottom is 45
   // and height is 15.
   bottom = top = sum;
    for( j = 1; j < ypositions.Length; j++)
    { ypositions[j] = toInt32(elements[j], 15); 
     sum += ypositions[j]; 
     if (top > sum) top = sum;
     if (bottom < sum) bottom = sum;
    }
   Top = top;
   Height = bottom - top;
   Bottom = bottom;
   if (PointCount > ypositions.Length) PointCount = ypositions.Length;
  return ypositions;
 }}

[VisPropAtt(VisPropAtt.PropertyType.Int32, null, ShowInitially = true, Position = 4, 
  ShortHelp="When true, I fill the polygon with BackColor.")]
public virtual bool Fill
 {
  get { CmpProp cpr = propertyValues[FillID]; if (cpr.state >= State.UpdatedByCompute) return fill;
  // The value is evaluated with false as its default and cached through the setter, which marks
  // the property updated for this pass.
  Fill = toBool(EvalProp(FillID, false), false);
  return fill;
 }   set{fill = value;  SetUpdated(ref propertyValues[FillID]);}
 }  
 public bool fill = false;
[VisPropAtt(VisPropAtt.PropertyType.Int32, " ' The top of the entire polygon (Internal formula)", PropertyCategory = "Common", ReadOnly = true,  
  ShortHelp="The top of the entire polygon.",
  Position = 5, ShowInitially=false)]
 public override int Top
 {
  // Ypositions is read only for its side effect of recomputing top, height and bottom. The other
  // five overrides work the same way, and the horizontal ones go through Xpositions.
  get { int[] y = Ypositions; return top; }  
 }
[VisPropAtt(VisPropAtt.PropertyType.Int32, " ' The height of the entire polygon (Internal formula)", PropertyCategory = "Common", ReadOnly = true,  
  ShortHelp="The height of the entire polygon.",
  Position = 6, ShowInitially=false)]
 public override int Height
 {
  get { int[] y = Ypositions; return height; }  
 }
 
[VisPropAtt(VisPropAtt.PropertyType.Int32, " ' The bottom of the entire polygon (Internal formula)", PropertyCategory = "Common", ReadOnly = true,  
  ShortHelp="The bottom of the entire polygon.",
  Position = 7, ShowInitially=false)]
 public override int Bottom
 {
  get { int[] y = Ypositions; return bottom; }  
 }
 
[VisPropAtt(VisPropAtt.PropertyType.Int32, " ' The left of the entire polygon (Internal formula)", PropertyCategory = "Common", ReadOnly = true,  
  ShortHelp="The left of the entire polygon.",
  Position = 8, ShowInitially=false)]
 public override int Left
 {
  get { int[] x = Xpositions; return left; }  
 }
 
[VisPropAtt(VisPropAtt.PropertyType.Int32, " ' The width of the entire polygon (Internal formula)", PropertyCategory = "Common", ReadOnly = true,  
  ShortHelp="The width of the entire polygon.",
  Position = 9, ShowInitially=false)]
 public override int Width
 {
  get { int[] x = Xpositions; return width; }  
 }
 
[VisPropAtt(VisPropAtt.PropertyType.Int32, " ' The right of the entire polygon (Internal formula)", PropertyCategory = "Common", ReadOnly = true,  
  ShortHelp="The right of the entire polygon.",
  Position = 10, ShowInitially=false)]
 public override int Right
 {
  get { int[] x = Xpositions; return right; }  
 }
 
 public static bool SetTopFormula(ComponentInfo componentInfo, Template tpl, Template oldTpl, int pos, int oldPos)
 { TplProperty tr = tpl.valPropArray[YpositionsID];
  // When there is no formula, a new list is written that starts at the new position and uses the
  // default increments.
  if (tr.Formula == null) { tr.Formula = pos.ToString() + ", 15, -15"; return true; }
  // Only a list expression has a starting element that can be rewritten, so any other formula is
  // refused by returning false.
  if (!(tr.expr is ExpressionList)) return false;
   Token t = tr.startChain;
   // Walks to the token just before the first comma, which is the last token of the starting
   // element.
   for(; t.next.val != "," ; t = t.next){}
   Token tk = t.next;
    // The chain is cut after the starting element with a new comma token, while tk keeps the
    // original comma and the increments after it. The starting value from AdjustConstant is then
    // joined to the unchanged increment text and stored as the new formula.
    t.next = new Token(0);t.next.kind = Parser.TkKind.Comma;
    string s = AdjustConstant(tr, pos, oldPos) + Parser.GetFormulaFromTokens(tk);
    VisEngine.CreateOrSetTemplateProperty(tr.tpl, tr.Name, s);
   return true;
 }

 /// <summary>
 /// Height is derived from the Y increments, so only a request for the current value is accepted.
 /// </summary>
 public static bool SetHeightFormula(ComponentInfo componentInfo, Template tpl, Template oldTpl, int pos, int oldPos)
 { return (pos == oldPos); }
 
 public static bool SetLeftFormula(ComponentInfo componentInfo, Template tpl, Template oldTpl, int pos, int oldPos)
{ TplProperty tr = tpl.valPropArray[XpositionsID];
  // Same rewrite as SetTopFormula, applied to Xpositions with the default increments 10, 10.
  if (tr.Formula == null) { tr.Formula = pos.ToString() +", 10, 10"; return true; }
  if (!(tr.expr is ExpressionList)) return false;
  Token t = tr.startChain;
  for(; t.next.val != "," ; t = t.next){}
  Token tk = t.next;
  t.next = new Token(0);t.next.kind = Parser.TkKind.Comma;
  string s = AdjustConstant(tr, pos, oldPos) + Parser.GetFormulaFromTokens(tk);
  VisEngine.CreateOrSetTemplateProperty(tr.tpl, tr.Name, s);
  return true;
 }

 /// <summary>
 /// Width is derived from the X increments, so any change is rejected.
 /// </summary>
 public static bool SetWidthFormula(ComponentInfo componentInfo, Template tpl, Template oldTpl, int pos, int oldPos)
 { return (pos == oldPos); }
 
 public override void Paint(PaintEventArgs e)
 {
  if (!visible) return;
  // The path, pen and brush are created and disposed within each call.
  GraphicsPath bp = new System.Drawing.Drawing2D.GraphicsPath();
  e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
  Point[] pts = new Point[PointCount]; 
  // Vertices are built from the start value plus the increments, in the same way as the getters,
  // for PointCount vertices.
  int x = xpositions[0], y =  ypositions[0];
  pts[0] = new Point(RelativeX(x), RelativeY(y));
   for(int j = 1; j < PointCount; j++)
    {
     x += xpositions[j];  y += ypositions[j];
     pts[j] = new Point(RelativeX(x), RelativeY(y));
    }
  // AddLines leaves the figure open, so the outline is a polyline; FillPath fills it as though the
  // last vertex joined the first.
  bp.AddLines(pts);
  Pen bpen = new Pen(BorderColor);  
  bpen.Width = PhyS(borderWeight);
  e.Graphics.DrawPath(bpen, bp);
  // The fill uses the backColor field and is painted over the outline.
  if (fill)
   {Brush bb = new SolidBrush(backColor); 
    e.Graphics.FillPath(bb, bp); bb.Dispose();}
  bp.Dispose(); bpen.Dispose();
 }
 
 }
 
}

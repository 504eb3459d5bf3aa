/*
 * Draws a graph point as a circle, with a line to the next visible point in the same bundle. The
 * bundle is found through Root. Each expression property is evaluated lazily: its getter first
 * forces Root, then evaluates the template formula, and caches the result through the setter. The
 * read-only bounds (Top, Bottom, Left, Right) also cover the line to the next visible point.
 * GetVPos and GetPoint bisect the bundle's Instances list by HPos. Paint reads the cached fields
 * directly, so the property getters must have run before painting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace VisTool{
  // User code starts

  [VisClassAtt(ToolboxCategory = "Control",
               Icon = "graphpoint.png",
               ShortHelp = "One or more bundles of points (circles) connected with lines. Invisible points are ignored.")]
  public class GraphPoint : VisComponent{
    /// <summary>
    /// Each static ...ID is an index used both into propertyValues and into tpl.valPropArray for
    /// the matching property.
    /// </summary>
    public static int   RootID;
    /// <summary>
    /// Holds the bundle and this component's index in it, cached by the Root getter and read
    /// directly by nextVisible.
    /// </summary>
    private BundleRef root;
    public static int   VPosID;
    private int         vPos;
    public static int   HPosID;
    private int         hPos;
    public static int   LineColorID;
    public Color        lineColor;
    public static int   LineWeightID;
    private int         lineWeight;
    public static int   PointColorID;
    public Color        pointColor;
    public static int   PointSizeID;
    /// <summary>
    /// The initial value 5 matches the fallback used in the PointSize getter.
    /// </summary>
    private int         pointSize = 5;
    /// <summary>
    /// Root may only be empty or a Find expression; any other expression logs a user error, and
    /// construction still completes.
    /// </summary>
    public GraphPoint(int targetCount, DataRow row, Template tpl): base(targetCount, row, tpl){
      TplProperty prop = tpl.valPropArray[RootID];
      if(prop.expr!=null   &&   !(prop.expr is FindExpr))
        ErrorLog.Log(ErrorItem.Mode.UserError,
                     ErrorItem.Priority.Medium,
                     VisEngine.curTemplate,
                     prop,
                     "Root must be empty or a Find formula", // do not localize
                     prop.startChain,
                     Index());
    }
    /// <summary>
    /// Scans forward from this point's own index in the bundle and skips invisible members. Returns
    /// null when root is still null or no later member is visible. It reads the root field, not the
    /// Root getter, so it does not trigger evaluation.
    /// </summary>
    private GraphPoint nextVisible(){
      if(root==null)return null;
      int k = root.index;
      while(++k < root.bundle.Instances.Count){
        GraphPoint nextP = (GraphPoint) root.bundle.Instances[k].cmp;
        if(nextP.Visible)return nextP;
      }
      return null;
    }
    [VisPropAtt(ShowInitially = false,
                PropType = VisPropAtt.PropertyType.Method,
                ShortHelp = "(x) The vertical position corresponding to pixel position x on the Canvas.",
                LongHelp  = "(x) The vertical position corresponding to pixel position x on the Canvas.\r\n" +
                            "Assumes that HPos increases in the bundle. Uses linear interpolation.")]
    public double GetVPos(double x){
      // Reading Root evaluates the bundle before the Instances list below is used. When ExitNow is
      // set or there is no root, 0 is returned without searching.
      object test = Root;  // Causes initialization stuff to run
      if(VisEngine.ExitNow != null || root==null)return 0;
      int last = root.bundle.Instances.Count - 1; // The index of the last member
      return getVP(root.bundle.Instances, 0, last, x);
    }
    /// <summary>
    /// Trims invisible members from both ends, then bisects until the two endpoints are adjacent
    /// and interpolates between them. Example: first HPos 10 with VPos 100, last HPos 20 with VPos
    /// 200, and x=15 gives 100 + 5*100/10 = 150. For x outside the range, the search narrows to the
    /// end pair and the same formula extrapolates, so x=25 gives 250.
    /// </summary>
    private double getVP(List<CmpProp> list, int first, int last, double x){
      // This should only be called with a positive number for list.Count
      GraphPoint firstP = (GraphPoint) list[first].cmp;
      while (!firstP.Visible  &&  first<last) firstP = (GraphPoint) list[++first].cmp;
      GraphPoint lastP = (GraphPoint) list[last].cmp;
      while (!lastP.Visible  &&  first<last) lastP = (GraphPoint) list[--last].cmp;
      // While first+1 < last, mid lies strictly between them, so each recursive range is smaller
      // and the recursion ends.
      int mid = (first+last)/2;
      // A single visible point, or equal HPos at both ends, returns the first VPos instead of
      // dividing by a zero HPos difference.
      if(first==last || firstP.HPos == lastP.HPos)return firstP.VPos;
      if(! (first+1 < last))// Interpolate
        return firstP.VPos + (x-firstP.HPos) * (lastP.VPos-firstP.VPos) / (lastP.HPos-firstP.HPos);
      // The mid member's HPos is compared whether or not it is visible; the next call trims
      // invisible endpoints again.
      if(x < (list[mid].cmp as GraphPoint).HPos)return getVP(list, first, mid, x);
      return getVP(list, mid, last, x);
    }
    [VisPropAtt(ShowInitially = false,
                PropType = VisPropAtt.PropertyType.Method,
                ShortHelp = "(x) The GraphPoint component corresponding to pixel position x on the Canvas.",
                LongHelp  = "(x) The last GraphPoint with HPos <= position x on the Canvas.\r\n" +
                            "Assumes that HPos increases in the bundle.")]
    public VisComponent GetPoint(double x){
      object test = Root;  // Causes initialization stuff to run
      if(VisEngine.ExitNow != null || root==null)return null;
      int last = root.bundle.Instances.Count - 1; // The index of the last member
      return getPoint(root.bundle.Instances, 0, last, x);
    }
    /// <summary>
    /// Returns the last visible point whose HPos is &lt;= x, searching by bisection. When x is
    /// below every HPos, the range narrows to the start and the first visible point is returned.
    /// </summary>
    private VisComponent getPoint(List<CmpProp> list, int first, int last, double x){
      // This should only be called with a positive number for list.Count
      if(list.Count == 0)return null;
      GraphPoint firstP = (GraphPoint) list[first].cmp;
      while (!firstP.Visible  &&  first<last) firstP = (GraphPoint) list[++first].cmp;
      GraphPoint lastP = (GraphPoint) list[last].cmp;
      while (!lastP.Visible  &&  first<last) lastP = (GraphPoint) list[--last].cmp;
      // Example: first=3 and last=4 give mid=4, so the branches become (3,3) and (4,4), and both
      // stop at the check below.
      int mid = (first+last+1)/2; // +1 so we won't have int1 = (first+last)/2;  int2 = (first+last+1)/2 with int1 == int2, leading to infinite recursion.
      // When the range has collapsed or the endpoints share an HPos, the later endpoint is the
      // answer.
      if(first >= last || firstP.HPos == lastP.HPos)return lastP;
      if(x < (list[mid].cmp as GraphPoint).HPos)return getPoint(list, first, mid-1, x); // If getPoint(list, first, mid, x) is called here, infinite recursion results.
      return getPoint(list, mid, last, x);
    }
    [VisPropAtt(ReadOnly = false,
                ShowInitially = true, Position=1,
                ShortHelp = "Empty for a single graph. For several bundles, the root component this point belongs to: Find lblA Where lblA.key = Me key . . . Order By . . .",
                PropertyCategory = "Special",
                PropType = VisPropAtt.PropertyType.Expression)]
    public BundleRef Root{
      // Once the state is Inited, the cached root is returned. If the Root formula is empty, the
      // Rows property value is used as the bundle; otherwise the Find formula is evaluated. Either
      // result is stored through the setter.
      get{
        CmpProp cmpProp = propertyValues[RootID];
        if(cmpProp.state >= CmpProp.State.Inited) return root;
        TplProperty prop = tpl.valPropArray[RootID];
        if(prop.expr == null){
          Root = propertyValues[RowsID].Value as BundleRef;
        }else{
          Root = EvalProp(RootID) as BundleRef;
        }
        return root;
      }
      set{
        root = value;
        SetUpdated(ref propertyValues[RootID]);
      }
    }
    [VisPropAtt(ReadOnly = false,
                ShowInitially = true, Position=9,
                ShortHelp = "The vertical position of the point.",
                PropertyCategory = "Special",
                PropType = VisPropAtt.PropertyType.Expression)]
    public virtual int  VPos{
      // Returns the cached value once Inited. Otherwise it forces Root first, returns the default
      // 20 uncached while ExitNow is set, and else evaluates the formula with 20 as the fallback
      // and stores it through the setter. The other expression properties below follow the same
      // pattern with their own defaults.
      get{
        CmpProp cmpProp = propertyValues[VPosID];
        if(cmpProp.state >= CmpProp.State.Inited) return vPos;
        object test = Root;  // Causes initialization stuff to run
        if(VisEngine.ExitNow != null)return 20;
        VPos = toInt32(EvalProp(VPosID, 20), 20);
        return vPos;
      }
      set{
        vPos = value;
        SetUpdated(ref propertyValues[VPosID]);
      }
    }
    [VisPropAtt(ReadOnly = false,
                ShowInitially = true, Position=10,
                ShortHelp = "The horizontal position of the point.",
                PropertyCategory = "Special",
                PropType = VisPropAtt.PropertyType.Expression)]
    public virtual int  HPos{
      get{
        CmpProp cmpProp = propertyValues[HPosID];
        if(cmpProp.state >= CmpProp.State.Inited) return hPos;
        object test = Root;  // Causes initialization stuff to run
        if(VisEngine.ExitNow != null)return 30;
        // Default horizontal position is 30, used both on exit and as the conversion fallback.
        HPos = toInt32(EvalProp(HPosID, 30), 30);
        return hPos;
      }
      set{
        hPos = value;
        SetUpdated(ref propertyValues[HPosID]);
      }
    }
    [VisPropAtt(ReadOnly = false,
                ShowInitially = true, Position=11,
                ShortHelp = "The color of my line to the next point in the bundle.",
                PropertyCategory = "Special",
                PropType = VisPropAtt.PropertyType.Expression)]
    public virtual Color   LineColor{
      get{
        CmpProp cmpProp = propertyValues[LineColorID];
        if(cmpProp.state >= CmpProp.State.Inited) return lineColor;
        object test = Root;  // Causes initialization stuff to run
        if(VisEngine.ExitNow != null)return Color.Black;
        // Falls back to black when the formula gives no usable color.
        LineColor = toColor(EvalProp(LineColorID, Color.Black), Color.Black);
        return lineColor;
      }
      set{
        lineColor = value;
        SetUpdated(ref propertyValues[LineColorID]);
      }
    }
    [VisPropAtt(ReadOnly = false,
                ShowInitially = true, Position=12,
                ShortHelp = "Pixels across my line.",
                PropertyCategory = "Special")]
    public virtual int LineWeight{
      get{
        CmpProp cmpProp = propertyValues[LineWeightID];
        if(cmpProp.state >= CmpProp.State.Inited) return lineWeight;
        object test = Root;  // Causes initialization stuff to run
        if(VisEngine.ExitNow != null)return 1;
        // toPosInt32 with fallback 1 keeps the line weight in positive-integer form.
        LineWeight = toPosInt32(EvalProp(LineWeightID, 1), 1);
        return lineWeight;
      }
      set{
        lineWeight = value;
        SetUpdated(ref propertyValues[LineWeightID]);
      }
    }
    [VisPropAtt(ReadOnly = false,
                ShowInitially = true,
                ShortHelp = "The color of the point (circle).", Position=13,
                PropertyCategory = "Special",
                PropType = VisPropAtt.PropertyType.Expression)]
    public virtual Color   PointColor{
      get{
        CmpProp cmpProp = propertyValues[PointColorID];
        if(cmpProp.state >= CmpProp.State.Inited) return pointColor;
        object test = Root;  // Causes initialization stuff to run
        if(VisEngine.ExitNow != null)return Color.Black;
        PointColor = toColor(EvalProp(PointColorID, Color.Black), Color.Black);
        return pointColor;
      }
      set{
        pointColor = value;
        SetUpdated(ref propertyValues[PointColorID]);
      }
    }
    [VisPropAtt(ReadOnly = false,
                ShowInitially = true,
                ShortHelp = "Pixels across the point.", Position=14,
                PropertyCategory = "Special")]
    public virtual int PointSize{
      get{
        CmpProp cmpProp = propertyValues[PointSizeID];
        if(cmpProp.state >= CmpProp.State.Inited) return pointSize;
        object test = Root;  // Causes initialization stuff to run
        if(VisEngine.ExitNow != null)return 5;
        // Point size falls back to 5, the same as the field's initial value.
        PointSize = toPosInt32(EvalProp(PointSizeID, 5), 5);
        return pointSize;
      }
      set{
        pointSize = value;
        SetUpdated(ref propertyValues[PointSizeID]);
      }
    }
    [VisPropAtt(ReadOnly = true, Position=5,
                ValFormula = " ' Top of the point including the line to the next point (Internal formula)",
                ShortHelp = "Top of the point including the line to the next point.",
                PropertyCategory = "Common",
                ShowInitially = false)]
    public override int Top {
      get{
        // The box spans from this circle to a third of the next point's size past its center.
        // Example: VPos 100 and PointSize 5 give 98; a next point at VPos 60 with PointSize 6
        // gives 62, so Top becomes 62.
        top = VPos-PointSize/2;
        GraphPoint nextP = nextVisible();
        if(nextP != null){
          top = Math.Min(nextP.VPos + nextP.PointSize/3, top);
        }
        base.Top = top;
        return top;
      }
    }
    [VisPropAtt(ReadOnly = true, Position=6,
                ValFormula = " ' Height of the point including the line to the next point. (Internal formula)",
                ShortHelp = "Height of the point including the line to the next point.",
                PropertyCategory = "Common",
                ShowInitially = false)]
    public override int  Height {
      get{
        // Both Bottom and Top are recomputed here, each calling nextVisible again.
        base.Height = Bottom - Top;
        return height;
      }
    }
    [VisPropAtt(ReadOnly = true, Position=7,
                ValFormula = " ' Bottom of the point including the line to the next point. (Internal formula)",
                ShortHelp = "Bottom of the point including the line to the next point.",
                PropertyCategory = "Common",
                ShowInitially = false)]
    public override int Bottom{
      get{
        // The pointSize field is read after PointSize/2 has already run the getter, so the field
        // is evaluated by then. Example: VPos 100 and size 5 give 100-2+5 = 103.
        bottom = VPos-PointSize/2+pointSize;
        GraphPoint nextP = nextVisible();
        if(nextP != null){
          bottom = Math.Max(nextP.VPos - nextP.PointSize/3, bottom);
        }
        base.Bottom = bottom;
        return bottom;
      }
    }
    [VisPropAtt(ReadOnly = true, Position=8,
                ValFormula = " ' Left of the point including the line to the next point. (Internal formula)",
                ShortHelp = "Left of the point including the line to the next point.",
                PropertyCategory = "Common",
                ShowInitially = false)]
    public override int Left {
      get{
        // Same rule as Top, applied horizontally to HPos.
        left = HPos-PointSize/2;
        GraphPoint nextP = nextVisible();
        if(nextP != null){
          left = Math.Min(nextP.HPos + nextP.PointSize/3, left);
        }
        base.Left = left;
        return left;
      }
    }
    [VisPropAtt(ReadOnly = true, Position=9,
                ValFormula = " ' Width of the point including the line to the next point. (Internal formula)",
                ShortHelp = "Width of the point including the line to the next point.",
                PropertyCategory = "Common",
                ShowInitially = false)]
    public override int  Width {
      get{
        // Derived from Right and Left, so a width is never stored independently.
        base.Width = Right - Left;
        return width;
      }
    }
    [VisPropAtt(ReadOnly = true, Position=10,
                ValFormula = " ' Right of the point including the line to the next point. (Internal formula)",
                ShortHelp = "Right of the point including the line to the next point.",
                PropertyCategory = "Common",
                ShowInitially = false)]
    public override int Right{
      get{
        // Example: HPos 30 and size 5 give 28 for Left and 33 for Right before the next point is
        // considered.
        right = HPos-PointSize/2+pointSize;
        GraphPoint nextP = nextVisible();
        if(nextP != null){
          right = Math.Max(nextP.HPos - nextP.PointSize/3, right);
        }
        base.Right = right;
        return right;
      }
    }
    public static void SetTopFormula(ComponentInfo componentInfo,
                                     Template tpl, Template oldTpl, int dropTop, int old){
      // Moving the component's top is redirected into the VPos formula.
      ChangePositionFormula(tpl.valPropArray[VPosID], oldTpl.valPropArray[VPosID],  dropTop, old);
    }
    public static void SetHeightFormula(ComponentInfo componentInfo,
                                        Template tpl, Template oldTpl, int dropHeight, int old){
      // do nothing
    }
    public static void SetLeftFormula(ComponentInfo componentInfo,
                                      Template tpl, Template oldTpl, int dropLeft, int old){
      // Moving the component's left is redirected into the HPos formula.
      ChangePositionFormula(tpl.valPropArray[HPosID], oldTpl.valPropArray[HPosID],  dropLeft, old);
    }
    public static void SetWidthFormula(ComponentInfo componentInfo,
                                       Template tpl, Template oldTpl, int dropWidth, int old){
      // do nothing
    }
    [VisPropAtt(ReadOnly = false,
                Exposed = false,
                ShowInitially = false,
                ShortHelp = "Not supported. Use PointColor.", Position=11,
                PropertyCategory = "Common")]
    public override Color BackColor {
      // Fixed value; the point's fill comes from PointColor.
      get{
        return Color.White; // not supported
      }
    }
    [VisPropAtt(ReadOnly = false,
                Exposed = false,
                ShowInitially = false,
                ShortHelp = "Not supported. Use LineColor.", Position=12,
                PropertyCategory = "Common")]
    public override Color BorderColor{
      get{
        return Color.Black; // not supported
      }
    }
    [VisPropAtt(ReadOnly = false,
                Exposed = false,
                ShowInitially = false,
                ShortHelp = "Not supported. Use LineWeight.", Position=13,
                PropertyCategory = "Common")]
    public override int BorderWeight {
      // Returns the field without evaluating LineWeight, so it depends on the getter having run
      // already.
      get{
        return lineWeight;
      }
    }
    public override void Paint(PaintEventArgs e){
      // Uses the visible field directly, and draws nothing for a hidden point.
      if(!visible)return;
      e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      GraphicsPath path = new GraphicsPath();
      Pen pen = new Pen(lineColor);
      Brush brush = new SolidBrush(pointColor);
      GraphPoint nextP = nextVisible();
      if(nextP != null){
        pen.Width = PhyS(lineWeight);
        // Offsets are taken from the next point's cached fields.
        int   dx = nextP.hPos - hPos,  dy = nextP.vPos - vPos;
        double scale = 1.0;
        double dist = Math.Sqrt(dx*dx + dy*dy);
        // Shortens the line so it stops half of this point's size before the next center. Example:
        // dx=30 and dy=40 give dist 50; pointSize 10 then gives scale 1 - 10/50/2 = 0.9, so the
        // endpoint offset is (27,36). With dist 0, scale stays 1.
        if(dist>0)scale -= ((double) pointSize) / dist / 2;
        // Points closer together than half the size would give a negative scale, so the line
        // shrinks to zero length instead.
        if(scale <0) scale = 0;
        path.AddLine(new Point(   RelativeX(hPos),    RelativeY(vPos)),
                     new Point(nextP.RelativeX(hPos + (int)(scale*dx)), nextP.RelativeY(vPos + (int)(scale*dy))));
                                                           // RelativeX(nextP.hPos) isn't correct due to rounding
        e.Graphics.DrawPath(pen, path);
        // Clears the line so the ellipse path below does not draw it again.
        path.Reset();
      }
      // A zero point size skips the circle but still keeps the line.
      if(pointSize>0){
        pen.Color = pointColor;
        // The pen is reused for the circle outline in the point color, with width taken from
        // SystemItems.Zoom2.
        pen.Width = SystemItems.Zoom2;
        float size = PhyS(pointSize);
        path.AddEllipse(new RectangleF(RelativeX(hPos) - size/2f, RelativeY(vPos)-size/2f, size, size));
        e.Graphics.DrawPath(pen, path);
        // The same ellipse path is outlined and then filled.
        e.Graphics.FillPath(brush, path);
      }
      // The path, pen and brush are created on every paint, so they are disposed of here.
      path.Dispose(); pen.Dispose(); brush.Dispose();
    }
  }
  // User code ends
}

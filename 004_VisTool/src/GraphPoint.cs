/*
 * A toolbox component that draws one point as a circle, plus a line from it to the next visible
 * point in the same bundle. Position, size and colour come from template formulas. Each property
 * getter evaluates its formula once, caches the result, and marks it Updated. Before evaluating
 * anything, the getters read Root so that the bundle reference exists; nextVisible then walks that
 * bundle's instance list. The bounding-box getters widen the box to cover the line. If a property
 * they depend on is not yet computed, they set VisEngine.ExitNow to a CrossRef and return a
 * placeholder. GetVPos and GetPoint search the bundle by halving, assuming HPos increases along
 * it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace VisTool {

/// <summary>
/// The class-level attribute supplies the toolbox category, help text and icon for this component.
/// </summary>
[VisClassAtt (ToolboxCategory="Control", 
ShortHelp = "One or more bundles of points (circles) connected with lines. " +
  "Invisible points are ignored.",
Icon = "graphpoint.png")]
public class GraphPoint:VisComponent {

  /// <summary>
  /// Index of Root in both propertyValues and tpl.valPropArray; each of the other static ID fields
  /// plays the same role for the property whose cached value follows it.
  /// </summary>
  public static int RootID;
  /// <summary>
  /// Cached bundle reference written only by the Root setter; while it is null, nextVisible finds
  /// no next point and no line is drawn.
  /// </summary>
  BundleRef root;
  public static int VPosID;
  int vPos;
  public static int HPosID;
  int hPos;
  public static int LineColorID;
  public Color lineColor;
  public static int LineWeightID;
  int lineWeight;
  public static int PointColorID;
  public Color pointColor;
  public static int PointSizeID;
  /// <summary>
  /// Starts at 5, the same fallback the PointSize getter uses.
  /// </summary>
  int pointSize = 5;

  /// <summary>
  /// Only an empty formula or a Find formula is accepted for Root; anything else is logged as a
  /// runtime error.
  /// </summary>
  public GraphPoint (int targetCount, DataRow row, Template tpl)
     : base (targetCount, row, tpl) { 
     TplProperty rootProp = tpl.valPropArray[RootID];
     if (rootProp.expr == null || rootProp.expr is FindExpr) return;
     ErrorLog.Log
        (ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, rootProp,
         "Root must be empty or a Find formula",
         rootProp.startChain, Index());
     // Clearing the expression sends the Root getter down its empty-formula branch, so the point
     // falls back to the Rows bundle.
     rootProp.expr = null;
     }

  /// <summary>
  /// Scans forward from the position after root.index and returns the first visible instance. For
  /// example, with root.index 2 and instances 3 and 4 invisible, it returns instance 5. It gives
  /// null at the end of the list, or as soon as reading Visible has set ExitNow.
  /// </summary>
  GraphPoint nextVisible() {
    if (root == null) return null;
    int i = root.index;
    while (++i < root.bundle.Instances.Count) {
         GraphPoint pt = (GraphPoint)root.bundle.Instances[i].cmp;
         if (pt.Visible) return pt;
         if (VisEngine.ExitNow != null) return null;
         }
    return null;
    }

  #region Further properties

  #region Inherited properties

  // Inherited properties, for internal use only
  [VisPropAtt (VisPropAtt.PropertyType.Property, " ' Top of the point including" +
    " the line to the next point (Internal formula)",
    PropertyCategory = "Common", ReadOnly=true,  ShowInitially = false, Position = 5,
    ShortHelp = "Top of the point including the line to the next point."
    )]
  public override int Top {
    get {
      // If VPos is not computed yet, the dependency is recorded as a CrossRef in ExitNow and 30 is
      // returned only as a placeholder.
      if (propertyValues[VPosID].state < State.Updated) {
        VisEngine.ExitNow = 
            new VisEngine.CrossRef (this, propertyValues[VPosID], -1, null);
        return 30;
        }
      if (propertyValues[PointSizeID].state < State.Updated) {
        VisEngine.ExitNow = 
            new VisEngine.CrossRef (this, propertyValues[PointSizeID], -1, null);
        return 30;
        }
      // Integer halving: vPos 100 and pointSize 5 give 98. If the next visible point has VPos 40
      // and PointSize 6, top becomes min(40 + 2, 98) = 42, so the box reaches up to the line's
      // end.
      top = vPos - pointSize / 2;
      if (VisEngine.ExitNow != null) return 30;
      GraphPoint next = nextVisible();
      if (VisEngine.ExitNow != null) return 30;
      // next.VPos and next.PointSize may also set ExitNow, so it is checked before top is stored.
      if (next != null)
        top = Math.Min (next.VPos + next.PointSize / 3, top);
      if (VisEngine.ExitNow != null) return 30;
      // Storing into base only after every ExitNow check keeps placeholders out of the stored top.
      base.Top = top;
      return top;
      }
    }

  [VisPropAtt (VisPropAtt.PropertyType.Property, " ' Height of the point including" +
    " the line to the next point. (Internal formula)",
    PropertyCategory = "Common", ReadOnly=true,  ShowInitially = false, Position = 6,
    ShortHelp = "Height of the point including the line to the next point."
    )]
  public override int Height {
    get {
      // Bottom is read before Top, and either may set ExitNow and return a placeholder; the
      // difference is stored without a further check.
      base.Height = Bottom - Top;
      return height;
      }
    }

  [VisPropAtt (VisPropAtt.PropertyType.Property,
  " ' Bottom of the point including the line to the next point. " +
    "(Internal formula)",
    PropertyCategory = "Common", ReadOnly = true, ShowInitially = false, Position = 7,
    ShortHelp = "Bottom of the point including the line to the next point."
    )]
  public override int Bottom {
    get {
      if (propertyValues[VPosID].state < State.Updated) {
        VisEngine.ExitNow = 
            new VisEngine.CrossRef (this, propertyValues[VPosID], -1, null);
        return 50;
        }
      if (propertyValues[PointSizeID].state < State.Updated) {
        VisEngine.ExitNow = 
            new VisEngine.CrossRef (this, propertyValues[PointSizeID], -1, null);
        return 50;
        }
      // Written as start plus size so the box spans exactly pointSize pixels even for odd sizes:
      // vPos 100 and size 5 give 98 + 5 = 103. A next point at VPos 160 with size 6 raises this to
      // max(158, 103) = 158.
      bottom = vPos - pointSize / 2 + pointSize;
      if (VisEngine.ExitNow != null) return 50;
      GraphPoint next = nextVisible();
      if (VisEngine.ExitNow != null) return 50;
      if (next != null)
        bottom = Math.Max (next.VPos - next.PointSize / 3, bottom);
      if (VisEngine.ExitNow != null) return 50;
      base.Bottom = bottom;
      return bottom;
      }
    }

  [VisPropAtt (VisPropAtt.PropertyType.Property,
  " ' Left of the point including the line to the next point. (Internal formula)",
    PropertyCategory = "Common", ReadOnly = true, ShowInitially = false, Position = 8,
    ShortHelp = "Left of the point including the line to the next point."
    )]
  public override int Left {
    get {
      // Mirrors Top on the horizontal axis, using HPos and the placeholder 10.
      if (propertyValues[HPosID].state < State.Updated) {
        VisEngine.ExitNow = 
            new VisEngine.CrossRef (this, propertyValues[HPosID], -1, null);
        return 10;
        }
      if (propertyValues[PointSizeID].state < State.Updated) {
        VisEngine.ExitNow = 
            new VisEngine.CrossRef (this, propertyValues[PointSizeID], -1, null);
        return 10;
        }
      left = hPos - pointSize / 2;
      if (VisEngine.ExitNow != null) return 10;
      GraphPoint next = nextVisible();
      if (VisEngine.ExitNow != null) return 10;
      if (next != null)
        left = Math.Min (next.HPos + next.PointSize / 3, left);
      if (VisEngine.ExitNow != null) return 10;
      base.Left = left;
      return left;
      }
    }

  [VisPropAtt (VisPropAtt.PropertyType.Property,
  " ' Width of the point including the line to the next point. (Internal formula)",
    PropertyCategory = "Common", ReadOnly = true,  ShowInitially = false, Position = 9,
    ShortHelp = "Width of the point including the line to the next point."
    )]
  public override int Width {
    get {
      // Same derivation as Height: Right minus Left, with either one possibly a placeholder.
      base.Width = Right - Left;
      return width;
      }
    }

  [VisPropAtt (VisPropAtt.PropertyType.Property,
   " ' Right of the point including the line to the next point. (Internal formula)",
    PropertyCategory = "Common", ReadOnly = true,  ShowInitially = false, Position = 10,
    ShortHelp = "Right of the point including the line to the next point."
    )]
  public override int Right {
    get {
      if (propertyValues[HPosID].state < State.Updated) {
        VisEngine.ExitNow = 
            new VisEngine.CrossRef (this, propertyValues[HPosID], -1, null);
        return 60;
        }
      if (propertyValues[PointSizeID].state < State.Updated) {
        VisEngine.ExitNow = 
            new VisEngine.CrossRef (this, propertyValues[PointSizeID], -1, null);
        return 60;
        }
      // Mirrors Bottom horizontally: hPos 50 and size 5 give 48 + 5 = 53 before the next point is
      // considered.
      right = hPos - pointSize / 2 + pointSize;
      if (VisEngine.ExitNow != null) return 60;
      GraphPoint next = nextVisible();
      if (VisEngine.ExitNow != null) return 60;
      if (next != null)
        right = Math.Max (next.HPos - next.PointSize / 3, right);
      if (VisEngine.ExitNow != null) return 60;
      base.Right = right;
      return right;
      }
    }

  /// <summary>
  /// Top is derived and read-only, so a drop moves the point by passing the VPos template
  /// properties of the new and old templates to ChangePositionFormula.
  /// </summary>
  public static void SetTopFormula (ComponentInfo componentInfo, 
    Template tpl, Template oldTpl, int dropTop, int old) {
    ChangePositionFormula (tpl.valPropArray[VPosID], 
       oldTpl.valPropArray[VPosID], dropTop, old);
    }

  /// <summary>
  /// Height is derived from the point and its neighbour, so there is no formula to change.
  /// </summary>
  public static void SetHeightFormula (ComponentInfo componentInfo, 
    Template tpl, Template oldTpl, int dropHeight, int old) {
    // No-op
    }

  /// <summary>
  /// Like SetTopFormula, but acting on HPos.
  /// </summary>
  public static void SetLeftFormula (ComponentInfo componentInfo, 
    Template tpl, Template oldTpl, int dropLeft, int old) {
    ChangePositionFormula (tpl.valPropArray[HPosID], 
       oldTpl.valPropArray[HPosID], dropLeft, old);
    }

  public static void SetWidthFormula (ComponentInfo componentInfo, 
    Template tpl, Template oldTpl, int dropWidth, int old) {
    // No-op
    }

  /// <summary>
  /// Hidden from the property list and fixed to white; Paint fills with pointColor instead.
  /// </summary>
  [VisPropAtt (VisPropAtt.PropertyType.Property, null, Exposed = false,
    PropertyCategory = "Common", ReadOnly = false, ShowInitially = false, Position = 11,
    ShortHelp = "Not supported. Use PointColor.")]
  public override Color BackColor { 
       get { return Color.White; } 
       }

  [VisPropAtt (VisPropAtt.PropertyType.Property, null, Exposed = false,
    PropertyCategory = "Common", ReadOnly = false, ShowInitially = false, Position = 12,
    ShortHelp = "Not supported. Use LineColor.")]
  public override Color BorderColor { 
       get { return Color.Black; } 
       }

  [VisPropAtt (VisPropAtt.PropertyType.Property, null, Exposed = false,
    PropertyCategory = "Common",ReadOnly = false, ShowInitially = false, Position = 13,
    ShortHelp = "Not supported. Use LineWeight.")]
  public override int BorderWeight { 
       // Reports the line weight, since the point has no separate border.
       get { return lineWeight;} 
       }

  #endregion

  // Common methods
  public override void Paint (PaintEventArgs e) {
    // Paint reads the cached fields directly, so it relies on the property getters having already
    // been evaluated.
    if (!visible) return;
    e.Graphics.SmoothingMode = 
         System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
    GraphicsPath gp = new GraphicsPath();
    Pen pnLine = new Pen (lineColor);
    Brush br = new SolidBrush (pointColor);
    // The line uses the next visible point, so invisible points in between are skipped.
    GraphPoint next = nextVisible();
    if (next != null) {
      pnLine.Width = PhyS (lineWeight);
      int nHPos = next.hPos - hPos;
      int nVPos = next.vPos - vPos;
      double inc = 1;
      double dist = Math.Sqrt (nHPos*nHPos + nVPos*nVPos);
      // This shortens the line by half of this point's size. With pointSize 6 and the next point
      // 30 right and 40 down, dist is 50, inc = 1 − 6/50/2 = 0.94, and the end offset is (28, 37)
      // after truncation.
      if (dist > 0) inc -= pointSize / dist / 2;
      // Points closer together than half a point size get a zero-length line rather than one that
      // points backwards.
      if (inc < 0) inc = 0;
      // The start is mapped through this component's RelativeX/RelativeY and the end through the
      // next point's.
      gp.AddLine
        (new System.Drawing.Point (RelativeX (hPos), RelativeY (vPos)), 
         new System.Drawing.Point 
            (next.RelativeX (hPos + (int)(inc*nHPos)), 
             next.RelativeY (vPos + (int)(inc*nVPos))));
      e.Graphics.DrawPath (pnLine, gp);
      // Resetting the path stops the line from being outlined and filled again with the point's
      // pen and brush.
      gp.Reset();
      }
    if (pointSize > 0) {
      pnLine.Color = pointColor;
      // The same pen is reused for the circle outline, drawn in the point colour at width
      // SystemItems.Zoom2 before the fill.
      pnLine.Width = SystemItems.Zoom2;
      float size = PhyS (pointSize);
      gp.AddEllipse (new RectangleF 
          (RelativeX (hPos) - size/2, RelativeY(vPos) - size/2, 
           size, size));
      e.Graphics.DrawPath(pnLine, gp);
      e.Graphics.FillPath(br, gp);
      }
    // Each GDI object created in this method is disposed here.
    gp.Dispose();
    pnLine.Dispose();
    br.Dispose();
    }

  [VisPropAtt (VisPropAtt.PropertyType.Method, null, ShowInitially = false,
     ShortHelp = "(x) The vertical position corresponding to pixel position " +
       "x on the Canvas.",
     LongHelp = "(x) The vertical position corresponding to pixel " +
       "position x on the Canvas.\r\n" +
       "Assumes that HPos increases in the bundle. " + 
       "Uses linear interpolation.")]
  public double GetVPos (double x) {
    // Root is read so that root is evaluated; if that raises ExitNow, the method returns 0.
    object obj = Root;
    if (VisEngine.ExitNow != null) return 0;
    int last = root.bundle.Instances.Count - 1;
    return getVP (root.bundle.Instances, 0, last, x);
    }

  /// <summary>
  /// Skips invisible points at both ends, then halves the range until two points remain and
  /// interpolates between them. Example: visible HPos 0, 10, 20 with VPos 5, 15, 45 and x 14. The
  /// middle point is 1, 14 is not below 10, so the search continues on (1, 2) and returns 15 +
  /// 4·30/10 = 27. Values of x outside the range are extrapolated from the end segment.
  /// </summary>
  double getVP (List<CmpProp> list, int first, int last, double x) {
    GraphPoint p1 = (GraphPoint)list[first].cmp;
    while (!p1.Visible && first < last) {
       first++;
       p1 = (GraphPoint)list[first].cmp;
       }
    GraphPoint p2 = (GraphPoint)list[last].cmp;
    while (!p2.Visible && first < last) {
       last--;
       p2 = (GraphPoint)list[last].cmp;
       }
    // The middle entry may itself be invisible; its HPos still decides the side.
    int index = (first + last) / 2;
    // Now interpolate
    if (first == last || p1.HPos == p2.HPos) return p1.VPos;
    else if (!(first+1 < last))
      return p1.VPos + (x - p1.HPos) * (p2.VPos - p1.VPos) / (p2.HPos - p1.HPos);
    else if (x < ((GraphPoint)list[index].cmp).HPos)
      return getVP (list, first, index, x);
    else
      return getVP (list, index, last, x);
    }

  [VisPropAtt (VisPropAtt.PropertyType.Method, null, ShowInitially = false,
     ShortHelp = "(x) The GraphPoint component corresponding to pixel " +
       "position x on the Canvas.",
     LongHelp = "(x) The last GraphPoint with HPos <= position x on the Canvas.\r\n" +
     "Assumes that HPos increases in the bundle."
     )]
  public VisComponent GetPoint (double x) {
    object obj = Root;
    if (VisEngine.ExitNow != null) return null;
    int last = root.bundle.Instances.Count - 1;
    return getPoint (root.bundle.Instances, 0, last, x);
    }

  /// <summary>
  /// Same narrowing as getVP, but it returns a component: the last point with HPos not above x, or
  /// the first visible point when x lies before all of them.
  /// </summary>
  VisComponent getPoint (List<CmpProp> list, int first, int last, double x) {
    if (list.Count == 0) return null;
    GraphPoint p1 = (GraphPoint)list[first].cmp;
    while (!p1.Visible && first < last) {
       first++;
       p1 = (GraphPoint)list[first].cmp;
       }
    GraphPoint p2 = (GraphPoint)list[last].cmp;
    while (!p2.Visible && first < last) {
       last--;
       p2 = (GraphPoint)list[last].cmp;
       }
    // Rounding up keeps index above first, so the left call (first, index−1) always shrinks.
    // Example: HPos 0, 10, 20 and x 14. Index 1, so recurse on (1, 2); index 2, and 14 < 20, so
    // recurse on (1, 1), which returns the point at HPos 10.
    int index = (first + last + 1) / 2;
    // Now choose one
    if (first >= last || p1.HPos == p2.HPos) return p2;
    else if (x < ((GraphPoint)list[index].cmp).HPos)
      return getPoint (list, first, index-1, x);
    else
      return getPoint (list, index, last, x);
    }

    [VisPropAtt (VisPropAtt.PropertyType.Property, null, ReadOnly = false, ShowInitially = true,
      PropertyCategory = "Special", Position = 1,
      ShortHelp = "Empty for a single graph. For several graphs, the root component " +
      "this point belongs to: Find lblRoot Where lblRoot.key = Me key . . . Order By . . ."
      )]
    public BundleRef Root {
      // Returns the cached bundle once Updated. Otherwise an empty formula takes the Rows bundle,
      // while a Find formula is evaluated and then ordered through EvalAndOrder when it yields a
      // bundle.
      get {
        CmpProp cp = propertyValues[RootID];
        if (cp.state >= State.Updated)
          return root;
        TplProperty tplP = tpl.valPropArray[RootID];
        
          if (tplP.expr == null)
            Root = propertyValues[RowsID].Value as BundleRef;
          else {
            Root = this.EvalProp(RootID, null) as BundleRef;
            if (root != null) {
              FindExpr fe = (FindExpr)tplP.expr;
              fe.EvalAndOrder (this, tpl);
              }
            if (VisEngine.ExitNow != null) return null;
            }
          return root; }
      // The setter marks Root Updated, so later reads skip evaluation.
      set { root = value; SetUpdated (ref propertyValues[RootID]); }
      }
  
    [VisPropAtt (VisPropAtt.PropertyType.Property, null, ReadOnly=false, ShowInitially = true,
      PropertyCategory = "Special", Position = 9,
      ShortHelp = "The vertical position of the point."
     )]
    public virtual int VPos {
      // Reads Root first so the formula can use the bundle. If ExitNow is set, it returns 20
      // without caching, so the next read evaluates again. Otherwise the result goes through the
      // setter, with 20 as the fallback on conversion failure.
      get { 
        CmpProp cp = propertyValues[VPosID];
        if (cp.state >= State.Updated)
          return vPos;
          object obj = Root;
          if (VisEngine.ExitNow != null) return 20;
          VPos = toInt32((EvalProp (VPosID, 20)), 20);
        return vPos; }
      set { vPos = value; SetUpdated (ref propertyValues[VPosID]); }
      }
      [VisPropAtt (VisPropAtt.PropertyType.Property, null, ReadOnly=false, ShowInitially = true,
      PropertyCategory = "Special", Position = 10,
      ShortHelp = "The horizontal position of the point."
     )]
    public virtual int HPos {
      // Same pattern as VPos, with 30 as the placeholder and fallback.
      get { 
        CmpProp cp = propertyValues[HPosID];
        if (cp.state >= State.Updated)
          return hPos;
          object obj = Root;
          if (VisEngine.ExitNow != null) return 30;
          HPos = toInt32((EvalProp (HPosID, 30)), 30);
        return hPos; }
      set { hPos = value; SetUpdated (ref propertyValues[HPosID]); }
      }
      [VisPropAtt (VisPropAtt.PropertyType.Property, null, Position=11, 
     ReadOnly = false, ShowInitially = true,
     PropertyCategory = "Special", 
     ShortHelp = "The color of my line to the next point in the bundle.")]
    public virtual Color LineColor {
      // Same pattern, falling back to black when the formula is missing or not a colour.
      get { 
        CmpProp cp = propertyValues[LineColorID];
        if (cp.state >= State.Updated)
          return lineColor;
          object obj = Root;
          if (VisEngine.ExitNow != null) return Color.Black;
          LineColor = toColor ((EvalProp (LineColorID, Color.Black)), Color.Black);
        return lineColor; }
      set { lineColor = value; SetUpdated (ref propertyValues[LineColorID]); }
      }
      [VisPropAtt (VisPropAtt.PropertyType.Property, null, Position=12, 
     ReadOnly = false, ShowInitially = true,
     PropertyCategory = "Special", 
     ShortHelp = "Pixels across my line.")]
    public virtual int LineWeight {
      // toPosInt32 keeps the weight positive, with 1 as the fallback.
      get { 
        CmpProp cp = propertyValues[LineWeightID];
        if (cp.state >= State.Updated)
          return lineWeight;
          object obj = Root;
          if (VisEngine.ExitNow != null) return 1;
          LineWeight = toPosInt32((EvalProp (LineWeightID, 1)), 1);
        return lineWeight; }
      set { lineWeight = value; SetUpdated (ref propertyValues[LineWeightID]); }
      }
      [VisPropAtt (VisPropAtt.PropertyType.Property, null, Position=13,
     ReadOnly = false, ShowInitially = true,
     PropertyCategory = "Special",
     ShortHelp = "The color of the point (circle)." )]
    public virtual Color PointColor {
      get { 
        CmpProp cp = propertyValues[PointColorID];
        if (cp.state >= State.Updated)
          return pointColor;
          object obj = Root;
          if (VisEngine.ExitNow != null) return Color.Black;
          PointColor = toColor ((EvalProp (PointColorID, Color.Black)), Color.Black);
        return pointColor; }
      set { pointColor = value; SetUpdated (ref propertyValues[PointColorID]); }
      }
      [VisPropAtt (VisPropAtt.PropertyType.Property, null, Position=14,
     ReadOnly = false, ShowInitially = true,
     PropertyCategory = "Special",
     ShortHelp = "Pixels across the point." )]
    public virtual int PointSize {
      // Same pattern, with 5 as the fallback, matching the field's initial value.
      get { 
        CmpProp cp = propertyValues[PointSizeID];
        if (cp.state >= State.Updated)
          return pointSize;
          object obj = Root;
          if (VisEngine.ExitNow != null) return 5;
          PointSize = toPosInt32((EvalProp (PointSizeID, 5)), 5);
        return pointSize; }
      set { pointSize = value; SetUpdated (ref propertyValues[PointSizeID]); }
      }
      #endregion
  }
}

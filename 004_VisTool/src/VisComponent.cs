/*
 * Holds the runtime state of one visual component built from a template and a data row, and works
 * out its properties on demand. Each property getter checks its CmpProp in propertyValues. If the
 * state is below Updated, it evaluates the template formula through EvalProp, converts the result
 * with a toXxx helper that logs errors and falls back to a default, and stores it through the
 * setter. The setter marks the CmpProp Updated and copies some values onto GuiInstance. While
 * VisEngine.ExitNow is set, getters return early without storing, so the property is computed
 * again on a later read. Static formula editors rewrite position formulas after design-pane moves,
 * and WinForms events go to template handlers up the chain of canvases.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Reflection;

namespace VisTool
{
    /// <summary>
    /// Implements IDisposable so that Dispose can release the WinForms control and drop the
    /// component from its canvas's dictionary.
    /// </summary>
    public class VisComponent : IDisposable
    {
        /// <summary>
        /// Template this component was built from; its valPropArray and DesignProperties fix the
        /// length and order of propertyValues and designerPropValues.
        /// </summary>
        public Template tpl;
        public DataRow Row;
        /// <summary>
        /// WinForms control behind this component, which may be null. The Height, Width, BackColor,
        /// Visible and TabOrder setters copy their value onto it only when it exists, scaling sizes
        /// by SystemItems.Zoom2.
        /// </summary>
        public Control GuiInstance;
        public bool Disposed = false;
        public bool Anonymous = false;
        /// <summary>
        /// Indexed by a Find property's position in tpl.findProperties. Bundle() returns a
        /// reference into the entry at that position, or null while this array is null.
        /// </summary>
        public Bundle[] childBundles = null;
        /// <summary>
        /// Starts empty. The template constructor replaces it with one entry per tpl.valPropArray
        /// element, so the static ...ID fields can index it.
        /// </summary>
        public CmpProp[] propertyValues = new CmpProp[] { };
        public CmpProp[] designerPropValues = new CmpProp[] { };
        #region MouseDown, Moved, MouseMove, MouseHover, MouseLeave, MouseUp
        /// <summary>
        /// Drag state. No when idle, Init after MouseDown on a movable component, Moved once
        /// MouseMove measures a distance of more than one logical pixel.
        /// </summary>
        public enum Move { No, Init, Moved }
        /// <summary>
        /// Reset to No by every MouseUp, after the drag outcome has been handled.
        /// </summary>
        public Move Moving = Move.No;
        #endregion
        public bool enabled = true;
        public bool visible = true;
        /// <summary>
        /// Container this component is painted on; null for a form. RelativeX/Y and LogicalX/Y read
        /// its scroll offsets, and ExecuteHandler follows this link upward to find handlers.
        /// </summary>
        public ContainerComponent canvas = null;
        private int tabOrder = 0; //only >0 when this component can receive tab. Tab ordering is 1,2,...

        /// <summary>
        /// Position of this instance within its Rows bundle, read from the BundleRef stored as the
        /// Rows property value. Gives 0 when that value is not a BundleRef. Error logging passes it
        /// so a message names the failing instance.
        /// </summary>
        public int Index()
        {
            BundleRef bundleRef = propertyValues[RowsID].Value as BundleRef;
            if (bundleRef != null)
                return bundleRef.index;
            return 0;
        }

        /// <summary>
        /// Index of the last instance in the Rows bundle, e.g. 7 for a bundle of 8 instances; -1
        /// when the Rows value is not a BundleRef.
        /// </summary>
        public int Last()
        {
            BundleRef bundleRef = propertyValues[RowsID].Value as BundleRef;
            if (bundleRef != null)
                return (bundleRef.bundle.Instances.Count - 1);
            return -1;
        }

        /// <summary>
        /// Null when the Rows property value is not a BundleRef.
        /// </summary>
        public BundleRef rowsBundleRef()
        {
            return propertyValues[RowsID].Value as BundleRef;
        }
        /// <summary>
        /// Resolves an evaluated value to a component. A VisComponent is returned as is. A
        /// BundleRef gives the instance at its index when it is a source bundle with an index of 0
        /// or more, and otherwise the bundle's Target. Anything else, null included, gives null.
        /// </summary>
        public static VisComponent GetComp(object o)
        {
            VisComponent comp = o as VisComponent;
            if (comp != null)
                return comp;
            BundleRef br = o as BundleRef;
            if (br == null)
                return null;
            if (br.sourceBundle && br.index >= 0)
                return br.bundle.Instances[br.index].cmp;
            return br.bundle.Target;
        }

        #region Common property identifiers
        /// <summary>
        /// Positions of the common properties in tpl.valPropArray and propertyValues. Because these
        /// are static, every template has to place these properties at the same positions. The
        /// instance fields beside them hold the last computed values and are read directly wherever
        /// the code relies on them already being computed.
        /// </summary>
        public static int NameID;
        public static int RowsID;
        public static int TopID; public int top;
        public static int HeightID; public int height;
        public static int BottomID; public int bottom;
        public static int LeftID; public int left;
        public static int WidthID; public int width;
        public static int RightID; public int right;
        public static int BackColorID; public Color backColor;
        public static int BorderColorID; public Color borderColor;
        public static int BorderWeightID; public int borderWeight;
        public static int EnabledID;
        public static int VisibleID;
        public static int CanvasID;
        public static int ZOrderID; public int zOrder;
        public static int TabOrderID;
        public static int MovableID; public bool movable = false;
        #endregion

        /// <summary>
        /// Leaves tpl null and propertyValues empty. The property getters index propertyValues and
        /// dereference tpl, so they depend on the template constructor.
        /// </summary>
        public VisComponent()
        { 
        }

        /// <summary>
        /// Builds one CmpProp per template value property in valPropArray order, so the static IDs
        /// index both arrays alike. It also builds one per designer property, in the dictionary's
        /// enumeration order.
        /// </summary>
        public VisComponent(int targetCount, DataRow row, Template tpl)
        {
            this.tpl = tpl;
            propertyValues = new CmpProp[tpl.valPropArray.Length];
            for (int i = 0; i < tpl.valPropArray.Length; i++)
            {
                propertyValues[i] = new CmpProp(tpl.valPropArray[i], this);
            }
            designerPropValues = new CmpProp[tpl.DesignProperties.Count];
            int p = 0;
            foreach (KeyValuePair<string, TplPropDesigner> tplProp in tpl.DesignProperties)
            {
                designerPropValues[p++] = new CmpProp(tplProp.Value, this);
            }
            this.Row = row;
        }

        /// <summary>
        /// Returns the first instance of the form template's row bundle as a VisForm. Gives null
        /// when that bundle is empty or its first instance is not a VisForm.
        /// </summary>
        public VisForm Form()
        {
            if (tpl.FormTpl.RowBundle.Instances.Count == 0)
                return null;
            return tpl.FormTpl.RowBundle.Instances[0].cmp as VisForm;
        }

        public virtual void ResetUpdated()
        {            
        }

        public virtual void ComponentUpdated()
        {
        }

        public virtual void BundleUpdated()
        {
        }
        
        /// <summary>
        /// Raises the state to Updated and never lowers a higher state. While VisEngine.ExitNow is
        /// set it does nothing, so a value stored during an interrupted evaluation stays unmarked
        /// and is evaluated again on the next read.
        /// </summary>
        public void SetUpdated(ref CmpProp cmpProp)
        {
            if (VisEngine.ExitNow != null)
                return;
            if (cmpProp.state < State.Updated)
                cmpProp.state = State.Updated;
        }

        /// <summary>
        /// Evaluates the template formula for propID with VisEngine.curTemplate temporarily set to
        /// this component's template, and puts the previous template back on every path. A list
        /// formula is logged as an error and defaultVal is returned. An exception is logged with
        /// its inner message when there is one. Without a formula the property is marked Updated
        /// and defaultVal is returned.
        /// </summary>
        public object EvalProp(int propID, object defaultVal)
        {
            TplProperty tplProp = tpl.valPropArray[propID];
            CmpProp cmpProp = propertyValues[propID];
            object val = defaultVal;
            if (tplProp.expr != null)
            {
                if (tplProp.expr is ExpressionList)
                {
                    ErrorLog.Log(ErrorMode.RunTime, Priority.Error, tpl, tplProp, "This property cannot be a list", null, Index());
                }
                else
                {
                    Template saveTpl = VisEngine.curTemplate;
                    VisEngine.curTemplate = tpl;
                    try
                    {
                        val = tplProp.expr.Eval(this, tpl);
                        // Evaluation was interrupted by a pending cross reference. The raw result
                        // is returned before any default is substituted and before any state
                        // change, so the property stays pending for a later pass.
                        if (VisEngine.ExitNow != null)
                        {
                            VisEngine.curTemplate = saveTpl;
                            return val;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reflection-style wrappers carry the useful text in InnerException, so
                        // that message is preferred when present.
                        ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, tplProp, ex.InnerException != null ? ex.InnerException.Message : ex.Message, VisEngine.curExprToken, Index());
                        val = null;
                    }
                    // A failed evaluation and a formula that yields null both end up with
                    // defaultVal.
                    if (val == null) { val = defaultVal; }
                    VisEngine.curTemplate = saveTpl;
                }
                if (tplProp.expr.Init)
                    cmpProp.state = State.Initialized;
            }
            else
                cmpProp.state = State.Updated;// tplProp.expr == null
            return val;
        }

        /// <summary>
        /// Turns the property's formula into a list of expressions: an empty list for no formula,
        /// the members of an ExpressionList, or the single expression. It then makes cmpProp.Value
        /// a CmpProp array of the same length. The existing array is reused only when the lengths
        /// match, so element states survive unless the list size changes. E.g. a three-item list on
        /// a property whose Value holds two elements gets a fresh array of three new CmpProps.
        /// </summary>
        public List<Expression> InitListProp(TplProperty targetProp, CmpProp cmpProp) 
        {
            List<Expression> expressions;
            if (targetProp.expr == null)
            {
                expressions = new List<Expression>(1);
            }
            else if (targetProp.expr is ExpressionList)
                expressions = ((ExpressionList)targetProp.expr).expressions;
            else
            {
                expressions = new List<Expression>(1);
                expressions.Add(targetProp.expr);
            }
            CmpProp[] cmpPropArray = cmpProp.Value as CmpProp[];
            if (cmpPropArray == null || cmpPropArray.Length != expressions.Count)
            {
                cmpPropArray = new CmpProp[expressions.Count];
                for (int i = 0; i < expressions.Count; i++)
                    cmpPropArray[i] = new CmpProp(targetProp, cmpProp.cmp);
            }
            else
                cmpPropArray = cmpProp.Value as CmpProp[];
            cmpProp.Value = cmpPropArray;
            return expressions;
        }

        /// <summary>
        /// Does not evaluate the elements; it checks that every element CmpProp is already Updated.
        /// At the first element that is not, it sets VisEngine.ExitNow to a CrossRef naming this
        /// component, that element and its index, and returns null. Otherwise it marks the list
        /// property Updated and returns the element array.
        /// </summary>
        public CmpProp[] EvalListProp(TplProperty targetProp, CmpProp cmpProp)
        {            
            Template saveTpl = VisEngine.curTemplate;
            VisEngine.curTemplate = tpl;
            List<Expression> expressions = InitListProp(targetProp, cmpProp);
            CmpProp[] cmpPropArray = cmpProp.Value as CmpProp[];
            cmpProp.Value = cmpPropArray; 
            for (int i = 0; i < expressions.Count; i++)
            {
                CmpProp elmProp = cmpPropArray[i];
                if (elmProp.state < State.Updated)
                {
                    VisEngine.ExitNow = new VisEngine.CrossRef(this, elmProp, i, null);
                    VisEngine.curTemplate = saveTpl;
                    return null;
                }
            }
            VisEngine.curTemplate = saveTpl;
            cmpProp.state = State.Updated;
            return cmpPropArray; 
        }

        /// <summary>
        /// Converts a logical y into a pixel on the canvas control. The value is scaled by
        /// SystemItems.Zoom2 and rounded half up. When the canvas control is a ScrollableControl,
        /// its vertical scroll is subtracted. E.g. y 40 at zoom 1.5 gives 60, and with 25 pixels
        /// scrolled it gives 35, which can go negative for content scrolled off the top.
        /// </summary>
        public int RelativeY(int y)
        {
            if (canvas == null)
                return (int)((double)y * SystemItems.Zoom2 + 0.5);
            ScrollableControl panel = canvas.GuiInstance as ScrollableControl;
            if (panel == null)
                return (int)((double)y * SystemItems.Zoom2 + 0.5);
            return (int)((double)y * SystemItems.Zoom2 + 0.5) - panel.VerticalScroll.Value;
        }

        /// <summary>
        /// Horizontal counterpart of RelativeY, subtracting the canvas control's horizontal scroll;
        /// e.g. x 10 at zoom 1.5 with 20 scrolled gives 15 - 20 = -5.
        /// </summary>
        public int RelativeX(int x)
        {
            if (canvas == null)
                return (int)((double)x * SystemItems.Zoom2 + 0.5);
            ScrollableControl panel = canvas.GuiInstance as ScrollableControl;
            if (panel == null)
                return (int)((double)x * SystemItems.Zoom2 + 0.5);
            return (int)((double)x * SystemItems.Zoom2 + 0.5) - panel.HorizontalScroll.Value;
        }

        /// <summary>
        /// Scales a logical size to physical pixels with no scroll offset, rounding half up; e.g. 7
        /// at zoom 1.5 gives 10.5 + 0.5, truncated to 11.
        /// </summary>
        public static int PhyS(int s)
        {
            return (int)((double)s * SystemItems.Zoom2 + 0.5);
        }

        /// <summary>
        /// Inverse of PhyS; e.g. 11 at zoom 1.5 gives 7.33 + 0.5, truncated to 7, so a PhyS/LogS
        /// round trip returns the original size here.
        /// </summary>
        public static int LogS(int s)
        {
            return (int)((double)s / SystemItems.Zoom2 + 0.5);
        }

        /// <summary>
        /// Inverse of RelativeY: adds back the vertical scroll, then divides by Zoom2. Without a
        /// canvas the quotient is truncated without the 0.5. E.g. 59 at zoom 1.5 gives 39.33,
        /// truncated to 39; with a scrollable canvas scrolled by 30 it gives (59 + 30) / 1.5 =
        /// 59.33 + 0.5, giving 59.
        /// </summary>
        public int LogicalY(int y)
        {
            if (canvas == null)
                return (int)((double)y / SystemItems.Zoom2);
            ScrollableControl panel = canvas.GuiInstance as ScrollableControl;
            if (panel == null)
                return (int)((double)y / SystemItems.Zoom2 + 0.5);
            return (int)((double)(y + panel.VerticalScroll.Value) / SystemItems.Zoom2 + 0.5);
        }

        /// <summary>
        /// Horizontal counterpart of LogicalY. Here both the no-canvas and the
        /// non-scrollable-canvas cases truncate; only the scrollable case adds 0.5 before
        /// truncating.
        /// </summary>
        public int LogicalX(int x)
        {
            if (canvas == null)
                return (int)((double)x / SystemItems.Zoom2);
            ScrollableControl panel = canvas.GuiInstance as ScrollableControl;
            if (panel == null)
                return (int)((double)x / SystemItems.Zoom2);
            return (int)((double)(x + panel.HorizontalScroll.Value) / SystemItems.Zoom2 + 0.5);
        }

        /// <summary>
        /// Converts a point relative to this component into screen coordinates. A form converts
        /// through its own control. Any other component offsets the point by its physical left and
        /// top on the canvas, which already accounts for scrolling, and lets the canvas control
        /// convert. E.g. point (3,4) on a component at physical (60,30) becomes canvas point
        /// (63,34).
        /// </summary>
        public Point PointToScreen(Point point)
        {
            if (this is VisForm)
                return this.GuiInstance.PointToScreen(point);
            Point canvasPoint = new Point(point.X + this.RelativeX(left), point.Y + this.RelativeY(top));
            if (canvas == null || canvas.GuiInstance.IsDisposed)
                return point; //this is not allowed...
            return canvas.GuiInstance.PointToScreen(canvasPoint);
        }

 
        /// <summary>
        /// Unwraps each element's Value in order; null input gives an empty array rather than null.
        /// </summary>
        public static object[] toArray(CmpProp[] val)
        {
            if (val == null)
                return new object[] { };
            object[] val2 = new object[val.Length];
            for (int i = 0; i < val.Length; i++)
                val2[i] = val[i].Value;
            return val2;
        }
        
        /// <summary>
        /// Null yields Default without logging. A Convert.ToInt32 failure, such as a non-numeric
        /// string or a value out of Int32 range, is logged against VisEngine.curTemplate and
        /// curTplProp and gives Default. Convert rounds fractional numbers to the nearest even
        /// integer, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public int toInt32(object val, int Default)
        {
            try
            {
                return (val == null ? Default : Convert.ToInt32(val));
            }
            catch (Exception)
            {
                ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate,
                    VisEngine.curTplProp, "Cannot convert " + val.GetType().ToString() + " to integer", VisEngine.curTplProp.startChain, Index());
                return Default;
            }
        }

        /// <summary>
        /// Like toInt32 but rejects negatives. A negative result returns Default and is logged only
        /// when Default itself is 0 or more. E.g. -4 with Default 30 logs and returns 30, while a
        /// caller passing a negative Default gets a silent fallback.
        /// </summary>
        public int toPosInt32(object val, int Default)
        {
            try
            {
                int val2 = (val == null ? Default : Convert.ToInt32(val));
                if (val2 < 0)
                {
                    if (Default >= 0)
                        ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate,
                            VisEngine.curTplProp, VisEngine.curTplProp.Name + " is " + val2.ToString() + ". Should be >= 0", VisEngine.curTplProp.startChain, Index());
                    return Default;
                }
                return val2;
            }
            catch (Exception)
            {
                ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate,
                    VisEngine.curTplProp, "Cannot convert " + val.GetType().ToString() + " to integer", VisEngine.curTplProp.startChain, Index());
                return Default;
            }
        }

        public double toDouble(object val, double Default)
        {
            try
            {
                return (val == null ? Default : Convert.ToDouble(val));
            }
            catch (Exception)
            {
                ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate,
                    VisEngine.curTplProp, "Cannot convert " + val.GetType().ToString() + " to double floating point", VisEngine.curTplProp.startChain, Index());
                return Default;
            }
        }

        /// <summary>
        /// Null yields Default; strings are parsed by Convert.ToDateTime with the current culture,
        /// so the accepted formats follow the machine settings.
        /// </summary>
        public DateTime toDateTime(object val, DateTime Default)
        {
            try
            {
                return (val == null ? Default : Convert.ToDateTime(val));
            }
            catch (Exception)
            {
                ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate,
                    VisEngine.curTplProp, "Cannot convert " + val.GetType().ToString() + " to DateTime", VisEngine.curTplProp.startChain, Index());
                return Default;
            }
        }


        /// <summary>
        /// Null gives Default; otherwise the value's own ToString, with any exception it throws
        /// logged and replaced by Default.
        /// </summary>
        public string toString(object val, string Default)
        {
            try
            {
                return (val == null ? Default : val.ToString());
            }
            catch (Exception)
            {
                ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate,
                    VisEngine.curTplProp, "Cannot convert " + val.GetType().ToString() + " to string", VisEngine.curTplProp.startChain, Index());
                return Default;
            }
        }

        /// <summary>
        /// Accepts only a boxed bool and does no conversion, so 1 or the string "true" is logged
        /// and gives Default.
        /// </summary>
        public bool toBool(object val, bool Default)
        {
            if (val == null)
                return Default;
            if (val is bool)
                return (bool)val;
            ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate,
                VisEngine.curTplProp, "Cannot convert " + val.GetType().ToString() + " to boolean", VisEngine.curTplProp.startChain, Index());
            return Default;
        }

        /// <summary>
        /// Accepts only a boxed Color; a color name string or a number is logged and gives Default.
        /// </summary>
        public Color toColor(object val, Color Default)
        {
            if (val == null)
                return Default;
            if (val is Color)
                return (Color)val;
            ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate,
               VisEngine.curTplProp, "Cannot convert " + val.GetType().ToString() + " to Color", VisEngine.curTplProp.startChain, Index());
            return Default;
        }

        /// <summary>
        /// A VisEngine.Exit value, null, or a non-container all give Default; only the
        /// non-container case is logged.
        /// </summary>
        public ContainerComponent toCanvas(object val, ContainerComponent Default)
        {
            if (val is VisEngine.Exit)
                return Default;
            if (val == null)
                return Default;
            if (val is ContainerComponent)
                return val as ContainerComponent;
            ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate,
                VisEngine.curTplProp, "Cannot convert " + val.GetType().ToString() + " to Canvas", VisEngine.curTplProp.startChain, Index());
            return Default;
        }

        /// <summary>
        /// Same rules as toCanvas but for any VisComponent: Exit and null fall back silently, other
        /// types are logged.
        /// </summary>
        public VisComponent toComponent(object val, VisComponent Default)
        {
            if (val is VisEngine.Exit)
                return Default;
            if (val == null)
                return Default;
            if (val is VisComponent)
                return val as VisComponent;
            ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate,
                VisEngine.curTplProp, "Cannot convert " + val.GetType().ToString() + " to VisComponent", VisEngine.curTplProp.startChain, Index());
            return Default;
        }

        #region Properties
        [VisPropAtt(VisPropAtt.PropertyType.Property, null, LongHelp = @"The name of my template.",
        PropertyCategory = "Common", ReadOnly = false, ShowInitially = true, Position = 1,
        ShortHelp = "The name of my template.")]
        public string Name
        {
            get { return tpl.Name; }
        }

        /// <summary>
        /// Returns the row template's Rows expression itself rather than an evaluated record set,
        /// so nothing is cached in propertyValues here.
        /// </summary>
        [VisPropAtt(VisPropAtt.PropertyType.Property, null, InPopup = false, PropertyCategory = "Common", ReadOnly = false,
        ShowInitially = true, Position = 4, ShortHelp = @"Create one of me for each data row.")]
        public virtual RecordSetExpr Rows
        {
            get { return tpl.RowTpl.RowsExpr; }
        }

        /// <summary>
        /// Overridable default used when Top's formula yields null or fails. It also seeds the
        /// fallback for Bottom when neither Top nor Bottom has a formula.
        /// </summary>
        public virtual int topDefault { get { return 5; } }

        [VisPropAtt(VisPropAtt.PropertyType.Property, "5", ShortHelp = "Pixels from my canvas top to my top inside the border.",
        PropertyCategory = "Common", ReadOnly = false, ShowInitially = true, LongHelp = "Number of pixels from my canvas top to my top inside the border.",
        Position = 5)]
        public virtual int Top
        {
            // Once the state is Updated the field is returned without evaluation. Otherwise Top
            // comes from its own formula when there is one, or else it is derived as Bottom minus
            // Height, computing each of those first if needed. E.g. no Top formula, Height formula
            // 30 and Bottom formula 100 give Height 30, Bottom 100 and Top 70. With no Bottom
            // formula either, Bottom defaults to topDefault + height, so Top ends up as
            // topDefault.
            get
            {
                CmpProp cmpProp = propertyValues[TopID];
                if (cmpProp.state >= State.Updated)
                    return top;
                if (tpl.propTop.expr != null)
                {// levels == 1     // expr might be navigation expr.
                    Top = toInt32(EvalProp(TopID, topDefault), topDefault);
                }
                else
                {   // other ways to find it
                    CmpProp heightCmpProp = propertyValues[HeightID];
                    CmpProp bottomCmpProp = propertyValues[BottomID];
                    if (heightCmpProp.state < State.Updated)
                    {
                        // For a property whose attribute is ReadOnly, its own getter is used
                        // instead of evaluating a formula through EvalProp.
                        if (((TplPropValue)heightCmpProp.tplProp).PropInfo.VisAttribute.ReadOnly)
                            this.height = this.Height;
                        else
                            Height = toPosInt32(EvalProp(HeightID, heightDefault), heightDefault);
                        // Height's evaluation was interrupted. A fixed number is returned without
                        // storing Top, so Top stays unmarked and is computed again on a later
                        // pass.
                        if (VisEngine.ExitNow != null)
                            return 20;
                    }
                    if (bottomCmpProp.state < State.Updated)
                    {
                        if (((TplPropValue)bottomCmpProp.tplProp).PropInfo.VisAttribute.ReadOnly)
                            this.bottom = this.Bottom;
                        else
                            Bottom = toInt32(EvalProp(BottomID, topDefault + this.height), topDefault + this.height);
                    }
                    Top = bottom - this.height;
                }
                return top;
            }
            // Stores the field and marks Top Updated. Unlike Height and Width, it does not move
            // GuiInstance.
            set
            {
                top = value;
                SetUpdated(ref propertyValues[TopID]);
            }
        }

        /// <summary>
        /// Overridable default for Height when its formula yields null, fails or is negative.
        /// </summary>
        public virtual int heightDefault { get { return 30; } }

        [VisPropAtt(VisPropAtt.PropertyType.Property, "30", LongHelp = "Number of pixels between my top border and bottom border, >=0",
        PropertyCategory = "Common", ReadOnly = false, ShowInitially = true,
        ShortHelp = "Pixels between my top border and bottom border, >= 0", Position = 6)]
        public virtual int Height
        {
            // Follows the pattern of Top: the property's own formula, or else Bottom minus Top
            // with each computed first. A negative formula result is replaced by heightDefault
            // through toPosInt32. The derived Bottom - Top value is stored as it is, e.g. Top 80
            // and Bottom 50 give -30.
            get
            {
                CmpProp cmpProp = propertyValues[HeightID];
                if (cmpProp.state >= State.Updated)
                    return height;
                CmpProp topCmpProp = propertyValues[TopID];
                CmpProp bottomCmpProp = propertyValues[BottomID];
                if (tpl.propHeight.expr != null)
                {
                    Height = toPosInt32(EvalProp(HeightID, heightDefault), heightDefault);
                }
                else
                {
                    if (topCmpProp.state < State.Updated)
                    {
                        if (((TplPropValue)topCmpProp.tplProp).PropInfo.VisAttribute.ReadOnly)
                            this.top = this.Top;
                        else
                            Top = toInt32(EvalProp(TopID, topDefault), topDefault);
                        // Top's evaluation was interrupted; Height is left unmarked and a fixed
                        // number is returned.
                        if (VisEngine.ExitNow != null)
                            return 30;
                    }
                    if ((bottomCmpProp.state < State.Updated))
                    {
                        if (((TplPropValue)bottomCmpProp.tplProp).PropInfo.VisAttribute.ReadOnly)
                            this.bottom = this.Bottom;
                        else
                            Bottom = toInt32(EvalProp(BottomID, this.top + heightDefault), this.top + heightDefault);
                    }
                    Height = this.bottom - this.top;
                }
                return height;
            }
            // Also resizes GuiInstance to the physical height. It truncates value * Zoom2 without
            // the 0.5 that PhyS adds, so 31 at zoom 1.5 gives 46 rather than 47.
            set
            {
                height = value;
                SetUpdated(ref propertyValues[HeightID]);
                if (GuiInstance != null)
                    GuiInstance.Height = (int)(value * SystemItems.Zoom2);
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Property, null, LongHelp = "Number of pixels from my canvas top to my bottom inside the border.",
        PropertyCategory = "Common", ReadOnly = false, ShowInitially = false, ShortHelp = "Pixels from my canvas top to my bottom inside the border.",
        Position = 7)]
        public virtual int Bottom
        {
            // Uses the property's own formula, with topDefault + heightDefault as the default (35
            // with the base defaults). Otherwise Bottom is Top + Height. Here the ExitNow check
            // runs after the Top block whether or not Top was evaluated in this call.
            get
            {
                CmpProp cmpProp = propertyValues[BottomID];
                if (cmpProp.state >= State.Updated)
                    return bottom;
                if (tpl.propBottom.expr != null)
                {
                    Bottom = toInt32(EvalProp(BottomID, topDefault + heightDefault), topDefault + heightDefault);
                }
                else
                {
                    CmpProp heightCmpProp = propertyValues[HeightID];
                    CmpProp topCmpProp = propertyValues[TopID];
                    if (topCmpProp.state < State.Updated)
                    {
                        if (((TplPropValue)topCmpProp.tplProp).PropInfo.VisAttribute.ReadOnly)
                            this.top = this.Top;
                        else
                            Top = toInt32(EvalProp(TopID, topDefault), topDefault);
                    }
                    if (VisEngine.ExitNow != null)
                        return 50;
                    if (heightCmpProp.state < State.Updated)
                    {
                        if (((TplPropValue)heightCmpProp.tplProp).PropInfo.VisAttribute.ReadOnly)
                            this.height = this.Height;
                        else
                            Height = toPosInt32(EvalProp(HeightID, heightDefault), heightDefault);
                    }
                    // With base defaults and no position formulas this gives 5 + 30 = 35.
                    Bottom = this.top + this.height;
                }
                return bottom;
            }
            set
            {
                bottom = value;
                SetUpdated(ref propertyValues[BottomID]);
            }
        }

        /// <summary>
        /// Overridable default for Left when its formula yields null or fails.
        /// </summary>
        public virtual int leftDefault { get { return 5; } }

        [VisPropAtt(VisPropAtt.PropertyType.Property, "5", LongHelp = "Number of pixels from my canvas left to my left inside the border.",
        PropertyCategory = "Common", ReadOnly = false, ShowInitially = true, ShortHelp = "Pixels from my canvas left to my left inside the border.",
        Position = 8)]
        public virtual int Left
        {
            // Horizontal twin of Top: the property's own formula, or else Right minus Width. E.g.
            // the default Width of 50 and a Right formula of 300 give Left 250.
            get 
                {
                CmpProp cmpProp = propertyValues[LeftID];
                if (cmpProp.state >= State.Updated)
                    return left;
                if (tpl.propLeft.expr != null)
                {
                    Left = toInt32(EvalProp(LeftID, leftDefault), leftDefault);
                }
                else
                {
                    CmpProp widthCmpProp = propertyValues[WidthID];
                    CmpProp rightCmpProp = propertyValues[RightID];
                    if (widthCmpProp.state < State.Updated)
                    {
                        if (((TplPropValue)widthCmpProp.tplProp).PropInfo.VisAttribute.ReadOnly)
                            this.width = this.Width;
                        else
                            Width = toPosInt32(EvalProp(WidthID, widthDefault), widthDefault);
                        // Width's evaluation was interrupted; Left is left unmarked and a fixed
                        // number is returned.
                        if (VisEngine.ExitNow != null)
                            return 5;
                    }
                    if (rightCmpProp.state < State.Updated)
                    {
                        if (((TplPropValue)rightCmpProp.tplProp).PropInfo.VisAttribute.ReadOnly)
                            this.right = this.Right;
                        else
                            Right = toInt32(EvalProp(RightID, leftDefault + this.width), leftDefault + this.width);
                    }
                    Left = right - this.width;
                }
                return left;
            }
            set
            {
                left = value;
                SetUpdated(ref propertyValues[LeftID]);
            }
        }


        /// <summary>
        /// Overridable default for Width when its formula yields null, fails or is negative.
        /// </summary>
        public virtual int widthDefault { get { return 50; } }

        [VisPropAtt(VisPropAtt.PropertyType.Property, "50", PropertyCategory = "Common", ReadOnly = false, ShowInitially = true,
        ShortHelp = "Pixels between my left and my right inside the border.", Position = 9)]
        public virtual int Width
        {
            // Uses the property's own formula, or else Right minus Left. With no Right formula,
            // Right defaults to left + widthDefault, so Width falls back to widthDefault.
            get
            {
                CmpProp cmpProp = propertyValues[WidthID];
                if (cmpProp.state >= State.Updated)
                    return width;
                CmpProp leftCmpProp = propertyValues[LeftID];
                CmpProp rightCmpProp = propertyValues[RightID];
                if (tpl.propWidth.expr != null)
                {
                    Width = toPosInt32(EvalProp(WidthID, widthDefault), widthDefault);
                }
                else
                {
                    if (leftCmpProp.state < State.Updated)
                    {
                        if (((TplPropValue)leftCmpProp.tplProp).PropInfo.VisAttribute.ReadOnly)
                            this.left = this.Left;
                        else
                            Left = toInt32(EvalProp(LeftID, leftDefault), leftDefault);
                        if (VisEngine.ExitNow != null)
                            return 50;
                    }
                    if (rightCmpProp.state < State.Updated)
                    {
                        if (((TplPropValue)rightCmpProp.tplProp).PropInfo.VisAttribute.ReadOnly)
                            this.right = this.Right;
                        else
                            Right = toInt32(EvalProp(RightID, left + widthDefault), left + widthDefault);
                    }
                    Width = right - this.left;
                }
                return width;
            }
            // Also resizes GuiInstance to the physical width, truncating value * Zoom2 as the
            // Height setter does.
            set
            {
                width = value;
                SetUpdated(ref propertyValues[WidthID]);
                if (GuiInstance != null)
                    GuiInstance.Width = (int)(value * SystemItems.Zoom2);
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Property, null, PropertyCategory = "Common", ReadOnly = false, ShowInitially = false, ShortHelp = "Pixels from my canvas left to my right inside the border.", Position = 10)]
        public virtual int Right
        {
            // Uses the property's own formula with a fixed default of 100, not a derived one.
            // Otherwise Right is Left + Width, e.g. 5 + 50 = 55 with the base defaults.
            get
            {
                CmpProp cmpProp = propertyValues[RightID];
                if (cmpProp.state >= State.Updated)
                    return right;
                if (tpl.propRight.expr != null)
                {
                    Right = toInt32(EvalProp(RightID, 100), 100);
                }
                else
                {
                    CmpProp widthCmpProp = propertyValues[WidthID];
                    CmpProp leftCmpProp = propertyValues[LeftID];
                    if ((leftCmpProp.state < State.Updated))
                    {
                        if (((TplPropValue)leftCmpProp.tplProp).PropInfo.VisAttribute.ReadOnly)
                            this.left = this.Left;
                        else
                            Left = toInt32(EvalProp(LeftID, leftDefault), leftDefault);
                        if (VisEngine.ExitNow != null)
                            return 100;
                    }
                    if ((widthCmpProp.state < State.Updated))
                    {
                        if (((TplPropValue)widthCmpProp.tplProp).PropInfo.VisAttribute.ReadOnly)
                            this.width = this.Width;
                        else
                            Width = toPosInt32(EvalProp(WidthID, widthDefault), widthDefault);
                    }
                    Right = this.left + this.width;
                }
                return right;
            }
            set
            {
                right = value;
                SetUpdated(ref propertyValues[RightID]);
            }
        }

        #region adjust to change in design pane
        /// <summary>
        /// Lets a component type replace one of the formula editors below. Starting at
        /// componentInfo.Type it walks up the base types until GetMethod finds a public method of
        /// that name. GetMethod does not return a base class's static methods without
        /// FlattenHierarchy, so this is the nearest type that declares its own. If that type is
        /// VisComponent, false tells the caller to use its default. Otherwise the method is invoked
        /// statically with the same arguments, its result is ignored, and true is returned.
        /// </summary>
        static bool UseSubclass(ComponentInfo componentInfo, string methodName, Template tpl, Template oldTpl, int pos, int oldPos)
        {
            Type type = componentInfo.Type;
            while (type.GetMethod(methodName) == null)
            {
                type = type.BaseType;
            }
            if (type == typeof(VisComponent))
                return false;
            type.GetMethod(methodName).Invoke(null, new object[] { componentInfo, tpl, oldTpl, pos, oldPos });
            return true;
        }

        /// <summary>
        /// Rewrites the Top formula after the designer moved the component from oldPos to pos,
        /// unless a subclass declares its own SetTopFormula. The other Set...Formula methods below
        /// follow the same pattern for their own property.
        /// </summary>
        public static bool SetTopFormula(ComponentInfo componentInfo, Template tpl, Template oldTpl, int pos, int oldPos)
        {
            if (UseSubclass(componentInfo, "SetTopFormula", tpl, oldTpl, pos, oldPos) == true)
                return true;
            return ChangePositionFormula(tpl.propTop, oldTpl.propTop, pos, oldPos);
        }

        public static bool SetHeightFormula(ComponentInfo componentInfo, Template tpl, Template oldTpl, int pos, int oldPos)
        {
            if (UseSubclass(componentInfo, "SetHeightFormula", tpl, oldTpl, pos, oldPos) == true)
                return true;
            return ChangePositionFormula(tpl.propHeight, oldTpl.propHeight, pos, oldPos);
        }
        public static bool SetBottomFormula(ComponentInfo componentInfo, Template tpl, Template oldTpl, int pos, int oldPos)
        {
            if (UseSubclass(componentInfo, "SetBottomFormula", tpl, oldTpl, pos, oldPos) == true)
                return true;
            return ChangePositionFormula(tpl.propBottom, oldTpl.propBottom, pos, oldPos);
        }

        public static bool SetLeftFormula(ComponentInfo componentInfo, Template tpl, Template oldTpl, int pos, int oldPos)
        {
            if (UseSubclass(componentInfo, "SetLeftFormula", tpl, oldTpl, pos, oldPos) == true)
                return true;
            return ChangePositionFormula(tpl.propLeft, oldTpl.propLeft, pos, oldPos);
        }

        public static bool SetWidthFormula(ComponentInfo componentInfo, Template tpl, Template oldTpl, int pos, int oldPos)
        {
            if (UseSubclass(componentInfo, "SetWidthFormula", tpl, oldTpl, pos, oldPos) == true)
                return true;
            return ChangePositionFormula(tpl.propWidth, oldTpl.propWidth, pos, oldPos);
        }

        public static bool SetRightFormula(ComponentInfo componentInfo, Template tpl, Template oldTpl, int pos, int oldPos)
        {
            if (UseSubclass(componentInfo, "SetRightFormula", tpl, oldTpl, pos, oldPos) == true)
                return true;
            return ChangePositionFormula(tpl.propRight, oldTpl.propRight, pos, oldPos);
        }


        //tplProp can refer to a constant or an expression
        //tplProp starts with just a constant or INIT constant or a constant with added or substracted stuff
        //change constant and keep the rest
        //if used in a constant expr will return the modified expr.
        //The expr can span several lines
        public static string AdjustConstant(TplProperty tplProp, int newValue, int old)
        {
            // Adds diff = newValue - old to a constant in the formula. It edits tplProp's token
            // chain in place and rebuilds the text with Parser.GetFormulaFromTokens. E.g. new 120
            // and old 100 give diff 20. Returns null when the property has no tokens at all.
            int diff = newValue - old;
            Token sign = null;
            string formula = null;
            bool init = false;
            int val;
            Token expr = tplProp.startChain;
            if (expr == null)
                return null;
            // An INIT prefix is stepped over and remembered, so the fallback at the end can put
            // the diff after it.
            if (expr.val.ToUpper() == "INIT")
            {
                expr = expr.next;
                init = true;
            }
            // A leading sign is folded into the constant. For "-3 + X" with diff 5, val = -3 + 5 =
            // 2; the sign token takes the text "2" and is relinked past the constant token, giving
            // "2 + X".
            if (expr.val == "+" || expr.val == "-")
            {
                sign = expr;
                expr = expr.next;
            }
            // Case one: the formula starts with an integer that stands alone or is followed by +
            // or -. E.g. "10" with diff 20 becomes "30", and "INIT 10" becomes "INIT 30".
            if (expr.kind == Parser.TkKind.Long &&
                (expr.next.kind == Parser.TkKind.EOL
                || expr.next.val == "+" || expr.next.val == "-"))// the constant stands alone or is followed by + or -
            {
                val = (int)expr.obj;
                if (sign != null && sign.val == "-")
                    val = -val;
                val += diff;
                // Without a sign, the constant token itself receives the new number.
                if (sign == null)
                    sign = expr;
                else
                    sign.next = expr.next;
                sign.val = val.ToString();
                formula = Parser.GetFormulaFromTokens(tplProp.startChain).Trim();
            }
            else // we know there is something more after the constant
            {  // e.g. CtlRecord("Width") + 14 
                // Case two: look for a "+ n" or "- n" that ends the formula and adjust that n,
                // taking the sign from the result. E.g. "CtlRecord("Width") + 14" with diff -20
                // gives val -6, so the sign becomes "-" and the constant "6". Only a constant
                // directly before the end of line qualifies.
                for (;expr.kind != Parser.TkKind.EOL; expr = expr.next)
                {
                    if (expr.val == "+" || expr.val == "-")
                    {
                        sign = expr;
                        expr = expr.next; // should be a constant 
                        if (expr.kind == Parser.TkKind.Long && expr.next.kind == Parser.TkKind.EOL)
                        {
                            val = (int)expr.obj;
                            if (sign != null && sign.val == "-")
                                val = -val;
                            val += diff;
                            sign.val = val < 0 ? "-" : "+";
                            expr.val = Math.Abs(val).ToString();
                            formula = Parser.GetFormulaFromTokens(tplProp.startChain).Trim();
                            break;
                        }
                    }
                }
            }
            // No adjustable constant was found, so the diff is prefixed as a new term. E.g. "Width
            // * 2" with diff 20 becomes "20 + Width * 2", and "INIT Width * 2" becomes "INIT 20 +
            // Width * 2"; a negative diff gives text such as "-20 + Width * 2".
            if (formula == null)
            {
                if (init)
                    formula = tplProp.startChain.val.TrimEnd() + " " + diff.ToString() + " + ";
                else
                    formula = diff.ToString() + " + ";
                formula += Parser.GetFormulaFromTokens(init ? tplProp.startChain.next : tplProp.startChain).Trim();
            }
            return formula;
        }

        //tplProp can refer to a constant or an expression
        public static bool ChangePositionFormula(TplProperty tplProp, TplProperty oldProp,
            int newValue, int old) 
        {
            // Equal values need no rewrite. When the old property had no formula, the new value is
            // written as a plain number followed by the space text of the old first token, if
            // there is one. Otherwise AdjustConstant shifts the constant found in tplProp's own
            // token chain by the difference. Every path returns true.
            if (newValue == old) 
                return true;
            Expression formula = oldProp.expr;
            string newFormula = null;
            if (formula == null) 
            {
                VisEngine.CreateOrSetTemplateProperty(tplProp.tpl, tplProp.Name, newValue + (oldProp.startChain == null ? "" : " " + oldProp.startChain.space));
                return true;
            }
            else 
            {
                newFormula = AdjustConstant(tplProp, newValue, old);
                VisEngine.CreateOrSetTemplateProperty(tplProp.tpl, tplProp.Name, newFormula);
                return true;
            }
        }
        #endregion

        /// <summary>
        /// Overridable default color when BackColor's formula yields null or a non-Color.
        /// </summary>
        public virtual Color backColorDefault { get { return System.Drawing.Color.White; } }

        [VisPropAtt(VisPropAtt.PropertyType.Property, null, PropertyCategory = "Common", ReadOnly = false,
        ShowInitially = false, ShortHelp = "The color of my inner area. Default: White.", Position = 11)]
        public virtual Color BackColor
        {
            // Evaluated once and cached. The setter also paints GuiInstance.BackColor when the
            // control exists.
            get
            {
                CmpProp cmpProp = propertyValues[BackColorID];
                if (cmpProp.state >= State.Updated)
                    return backColor;
                BackColor = toColor(EvalProp(BackColorID, backColorDefault), backColorDefault);
                return backColor;
            }
            set
            {
                backColor = value;
                SetUpdated(ref propertyValues[BackColorID]);
                if (GuiInstance != null)
                {
                    GuiInstance.BackColor = value;
                }
            }
        }

        public virtual Color borderColorDefault { get { return Color.Black; } }

        [VisPropAtt(VisPropAtt.PropertyType.Property, null, PropertyCategory = "Common", ReadOnly = false,
        ShowInitially = false, ShortHelp = "The color of my border. Default: Black.", Position = 12)]
        public virtual Color BorderColor
        {
            // Cached like BackColor, but the setter only stores the field and has no control
            // counterpart.
            get
            {
                CmpProp cmpProp = propertyValues[BorderColorID];
                if (cmpProp.state >= State.Updated)
                   return borderColor;
                BorderColor = toColor(EvalProp(BorderColorID, borderColorDefault), borderColorDefault);
                return borderColor;
            }
            set
            {
                borderColor = value;
                SetUpdated(ref propertyValues[BorderColorID]);
            }
        }

        public virtual int borderWeightDefault { get { return 1; } }

        [VisPropAtt(VisPropAtt.PropertyType.Property, null, PropertyCategory = "Common", ReadOnly = false,
        ShowInitially = false, ShortHelp = "Pixels across my border. Default: 1.", Position = 13)]
        public virtual int BorderWeight
        {
            // Negative values are logged and fall back to borderWeightDefault (1) through
            // toPosInt32. MouseMove, MouseUp and AssignAndAdjustCanvas read the cached field to
            // size borders.
            get
            {
                CmpProp cmpProp = propertyValues[BorderWeightID];
                if (cmpProp.state >= State.Updated)
                    return borderWeight;
                BorderWeight = toPosInt32(EvalProp(BorderWeightID, borderWeightDefault), borderWeightDefault);
                return borderWeight;
            }
            set
            {
                borderWeight = value;
                SetUpdated(ref propertyValues[BorderWeightID]);
            }
        }
        

        [VisPropAtt(VisPropAtt.PropertyType.Property, null, PropertyCategory = "Common", ReadOnly = false, Position = 14,
        ShortHelp = "When false, I ignore key press and delete/backspace. For text boxes it means that the user cannot edit the text. Default true.")]
        public bool Enabled
        {
            // Cached and not copied to GuiInstance. KeyDown and KeyPress read it to swallow
            // editing keys while it is false.
            get
            {
                CmpProp cmpProp = propertyValues[EnabledID];
                if (cmpProp.state >= State.Updated)
                    return enabled;
                Enabled = toBool(EvalProp(EnabledID, true), true);
                return enabled;
            }
            set
            {
                enabled = value;
                SetUpdated(ref propertyValues[EnabledID]);
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Property, null, LongHelp = "False if I am not visible.",
        PropertyCategory = "Common", ReadOnly = false, ShowInitially = false, ShortHelp = "False if I am not visible.",
        Position = 15)]
        public virtual bool Visible
        {
            // The setter also shows or hides GuiInstance. AssignAndAdjustCanvas reads the visible
            // field to decide whether this component enlarges its canvas.
            get
            {
                CmpProp cmpProp = propertyValues[VisibleID];
                if (cmpProp.state >= State.Updated)
                    return visible;
                Visible = toBool(EvalProp(VisibleID, true), true);
                return visible;
            }
            set
            {
                visible = value;
                SetUpdated(ref propertyValues[VisibleID]);
                if (GuiInstance != null)
                    GuiInstance.Visible = value;
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Property, null,
        LongHelp = "The component (canvas) where I am painted. Default: the Form.\nIt may scroll and clip me, but my Left and Top don't change.",
        PropertyCategory = "Common", ReadOnly = false, ShowInitially = false, ShortHelp = "The component (canvas) where I am painted. Default: the Form.",
        Position = 16)]
        public virtual ContainerComponent Canvas
        {
            // A form has no canvas: its property is marked Updated with null. Other components
            // default to the form, which EvalProp receives as its default and toCanvas falls back
            // to for null, Exit or non-container results. When evaluation was interrupted, null is
            // returned and the property stays unmarked.
            get 
            {
                CmpProp cmpProp = propertyValues[CanvasID];
                if (cmpProp.state >= State.Updated)
                    return canvas;
                if (this is VisForm)
                {
                    cmpProp.state = State.Updated;
                    return null;
                }
                VisForm form = Form();
                object canvasObj = EvalProp(CanvasID, form);
                if (VisEngine.ExitNow != null)
                    return null;
                this.Canvas = toCanvas(canvasObj, form);
                return canvas;
            }
            // Assigns the field only; registering with the container's component collection
            // happens in AddToCanvas.
            set
            {
                canvas = value;
                SetUpdated(ref propertyValues[CanvasID]);
            }
        }

        /// <summary>
        /// Registers with the canvas and, when visible, grows the canvas's virtual size so it
        /// covers this component's outer edge plus two border widths. It reads the bottom, right
        /// and borderWeight fields directly, so those must already be computed. E.g. bottom 200 and
        /// borderWeight 2 raise a virtualHeight below 204 to 204; a larger one is kept.
        /// </summary>
        public void AssignAndAdjustCanvas(ContainerComponent newCanvas)
        {
            AddToCanvas(newCanvas);
            if (this.visible)
            {
                if (this.bottom + 2 * this.borderWeight > canvas.virtualHeight)
                    canvas.virtualHeight = this.bottom + 2 * this.borderWeight;
                if (this.right + 2 * this.borderWeight > canvas.virtualWidth)
                    canvas.virtualWidth = this.right + 2 * this.borderWeight;
            }
        }

        /// <summary>
        /// A null canvas means the form. Moving to a different canvas removes this component from
        /// the old one first. AddVisComponent is called even when the canvas is unchanged.
        /// </summary>
        public void AddToCanvas(ContainerComponent newCanvas)
        {
            if (newCanvas == null)
                newCanvas = Form();
            if (newCanvas != canvas)
            {
                if (canvas != null)
                    canvas.RemoveVisComponent(this);
                canvas = newCanvas;
            }
            canvas.AddVisComponent(this);
        }


        /// <summary>
        /// Overridable default for ZOrder when its formula yields null or fails.
        /// </summary>
        public virtual int zOrderDefault { get { return 0; } }

        [VisPropAtt(VisPropAtt.PropertyType.Property, null, LongHelp = "On my canvas, I am above components with lower ZOrder.",
        PropertyCategory = "Common", ReadOnly = false, ShowInitially = false, Position = 17,
        ShortHelp = "On my canvas, I am above components with lower ZOrder.")]
        public virtual int ZOrder
        {
            // Cached integer of any sign; a higher value places this component above lower ones on
            // the same canvas.
            get
            {
                CmpProp cmpProp = propertyValues[ZOrderID];
                if (cmpProp.state >= State.Updated)
                    return zOrder;
                ZOrder = toInt32(EvalProp(ZOrderID, zOrderDefault), zOrderDefault);
                return zOrder;
            }
            set
            {
                zOrder = value;
                SetUpdated(ref propertyValues[ZOrderID]);
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Property, null, LongHelp = @"> 0. When tabbing through components on my canvas, I will be reached before components with higher TabOrder. Default: 0 (no tab stop). 
A cLabel with TabOrder will pass the tab on to the next TabOrder, e.g. a text box. A cLabel can have a short-cut key.",
        PropertyCategory = "Common", ReadOnly = false, ShowInitially = false, Position = 18,
        ShortHelp = "> 0. When tabbing through components on my canvas, I will be reached before components with higher TabOrder. Default: 0 (no tab stop).")]
        public virtual int TabOrder
        {
            // Negative values fall back to 0 through toPosInt32. In the setter, 0 turns off the
            // control's tab stop and leaves TabIndex as it was, while a positive value becomes
            // TabIndex and turns the stop on, e.g. 3 gives TabIndex 3. Without a GuiInstance, only
            // the field and the state change.
            get
            {
                CmpProp cmpProp = propertyValues[TabOrderID];
                if (cmpProp.state >= State.Updated)
                    return tabOrder;
                TabOrder = toPosInt32(EvalProp(TabOrderID, 0), 0);
                return tabOrder;
            }
            set
            {
                SetUpdated(ref propertyValues[TabOrderID]);
                tabOrder = value;
                if (GuiInstance == null)
                    return;
                if (tabOrder <= 0)
                    GuiInstance.TabStop = false;
                else
                {
                    GuiInstance.TabIndex = tabOrder;
                    GuiInstance.TabStop = true;
                }
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Property, null, LongHelp = "True when the user can move the component.",
        Position = 19, PropertyCategory = "Common", ReadOnly = false, ShowInitially = false, ShortHelp = "True when the user can move me.")]
        public bool Movable
        {
            // MouseDown and MouseMove read the movable field directly, so dragging follows
            // whatever this getter or its setter last stored.
            get
            {
                CmpProp cmpProp = propertyValues[MovableID];
                if (cmpProp.state >= State.Updated)
                    return movable;
                Movable = toBool(EvalProp(MovableID, false), false);
                return movable;
            }
            set
            {
                movable = value;
                SetUpdated(ref propertyValues[MovableID]);
            }
        }
        #endregion

        #region virtual functions

        /// <summary>
        /// Hit-tests a physical point against the component's physical rectangle. A component
        /// narrower or shorter than 4 physical pixels gets a margin so it stays clickable. E.g.
        /// width 2 at zoom 1 gives dw = (5 - 2) / 2 = 1, widening the right edge by one pixel.
        /// </summary>
        public virtual bool InClickArea(Point point)
        {
            int dw = PhyS(width) >= 4 ? 0 : (5 - PhyS(width)) / 2;
            int dh = PhyS(height) >= 4 ? 0 : (5 - PhyS(height)) / 2;
            if (point.X >= RelativeX(left - dw) && point.X < RelativeX(left) + PhyS(width) + dw
                && point.Y < RelativeY(top) + PhyS(height) + dh && point.Y >= RelativeY(top) - dh)
                return true;
            return false;
        }

        /// <summary>
        /// Compares the smaller side of each component from the cached fields; e.g. 10x200 counts
        /// as smaller than 40x40 because 10 &lt; 40.
        /// </summary>
        public virtual bool Smaller(VisComponent comp1, VisComponent comp2) //return true if comp1 is smaller than comp2
        {
            int min1 = Math.Min(comp1.width, comp1.height);
            int min2 = Math.Min(comp2.width, comp2.height);
            return min1 < min2;
        }
        #endregion // virtual functions

        #region Methods

        [VisPropAtt(VisPropAtt.PropertyType.Method, null, ShowInitially = false, ShortHelp = @"e.g. Me !Bundle(lblActivity !staff)[Last] Find the bundle of Activity lables 
that refer to me through their staff property. Select the Last in the bundle")]
        public BundleRef Bundle(Expression propRef)
        {
            // Accepts a reference to a design or value property whose formula is a Find expression
            // belonging to this template. If the template that owns that property is not yet
            // Updated, ExitNow is set to a CrossRef with index -1 and null is returned so the
            // engine can retry. An empty row bundle gives null. Otherwise the Find is evaluated
            // and ordered against the first instance's template, and a source BundleRef at index 0
            // into the child bundle for that Find is returned.
            TplProperty tplProp = null;
            DesignPropRef designPropRef = propRef as DesignPropRef;
            ValPropertyRef valPropertyRef = propRef as ValPropertyRef;
            if (designPropRef != null)
                tplProp = designPropRef.tplProp;
            else if (valPropertyRef != null)
                tplProp = valPropertyRef.tplProp;
            if (tplProp == null || !(tplProp.expr is FindExpr))
            {
                Token curToken = VisEngine.curExprToken;
                ErrorLog.Log(ErrorMode.RunTime, Priority.Error, tpl, VisEngine.curTplProp, "The parameter doesn't refer to a Find-property", curToken, Index());
                return null;
            }
            FindExpr findExpr = tplProp.expr as FindExpr;
            // pos links the Find property to its child bundle, since childBundles is indexed in
            // the same order as tpl.findProperties.
            int pos = tpl.findProperties.IndexOf(tplProp);
            if (pos < 0)
            {
                Token curToken = VisEngine.curExprToken;
                ErrorLog.Log(ErrorMode.RunTime, Priority.Error, tpl, VisEngine.curTplProp, "The Find-property doesn't refer to me", curToken, Index());
                return null;
            }

            if (tplProp.tpl.cmpProp.state < State.Updated)
            {
                VisEngine.ExitNow = new VisEngine.CrossRef(null, tplProp.tpl.cmpProp, -1, VisEngine.curExprToken);
                return null;
            }
            Bundle bundle = tplProp.tpl.RowBundle;
            if (bundle.Instances.Count == 0)
                return null;
            VisComponent targetCmp = bundle.Instances[0].cmp;
            findExpr.EvalAndOrder(this, targetCmp.tpl);
            if (VisEngine.ExitNow != null)
                return null;
            BundleRef bundleRef = null;
            if (childBundles != null)
                bundleRef = new BundleRef(childBundles[pos], true, 0, null, findExpr);
            return bundleRef;
        }

        #endregion // Methods

        #region Handler methods
        /// <summary>
        /// Runs the named event handler, starting at this component and moving up through each
        /// canvas. Nothing runs while the form template is updating. An evaluated handler stops the
        /// walk when it sets SystemItems.Handled or when DefaultHandled is true. Mouse and focus
        /// events pass true, so only the nearest handler runs; key events pass false, so handlers
        /// on every canvas run until one sets Handled. ExitNow or an unexpected exception also
        /// stops it.
        /// </summary>
        public void ExecuteHandler(string handlerName, bool DefaultHandled)
        {
            Template cmpTpl = tpl;
            if (tpl.FormTpl.updating)
                return;
            CmpProp savCmpProp = VisEngine.curCmpProp;
            VisComponent savCmp = VisEngine.curCmp;
            Token savToken = VisEngine.curExprToken;
            // Cleared so only a handler in this dispatch can end the propagation for key events.
            SystemItems.Handled = false;

            #region Traverse up the chain of canvases until a handler is found or SystemItems.Handled is set
            for (VisComponent nextCmp = this; nextCmp != null; nextCmp = nextCmp.canvas)
            {
                VisEngine.curCmp = nextCmp;
                cmpTpl = VisEngine.curCmp.tpl;
                EvtInfo evtInfo = null;
                if (cmpTpl.Info.EventByName.TryGetValue(handlerName, out evtInfo))
                {
                    TplPropEvent tplEvent = cmpTpl.evtPropArray[evtInfo.propIndex];
                    if (tplEvent.expr != null)
                    {
                        try
                        {
                            VisEngine.curTemplate = cmpTpl;
                            VisEngine.curTplProp = cmpTpl.evtPropArray[evtInfo.propIndex];//only for debugging                            
                            tplEvent.expr.Eval(VisEngine.curCmp, cmpTpl);
                            cmpTpl = tpl;// tpl can now have been changed
                            if (SystemItems.Handled || DefaultHandled)
                            {
                                break;
                            }
                            if (VisEngine.ExitNow != null)
                            {
                                break;
                            }
                        }
                        catch (LoggedException)
                        {
                        }
                        catch (Exception x)
                        {
                            Token errToken = VisEngine.curExprToken;
                            ErrorLog.Log(ErrorMode.RunTime, Priority.Error, cmpTpl, tplEvent, x.Message, errToken, Index());
                            break;
                        }
                    }
                }
            }
            #endregion
            // Restores the engine's current component, property, template and token, so an
            // evaluation that was running when the event arrived continues in its own context. The
            // template and property are taken from the saved CmpProp.
            VisEngine.curCmp = savCmp;
            VisEngine.curCmpProp = savCmpProp;
            VisEngine.curTemplate = savCmpProp.tplProp.tpl;
            VisEngine.curTplProp = savCmpProp.tplProp;
            VisEngine.curExprToken = savToken;
        }
        #endregion

        #region Common Event Handlers
        
        /// <summary>
        /// Takes the modifier flags straight from the key event, so each one is set independently.
        /// </summary>
        protected void updateKeyVariables(KeyEventArgs e)
        {
            SystemItems.Key = e.KeyData;
            SystemItems.AltPressed = e.Alt;
            SystemItems.CtrlPressed = e.Control;
            SystemItems.ShiftPressed = e.Shift;
        }

        /// <summary>
        /// Each flag is true only when that modifier is the only one held. With Ctrl+Shift, both
        /// CtrlPressed and ShiftPressed are false.
        /// </summary>
        protected void updatePressed()
        {
            SystemItems.AltPressed = Control.ModifierKeys == Keys.Alt;
            SystemItems.CtrlPressed = Control.ModifierKeys == Keys.Control;
            SystemItems.ShiftPressed = Control.ModifierKeys == Keys.Shift;
        }

        /// <summary>
        /// Stores the pointer in logical coordinates, so handlers see positions in the same units
        /// as Left and Top; e.g. physical 90 at zoom 1.5 with no scroll gives 60.
        /// </summary>
        protected void updateMouseVariables(MouseEventArgs e)
        {
            updatePressed();
            SystemItems.MouseX = LogicalX(e.X);
            SystemItems.MouseY = LogicalY(e.Y);
            SystemItems.MouseButton = e.Button;
            SystemItems.MouseDelta = e.Delta;
        }

        public virtual void Paint(PaintEventArgs e)
        {
        }

        /// <summary>
        /// Routes the control's WinForms events to the virtual handlers below. Each call adds
        /// another subscription, so calling it twice for one control runs every handler twice.
        /// </summary>
        public void AttachControlEvents(Control ctrl)
        {
            ctrl.MouseEnter += new EventHandler(MouseEnter);
            ctrl.MouseMove += new MouseEventHandler(MouseMove);
            ctrl.MouseLeave += new EventHandler(MouseLeave);
            ctrl.MouseHover += new EventHandler(MouseHover);
            ctrl.MouseDown += new MouseEventHandler(MouseDown);
            ctrl.MouseUp += new MouseEventHandler(MouseUp);

            ctrl.GotFocus += new EventHandler(GotFocus);
            ctrl.LostFocus += new EventHandler(LostFocus);
            ctrl.Click += new EventHandler(Click);
            ctrl.DoubleClick += new EventHandler(DoubleClick);

            ctrl.KeyDown += new KeyEventHandler(KeyDown);
            ctrl.KeyPress += new KeyPressEventHandler(KeyPress);
            ctrl.KeyUp += new KeyEventHandler(KeyUp);
        }
        #endregion

        #region Keyhandling
        /// <summary>
        /// Records this component as the form's key focus; GotFocus calls it before the template
        /// handler runs, and Click compares against it.
        /// </summary>
        public void SetKeyFocus()
        {
            VisForm form = Form();
            form.keyFocus = this;
        }

        /// <summary>
        /// For a form, returns that form's own keyFocus; for any other argument, returns the
        /// keyFocus of this component's form.
        /// </summary>
        public VisComponent GetKeyFocus(VisComponent cmp)
        {
            if (cmp is VisForm)
                return ((VisForm)cmp).keyFocus;
            return Form().keyFocus;
        }
        #endregion

        #region MouseHandling
        [VisPropAtt(VisPropAtt.PropertyType.Eventhandler, null, Position = 10,
        ShortHelp = "The mouse pointer points at me.", PropertyCategory = "EventHandler", ReadOnly = false, LongHelp = @"The mouse pointer points at me.
Is followed by MouseLeave for the previous component and MouseMove for me.")]
        public virtual void MouseEnter(object sender, EventArgs e)
        {
            // Passes true for DefaultHandled, so only the nearest MouseEnter handler on the canvas
            // chain runs.
            ExecuteHandler("MouseEnter", true);
        }

        [VisPropAtt(VisPropAtt.PropertyType.Eventhandler, null, Position = 11,
        ShortHelp = "The mouse pointer moved over me.", LongHelp = @"The mouse pointer moved over me.
Depending on the move speed, the system generates more or less mouse move events.",
        PropertyCategory = "EventHandler", ReadOnly = false)]
        public virtual void MouseMove(object sender, MouseEventArgs e)
        {
            // During a drag the state is worked out again on every move: Moved when |OldLeft -
            // MouseX| + |OldTop - MouseY| exceeds 1, otherwise Init. MouseX and MouseY still hold
            // the previous event's position, because updateMouseVariables runs only after this
            // block.
            if (Moving != VisComponent.Move.No)
            {
                if (Math.Abs(SystemItems.OldLeft - SystemItems.MouseX) + Math.Abs(SystemItems.OldTop - SystemItems.MouseY) > 1)
                    Moving = VisComponent.Move.Moved;
                else Moving = VisComponent.Move.Init;
                if (Canvas == null)
                    return;
                if (movable)
                {
                    // b is the physical border weight. Each rectangle reaches b + 1 beyond the
                    // body on every side, so the border and one extra pixel are repainted at both
                    // the old and the new place.
                    int b = PhyS(this.borderWeight);               
                    Rectangle precRect = new Rectangle(RelativeX(left) - b - 1, RelativeY(top) - b - 1, PhyS(width) + 2 * b + 2, PhyS(height) + 2 * b + 2);
                    this.Canvas.GuiInstance.Invalidate(precRect);
                    Expression expr = tpl.propLeft.expr;
                    // Only a position with no formula or an INIT formula follows the mouse; a live
                    // formula keeps its own value. The step is the logical distance since the last
                    // event, e.g. going from MouseX 40 to a pointer at 43 adds 3 to left.
                    if (expr == null || expr.Init)
                        Left = left + LogicalX(e.X) - SystemItems.MouseX;
                    expr = tpl.propTop.expr;
                    if (expr == null || expr.Init)
                        Top = top + LogicalY(e.Y) - SystemItems.MouseY;
                    Rectangle newRect = new Rectangle(RelativeX(left) - b - 1, RelativeY(top) - b - 1, PhyS(width) + 2 * b + 2, PhyS(height) + 2 * b + 2);                                       
                    this.Canvas.GuiInstance.Invalidate(newRect);
                    // Update repaints the invalidated areas at once, so the component tracks the
                    // pointer without waiting for the next paint message.
                    this.Canvas.GuiInstance.Update();
                }
            }
            // Records this position so the next MouseMove measures its step from here.
            updateMouseVariables(e);
            ExecuteHandler("MouseMove", true);
        }

        [VisPropAtt(VisPropAtt.PropertyType.Eventhandler, null, Position = 12, ShowInitially = false,
        ShortHelp = "The mouse pointer rests on me.", PropertyCategory = "EventHandler", ReadOnly = false, LongHelp = @"The mouse pointer rests on me.
At present, uVis components such as Box and PieSlice cannot generate MouseHover reliably.")]
        public virtual void MouseHover(object sender, EventArgs e)
        {
            ExecuteHandler("MouseHover", true);
        }

        [VisPropAtt(VisPropAtt.PropertyType.Eventhandler, null, Position = 13, ShowInitially = false,
        ShortHelp = "The mouse pointer moved to another component.", PropertyCategory = "EventHandler", ReadOnly = false, LongHelp = @"The mouse pointer moved to another component.
Before this event, the new component gets a MouseEnter.")]
        public virtual void MouseLeave(object sender, EventArgs e)
        {
            ExecuteHandler("MouseLeave", true);
        }

        [VisPropAtt(VisPropAtt.PropertyType.Eventhandler, null, Position = 14, ShortHelp = "A mouse button is pressed on me.",
        PropertyCategory = "EventHandler", ReadOnly = false, LongHelp = "A mouse button is pressed on me.")]
        public virtual void MouseDown(object sender, MouseEventArgs e)
        {
            // Saves the current position and size so MouseUp can put the component back after a
            // press that did not move it, and so the Moved handler can read where it was.
            SystemItems.OldLeft = left;
            SystemItems.OldWidth = width;
            SystemItems.OldTop = top;
            SystemItems.OldHeight = height;
            ExecuteHandler("MouseDown", true);
            // Dragging is armed only after the MouseDown handler has run, so a handler that
            // changes Movable affects this press.
            if (movable)
                Moving = VisComponent.Move.Init;
        }

        [VisPropAtt(VisPropAtt.PropertyType.Eventhandler, null, Position = 15, ShortHelp = "A mouse button is released over me.",
        PropertyCategory = "EventHandler", ReadOnly = false, LongHelp = "A mouse button is released over me.")]
        public virtual void MouseUp(object sender, MouseEventArgs e)
        {
            // A real drag fires the Moved handler. A press that never passed the threshold puts
            // left and top back to the values saved at MouseDown, writing the fields directly so
            // their property states stay as they are, and repaints the old and new areas. Moving
            // is cleared before the MouseUp handler runs.
            updateMouseVariables(e);
            if (Moving == VisComponent.Move.Moved)
            {
                ExecuteHandler("Moved", true);
            }
            else if (Moving == VisComponent.Move.Init)
            {
                if (Canvas == null)
                    return;
                int b = PhyS(this.borderWeight);
                Canvas.GuiInstance.Invalidate(new Rectangle(RelativeX(left) - b, RelativeY(top) - b, PhyS(width) + 2 * b, PhyS(height) + 2 * b));
                left = SystemItems.OldLeft;
                top = SystemItems.OldTop;
                Canvas.GuiInstance.Invalidate(new Rectangle(RelativeX(left) - b, RelativeY(top) - b, PhyS(width) + 2 * b, PhyS(height) + 2 * b));
            }
            Moving = VisComponent.Move.No;
            ExecuteHandler("MouseUp", true);
        }
        #endregion


        #region Keyboard Handling

        [VisPropAtt(VisPropAtt.PropertyType.Eventhandler, null, Position = 30, ShortHelp = "I got keyboard focus and can receive keystrokes.",
        PropertyCategory = "EventHandler", ReadOnly = false, LongHelp = "I got keyboard focus and can receive keystrokes.")]
        public virtual void GotFocus(object sender, EventArgs e)
        {
            // Records key focus first, so a GotFocus handler that calls GetKeyFocus already sees
            // this component.
            SetKeyFocus();
            ExecuteHandler("GotFocus", true);
        }

        [VisPropAtt(VisPropAtt.PropertyType.Eventhandler, null, Position = 31, ShortHelp = "I stopped receiving keystrokes.",
        PropertyCategory = "EventHandler", ReadOnly = false, LongHelp = "I stopped receiving keystrokes.")]
        public virtual void LostFocus(object sender, EventArgs e)
        {
            ExecuteHandler("LostFocus", true);
        }

        [VisPropAtt(VisPropAtt.PropertyType.Eventhandler, null, Position = 1, ShowInitially = true,
        ShortHelp = "The user clicked me with the mouse, Enter, etc.", PropertyCategory = "EventHandler", ReadOnly = false)]
        public virtual void Click(object sender, EventArgs e)
        {
            // A click that ends a drag is ignored. Otherwise focus is given first when this
            // component is not already the key focus, so the GotFocus handler runs before the
            // Click handler.
            if (Moving != VisComponent.Move.Moved)
            {
                if (this != GetKeyFocus(this))
                    GotFocus(sender, e);
                ExecuteHandler("Click", true);
            }
        }

        [VisPropAtt(VisPropAtt.PropertyType.Eventhandler, null, Position = 2,
        ShortHelp = "The user double-clicked me. Preceded by a Click event.", PropertyCategory = "EventHandler",
        ReadOnly = false, LongHelp = "The user double-clicked me. Preceded by a Click event.")]
        public virtual void DoubleClick(object sender, EventArgs e)
        {
            ExecuteHandler("DoubleClick", true);
        }

        [VisPropAtt(VisPropAtt.PropertyType.Eventhandler, null, Position = 20, ShortHelp = "The user has moved me.",
        PropertyCategory = "EventHandler", ReadOnly = false, LongHelp = @"The user has moved me.
System.OldLeft and OldTop show the previous location.")]
        public virtual void Moved(object sender, EventArgs e)
        {
            // MouseUp fires the Moved handler through ExecuteHandler directly, not through this
            // method.
            ExecuteHandler("Moved", true);
        }

        [VisPropAtt(VisPropAtt.PropertyType.Eventhandler, null, Position = 21, ShortHelp = "The user has resized me.",
        PropertyCategory = "EventHandler", ReadOnly = false, LongHelp = @"The user has resized me.
System.OldWidth and OldHeight show the previous size.")]
        public void Resized(object sender, EventArgs e)
        {
            ExecuteHandler("Resized", true);
        }

        [VisPropAtt(VisPropAtt.PropertyType.Eventhandler, null, Position = 34, ShortHelp = "The user pressed a key while I have focus.",
        PropertyCategory = "EventHandler", ReadOnly = false, LongHelp = @"The user pressed a key while I have focus.
Responds to visible keys (e.g. B and +) as well as invisible keys (e.g. Key.Enter and Key.Delete).")]
        public virtual void KeyDown(object sender, KeyEventArgs e)
        {
            // A disabled component swallows Delete and Backspace and marks them handled, so text
            // cannot be removed. Other keys still reach the handlers with DefaultHandled false, so
            // they may run on every canvas up the chain.
            if (!Enabled && (e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back))
            {
                e.Handled = true;
                SystemItems.Handled = true;
            }
            else
            {
                updateKeyVariables(e);
                ExecuteHandler("KeyDown", false);
            }
        }


        [VisPropAtt(VisPropAtt.PropertyType.Eventhandler, null, Position = 35, ShortHelp = "The user clicked a visible character key (e.g. B or +) while I have focus.",
        PropertyCategory = "EventHandler", ReadOnly = false, LongHelp = @"The user clicked a visible character key (e.g. B or +) while I have focus.
Occurs repeatedly when the user keeps the key down.")]
        public virtual void KeyPress(object sender, KeyPressEventArgs e)
        {
            // A disabled component swallows character keys typed without Ctrl or Alt. Those flags
            // were last written by updateKeyVariables in KeyDown or KeyUp, since KeyPress does not
            // update them.
            if (!Enabled && !SystemItems.CtrlPressed && !SystemItems.AltPressed)
            {
                e.Handled = true;
                SystemItems.Handled = true;
            }            
            else
                ExecuteHandler("KeyPress", false);
        }

        [VisPropAtt(VisPropAtt.PropertyType.Eventhandler, null, Position = 36, ShortHelp = "The user released a key while I have focus.",
        PropertyCategory = "EventHandler", ReadOnly = false, LongHelp = "The user released a key while I have focus.\nResponds to all kinds of keys.")]
        public virtual void KeyUp(object sender, KeyEventArgs e)
        {
            // The key variables are refreshed before the handler runs, so a KeyUp handler reads
            // this key and its modifiers.
            updateKeyVariables(e);
            ExecuteHandler("KeyUp", false);
        }
        #endregion

        #region Destructor
        /// <summary>
        /// Marks the component disposed and disposes its control only when that control has a
        /// parent. It then removes the component from its canvas's dictionary without calling
        /// RemoveVisComponent. GuiInstance keeps its reference after disposal.
        /// </summary>
        public virtual void Dispose()
        {
            this.Disposed = true;
            if (GuiInstance != null && GuiInstance.Parent != null)
            {
                GuiInstance.Dispose();
            }
            if (canvas != null)
            {
                canvas.dictComponents.Remove(this);
                // Setting this to false forces the algorithm to recalculate the order
                canvas.scrollAndOrderUpdated = false;
            }
        }
        #endregion // Destructor

    
        public static bool loadRecords = true;
    }
    
}

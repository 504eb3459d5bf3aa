using System;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Data;

namespace VisTool{
/// <summary>
/// Label drawn directly with GDI+ and no native control. Fast, and supports rotation, wrapping and
/// auto-sizing.
/// </summary>
[VisClassAtt( ToolboxCategory="Control", ShortHelp="Label with a text - fast", Icon="label.png")]
public class Label : VisComponent{
public static Font DefaultFont = new Font( "Tahoma", 8.2f, FontStyle.Regular, GraphicsUnit.Point, 0);
 
public static int TextHeightID;
public float textHeight; // font properties
public static int TextWidthID;
public float textWidth; // font properties

public static int TextID;
public string text;
public static int AlignID;
int align = 0;
public static int TextColorID;
public Color textColor;
public static int AutoSizeID;
public bool autoSize;
public static int WordWrapID;
bool wordWrap = false;
public static int RotationAngleID;
double rotationAngle = 0;
public static int PaddingTopID;
int paddingTop = 2;
public static int PaddingLeftID;
int paddingLeft = 2;
public static int PaddingBottomID;
int paddingBottom = 2;
public static int PaddingRightID;
int paddingRight = 2;
Font font;
public static int FontNameID;
FontFamily fontFamily = Label.DefaultFont.FontFamily;
string fontName;
static string fontNameDefault = "Tahoma";
public static int FontSizeID;
float fontSize = 8.2f;
public static int BoldID;
bool bold = false;
public static int ItalicID;
bool italic = false;
public static int UnderlineID;
bool underline = false;
/// <summary>
/// This flag makes text measurement happen at most once between ResetUpdated calls.
/// </summary>
public bool sizeUpdated=false;

public Label( int targetCount, DataRow row, Template tpl) : base( targetCount, row, tpl)
{}

/// <summary>
/// The measurement flag is cleared together with the base state so the next update cycle measures
/// again.
/// </summary>
override public void ResetUpdated() {
  sizeUpdated = false;
  base.ResetUpdated();
}
/// <summary>Update the size properties of my font</summary>
public void UpdateSize( int sourceID){
  // The text has already been measured in this cycle.
  if ( sizeUpdated) return;
  CmpProp x = propertyValues[ sourceID];
  // The triggering property is computed already in this refresh, so it needs no measuring.
  if ( x.state >= State.Updated) return;
  FontStyle style = FontStyle.Regular; 
  // Each of these reads can evaluate a formula, so ExitNow is checked after every one and the
  // method stops if evaluation is aborted.
  if ( Bold) style = FontStyle.Bold;
  if ( VisEngine.ExitNow != null) return; 
  if ( Italic) style |= FontStyle.Italic;
  if ( VisEngine.ExitNow != null) return;
  if ( Underline) style |= FontStyle.Underline;
  if ( VisEngine.ExitNow != null) return;
  // Reading FontName also sets fontFamily as a side effect. That family is used just below.
  string fname = FontName;
  if ( VisEngine.ExitNow != null) return;
  try {
    // The size is scaled by Zoom2 so measurement happens in physical pixels.
    if ( font != null && font != DefaultFont) font.Dispose(); // The previous measurement's font
    font = new Font( fontFamily, FontSize*SystemItems.Zoom2, style);
  }catch( Exception e) {
    ErrorLog.Log( ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, VisEngine.curTplProp,
      e.Message, VisEngine.curExprToken, Index());
    // If the font cannot be created, the error is logged and the label falls back to Tahoma 8.2 so
    // measuring can continue.
    font = DefaultFont;
  } //end fontfamily call failure
  SizeF s;
  using Bitmap bitmap = new Bitmap(1,1);
  using Graphics graph = Graphics.FromImage( bitmap);
  using StringFormat format = new StringFormat();
  if ( !WordWrap) format.FormatFlags = StringFormatFlags.NoWrap;
  string txt = Text;
  // Empty text is measured as "A", so an empty label still gets the height of one line.
  if ( string.IsNullOrEmpty( text)) txt = "A";
  if ( wordWrap) {
    if ( sourceID == WidthID) x.state = State.Old;
    // With wrapping on, the layout width is the physical inner width, meaning Width minus the left
    // and right padding.
    s = graph.MeasureString( txt, font,
      PhyS( base.Width - PaddingLeft - PaddingRight), format);
    // Dividing by Zoom2 turns measured physical pixels back into logical units.
    TextHeight = s.Height / SystemItems.Zoom2;
    TextWidth = s.Width / SystemItems.Zoom2;
    if ( AutoSize) {
      // Only the height follows the text here. The width stays as given, because it sets the wrap
      // width. For example, textHeight 13.6 gives (int)14.6 = 14, plus padding 2+2, so 18.
      base.Height = (int) (textHeight+1) + PaddingTop + PaddingBottom;
    } //end AutoSize
  } else { //no wordwrap
    // A width of 32000 is effectively unlimited, so a line without wrapping is never cut by the
    // layout.
    s = graph.MeasureString( txt, font, 32000, format);
    textHeight = s.Height / SystemItems.Zoom2;
    textWidth = s.Width / SystemItems.Zoom2;
    propertyValues[ TextWidthID].state = State.Updated;
    if ( AutoSize) {
      // Adding 1 before truncating rounds up partial pixels, so the last glyph is not clipped.
      base.Width = (int) (textWidth+1) + PaddingLeft + PaddingRight;
      base.Height = (int) (textHeight+1) + PaddingTop + PaddingBottom;
    } //end AutoSize
  } //end no wordwrap
  // The measured sizes are marked updated so their getters do not start a new measurement.
  propertyValues[ TextHeightID].state = State.Updated;
  propertyValues[ TextWidthID].state = State.Updated;
  sizeUpdated = true; return;

}

/// <summary>My top edge. Use for property evaluation.</summary>
override public int Top { 
  // Every position and size getter measures first, because AutoSize may change Width or Height.
  // The constant returned on ExitNow is only a placeholder.
  get { UpdateSize( TopID);
    if ( VisEngine.ExitNow != null) return 10;
    return base.Top;
  } set { base.Top = value;}
}

/// <summary>My height</summary>
/// <remarks>May be a formula or property. Initialized to Bottom - Top.  Init=TILDE.</remarks>
  override public int Height {
  get {
    UpdateSize( HeightID);
    if ( VisEngine.ExitNow != null) return 20;
    return base.Height;
  } set { base.Height = value;}
}

/// <summary>My bottom edge. Height can be used to set this. UpdateSize may
/// modify Height. Use this for plotting.</summary>
override public int Bottom { 
  get { UpdateSize( BottomID);
    if ( VisEngine.ExitNow != null) return 30;
    return base.Bottom;
  } set { base.Bottom = value;}
}

/// <summary>My left edge. Use this for plotting</summary>
  override public int Left { 
  get { UpdateSize( LeftID);
    if ( VisEngine.ExitNow != null) return 10;
    return base.Left;
  } set { base.Left = value;}
}

/// <summary>My width</summary>
/// <remarks>May be a formula or property. Initialized to Left + PhysicalWidth.   Init=TILDE.</remarks>
override public int Width {
  get {
    UpdateSize( WidthID);
    if ( VisEngine.ExitNow != null) return 50;
    return base.Width;
  } set { base.Width = value;}
}

/// <summary>My right edge. Use instead of width.  UpdateSize may
/// modify Width. Use this for plotting.</summary>
override public int Right { 
  get { UpdateSize( RightID);
    if ( VisEngine.ExitNow != null) return 60;
    return base.Right;
  } set { base.Right = value;}
}

/// <summary covers=BorderWeight>Width in pixels of my border.</summary>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, PropertyCategory="Common", ReadOnly=false, ShowInitially=false, ShortHelp="Pixels across my border. Default: 0 (no border).", Position=13)]
override public int BorderWeight {
  get {return base.BorderWeight;}
}

/// <summary>
/// A label has no border by default.
/// </summary>
public override int borderWeightDefault {
  get { return 0;}
}

/// <summary>
/// An empty default color means no background fill, so the label is transparent.
/// </summary>
public override Color backColorDefault {
  get {return Color.Empty;}
}

/// <summary> Color of my inner area. By default, I am transparent.
/// Initially: no color.</summary>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, PropertyCategory="Common", ReadOnly=false, ShowInitially=false, ShortHelp="The color of my inner area. Default: No color.", Position=11)]
override public Color BackColor {
  get { return base.BackColor; }
}

/// <summary>Height of the text in pixels</summary> 
/// <remarks>This height includes the interline spacing, not just the ascents/descents of the letters.</remarks>
[VisPropAtt( VisPropAtt.PropertyType.Property, "' Read only", ReadOnly=true, ShowInitially=false, Position=0, ShortHelp="The height of the text in pixels.")]
public float TextHeight {
  get {
    // Measuring fills textHeight. The value is read-only for users.
    UpdateSize( TextHeightID); 
    if ( VisEngine.ExitNow != null) return 20;
    return textHeight;
  }
  set { textHeight = value; SetUpdated( ref propertyValues[ TextHeightID]);
  }
}
 
/// <summary>Width of the text in pixels</summary> 
/// <remarks>When there are several lines, this is the width of the longest one.</remarks>
[VisPropAtt( VisPropAtt.PropertyType.Property, "' Read only", ReadOnly=true, ShowInitially=false, Position=1, ShortHelp="The width of the text in pixels.")]
public float TextWidth {
  get {
    UpdateSize( TextWidthID); 
    if ( VisEngine.ExitNow != null) return 50;
    return textWidth;
  }
  set { textWidth = value; SetUpdated( ref propertyValues[ TextWidthID]);}
}

/// <summary>My text. May contain several lines.</summary> 
/// <remarks>Lines may be separated by a space with a new line when Wordwrap is True. Or you can compute a line separator with <tt>T1 + System.NewLine() + T2</tt>. It is a function that returns a character.</remarks>
/// <value>T_string. Not null.
/// Initially: "No text"</value>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, ReadOnly=false, ShowInitially=true, Position=2, ShortHelp="My text. May contain several lines, e.g. computed with T1 + System.NewLine() + T2.")]
public string Text {
  // The text is evaluated on first read, with "No text" as the fallback.
  get {
    CmpProp x = propertyValues[ TextID];
    if ( x.state >= State.Updated) return text;
    String defTxt = "No text";
    Text = toString( EvalProp( TextID, defTxt), defTxt);
    return text;
  }
  set {
    text = value;
    SetUpdated( ref propertyValues[ TextID]);
  }
}

/// <summary> Horizontal alignment of my text: 0, 1, 2 meaning Left, Center, Right
/// Initially LeftAligned</summary>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, PropertyCategory="Special", ReadOnly=false, ShortHelp="Horizontal alignment of my text: 0 (Left), 1 (Center), 2 (Right). Default: 0 (Left)", Position=6)]
public int Align {
  get {
    CmpProp x = propertyValues[ AlignID];
    if ( x.state >= State.Updated) return align;
    // toPosInt32 falls back to 0, which means Left. In Paint, any value of 2 or more acts as
    // Right.
    Align = toPosInt32( EvalProp( AlignID, 0), 0);
    return align; 
  } set { align = value; SetUpdated( ref propertyValues[ AlignID]); 
  }
}

/// <summary>Color of my text</summary> 
/// <value>Type is <tt>Color</tt>. Default is <tt>Color.Black</tt>.</value>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, ReadOnly=false, ShowInitially=false, Position=5, ShortHelp="The color of my text. Default: black.")]
public Color TextColor {
  get {
    CmpProp x = propertyValues[ TextColorID];
    if ( x.state >= State.Updated) return textColor;
    TextColor = toColor( EvalProp( TextColorID, Color.Black), Color.Black);
    return textColor; 
  } set { textColor = value; SetUpdated( ref propertyValues[ TextColorID]); 
  }
}

/// <summary>True when my height is determined by the text (and width is also, when Wordwrap false)</summary>
/// <remarks>Formulas in Width and Height are ignored when True.</remarks>
/// <value>Type is <tt>Boolean</tt>. Default is <tt>False</tt>.</value>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, ShowInitially=true, Position=7,
  LongHelp="When true, my Height is determined by the text and if not Wordwrap, also my Width. Default: false.\n Formulas in Width and Height are ignored",
  ShortHelp = "When true, my Height is determined by the text and if not Wordwrap, also my Width. Default: false.")]
public bool AutoSize {
  get {
    CmpProp x = propertyValues[ AutoSizeID];
    if ( x.state >= State.Updated) return autoSize;
    // When true, UpdateSize overwrites Width and Height, so their formulas have no effect.
    AutoSize = toBool( EvalProp( AutoSizeID, false), false);
    return autoSize; 
  } set { autoSize = value; SetUpdated( ref propertyValues[ AutoSizeID]); 
  }
}

/// <summary>True when longer lines are wrapped to the next line when they are too long.</summary>
/// <value>Type is <tt>Boolean</tt>. Default is <tt>False</tt>.</value>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, ShowInitially=true, Position=8, ShortHelp="When true, long lines are wrapped to the next line. Default: false.")]
public bool WordWrap {
  get {
    CmpProp x = propertyValues[ WordWrapID];
    if ( x.state >= State.Updated) return wordWrap;
    WordWrap = toBool( EvalProp( WordWrapID, false), false);
    return wordWrap;
  } set { wordWrap = value; SetUpdated( ref propertyValues[ WordWrapID]); 
  }
}

/// <summary> Angle to rotate around the top-left corner. In degrees, 180 means upside down.</summary>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, ShowInitially=false, Position=9, 
  ShortHelp="Rotate the text these degrees around the top-left corner. Default: 0")]
public double RotationAngle {
  get {
    CmpProp x = propertyValues[ RotationAngleID];
    if ( x.state >= State.Updated) return rotationAngle;
    // The angle is in degrees, and Paint rotates about the top-left corner.
    RotationAngle = toDouble( EvalProp( RotationAngleID, 0.0), 0.0);
    return rotationAngle; 
  } set { rotationAngle = value; SetUpdated( ref propertyValues[ RotationAngleID]); 
  }
}

/// <summary>Number of <b>physical</b> pixels between the top border and the top of the text.</summary> 
/// <remarks>This is only shown when my height exceeds the text height.</remarks>
/// <value>Type is <tt>T_int</tt>. Default is <tt>2</tt>.</value>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, ShowInitially=false, Position=10, ShortHelp="Pixels between my top border and the top of my text. Default: 2.")]
public int PaddingTop {
  get {
    CmpProp x = propertyValues[ PaddingTopID];
    if ( x.state >= State.Updated) return paddingTop;
    PaddingTop = toPosInt32( EvalProp( PaddingTopID, 2), 2);
    return paddingTop; 
  } set { paddingTop = value; SetUpdated( ref propertyValues[ PaddingTopID]); 
  }
}

/// <summary>Number of <b>physical</b> pixels between the left border and the beginning of the text.</summary> 
/// <remarks>This is only shown when my width exceeds the text width. It also determines the wordwrap margin.</remarks>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, ShowInitially=false, Position=11, ShortHelp="Pixels between my left border and the text. Default: 2")]
public int PaddingLeft {
  get {
    CmpProp x = propertyValues[ PaddingLeftID];
    if ( x.state >= State.Updated) return paddingLeft;
    // The left and right padding narrow the wrap width used in UpdateSize.
    PaddingLeft = toPosInt32( EvalProp( PaddingLeftID, 2), 2);
    return paddingLeft; 
  } set { paddingLeft = value; SetUpdated( ref propertyValues[ PaddingLeftID]); 
  }
}

/// <summary>Number of <b>physical</b> pixels between the bottom border and the end of the text.</summary> 
/// <remarks>This is only shown when my height exceeds the text height.</remarks>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, ShowInitially=false, Position=12, ShortHelp="Pixels between my bottom border and the text. Default: 2.")]
public int PaddingBottom {
  get {
    CmpProp x = propertyValues[ PaddingBottomID];
    if ( x.state >= State.Updated) return paddingBottom;
    PaddingBottom = toPosInt32( EvalProp( PaddingBottomID, 2), 2);
    return paddingBottom; 
  } set { paddingBottom = value; SetUpdated( ref propertyValues[ PaddingBottomID]); 
  }
}

/// <summary>Number of <b>physical</b> pixels between the right border and the end of the text.</summary> 
/// <remarks>This is only shown when my width exceeds the text width. This determines the wordwrap margin.</remarks>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, ShowInitially=false, Position=13, ShortHelp="Pixels between my right border and the text. Default: 2.")]
public int PaddingRight {
  get {
    CmpProp x = propertyValues[ PaddingRightID];
    if ( x.state >= State.Updated) return paddingRight;
    PaddingRight = toPosInt32( EvalProp( PaddingRightID, 2), 2);
    return paddingRight; 
  } set { paddingRight = value; SetUpdated( ref propertyValues[ PaddingRightID]); 
  }
}

/// <summary>Textual name of the font</summary>
/// <value>I like to use something like \"Arial\" (including double quotes since that contains a space), or Font.Helvetica.</value>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, Position=20, 
  LongHelp="The font for my text, e.g. Font.Arial or \"Times New Roman\". Default: \"Tahoma\"\nWhen the font name is more than one word, you have to enclose it in quotes.", ShowInitially=false,
  ShortHelp="The font for my text, e.g. Font.Arial or \"Times New Roman\". Defualt: \"Tahoma\"")]
public string FontName {
  get {
    CmpProp x = propertyValues[ FontNameID];
    if ( x.state >= State.Updated) return fontName;
    // Reading this property also updates fontFamily. An unknown name is logged and the previous
    // family is kept.
    FontName = toString( EvalProp( FontNameID, fontNameDefault), fontNameDefault);
    if ( VisEngine.ExitNow != null) return "";
    try {
      // FontFamily throws ArgumentException for an unknown family name.
      fontFamily = new FontFamily( fontName);
    } catch( ArgumentException) {
      ErrorLog.Log( ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, VisEngine.curTplProp,
        "Font "+fontName+" doesn't exist", VisEngine.curExprToken, Index());
    } //end fontfamily call failure
    return fontName; 
  } set { fontName = value; SetUpdated( ref propertyValues[ FontNameID]); 
  }
}

/// <summary>Size of the text in points
/// Default: 8.2. Initially shown: False </summary>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, Position=21, ShowInitially=false, ShortHelp="The size of the text in points. Default: 8.2")]
public float FontSize{
  get {
    CmpProp x = propertyValues[ FontSizeID];
    if ( x.state >= State.Updated) return fontSize;
    // A result that cannot be read as a number falls back to 8.2 points.
    FontSize = (float) toDouble( EvalProp( FontSizeID, 8.2), 8.2);
    return fontSize;
  }
  set { fontSize = value; SetUpdated( ref propertyValues[ FontSizeID]);
}
}

/// <summary>Bolding of the text</summary>
/// <value>Type is <tt>Boolean</tt>. Default is <tt>false</tt>.</value>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, Position=22, ShowInitially=false, ShortHelp="When true, the text is bold. Default: false.")]
public bool Bold {
  get {
    CmpProp x = propertyValues[ BoldID];
    if ( x.state >= State.Updated) return bold;
    Bold = toBool( EvalProp( BoldID, false), false);
    return bold;
  }set {  bold = value; SetUpdated(ref propertyValues[ BoldID]);
  }
}

/// <summary>Italicization of the text</summary>
/// <value>Type is <tt>Boolean</tt>. Default is <tt>false</tt>.</value>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, Position=23, ShowInitially=false, ShortHelp="When true, the text is Italic. Default: false.")]
public bool Italic {
  get {
    CmpProp x = propertyValues[ ItalicID];
    if ( x.state >= State.Updated) return italic;
    Italic = toBool( EvalProp( ItalicID, false), false);
    return italic;
  }set { italic = value; SetUpdated( ref propertyValues[ ItalicID]);
  }
}

/// <summary>Underlining of the text</summary>
/// <value>Type is <tt>Boolean</tt>. Default is <tt>false</tt>.</value>
[VisPropAtt( VisPropAtt.PropertyType.Property, "", Position=24, ShowInitially=false, ShortHelp="When true, the text is underlined. Default: false.")]
public bool Underline {
  get {
    CmpProp x = propertyValues[ UnderlineID];
    if ( x.state >= State.Updated) return underline;
    Underline = toBool( EvalProp( UnderlineID, false), false);
    return underline;
  }set {
    underline = value;
    SetUpdated( ref propertyValues[ UnderlineID]);
  }
}

/// <summary>Paint the text</summary>
/// <param name="e">Paint event argument</param>
/// <remarks>Do not call this, it is called by the Windows system in response to Invalidate commands. If you don't see what you expected, add a call to Invalidate().</remarks>
override public void Paint( PaintEventArgs e) {
  // Paint uses the fields directly, so it relies on an earlier evaluation and measurement. The
  // font field must be set by UpdateSize before painting.
  if ( visible) {
    Brush brush;
    Rectangle box = new Rectangle(
      RelativeX(left)+PhyS(paddingLeft), RelativeY(top)+PhyS(paddingTop),
      PhyS(width)-PhyS(paddingLeft)-PhyS(paddingRight),
      PhyS(height)-PhyS(paddingTop)-PhyS(paddingBottom));
    e.Graphics.SmoothingMode = SmoothingMode.HighSpeed; //sharp edges
    StringFormat format = new StringFormat();
    if ( !wordWrap) format.FormatFlags = StringFormatFlags.NoWrap;
    // Values below 1 mean Near (left), 1 means Center, and anything above means Far (right).
    format.Alignment = (align < 1) ?
      StringAlignment.Near: (align == 1) ? StringAlignment.Center : StringAlignment.Far;
    brush = new SolidBrush( textColor);
    // Moving the origin to the top-left corner before rotating makes the rotation happen around
    // that corner. After that, the fill, border and text are drawn relative to (0,0).
    e.Graphics.TranslateTransform((float)RelativeX(left), (float)RelativeY(top));
    e.Graphics.RotateTransform( (float)rotationAngle);
    if ( backColor != Color.Transparent && backColor != Color.Empty)
      e.Graphics.FillRectangle( new SolidBrush( backColor),
        0, 0, PhyS( width), PhyS( height));
    int bw = PhyS( borderWeight);
    if ( bw > 0) {
      // Half the pen width, rounded up, keeps the border stroke outside the inner area, the same
      // way as in Box.
      int x = (bw+1)/2;
      e.Graphics.DrawRectangle( new Pen( borderColor, bw),
      -x, -x, PhyS( width)+bw, PhyS( height)+bw);
    }
    // The text box is the inner area minus padding, in physical pixels, placed in the rotated
    // frame.
    e.Graphics.DrawString( text, font, brush,
      new RectangleF( (float)(PhyS(paddingLeft)), (float)(PhyS(paddingTop)),
      (float)box.Width, (float)box.Height), format);
    // The transform is reset before base.Paint so the base component draws without the rotation.
    e.Graphics.ResetTransform();
    base.Paint(e);
  } //end if (visible)
}

}// end class Label
}// end package

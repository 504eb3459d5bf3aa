using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;

namespace VisTool {
/// <summary>
/// Picture component. The image is loaded the first time FileName is read, and Width and Height can
/// follow the image's own size.
/// </summary>
[VisClassAtt( ToolboxCategory="Control", ShortHelp="Small or large picture from a file.", Icon="picturebox.bmp")]
public class Icon : VisComponent{

public static int FileNameID;
string fileName;
Image image = null; //the picture shown

public Icon( int targetCount, DataRow row, Template tpl) : base( targetCount, row, tpl){
} //end constructor

/// <summary>Textual file name of the picture</summary> 
/// <remarks>You can use slashes or backslashes, just use one occurrence of \ forward or backward, never \\.</remarks>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, PropertyCategory="Special", ShowInitially=true, ShortHelp="File path to the picture. Relative to the application folder. Examples: recent.bmp, photos\\recent.gif", Position=1)]
public string FileName {
  // Reading FileName evaluates the formula, loads the image and may set Width and Height.
  get {
    CmpProp x = propertyValues[ FileNameID];
    if ( x.state >= State.Updated) return fileName;
    // The setter marks FileName updated before the image is loaded. Width and Height read
    // FileName, so reading them during the load below returns at once instead of loading again.
    FileName = toString( EvalProp( FileNameID, null), null);
    if ( VisEngine.ExitNow != null) return "";

    try { //to load the image
      if ( fileName == null) {
        // This changes the process-wide current directory so the relative default path resolves
        // against the program folder.
        Directory.SetCurrentDirectory( VisEngine.ProgramDirectory);
        image = Image.FromFile( Path.Combine("Icons","picturebox.bmp"));
        // The stored file name becomes a readable note that the default picture is shown.
        fileName = VisEngine.ProgramDirectory+"\\Icons\\picturebox.bmp ' (default picture)"; //a diagnostic message
      } else {
        // A relative user path resolves against the application folder, as promised in the help
        // text.
        Directory.SetCurrentDirectory( VisEngine.ApplicationDirectory);
        image = Image.FromFile( fileName.Replace( '\\', Path.DirectorySeparatorChar));
      }
    } catch( Exception e) { // file name not found or invalid
      // On a load failure the error is logged, the image is dropped and the sizing below is
      // skipped.
      image = null;
      ErrorLog.Log( ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, VisEngine.curTplProp,
        e.Message, null, Index());
    } //end if #file load failure#

    if ( image == null) return fileName;
    // Width and height come from the image only for sides with no formula. If exactly one side has
    // a formula, the other side keeps the aspect ratio.
    if ( tpl.propWidth.expr == null) {
      if ( tpl.propHeight.expr != null) {
        // Multiplying before dividing keeps integer precision. For example, a 200x100 image with
        // Height 50 gives Width 200*50/100 = 100.
        Width = image.Width * Height / image.Height;
      } else {
        Height = image.Height;
        Width = image.Width;
      }
    } else if ( tpl.propHeight.expr == null) {
      Height = image.Height * Width / image.Width;
    }
    return fileName;
  } set {
    fileName = value;
    SetUpdated( ref propertyValues[ FileNameID]);
  }
}

/// <summary>My height, preserving ratio if no formula is given</summary>
/// <remarks>May be a formula or property. When no formula is given, I preserve proportions.</remarks>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, PropertyCategory="Common", ReadOnly=false, ShowInitially=true, ShortHelp="Pixels between my top and my bottom inside the border. If no formula, preserve ratio.", Position=7)]
  override public int Height {
  // Before returning the base height, this reads FileName so the image can set the height first.
  get {
    CmpProp x = propertyValues[ HeightID];
    if ( x.state >= State.Updated) return height;
    // The value 100 is a placeholder returned while evaluation is being aborted.
    string name = FileName; if ( VisEngine.ExitNow != null) return 100;
    return base.Height;
  } set { base.Height = value;}
}

/// <summary>My width, preserving ratio if no formula is given</summary>
/// <remarks>May be a formula or property. When no formula is given, I preserve proportions.</remarks>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, PropertyCategory="Common", ReadOnly=false, ShowInitially=true, ShortHelp="Pixels between my left and my right inside the border. If no formula, preserve ratio.", Position=10)]
override public int Width {
  // Before returning the base width, this reads FileName so the image can set the width first.
  get {
    CmpProp x = propertyValues[ WidthID];
    if ( x.state >= State.Updated) return width;
    string name = FileName; if ( VisEngine.ExitNow != null) return 100;
    return base.Width;
  } set { base.Width = value;}
}


/// <summary>Do not call this, it is called by the Windows system in response to Invalidate commands.</summary>
/// <remarks>If you don't see what you expected, add a call to Invalidate().</remarks>
override public void Paint( PaintEventArgs e) { 
  // The base component paints first, so the picture is drawn on top of it, scaled into the
  // physical rectangle.
  if ( Visible) {
    base.Paint(e);
    if ( image != null)
      e.Graphics.DrawImage( image, new Rectangle( RelativeX(left), RelativeY(top), PhyS( width), PhyS( height)));
  } //end visible
}//end Paint

} //end class Icon
} //end namespace VisTool

using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace VisTool{
/// <summary>
/// Label backed by a Windows Label control. An &amp; in the text gives a shortcut key that moves
/// focus to the next component in the tab order.
/// </summary>
[VisClassAtt( ToolboxCategory="Control", Icon="clabel.png", ShortHelp="Windows Label - slow when many. Provides a short-cut key.",
  LongHelp="Windows Label - slow when many. Provides a short-cut key when there is & in the text property.\r\nWhen activated, it passes focus on to the next component in the tab sequence.")]
public class cLabel : VisComponent{

public static int TextID;
string text;
public static int FontSizeID;
float fontSize = 8.2f;

/// <summary>
/// The native label's font is scaled by Zoom2 so text matches the zoomed layout from the start.
/// </summary>
public cLabel( int targetCount, DataRow row, Template tpl) : base( targetCount, row, tpl){
  System.Windows.Forms.Label label = new System.Windows.Forms.Label();
  label.TabStop = false;
  Font f = label.Font;
  label.Font = new Font( f.FontFamily, f.SizeInPoints * SystemItems.Zoom2);
  GuiInstance = label;
  GuiInstance.Tag = this; //allowes us to easily move from the low level GUI to the high level Visual component
  AttachControlEvents( GuiInstance);
}

/// <summary>
/// An empty default color means a new label has no background fill.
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

/// <summary> My text.
/// Initially: \"No text\"</summary>
[VisPropAtt( VisPropAtt.PropertyType.Property, "\"abc\"", ReadOnly=false, ShowInitially=true, ShortHelp="My text", Position=0, LongHelp="My text. When an & is present, the following character is shown with underline and works as a shortcut key.\r\nWhen activated, it passes focus on to the next component in the tab sequence.")]
public string Text {
  // On first read, the formula is evaluated with "No text" as the fallback. After that the stored
  // text is returned.
  get {
    CmpProp x = propertyValues[ TextID];
    if ( x.state >= State.Updated) return text;
    String defTxt = "No text";
    Text = toString( EvalProp( TextID, defTxt), defTxt);
    return text;
  }
  set {
    // The font is rebuilt on every text change from FontSize times Zoom2. Reading FontSize here
    // can evaluate its formula first.
    text = value; Font f = GuiInstance.Font;
    GuiInstance.Font = new Font( f.FontFamily, FontSize * SystemItems.Zoom2);
    SetUpdated( ref propertyValues[ TextID]);
    GuiInstance.Text = value;
  }
}

/// <summary>Size of the text in points
/// Default: 8.2. Initially shown: False </summary>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, Position=21, ShowInitially=false, ShortHelp="The size of my text in points. Default: 8.2")]
public float FontSize{
  get {
    CmpProp x = propertyValues[ FontSizeID];
    if ( x.state >= State.Updated) return fontSize;
    // A formula result that cannot be read as a number falls back to 8.2 points.
    FontSize = (float) toDouble( EvalProp( FontSizeID, 8.2), 8.2);
    return fontSize;
  }
  set { fontSize = value; SetUpdated( ref propertyValues[ FontSizeID]);
  }
}

}//end class cLabel
}//end namespace

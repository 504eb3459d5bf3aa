using System.Drawing;
using System.Drawing.Design;
using System.Linq;
using System.Windows.Forms;
using System.Data;

namespace VisTool {
/// <summary>
/// Checkbox backed by a real Windows CheckBox control, so each instance costs a native control.
/// </summary>
[VisClassAtt( ToolboxCategory="Control", ShortHelp="Windows CheckBox - slow when many.", Icon="checkbox.bmp")]
public class Checkbox: VisComponent {
  CheckBox checkBox;
  public static int CheckID;
  bool check;

/// <summary>
/// Sets up the native control and links it back to this component through Tag, so control events
/// can find the component.
/// </summary>
public Checkbox( int targetCount, DataRow row, Template tpl) : base( targetCount, row, tpl) {
  checkBox = new CheckBox();
  checkBox.TabStop = false;
  checkBox.Width = 30;
  checkBox.BackColor = Color.Yellow;
  checkBox.ForeColor = Color.Red;
  GuiInstance = checkBox;
  GuiInstance.Tag = this; //allowes us to easily move from the low level GUI to the high level Visual component
  AttachControlEvents( checkBox);
}

/// <summary> True when the check mark is shown.
/// Initially: False </summary>
[VisPropAtt( VisPropAtt.PropertyType.Property, null, Position = 0, ReadOnly=false, ShowInitially = true, ShortHelp="True when the check mark is shown.")]
public bool Check {
  // The formula is evaluated once per refresh. A property with no formula is marked initialized at
  // once, so the user's check survives refreshes; a formula without Init is evaluated again on the
  // next refresh.
  get {
    CmpProp x = propertyValues[ CheckID];
    // Once computed, the native control's Checked state is the value, whatever was stored in
    // the field.
    if ( x.state >= State.Updated) return checkBox.Checked;
    if ( x.tplProp.expr == null) {
      x.state = State.Initialized;
    } else {
      // Goes through the setter so the value reaches the native control and the property is marked
      // updated.
      Check = toBool( EvalProp( CheckID, false), false);
      if ( x.tplProp.expr.Init) x.state = State.Initialized;
    }
    return checkBox.Checked;
  } set {
    check = value;
    SetUpdated( ref propertyValues[ CheckID]);
    checkBox.Checked = value;
  }
}


/// <summary> Gets or sets the number of <b>physical</b> pixels between my top and my bottom. </summary>
/// <remarks> Ignored for checkboxes. </remarks>
[VisPropAtt( VisPropAtt.PropertyType.Property, " ' Always 14", PropertyCategory="Common", ReadOnly=true, ShowInitially=true, ShortHelp="Pixels between my top and my bottom inside the border. Always 14.", Position=7)]
  public override int Height {
  // Reading Height also forces the base height to 14, so layout sees 14 no matter what formula is
  // given.
  get {
    base.Height = 14;
    return 14;
  }
}

/// <summary> Gets or sets the number of <b>physical</b> pixels between my left and my right. </summary>
/// <remarks> Ignored for checkboxes. </remarks>
[VisPropAtt( VisPropAtt.PropertyType.Property, " ' Always 14", PropertyCategory="Common", ReadOnly=true, ShowInitially=true, ShortHelp="Pixels between my left and my right inside the border. Always 14.", Position=10)]
override public int Width {
  // Same as Height: every read forces the base width to 14.
  get {
    base.Width = 14;
    return 14;
  }
}
}//end class Checkbox
}//end namespace VisTool

using System.Data;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace VisTool {
/// <summary>
/// Box draws itself with GDI+ and has no native control, which keeps it cheap when there are many.
/// </summary>
[VisClassAtt( ToolboxCategory="Control", ShortHelp="Simple Box - fast", LongHelp="Simple Box - fast", Icon="box.png")]
public class Box : VisComponent{

public Box( int targetCount, DataRow row, Template tpl) : base( targetCount, row, tpl){
}

/// <summary>Paint my inner area and my border.
/// Do not call this, it is called by the Windows system in response to Invalidate commands. </summary>
/// <param name="e">Tells what to paint on, and other pertinent options. </param>
/// <remarks>If you don't see what you expected, add a call to Invalidate().</remarks>
override public void Paint( PaintEventArgs e) { 
// High-speed smoothing keeps edges on whole pixels.
e.Graphics.SmoothingMode = SmoothingMode.HighSpeed; //sharp edges
  if ( Visible) {
    // The fill is skipped when the color is empty or transparent, which avoids drawing anything
    // for that case.
    if ( BackColor != Color.Empty && BackColor != Color.Transparent)
      using ( SolidBrush brush = new SolidBrush( BackColor))
        e.Graphics.FillRectangle( brush,
          RelativeX( left), RelativeY( top), PhyS( width), PhyS( height));
    int bw = PhyS( borderWeight);
    if ( bw > 0) {
      // A GDI+ pen is centered on the line, so the rectangle is shifted out by half the width,
      // rounded up, to keep the stroke outside the inner area. For example, bw=3 gives x=2, and
      // the size grows by 3.
      int x = (bw+1)/2;
      using ( Pen pen = new Pen( borderColor, bw))
        e.Graphics.DrawRectangle( pen,
  	RelativeX( left)-x, RelativeY( top)-x, PhyS( width)+bw, PhyS( height)+bw);
    }
    base.Paint(e);
  }
}

} //end class Box
} //end namespace VisTool

using System;
using System.Windows.Forms;
using System.Drawing;
namespace VisTool{
// TreeNode is a placeholder that simplifies drawing tree lines and user defined expanding and collapsing.
// Instances of this class are unnamed. Used by the special Tree component.
/// <summary>
/// My parent Tree finds my states and places me in a hierarchy according to my expanded, connectorTop and connectorBottom states.
/// </summary>
public class TreeNode:VisComponent
	{
	public int nodeTop;
	public int nodeLeft;
	public bool expanded=false;
	public int connectorTop;
	public int connectorBottom;
	public int lineDistance;
	public bool ancestorsExpanded=false;
	public bool isRoot=false;
	public bool drawExpandCollapse=false;
	public bool drawCollapse=false;
	// Use the tpl and properties of the component I represent:
	public TreeNode(VisComponent cmp):base()
		{
		// The node shares the represented component's property array, so the two do not keep
		// separate values.
		Anonymous=true;
		tpl=cmp.tpl;
		propertyValues=cmp.propertyValues;
		}
	/// <summary>Expand and collapse sub trees.</summary>
	public override void Click(object sender,EventArgs e)
		{
		if(drawExpandCollapse)
			{
			// Only nodes with an icon toggle; the whole form refreshes to redo the layout.
			expanded=!expanded;
			VisEngine.FormRefresh(tpl.FormTpl);
			}
		}//Click()
	/// <summary>Paint connector(s)</summary>
	public override void Paint(PaintEventArgs e)
		{
		/* Lines go from the node's left at connectorBottom right to the middle of my image,
		 * and, if not root, up to connectorTop. */
		e.Graphics.SmoothingMode =System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
		System.Drawing.Pen drawPen=new Pen(Brushes.Gray);
		drawPen.DashStyle=System.Drawing.Drawing2D.DashStyle.Dot;
		drawPen.Width=2;
		Point[] points;
		// The icon's centre x, where the vertical line runs.
		int parentCenterX=left+width/2;
		// The horizontal line runs at connectorBottom from the node's left to the icon centre;
		// non-root nodes also get a line up to connectorTop.
		Point nodePoint=new Point(RelativeX(nodeLeft),RelativeY(connectorBottom));
		Point parentPoint=new Point(RelativeX(parentCenterX),RelativeY(connectorBottom));
		if(isRoot) // Root doesn't have connectorTop
			points=new Point[]{nodePoint,parentPoint};
		else
			{
			Point nodeParentPoint=new Point(RelativeX(parentCenterX),RelativeY(connectorTop));
			points=new Point[]{nodePoint,parentPoint,nodeParentPoint};
			}
		e.Graphics.DrawLines(drawPen,points);
	drawPen.Dispose();
		// Draw + or - over the line when the node has children
		if(drawExpandCollapse)
			{
			e.Graphics.DrawImage(
				expanded? Tree.CollapseImage : Tree.ExpandImage,
				new Point(RelativeX(left),RelativeY(top)));
			}
		} // Paint()
	}// class TreeNode
}// namespace VisTool

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VisTool
{
	/// <summary>
	/// A node of a Tree. Draws the connector lines to the component and the expand/collapse icon.
	/// </summary>
	public class TreeNode : VisComponent
	{
		/// <summary>
		/// Suggested top of the component of this node.
		/// </summary>
		public int nodeTop;
		/// <summary>
		/// Suggested left of the component of this node.
		/// </summary>
		public int nodeLeft;
		/// <summary>
		/// Top of the vertical connector line.
		/// </summary>
		public int connectorTop;
		/// <summary>
		/// Bottom of the vertical connector line, where the horizontal line to the component starts.
		/// </summary>
		public int connectorBottom;
		public int lineDistance;
		/// <summary>
		/// True if the children of this node are shown.
		/// </summary>
		public bool expanded = false;
		/// <summary>
		/// True if all ancestors of this node are expanded.
		/// </summary>
		public bool ancestorsExpanded = false;
		public bool isRoot = false;
		/// <summary>
		/// True if the expand/collapse icon is drawn.
		/// </summary>
		public bool drawExpandCollapse = false;
		public bool drawCollapse = false;
		public TreeNode(VisComponent cmp)
		{
			Anonymous = true;
			// The node shares the template and property values of its component.
			tpl = cmp.tpl;
			propertyValues = cmp.propertyValues;
		}
		public override void Click(object sender, EventArgs e)
		{
			if (drawExpandCollapse)
			{
				// Toggling triggers a form refresh so the layout is rebuilt with the new state.
				expanded = !expanded;
				VisEngine.FormRefresh(tpl.FormTpl);
			}
		}
		public override void Paint(PaintEventArgs e)
		{
			e.Graphics.SmoothingMode = SmoothingMode.HighSpeed;
			Pen pen = new Pen(Brushes.Gray);
			pen.DashStyle = DashStyle.Dot;
			pen.Width = 2;
			int centerX = left + width / 2;
			// The horizontal line runs from the component's left to the centre of the icon, at the
			// connector's bottom.
			PointF nodePoint = new PointF(RelativeX(nodeLeft), RelativeY(connectorBottom));
			PointF cornerPoint = new PointF(RelativeX(centerX), RelativeY(connectorBottom));
			PointF[] points;
			// The root has no parent line, so only the horizontal segment is drawn.
			if (isRoot)
				points = new PointF[] { nodePoint, cornerPoint };
			else
			{
				//Also draw the vertical line up to the previous sibling or the parent
				PointF topPoint = new PointF(RelativeX(centerX), RelativeY(connectorTop));
				points = new PointF[] { nodePoint, cornerPoint, topPoint };
			}
			e.Graphics.DrawLines(pen, points);
			pen.Dispose();
			if (drawExpandCollapse)
				e.Graphics.DrawImage(expanded ? Tree.CollapseImage : Tree.ExpandImage, new Point(RelativeX(left), RelativeY(top)));
		}
	}
}

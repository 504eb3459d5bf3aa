using System;
using System.Collections.Generic;
using System.Data;

namespace VisTool
{
	/// <summary>
	/// Arranges bundles of components as a tree with expand/collapse icons. The nodes of the tree are found through the Find properties
	/// of the components, starting with Root.
	/// </summary>
	[VisClassAtt(ToolboxCategory = "Control", Icon = "tree.png", ShortHelp = "Arranges bundles of components as a tree with expand/collapse icons.")]
	public class Tree : VisComponent
	{
		/// <summary>
		/// Space around the expand/collapse icons.
		/// </summary>
		private const int iconSpacing = 10;
		/// <summary>
		/// Top of the last visible node.
		/// </summary>
		private int lastTop;
		/// <summary>
		/// Bottom of the last visible node.
		/// </summary>
		private int lastBottom;
		/// <summary>
		/// Left of the nodes on the current level.
		/// </summary>
		private int lastLeft;
		/// <summary>
		/// Bottom of the last drawn connector line.
		/// </summary>
		private int lastConnectorBottom;
		/// <summary>
		/// The largest right edge of any visible node.
		/// </summary>
		private int maxRight;
		/// <summary>
		/// Number of pixels each level is indented.
		/// </summary>
		public static int levelIndent;
		/// <summary>
		/// Reference holding the node of the root component.
		/// </summary>
		private BundleRef rootRef;
		/// <summary>
		/// These are property indices into propertyValues.
		/// </summary>
		public static int RootID;
		public static int ExcludeID;
		public BundleRef[] exclude;
		public static int VerticalSpacingID;
		public static int ExpandInitiallyID;
		public static int IndentFirstID;
		/// <summary>
		/// True when the tree has been laid out since the last reset.
		/// </summary>
		private bool treeUpdated = false;
		/// <summary>
		/// The root is cached here and refreshed by the Root getter when its property is not
		/// current.
		/// </summary>
		public VisComponent root = null;
		private int verticalSpacing = 0;
		private bool expandInitially = true;
		private int indentFirst = 5;
		/// <summary>
		/// Image shown on a collapsed node.
		/// </summary>
		public static System.Drawing.Image ExpandImage = System.Drawing.Image.FromFile(VisEngine.ProgramDirectory + "\\Icons\\treeview_expand.png");
		/// <summary>
		/// Image shown on an expanded node.
		/// </summary>
		public static System.Drawing.Image CollapseImage = System.Drawing.Image.FromFile(VisEngine.ProgramDirectory + "\\Icons\\treeview_collapse.png");
		#region Structors
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="targetCount">The number of targets to this component</param>
		/// <param name="row">The row</param>
		/// <param name="tpl">The template</param>
		public Tree(int targetCount, DataRow row, Template tpl) : base(targetCount, row, tpl)
		{
			// The initial size is one icon plus spacing, which is the size of an empty tree before
			// layout.
			height = CollapseImage.Height + iconSpacing;
			width = CollapseImage.Width + iconSpacing;
			ZOrder = -2;
			// levelIndent is static, so the most recently constructed Tree sets it for all trees.
			levelIndent = CollapseImage.Width / 2 + iconSpacing;
			rootRef = new BundleRef((Bundle)null, 0, (object[])null);
		}
		#endregion
		public override void ResetUpdated()
		{
			treeUpdated = false;
			base.ResetUpdated();
		}
		public override void ComponentUpdated()
		{
			base.ComponentUpdated();
			// Each component update runs the layout once, and later calls return early until
			// ResetUpdated clears the flag.
			UpdateTree(0);
		}
		#region Properties
		[VisPropAtt(VisPropAtt.PropertyType.Property, null, PropertyCategory = "Special", ReadOnly = false, ShowInitially = true, ShortHelp = "The root component I start with. The next level are components that refer to Root with a Find property, and so on.", Position = 1)]
		public VisComponent Root
		{
			get
			{
				CmpProp prop = propertyValues[RootID];
				if (prop.state >= CmpProp.State.Current)
					return root;
				object value = EvalProp(RootID, (object)null);
				if (VisEngine.ExitNow != null)
					return null;
				// This is assigned through the setter so the property is marked current and is not
				// evaluated again.
				Root = value as VisComponent;
				if (root == null && value != null)
					ErrorLog.Log(ErrorMode.CurrentTemplate, Priority.Warning, tpl, tpl.valPropArray[RootID], "This is not a component",
						tpl.valPropArray[RootID].startChain, Index());
				return root;
			}
			set
			{
				root = value;
				SetUpdated(ref propertyValues[RootID]);
			}
		}
		[VisPropAtt(VisPropAtt.PropertyType.Property, null, PropertyCategory = "Special", ReadOnly = false, ShowInitially = true, ShortHelp = "I will ignore these Find properties, e.g. \"lblActivity !Start\" or \"lblActivity !Start, lblActivity !End\".", Position = 2)]
		public BundleRef[] Exclude
		{
			get
			{
				CmpProp prop = propertyValues[ExcludeID];
				if (prop.state >= CmpProp.State.Current)
					return exclude;
				TplProperty tplProp = tpl.valPropArray[ExcludeID];
				object[] values = toArray(EvalListProp(tplProp, prop));
				if (VisEngine.ExitNow != null)
					return null;
				// Entries that are not BundleRefs are logged and kept as null. NextLevel skips
				// null entries.
				exclude = new BundleRef[values.Length];
				for (int i = 0; i < exclude.Length; i++)
				{
					if (values[i] != null && !(values[i] is BundleRef))
					{
						ErrorLog.Log(ErrorMode.CurrentTemplate, Priority.Warning, VisEngine.curTemplate, tpl.valPropArray[ExcludeID], "This is not a Find-property",
							tpl.valPropArray[ExcludeID].startChain, Index());
						exclude[i] = null;
					}
					else
						exclude[i] = values[i] as BundleRef;
				}
				Exclude = exclude;
				return exclude;
			}
			set
			{
				exclude = value;
				SetUpdated(ref propertyValues[ExcludeID]);
			}
		}
		[VisPropAtt(VisPropAtt.PropertyType.Property, null, PropertyCategory = "Special", ReadOnly = false, ShowInitially = true, ShortHelp = "The vertical spacing between the nodes. Default 0.", Position = 3)]
		public virtual int VerticalSpacing
		{
			get
			{
				if (propertyValues[VerticalSpacingID].state >= CmpProp.State.Current)
					return verticalSpacing;
				VerticalSpacing = toPosInt32(EvalProp(VerticalSpacingID, 0), 0);
				return verticalSpacing;
			}
			set
			{
				verticalSpacing = value;
				SetUpdated(ref propertyValues[VerticalSpacingID]);
			}
		}
		[VisPropAtt(VisPropAtt.PropertyType.Property, null, PropertyCategory = "Special", ReadOnly = false, ShowInitially = true, ShortHelp = "Expand the root node initially. Default true.", Position = 4)]
		public virtual bool ExpandInitially
		{
			get
			{
				if (propertyValues[ExpandInitiallyID].state >= CmpProp.State.Current)
					return expandInitially;
				ExpandInitially = toBool(EvalProp(ExpandInitiallyID, true), true);
				return expandInitially;
			}
			set
			{
				expandInitially = value;
				SetUpdated(ref propertyValues[ExpandInitiallyID]);
			}
		}
		[VisPropAtt(VisPropAtt.PropertyType.Property, null, PropertyCategory = "Special", ReadOnly = false, ShowInitially = true, ShortHelp = "Indent first level this number of pixels. Default 5.", Position = 5)]
		public virtual int IndentFirst
		{
			get
			{
				if (propertyValues[IndentFirstID].state >= CmpProp.State.Current)
					return indentFirst;
				// The fallback here is 4, while the field initialiser is 5.
				IndentFirst = toPosInt32(EvalProp(IndentFirstID, 4), 4);
				return indentFirst;
			}
			set
			{
				indentFirst = value;
				SetUpdated(ref propertyValues[IndentFirstID]);
			}
		}
		[VisPropAtt(VisPropAtt.PropertyType.Property, "' Height of the entire tree (Internal formula)", PropertyCategory = "Common", ReadOnly = true, ShowInitially = false, ShortHelp = "Height of the entire tree.", Position = 6)]
		public override int Height
		{
			get
			{
				// Reading the size triggers layout first, so the size always reflects the laid-out
				// tree.
				UpdateTree(HeightID);
				return height;
			}
		}
		[VisPropAtt(VisPropAtt.PropertyType.Property, "' Bottom of the entire tree (Internal formula).", PropertyCategory = "Common", ReadOnly = true, ShowInitially = false, ShortHelp = "Bottom of the entire tree.", Position = 7)]
		public override int Bottom
		{
			get
			{
				UpdateTree(BottomID);
				return bottom;
			}
		}
		[VisPropAtt(VisPropAtt.PropertyType.Property, "' Width of the entire tree (Internal formula).", PropertyCategory = "Common", ReadOnly = true, ShowInitially = false, ShortHelp = "Width of the entire tree.", Position = 9)]
		public override int Width
		{
			get
			{
				UpdateTree(WidthID);
				return width;
			}
		}
		[VisPropAtt(VisPropAtt.PropertyType.Property, "' Right of the entire tree (Internal formula)", PropertyCategory = "Common", ReadOnly = true, ShowInitially = false, ShortHelp = "Right of the entire tree.", Position = 10)]
		public override int Right
		{
			get
			{
				UpdateTree(RightID);
				return right;
			}
		}
		public override int zOrderDefault
		{
			get
			{
				return -2;
			}
		}
		[VisPropAtt(VisPropAtt.PropertyType.Property, null, PropertyCategory = "Common", ReadOnly = false, ShowInitially = false, Position = 16, ShortHelp = "On my canvas, I am behind components with higher ZOrder. Default -2 to be behind normal tree node components.")]
		public override int ZOrder
		{
			get
			{
				return zOrder;
			}
		}
		#endregion
		#region Find property functions
		[VisPropAtt(VisPropAtt.PropertyType.Method, null, ShowInitially = false, ShortHelp = "(Find_property) Suggested left position for me in the Find property tree. Example: myTree ! HPos(Me !target)")]
		public int HPos(object cmp)
		{
			TreeNode node = FindNode(cmp);
			if (node == null)
				return iconSpacing;
			return node.nodeLeft;
		}
		[VisPropAtt(VisPropAtt.PropertyType.Method, null, ShowInitially = false, ShortHelp = "(Find_property) Suggested top position for me in the Find property tree. Example: myTree ! VPos(Me !target)")]
		public int VPos(object cmp)
		{
			TreeNode node = FindNode(cmp);
			if (node == null)
				return iconSpacing;
			return node.nodeTop;
		}
		[VisPropAtt(VisPropAtt.PropertyType.Method, null, ShowInitially = false, ShortHelp = "(Find_property) True if all ancestors of me in the Find_property tree are expanded. If false, I am invisible, but have the same top as my parent.")]
		public bool Expanded(object cmp)
		{
			UpdateTree(0);
			if (VisEngine.ExitNow != null)
				return false;
			TreeNode node = NodeOf(cmp);
			if (node == null)
				return true;
			return node.ancestorsExpanded;
		}
		/// <summary>
		/// Lays out the tree and returns the node for a Find property reference.
		/// </summary>
		/// <param name="cmp">The Find property reference.</param>
		/// <returns>The node, or null when the tree could not be laid out or the reference doesn't belong to the tree.</returns>
		private TreeNode FindNode(object cmp)
		{
			UpdateTree(0);
			if (VisEngine.ExitNow != null)
				return null;
			return NodeOf(cmp);
		}
		/// <summary>
		/// Returns the node for a Find property reference and logs an error if there is none.
		/// </summary>
		/// <param name="cmp">The Find property reference.</param>
		/// <returns>The node or null.</returns>
		private TreeNode NodeOf(object cmp)
		{
			BundleRef bdl = cmp as BundleRef;
			TreeNode node = null;
			if (bdl != null)
				node = bdl.tag as TreeNode;
			if (node == null)
				ErrorLog.Log(ErrorMode.CurrentTemplate, Priority.Warning, VisEngine.curTemplate, VisEngine.curTplProp, "The parameter doesn't refer to the tree.", VisEngine.curExprToken, 0);
			return node;
		}
		#endregion
		#region Methods
		/// <summary>
		/// Calculates the positions of all nodes in the tree, once per update.
		/// </summary>
		/// <param name="sourceID">The property that asks for the update.</param>
		public void UpdateTree(int sourceID)
		{
			// Layout runs once per update cycle, and it is abandoned whenever evaluation signals
			// ExitNow for a cross-reference.
			if (treeUpdated || VisEngine.ExitNow != null)
				return;
			//Evaluate the properties the layout depends on:
			object value = VerticalSpacing;
			value = ExpandInitially;
			value = IndentFirst;
			value = Exclude;
			value = this.Canvas;
			VisComponent rootCmp = Root;
			if (VisEngine.ExitNow != null)
				return;
			lastBottom = Top;
			lastLeft = Left + levelIndent;
			if (VisEngine.ExitNow != null)
				return;
			// maxRight starts at the first indent, so an empty tree still has a nonnegative width.
			maxRight = lastLeft;
			if (rootCmp == null)
			{
				//No root: show a single expanded node
				TreeNode node = new TreeNode(Form());
				rootRef.tag = node;
				node.expanded = true;
				node.top = Top;
				node.Height = CollapseImage.Height + iconSpacing;
				node.bottom = node.top + node.height;
				if (VisEngine.ExitNow != null)
					return;
				node.Left = Left;
				node.Width = CollapseImage.Width + iconSpacing;
				node.right = node.left + node.width;
				if (VisEngine.ExitNow != null)
					return;
				node.drawExpandCollapse = true;
				node.AddToCanvas(canvas);
			}
			else
			{
				// Recursion carries shared state in lastBottom, lastLeft, lastConnectorBottom and
				// maxRight, so children must be visited in order.
				UpdateSubTree(rootCmp, rootRef, true, 0);
				if (VisEngine.ExitNow != null)
					return;
				Height = lastBottom - top;
				Bottom = lastBottom;
				Width = maxRight - left;
				Right = maxRight;
			}
			treeUpdated = true;
		}
		/// <summary>
		/// Positions the node of a component and, recursively, the nodes below it.
		/// </summary>
		/// <param name="cmp">The component of this node.</param>
		/// <param name="bdl">The reference holding the node.</param>
		/// <param name="ancestorsExpanded">True if all ancestors are expanded.</param>
		/// <param name="level">Depth of this node, 0 for the root.</param>
		private void UpdateSubTree(VisComponent cmp, BundleRef bdl, bool ancestorsExpanded, int level)
		{
			// parentLeft is saved so the indent can be restored after the children are visited.
			int parentLeft = lastLeft;
			TreeNode node = bdl.tag as TreeNode;
			if (node == null)
			{
				node = new TreeNode(cmp);
				bdl.tag = node;
				// Only a newly created root node takes expandInitially. Existing nodes keep their
				// expanded state across layouts.
				if (cmp == root && expandInitially)
					node.expanded = true;
			}
			node.ancestorsExpanded = ancestorsExpanded;
			node.zOrder = zOrder + 1;
			if (ancestorsExpanded)
			{
				if (cmp != null)
					cmp.Visible = true;
				node.AddToCanvas(canvas);
				node.nodeTop = lastBottom;
				if (cmp == root)
					node.isRoot = true;
				else
					node.nodeTop += verticalSpacing;
				lastTop = node.nodeTop;
				node.nodeLeft = lastLeft;
				if (node.nodeLeft + cmp.Width > maxRight)
					maxRight = node.nodeLeft + cmp.width;
				if (VisEngine.ExitNow != null)
					return;
				//The connector starts at the previous sibling, or at the parent for the first child
				node.connectorTop = cmp.Index() == 0 ? lastBottom : lastConnectorBottom;
				node.connectorBottom = lastConnectorBottom = node.nodeTop + cmp.Height / 2;
				lastBottom = node.nodeTop + cmp.height;
				if (VisEngine.ExitNow != null)
					return;
				node.drawExpandCollapse = true;
				// The icon is vertically centred on the connector line, and it sits levelIndent
				// left of the component.
				node.top = node.connectorBottom - ExpandImage.Height / 2;
				node.height = ExpandImage.Height;
				node.left = node.nodeLeft - levelIndent;
				node.width = ExpandImage.Width;
				node.bottom = node.top + node.height;
				node.right = node.left + node.width;
			}
			else
			{
				//Hidden nodes get the position of the last visible node
				node.nodeTop = lastTop;
				node.nodeLeft = lastLeft;
				cmp.Visible = false;
			}
			Bundle bundle;
			if (NextLevel(cmp, level, out bundle))
			{
				level++;
				if (node.isRoot)
					lastLeft += indentFirst;
				else
					lastLeft += levelIndent;
				foreach (CmpProp child in bundle.Instances)
					UpdateSubTree(child.cmp, child.Value as BundleRef, ancestorsExpanded && node.expanded, level);
				lastConnectorBottom = node.connectorBottom;
				lastLeft = parentLeft;
			}
			else if (level > 0)
				node.drawExpandCollapse = false;
		}
		/// <summary>
		/// Finds the bundle of components that refer to a component through the single Find property that isn't excluded.
		/// </summary>
		/// <param name="cmp">The component whose children are wanted.</param>
		/// <param name="level">Depth of the component.</param>
		/// <param name="bundle">The bundle of child components or null.</param>
		/// <returns>True if the component has children.</returns>
		private bool NextLevel(VisComponent cmp, int level, out Bundle bundle)
		{
			bundle = null;
			BundleRef bundleRef;
			TplProperty findProp = null;
			int findIndex = 0;
			int findCount = 0;
			for (int i = 0; i < cmp.tpl.findProperties.Count; i++)
			{
				TplProperty prop = cmp.tpl.findProperties[i];
				bool excluded = false;
				// Exclude is read through the property so it is evaluated if needed. The loop then
				// indexes the cached exclude field.
				BundleRef[] excludes = Exclude;
				if (VisEngine.ExitNow != null)
					return false;
				int excludeCount = excludes.Length;
				for (int j = 0; j < excludeCount; j++)
				{
					BundleRef excludeRef = exclude[j];
					if (excludeRef == null || excludeRef.bundle == null)
						continue;
					if (excludeRef.bundle.tplProp == prop)
					{
						excluded = true;
						break;
					}
				}
				if (!excluded)
				{
					findCount++;
					findProp = prop;
					findIndex = i;
				}
			}
			// When several Find properties remain, the last one found is used and a warning lists
			// the candidates.
			if (findCount > 1)
			{
				string names = "";
				for (int j = 0; j < cmp.tpl.findProperties.Count; j++)
				{
					TplProperty prop = cmp.tpl.findProperties[j];
					names = names + (j == 0 ? "" : ", ") + prop.tpl.Name + "!" + prop.Name;
				}
				ErrorLog.Log(ErrorMode.CurrentTemplate, Priority.Warning, tpl, "Root", "More than one Find bundle to use. Exclude the irrelevant ones: " + names, (Token)null, -1);
			}
			if (findProp == null)
				return false;
			// If the child template has not been evaluated yet, layout stops by raising a
			// cross-reference, and the update is retried later.
			if (findProp.tpl.cmpProp.state < CmpProp.State.Current)
			{
				VisEngine.ExitNow = new VisEngine.CrossRef((VisComponent)null, findProp.tpl.propRows, findProp.tpl.cmpProp, -1, (Token)null);
				return false;
			}
			List<CmpProp> instances = findProp.tpl.RowBundle.Instances;
			if (instances.Count == 0)
				return false;
			VisComponent first = instances[0].cmp;
			bool found;
			// Failing to resolve the Find property on the first instance means the bundle cannot
			// be used.
			bundleRef = VisEngine.GetValue(first, findProp.Name, out found) as BundleRef;
			if (bundleRef == null || VisEngine.ExitNow != null)
				return false;
			if (cmp.childBundles == null)
				return false;
			// findIndex selects the child bundle that corresponds to the chosen Find property.
			bundle = cmp.childBundles[findIndex];
			if (bundle == null)
				return false;
			return bundle.Instances.Count > 0;
		}
		#endregion
	}
}

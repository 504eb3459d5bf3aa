using System;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
namespace VisTool{ 
[VisClassAtt(ToolboxCategory="Control",Icon="tree.png",ShortHelp="Arranges bundles of components as a tree with expand/collapse icons.")]
public class Tree:VisComponent
	{
	private bool treeUpdated=false;
	private int lastTop;
	private int lastBottom;
	private int lastLeft;
	private int lastConnectorBottom;
	private int maxRight;
	private const int iconSpacing=10; /* A bit more than horizon- and vertical size of expand/collapse image */
	/// <summary>
	/// Static, so every Tree shares it, and each Tree constructed sets it again from the collapse
	/// image width.
	/// </summary>
	public static int levelIndent; 
	/// <summary>ref Bundle.Instances[0].Value for Find-bundle sources</summary> 
	private BundleRef rootRef;
	public VisComponent root=null;
	public static int RootID;
	public static int ExcludeID;
	public TplProperty[] exclude;
	public static int VerticalSpacingID;
	private int verticalSpacing=0;
	public static int ExpandInitiallyID;
	private bool expandInitially=true;
	public static int IndentFirstID;
	private int indentFirst=5;
	/// <summary>Expand/collapse graph</summary>
	public static Image ExpandImage=Image.FromFile(System.IO.Path.Combine(VisEngine.ProgramDirectory,"Icons","treeview_expand.png"));
	/// <summary>Collapse graph</summary>
	public static Image CollapseImage=Image.FromFile(System.IO.Path.Combine(VisEngine.ProgramDirectory,"Icons","treeview_collapse.png"));

	public Tree(int targetCount,DataRow row,Template tpl):base(targetCount,row,tpl)
		{
		this.height=CollapseImage.Height + iconSpacing;
		this.width=CollapseImage.Width+iconSpacing;
		this.ZOrder=-2; // Deeper
		// For example, a 9-pixel-wide image gives 9/2+10 = 14 pixels per level.
		levelIndent=CollapseImage.Width/2+iconSpacing;
		// The root reference has no bundle; only its tag is used, to keep the root TreeNode
		// between updates.
		this.rootRef=new BundleRef(null,false,0,null,null);
		}// Tree	

	public override void ResetUpdated()
		{
		this.treeUpdated=false;
		base.ResetUpdated();
		}// ResetUpdated()
	
	public override void ComponentUpdated()
		{
		base.ComponentUpdated();
		// The layout is rebuilt after every update, but UpdateTree returns at once if the tree was
		// already updated.
		UpdateTree(0);
		}// ComponentUpdated()
// rem
    [VisPropAtt(VisPropAtt.PropertyType.Property,null,PropertyCategory="Special",
	    ReadOnly=false,ShowInitially=true,ShortHelp="The root component I start with. The next level are components that refer to Root with a Find property, and so on.",Position=1)]
    public VisComponent Root
		{
		get 
			{
			CmpProp prop=propertyValues[RootID];
			if(prop.state>=State.Updated)
				return root;
			object value=EvalProp(RootID,null);
			if(VisEngine.ExitNow!=null)
				return null;
			Root=value as VisComponent;
			// A value that is not a component is logged, and root then stays null, which gives the
			// dummy root node.
			if(root==null && value!=null)
				{
				ErrorLog.Log(ErrorMode.RunTime,Priority.Error,tpl,tpl.valPropArray[RootID],
					"This is not a component",tpl.valPropArray[RootID].startChain,Index()); 
				}
			return root;
			}
		set 
			{this.root=value; SetUpdated(ref propertyValues[RootID]);}
		}// Root (prop)
//rem
    [VisPropAtt(VisPropAtt.PropertyType.Property,null,PropertyCategory="Special",
	    ReadOnly=false,ShowInitially=true,ShortHelp="I will not include these Find bundles in the tree, but they may link to the tree. "+
		"\r\nE.g. \"lblActivity!Start\" or \"lblActivity!Start, lblActivity!End\" ",Position=2)]
    public TplProperty[] Exclude
		{
		get 
			{
			CmpProp prop=propertyValues[ExcludeID];
			if(prop.state>=State.Updated)
				return exclude;
			Expression rhsExpr=propertyValues[ExcludeID].tplProp.expr;
			// A single expression counts as a list of one; no expression gives an empty array, not
			// null.
			int count=rhsExpr is ExpressionList? (rhsExpr as ExpressionList).expressions.Count : rhsExpr==null? 0: 1;
			this.exclude=new TplProperty[count];
			Expression[] refExprs=new Expression[count];
			if(count==1)
				refExprs[0]=rhsExpr;
			else
				for(int i=0;i<count;i++)
					refExprs[i]=(rhsExpr as ExpressionList).expressions[i];
			for(int i=0;i<this.exclude.Length;i++)
				{
				if(refExprs[i] is ValPropertyRef)
					this.exclude[i]=(refExprs[i] as ValPropertyRef).tplProp;
				else if(refExprs[i] is DesignPropRef)
					this.exclude[i]=(refExprs[i] as DesignPropRef).tplProp;
				// Entries that are not Find properties are logged and nulled, so they never match
				// a real property in NextLevel.
				if(exclude[i]==null || !exclude[i].findProp)
					{
					ErrorLog.Log(ErrorMode.RunTime,Priority.Error,tpl,tpl.valPropArray[ExcludeID],"This is not a Find-property",refExprs[i].token,Index());
					exclude[i]=null; 
					}
				}
			// Going through the setter marks the property updated so the array is cached.
			Exclude=exclude;
			return exclude;
			}
		set 
			{SetUpdated(ref propertyValues[ExcludeID]);}
		}// Exclude (prop)
//rem
    [VisPropAtt(VisPropAtt.PropertyType.Property,null,PropertyCategory="Special",
	    ReadOnly=false,ShowInitially=true,ShortHelp="The vertical spacing between the nodes. Default 0.",Position=3)]
    public virtual int VerticalSpacing
		{
		get 
			{
			CmpProp prop=propertyValues[VerticalSpacingID];
			if(prop.state>=State.Updated)
				return verticalSpacing;
			this.VerticalSpacing=toPosInt32(EvalProp(VerticalSpacingID,0),0);
			return verticalSpacing;
			}
		set 
			{this.verticalSpacing=value; SetUpdated(ref propertyValues[VerticalSpacingID]);}
		}// VerticalSpacing (prop)
//rem
    [VisPropAtt(VisPropAtt.PropertyType.Property,null,PropertyCategory="Special",
	    ReadOnly=false,ShowInitially=true,ShortHelp="Expand the root node initially. Default true.",Position=4)]
    public virtual bool ExpandInitially
		{
		get 
			{
			CmpProp prop=propertyValues[ExpandInitiallyID];
			if(prop.state>=State.Updated)
				return expandInitially;
			this.ExpandInitially=toBool(EvalProp(ExpandInitiallyID,true),true);
			return expandInitially;
			}
		set 
			{this.expandInitially=value; SetUpdated(ref propertyValues[ExpandInitiallyID]);}
		}// ExpandInitially
//rem
    [VisPropAtt(VisPropAtt.PropertyType.Property,null,PropertyCategory="Special",
	    ReadOnly=false,ShowInitially=true,ShortHelp="Indent first level this number of pixels. Default 5.",Position=5)]
	public virtual int IndentFirst
		{
		get 
			{
			CmpProp prop=propertyValues[IndentFirstID];
			if(prop.state>=State.Updated)
				return indentFirst;
			this.IndentFirst=toPosInt32(EvalProp(IndentFirstID,4),4);
			return indentFirst;
			}
		set 
			{this.indentFirst=value; SetUpdated(ref propertyValues[IndentFirstID]);}
		}// IndentFirst (prop)
//rem
    [VisPropAtt(VisPropAtt.PropertyType.Method,null,ShowInitially=false,ShortHelp
	    ="(Find_property) Suggested left position for me in the Find property tree. Example: myTree ! HPos(Me !target)")]
    public int HPos(object cmp)
		{
		// Layout must be computed before positions are read; an unknown parameter returns
		// iconSpacing as a fallback.
		UpdateTree(0);
		if(VisEngine.ExitNow!=null)
			return iconSpacing;
		BundleRef cmpRef=cmp as BundleRef;
		TreeNode node=null;
		if(cmpRef!=null)
			node=cmpRef.tag as TreeNode;
		if(node==null)
			{
			ErrorLog.Log(ErrorMode.RunTime,Priority.Error,VisEngine.curTemplate,VisEngine.curTplProp,"The parameter doesn't refer to the tree.",VisEngine.curExprToken,0); 
			return iconSpacing;
			}
		return node.nodeLeft;
		}// HPos()
//rem
 	[VisPropAtt(VisPropAtt.PropertyType.Method,null,ShowInitially=false,ShortHelp
	    ="(Find_property) Suggested top position for me in the Find property tree. Example: myTree ! VPos(Me !target)")]
    public int VPos(object cmp) 
		{
		UpdateTree(0);
		if(VisEngine.ExitNow!=null)
			return iconSpacing;
		BundleRef cmpRef=cmp as BundleRef;
		TreeNode node=null;
		if(cmpRef!=null)
			node=cmpRef.tag as TreeNode;
		if(node==null)
			{
			ErrorLog.Log(ErrorMode.RunTime,Priority.Error,VisEngine.curTemplate,VisEngine.curTplProp,"The parameter doesn't refer to the tree.",VisEngine.curExprToken,0); 
			return iconSpacing;
			}
		return node.nodeTop;
		}// VPos()
//rem
 	[VisPropAtt(VisPropAtt.PropertyType.Method,null,ShowInitially=false,ShortHelp
	    ="(Find_property) True if all ancestors of me in the Find_property tree are expanded. If false, I am invisible, but have the same top as my parent.")]
    public bool Expanded(object cmp) 
		{
		UpdateTree(0);
		if(VisEngine.ExitNow!=null)
			return false;
		BundleRef cmpRef=cmp as BundleRef;
		TreeNode node=null;
		if(cmpRef!=null)
			node=cmpRef.tag as TreeNode;
		if(node==null)
			{
			ErrorLog.Log(ErrorMode.RunTime,Priority.Error,VisEngine.curTemplate,VisEngine.curTplProp,"The parameter doesn't refer to the tree.",VisEngine.curExprToken,0); 
			// Unknown components report expanded (visible), unlike ExitNow, which reports false.
			return true;
			}
		return node.ancestorsExpanded;
		}// Expanded()
//rem
    [VisPropAtt(VisPropAtt.PropertyType.Property,@"' Height of the entire tree (Internal formula)",PropertyCategory="Common",
	    ReadOnly=true,ShowInitially=false,ShortHelp="Height of the entire tree.",Position=6)]
	public override int Height // prop
		{
		get 
			{
			// The size is produced by the layout, so reading it first runs UpdateTree, checked
			// against this property's state.
			UpdateTree(VisComponent.HeightID);
			if(VisEngine.ExitNow!=null)
				return iconSpacing;
			return height;
			}
		} // Height
//rem
    [VisPropAtt(VisPropAtt.PropertyType.Property,@"' Bottom of the entire tree (Internal formula).",PropertyCategory="Common",
	    ReadOnly=true,ShowInitially=false,ShortHelp="Bottom of the entire tree.",Position=7)]
	public override int Bottom // prop
		{
		get 
			{
			UpdateTree(VisComponent.BottomID);
			if(VisEngine.ExitNow!=null)
				return iconSpacing;
			return bottom;
			}
		} // Bottom
//rem
    [VisPropAtt(VisPropAtt.PropertyType.Property,@"' Width of the entire tree (Internal formula).",PropertyCategory="Common",
	    ReadOnly=true,ShowInitially=false,ShortHelp="Width of the entire tree.",Position=9)]
	public override int Width // prop
		{
		get 
			{
			UpdateTree(VisComponent.WidthID);
			if(VisEngine.ExitNow!=null)
				return iconSpacing;
			return width;
			}
		} // Width
//rem
    [VisPropAtt(VisPropAtt.PropertyType.Property,@"' Right of the entire tree (Internal formula)",PropertyCategory="Common",
	    ReadOnly=true,ShowInitially=false,ShortHelp="Right of the entire tree.",Position=10)]
	public override int Right // prop
		{
		get 
			{
			UpdateTree(VisComponent.RightID);
			if(VisEngine.ExitNow!=null)
				return iconSpacing;
			return right;
			}
		} // Right

	public override int zOrderDefault { get{return -2;}} // Trees are behind normal tree nodes

	//rem
    [VisPropAtt(VisPropAtt.PropertyType.Property,null,PropertyCategory="Common",
	    ReadOnly=false,ShowInitially=false,Position=16,
	    ShortHelp="On my canvas, I am behind components with higher ZOrder. Default -2 to be behind normal tree node components.")]
	public override int ZOrder {
		get {return this.zOrder;}
		}
	/* Make the tree based on Root and the Find bundle on the next level.
	 * The Exclude property excludes find bundles you don't want included in the tree.
	 * Place nodes hierarchically after eachother, not overlapping.
	 * There is only one root.
	 * @param sourceID Index of the property whose state is checked before updating.
	  */
	public void UpdateTree(int sourceID)
		{
		// treeUpdated stops re-entrant layout, since the Height/Bottom/Width/Right setters below
		// lead back here.
		CmpProp sourcePropValue=propertyValues[sourceID];
		if(treeUpdated || VisEngine.ExitNow!=null)
			return;
		if(sourcePropValue.state>=State.Updated)
			return;
		// Set user supplied properties
		object value=VerticalSpacing;
		if(VisEngine.ExitNow!=null)
			return;
		value=ExpandInitially;
		if(VisEngine.ExitNow!=null)
			return;
		value=IndentFirst;
		if(VisEngine.ExitNow!=null)
			return;
		value=Exclude;
		value=Canvas;
		if(VisEngine.ExitNow!=null)
			return;
		// Set internal properties
		VisComponent firstCmp=Root;
		if(VisEngine.ExitNow!=null)
			return;
		// With no Top formula the tree starts at 5; lastBottom then holds the y where the first
		// node goes.
		if(tpl.propTop.expr==null) Top=5; // Override of the extra space chosen in the VisComponent constructor.
		lastBottom=Top;
		if(VisEngine.ExitNow!=null)
			return;
		if(tpl.propLeft.expr==null) Left=5; // ...here we need space also to show the icons of the first node
		// The first node is one indent right of the tree so the icon fits left of it; e.g. Left 5
		// + 14 = 19.
		lastLeft=Left+levelIndent;
		if(VisEngine.ExitNow!=null)
			return;
		maxRight=lastLeft;
		if(firstCmp==null)
			{
			// Make a dummy "collapse" root TreeNode;
			TreeNode node=new TreeNode(this.Canvas);
			this.rootRef.tag=node;
			node.expanded=true; // Always show the root node
			node.Top=this.top;
			node.Height=CollapseImage.Height+iconSpacing;
			node.Bottom=node.top+node.height;
			if(VisEngine.ExitNow!=null)
				return;
			node.Left=this.left;
			node.Width=CollapseImage.Width+iconSpacing;
			node.Right=node.left+node.width;
		   	if(VisEngine.ExitNow!=null)
			return;
			node.drawExpandCollapse=true;
			node.AddToCanvas(canvas);
			}
		else // Do the tree
			{
			UpdateSubTree(firstCmp,rootRef,true,0);
			if(VisEngine.ExitNow!=null)
				return;
			// The size spans from the tree's top-left to the lowest bottom and widest right
			// reached by any visible node.
			Height=lastBottom-top;
			Bottom=lastBottom;
			Width=maxRight-left;
			Right=maxRight;
			}
		// If we land here, do not update one more time (avoid loop):
		treeUpdated=true;
		}// UpdateTree()
	//
		/* Positions the node of cmp and, recursively, the nodes of its next level.
		 * A visible node gets its top, left and connector coordinates and an expand/collapse icon.
		 * Nodes below a collapsed node are hidden and get the top of the last visible node.
		 * @param cmp The component of the node.
		 * @param bdl The reference whose tag holds the TreeNode of cmp.
		 */
	private void UpdateSubTree(VisComponent cmp,BundleRef bdl,bool ancestorsExpanded,int level)
		{
		// Children change lastLeft; it is restored after them so siblings share this left.
		int lastLeftBackup=lastLeft; /* The last left that has been used in the indent loop. This is the left of the node we are to update */
		// Create TreeNode to hold recursive data for the tree
		TreeNode node=bdl.tag as TreeNode;
		if(node==null)
			{
			node=new TreeNode(cmp);
			bdl.tag=node;
			// Expansion state lives on the TreeNode kept in the tag, so clicks survive relayout;
			// ExpandInitially applies only to the root when its node is first made.
			if(cmp==root && expandInitially)
				node.expanded=true;
			}
		node.ancestorsExpanded=ancestorsExpanded;
		node.zOrder=zOrder+1; /* TreeNode components are in front of their tree */
		if(ancestorsExpanded) // I am visible, so...
			{
			if(cmp!=null) cmp.Visible=true;
			node.AddToCanvas(canvas);
			node.nodeTop=lastBottom;
			if(cmp==root) 
				node.isRoot=true; // Position as if no parent.
			else 
				node.nodeTop+=verticalSpacing;
			lastTop=node.nodeTop;
			node.nodeLeft=lastLeft;
			// Widest right seen so far; e.g. a node at left 33 and 100 wide raises maxRight to
			// 133.
			if(node.nodeLeft+cmp.Width>maxRight) maxRight=node.nodeLeft+cmp.width;
			if(VisEngine.ExitNow!=null) return;
			if(cmp.tpl.propHeight.expr==null) cmp.Height=20; // Default height of element.
			int cmpHeight=cmp.Height;
			if(VisEngine.ExitNow!=null) return;
			node.connectorTop=lastConnectorBottom;
			// The connector reaches down to the vertical middle of the node; e.g. top 40 and
			// height 20 give 50, where the next sibling's line starts.
			node.connectorBottom=lastConnectorBottom=node.nodeTop+cmpHeight/2; /* Go down cmp.height/2 for each node */
			if(VisEngine.ExitNow!=null) return;
			lastBottom=node.nodeTop+cmpHeight; /* Set bottom to my bottom. Will change for opened sub tree nodes */
			if(VisEngine.ExitNow!=null) return;
			node.drawExpandCollapse=true; // Draw image for expanding or collapsing the node's branch
			// The icon is centred on the connector and sits one indent left of the node.
			node.top=node.connectorBottom-ExpandImage.Height/2; /* Calculate top and bottom, left and right. */
			node.height=ExpandImage.Height;
			node.left=node.nodeLeft-levelIndent;
			node.width=ExpandImage.Width;
			node.bottom=node.top+node.height;
			node.right=node.left+node.width;
			} // ancestorsExpanded
		else
			{
			// Hidden nodes take the top of the last visible node, so Find-bound positions don't
			// jump while collapsed.
			node.nodeTop=lastTop;
			node.nodeLeft=lastLeft; // lastLeft has the parent's left+levelIndent.
			cmp.Visible=false;
			}
		Bundle nextLevel;
		if(NextLevel(cmp,level,out nextLevel))
			{
			if(VisEngine.ExitNow!=null) return;
			level++;
			// The first level is indented by IndentFirst, deeper levels by levelIndent.
			if(node.isRoot)
				lastLeft+=indentFirst;
			else
				lastLeft+=levelIndent;
			for(int i=0;i<nextLevel.Instances.Count;i++)
				{
				CmpProp childProp=nextLevel.Instances[i];
				// Children are visible only if this node is visible and expanded.
				this.UpdateSubTree(childProp.cmp,childProp.Value as BundleRef,ancestorsExpanded && node.expanded,level);
				if(VisEngine.ExitNow!=null) return;
				}
			// Children done.
			lastConnectorBottom=node.connectorBottom; // Lets the parent span over the children.
			lastLeft=lastLeftBackup; // Restore for upper level
			} // next level exists
		else if(level>0) // Except for root, no expand/collapse image without children
			node.drawExpandCollapse=false;
		}// UpdateSubTree()
	/* Get the bundle of the next level of the current component
	 * @param cmp The VisComponent whose tpl has the Find properties.
	 * @param level Current level.
	 * @return True if a non-empty child bundle was found; it is returned in bundle.
	 */
	private bool NextLevel(VisComponent cmp,int level,out Bundle bundle)
		{
		bundle=null;
		level++;
		BundleRef lastRef;
		TplProperty tplProp=null; /* Find property */
		int findIndex=0; /* Index of the find that is not in Exclude */
		int includedCount=0;
		bool found=false;
		for(int i=0;i<cmp.tpl.findProperties.Count;i++)
			{
			TplProperty tplProperty=cmp.tpl.findProperties[i];
			found=false; // Each Find property is looked up in Exclude on its own.
			for(int j=Exclude.Length,k=0;k<j;k++)
				{
				if(tplProperty==Exclude[k])
					{
					found=true;
					break;
					}
				}
			if(!found)
				{
				includedCount++;
				tplProp=tplProperty;
				findIndex=i;
				}
			}// for each find prop
		// Several Find properties that are not excluded are logged; the last of them is still
		// used.
		if(includedCount>1)
			{
			string reference="";
			for(int i=0;i<cmp.tpl.findProperties.Count;i++)
				{
				TplProperty prop=cmp.tpl.findProperties[i];
				reference+=(i==0?"":", ")+prop.tpl.Name+"!"+prop.Name;
				}
			ErrorLog.Log(ErrorMode.RunTime,Priority.Error,tpl,"Root","More than one Find bundle to use. "+
				"Exclude the irrelevant ones: "+reference,null,-1);
			}
		if(tplProp==null) // Any find refs not excluded?
			return false; // No, end of tree
		// When the find template is not yet evaluated, ExitNow is raised so the engine evaluates
		// it and then runs the layout again.
		if(tplProp.tpl.cmpProp.state<State.Updated)
			{
			VisEngine.ExitNow=new VisEngine.CrossRef(null,tplProp.tpl.cmpProp,-1,null);
			return false;
			}
		(tplProp.expr as FindExpr).EvalAndOrder(cmp,tplProp.tpl);
		if(VisEngine.ExitNow!=null)
			return false;
		List<CmpProp> instances=tplProp.tpl.RowBundle.Instances;
		if(instances.Count==0)
			return false;
		bool valueFound;
		lastRef=VisEngine.GetValue(instances[0].cmp,tplProp.Name,out valueFound) as BundleRef;
		if(lastRef==null || VisEngine.ExitNow!=null)
			return false;
		if(cmp.childBundles==null)
			return false;
		// findIndex is the index of the chosen Find property, assumed to match the index in
		// childBundles.
		bundle=cmp.childBundles[findIndex];
		if(bundle==null)
			return false;
		return bundle.Instances.Count>0;
		}// NextLevel()
	}// class Tree
}// namespace VisTool

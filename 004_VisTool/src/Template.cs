using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Reflection;
using System.Data;
namespace VisTool{
/// <summary> Template, kind of a run-time component type to new-up components from. </summary>
public class Template
	{
	public TplProperty propRows;
	public CmpProp cmpProp;
	public TplProperty propTop;
	public TplProperty propHeight;
	public TplProperty propBottom;
	public TplProperty propLeft;
	public TplProperty propWidth;
	public TplProperty propRight;
	/// <summary> Formula placeholder </summary>
	public TplProperty propCanvas;
	public Bundle RowBundle;

	public ComponentInfo Info;
	public ConstructorInfo CreateComponent;
	public Template RowTpl;
	public FormTemplate FormTpl;
	/// <summary> Values dictionary </summary>
	public Dictionary<string,TplPropDesigner> DesignProperties;
	/// <summary> Property values array </summary>
	public TplPropValue[] valPropArray;
	/// <summary> Events array </summary>
	public TplPropEvent[] evtPropArray;

	public string Name;
	public string Comment;
	public string SQLstring=null;
	public bool Ignore=false; /*only relevant for Form components, but it's not worth subclassing Form to do it*/
	public int createCount=0; // Id of next created VisComponent
	public bool RowsCompiled=false; // True when the expression is compiled into CIL bytecode
	public RecordSetExpr RowsExpr=null; // The Rows expression
	public List<DataRow> addedRows=new List<DataRow>();
	public List<TplProperty> findProperties=new List<TplProperty>(4); /* Find property */

	public Template(string name,ComponentInfo cmpInfo,FormTemplate frmTpl)
		{
		Name=name;
		// A template is its own row template until it is set otherwise; deleteInstances relies on
		// RowTpl never being null.
		RowTpl=this;
		FormTpl=frmTpl;
        Info=cmpInfo;
		// CreateTplProps must run before cmpProp is built, because it assigns propRows.
		CreateTplProps();
		cmpProp=new CmpProp(propRows,null);
		// Component types must declare a constructor of (int, DataRow, Template), or
		// CreateComponent is null.
		CreateComponent=Info.Type.GetConstructor(new Type[]{typeof(int),typeof(DataRow),typeof(Template)});
		}// Template()
	/// <summary>
	/// Occurs once. Initializes the valPropArray[], evtPropArray[]
	/// and design properties (valPropArray[] and evtPropArray[] are the run-time component properties
	/// - that is, the standard VisComponent properties).
	/// In addition, some hard coded properties are referenced directly, because they need index checks.
	/// </summary>
	public void CreateTplProps()
		{
		// Assumes propIndex values run densely from 0 to Count-1; a gap leaves a null slot, and an
		// index past the end throws.
		valPropArray=new TplPropValue[Info.ValuePropertyByName.Count];
		foreach(KeyValuePair<string,ValueInfo> kvp in Info.ValuePropertyByName)
			{
			ValueInfo valInfo=kvp.Value;
			TplPropValue valProp=new TplPropValue(this,valInfo.Name,valInfo.Type,PropertyKind.Value); /* Non-designer property */
			valProp.cmpPropIndex=valInfo.propIndex;
			valProp.PropInfo=valInfo; 
			 /* Here the tplProp's mirror the indexes of the properties of the VisComponent */
			this.valPropArray[valInfo.propIndex]=valProp;
			}
		// The ID constants must match the propIndex values that ComponentInfo assigns, or these
		// references point at the wrong properties.
		this.propRows=valPropArray[VisComponent.RowsID];
		this.propCanvas=valPropArray[VisComponent.CanvasID];
		this.propTop=valPropArray[VisComponent.TopID];
		this.propHeight=valPropArray[VisComponent.HeightID];
		this.propBottom=valPropArray[VisComponent.BottomID];
		this.propLeft=valPropArray[VisComponent.LeftID];
		this.propWidth=valPropArray[VisComponent.WidthID];
		this.propRight=valPropArray[VisComponent.RightID];
		// Rows and Name are reclassified as Common after the loop, which gave every property the
		// Value kind.
		this.propRows.PropKind=this.valPropArray[VisComponent.NameID].PropKind=PropertyKind.Common;

		this.evtPropArray=new TplPropEvent[Info.EventByName.Count];
		foreach(KeyValuePair<string,EvtInfo> kvp1 in Info.EventByName)
			{
			EvtInfo evtInfo=kvp1.Value;
			TplPropEvent evtProp=new TplPropEvent(this,evtInfo.Name,null /* Not needed */,PropertyKind.EventHandler);
			evtProp.cmpPropIndex=evtInfo.propIndex;
			evtProp.PropInfo=evtInfo;
			this.evtPropArray[evtInfo.propIndex]=evtProp;
			}
		// Designer properties are not created here; the dictionary starts empty
		this.DesignProperties=new Dictionary<string,TplPropDesigner>(5,StringComparer.OrdinalIgnoreCase);
		}// CreateTplProps()
	/// <summary> Delete instances of my RowBundle. This is for refresh of a Form parameter expression </summary>
	public virtual void deleteInstances()
		{
		if(RowBundle==null)
			return;
		foreach(CmpProp cmpInstance in RowBundle.Instances)
			{
            // Each instance's component is disposed before the list is cleared, so no CmpProp is
            // left pointing at a live component.
            cmpInstance.cmp.Dispose();
			}
		this.RowBundle.Instances.Clear();
		if(this.RowTpl.RowsExpr!=null)
			{
			// Unloading the Rows expression and clearing addedRows makes the next evaluation
			// refetch its rows.
			this.RowTpl.RowsExpr.Unload();
			this.RowTpl.addedRows.Clear();
			}
		}// deleteInstances()
	/// <summary>Delete instances from a range of a bundle. This is used for find elements when find parameters update.</summary>
	public virtual void deleteInstances(Bundle bundle,int first,int count)
		{
		// Slots are set to null rather than removed, so the indexes of the other instances stay
		// valid; callers must handle null entries.
		for(int i=first;i<first+count;i++)
			{
			VisComponent cmpInstance=bundle.Instances[i].cmp;
			cmpInstance.Row=null;
			cmpInstance.Dispose();
			bundle.Instances[i]=null;
			}
		}// deleteInstances()
	}// class tpl

}// namespace VisTool

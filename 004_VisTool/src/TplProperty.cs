using System;
using System.Reflection;
using System.Collections.Generic;
using System.Windows.Forms;
namespace VisTool{
/// <summary> TplProperty base class. </summary>
public class TplProperty
	{
	public Template tpl;
	public string Name;
	public string Formula=null; // For writing to file
	public Token startChain=null;
	public Type PropertyValueType;
	public PropertyKind PropKind;
	public List<TokenError> tokenErrors=new List<TokenError>(0);
	public Expression expr=null;
	public int cmpPropIndex=-1; /* Identify index in ValPropValues/EvtValues/DesignerPropValues */
	public bool findProp=false;
	public Template findTpl=null; // Save search time
	public Dictionary<List<object>,Bundle> FindBundles=null;
	public TplProperty(Template tpl,string name,Type propValueType,PropertyKind propKind)
		{
		this.tpl=tpl;
		Name=name;
		PropertyValueType=propValueType;
		PropKind=propKind;
		}
	public Template getTargetTpl()
		{
		if(findTpl!=null)
			return findTpl;
		// Assumes startChain has a next token holding the template name; a failed lookup leaves
		// findTpl null, so the search is repeated on the next call.
		string tplName = startChain.next.val;
		tpl.FormTpl.Templates.TryGetValue(tplName,out findTpl);
		return findTpl;
		}
	/// <summary> Returns the template property if it exists, else null. </summary>
	public static TplProperty GetTemplateProperty(Template tpl,string propName,out PropInfo propInfo)
		{
		// Component properties win over designer properties of the same name; a ValueInfo or
		// EvtInfo index selects the slot in the matching array.
		if(tpl.Info.PropertyByName.TryGetValue(propName,out propInfo))
			{
			if(propInfo is ValueInfo) return tpl.valPropArray[propInfo.propIndex];
			else if(propInfo is EvtInfo) return tpl.evtPropArray[propInfo.propIndex];
			return null;
			}
		TplPropDesigner propRef;
		if(tpl.DesignProperties.TryGetValue(propName,out propRef))
			{
			// Designer properties have no PropInfo, so callers must accept a null propInfo with a
			// non-null result.
			propInfo=null;
			return propRef;
			} 
		return null;
		}
	}// class TplProperty

public class TplPropValue:TplProperty
	{
	public ValueInfo PropInfo;
	public TplPropValue(Template tpl,string name,Type propValueType,PropertyKind propKind):
	  base(tpl,name,propValueType,propKind)
		{
		}
	public virtual void SetValue(VisComponent ctrl,object o,CmpProp prop)
		{
		this.PropInfo.PropertySetter.SetValue(ctrl,o,null);
		}// SetValue()
	// getListValue() reads the items of an old list into an array
	object[] getListValue(object oldValue,Type type,int count)
		{
		object[] array=new Object[count];
		for(int i=0;i<count;i++)
			array[i]=type.GetMethod("get_Item").Invoke(oldValue,new Object[]{i});
		return array;
		}// getListValue()
	}// class TplPropertyValue

public class TplPropDesigner:TplProperty
	{
	public TplPropDesigner(Template tpl,string name,Type propValueType,PropertyKind propKind):
	  base(tpl,name,propValueType,propKind)
		{
		}
	public object EvalAndSet(VisComponent ctrl)
		{
		// A component created before this designer property was added has a shorter array; it then
		// yields null instead of throwing.
		if(ctrl.designerPropValues.Length<=this.cmpPropIndex)
			return null;
		CmpProp propertyValue=ctrl.designerPropValues[cmpPropIndex];
		// Updated or later states mean the cached value is current, so the expression is not
		// evaluated again.
		if(propertyValue.state>=State.Updated)
			return propertyValue.Value;
		if(this.expr==null)
			{
			// Tokens failed to compile, so the value is cleared and marked Updated rather than
			// left stale.
			if(this.tokenErrors.Count>0)
				{
				propertyValue.state=State.Updated;
				propertyValue.Value=null;
				return null;
				}
			else
				{
				propertyValue.state=State.Initialized;
				return propertyValue.Value;
				}
			}
		try
			{
			if(this.expr is ExpressionList) 
				ctrl.EvalListProp(this,propertyValue);
			else 
				propertyValue.Value=expr.Eval(ctrl,tpl);
			// A pending cross reference aborts evaluation; the state is left unchanged so the
			// property is evaluated again later.
			if(VisEngine.ExitNow!=null) 
				return null;
			// Expressions flagged Init stay Initialized across refreshes; others are Updated.
			propertyValue.state=expr.Init? State.Initialized : State.Updated;
			}
		catch(Exception ex)
			{
			// A failed evaluation is logged and marked Updated, and whatever Value held before is
			// returned.
			propertyValue.state=State.Updated;
			Token tok=VisEngine.curExprToken;
			ErrorLog.Log(ErrorMode.RunTime,Priority.Error,tpl,VisEngine.curTplProp,ex.Message,tok,ctrl.Index());
			}
		return propertyValue.Value;
		}// EvalAndSet()
	}// TplPropDesigner

public class TplPropEvent:TplProperty
	{
	public EvtInfo PropInfo;
	public TplPropEvent(Template tpl,string name,Type propValueType,PropertyKind propKind):
	  base(tpl,name,propValueType,propKind)
		{
		}
	public object EvalAndSet(VisComponent ctrl)
		{
		return null;
		}// EvalAndSet()
	}// class TplPropEvent

/// <summary>
/// CmpProp tells what state a property value is in.
/// </summary>
public class CmpProp
	{
	public TplProperty tplProp;
	public VisComponent cmp;
	public object Value=null;
	/// <summary>
	/// New instances start as Old, i.e. not yet computed.
	/// </summary>
	public State state=State.Old;
	public CmpProp(TplProperty tplProp,VisComponent cmp)
		{
		this.tplProp=tplProp;
		this.cmp=cmp;
		}
	}// class CmpProp

}// namespace VisTool

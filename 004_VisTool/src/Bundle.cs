using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
namespace VisTool{
/// <summary> Reference to a component in a bundle, with its index, order keys and find expression.
/// </summary>
public class BundleRef
	{
	public Bundle bundle;
	/// <summary>For finding keyed components</summary>
	public int index;
	public object[] orderKeys;
	/// <summary>Bind objects to parameter references</summary>
	public object tag;
	public FindExpr find;
	public bool sourceBundle=false;
	/// <summary>
	/// orderKeys and find may be null, as in the root reference Tree creates.
	/// </summary>
	public BundleRef(Bundle bundle,bool sourceBundle,int index,object[] orderKeys,FindExpr find)
		{
		this.bundle=bundle;
		this.sourceBundle=sourceBundle;
		this.index=index;
		this.orderKeys=orderKeys;
		this.find=find;
		}
	} // class BundleRef
 


/// <summary> Bundle of components.
///</summary> 
public class Bundle
	{
	public List<CmpProp> Instances;
	public VisComponent Target;
	/// <summary>
	/// Last is -1 when the bundle is empty.
	/// </summary>
	public int Last {get{return Instances.Count-1;}}
	public TplProperty tplProp;
	public State orderState=State.Old; // For faster lookup using find
	public Bundle(int numOfInstances,VisComponent Target,TplProperty tplProp)
		{
		this.Target=Target;
		this.tplProp=tplProp;
        // numOfInstances is only a capacity hint; the list starts empty.
        Instances=new List<CmpProp>(numOfInstances);
		}
	} // Bundle



}// namespace VisTool

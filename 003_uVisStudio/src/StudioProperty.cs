/*
 * Builds the text shown in the Properties Grid for one template property. A StudioProperty pairs a
 * template and one of its properties with an optional visual component, and reports that
 * property's formula and current runtime value as strings. The component is kept through a
 * ControlAddress, so it is looked up again before each read. CmpValue formats the different kinds
 * of values for display. Subclasses replace the value text: rows show the query's row count with
 * its SQL, while name and type show nothing.
 */
namespace uVisStudio {
	using System;
	using System.Data;
	using System.Windows;
	using System.Security.Permissions;
	using VisTool;
	using uVisStudio.VisPropertyBox;

	// base class for form template and row property
	// Represents the data in the Properties Grid
	public class StudioProperty
	{   public Template Template;
		public TplProperty TemplateProperty;
		public VisComponent visComponent;   // visual component belonging to the property
		public VisEngine.ControlAddress controlAddress;
		public VisPropAtt attr = null;      // caches the attributes of the property. Note: By default, all VisPropAtts are shared!!
		
		public StudioProperty(Template template, TplProperty tplProp, VisComponent visComponent){
			this.Template = template;
			this.TemplateProperty = tplProp;
			this.visComponent = visComponent;
			// controlAddress stays null when no component is given; GetVisComponentValue checks
			// visComponent before using the address.
			if(visComponent != null)
				controlAddress = new VisEngine.ControlAddress(visComponent);
		}
		
		protected virtual void OnPropertyChanged(string propertyName) {
		}

		public virtual VisComponent GetVisComponent(){ 
			return controlAddress.GetControl();
		}

		public virtual string GetGUIType(){ 
			return Template.Info.Type.Name;
		}

		public virtual string GetFormula(){ 
			return TemplateProperty == null || TemplateProperty.Formula == null ? "" : TemplateProperty.Formula; 
		}
		
		public virtual string GetVisComponentValue(){
			if(visComponent == null || TemplateProperty == null) return "No component selected";
			// Looks the component up again through its address, replacing the cached reference, so
			// the value comes from whichever control now sits at that address.
			visComponent = controlAddress.GetControl();
			if(visComponent == null) return "No component selected";
			bool success;
			object value = VisEngine.GetValue(visComponent, TemplateProperty.Name, out success);
			if(value == null) return "null";
			// Array elements are each formatted by CmpValue and joined with ", ", so two strings a
			// and b give "a", "b" with their quotes.
			if(value.GetType().IsArray){
				dynamic arr = value;
				if(arr.Length == 0) return "Zero elements";
				string s = CmpValue(arr[0]);
				for(int i=1;i<arr.Length;i++)s += ", " + CmpValue(arr[i]);
				return s;
			}
			return CmpValue(value);
		}
		
		string CmpValue(object value){
			try{
				if(value is VisComponent){
					VisComponent v = value as VisComponent;
					// Shows the template name, this instance's index and the last index, for
					// example Box[2, last=4].
					return v.tpl.Name+"["+v.Index().ToString()+", last="+v.Last().ToString() + "]";
				}
				if(value is Bundle){
					Bundle b = value as Bundle;
					// last is Instances.Count - 1, so a bundle of three instances with no target
					// shows "Bundle[last=2]. Target: None".
					return "Bundle[last="+(b.Instances.Count-1).ToString() + "]. Target: " + (b.Target == null ? "None" : b.Target.tpl.Name+"[" + b.Target.Index().ToString() + "]");
				}
				if(value is BundleRef){	
					BundleRef bref = value as BundleRef;
					Bundle b = bref.bundle;
					return "Bundle[source "+bref.index.ToString() + ", last="+(b.Instances.Count-1).ToString() + "]. Target: " + (b.Target == null ? "None" : b.Target.tpl.Name+"[" + b.Target.Index().ToString() + "]");
				}
				if(value is CmpProp){
					// Unwraps the CmpProp and falls through, so its inner value still gets the
					// null, DBNull and string handling below.
					value = (value as CmpProp).Value;
				}
				if(value == null) return "null";	// using Convert below, would give String.Empty		
				if(value is DBNull) return "DBNull";
				if(value is string) return "\"" + value + "\"";
			}catch{ value = null; }
			// An exception above leaves value null, which Convert turns into an empty string.
			// Other values are formatted with the engine's code culture.
			return Convert.ToString(value, VisEngine.codeCulture);
		}
	}
	
	// row property data
	// Represents the data in the Properties Grid
	public class RowsProperty: StudioProperty
	{   
		public RowsProperty(Template template, TplProperty property, VisComponent instance) : base(template, property, instance){
		}

		public override string GetVisComponentValue(){
			string strSql = Template.RowTpl.SQLstring;
			// Without a rows expression or its record set, only the SQL text is shown.
			if(Template.RowTpl.RowsExpr == null || Template.RowTpl.RowsExpr.RecordSet == null) return "Not a query: " +strSql;
			long cnt = Template.RowTpl.RowsExpr.RecordSet.Rows.Count;
			// A count of 1 gives "1 row: " followed by the SQL; any other count uses "rows".
			return cnt.ToString() + (cnt == 1 ? " row: " : " rows: ") + strSql; 
		}
	}

	// name property data
	public class NameProperty: StudioProperty
	{   
		public NameProperty(Template template, TplProperty property, VisComponent instance) : base(template, property, instance){
		}
		public override string GetVisComponentValue(){ // we do not show the name in the PropertyGrid
			return "";
		}		
	}
	
	// type property data
	public class TypeProperty: StudioProperty
	{   
		public TypeProperty(Template template, TplProperty property, VisComponent instance) : base(template, property, instance){
		}
		public override string GetVisComponentValue(){
			return "";
		}
	}
}

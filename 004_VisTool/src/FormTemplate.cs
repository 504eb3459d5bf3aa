using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;

namespace VisTool{
/// <summary>Template of a form. It registers itself in its own Templates dictionary
/// and acts as a root tpl for the tpls in its scope.
///</summary>
public class FormTemplate: Template
	{
	public int cloneID;
	public Dictionary<string,Template> Templates=new Dictionary<string,Template>(StringComparer.OrdinalIgnoreCase);
	public Dictionary<string,Template> DirtyDataTemplates=new Dictionary<string,Template>(StringComparer.OrdinalIgnoreCase);
	public List<FormTemplate> clones=new List<FormTemplate>(10);
	public VisComponent callingContext; /* for remembering calling context to support nested queries */
	public bool isDirty=false;
	public bool updating=false;
	public bool open=false;
	public Expression[] exprParameters=null;
	public object[] parameters=null;

	/// <summary>
	/// The base constructor gets a null form template; FormTpl is set to this object once the base
	/// has run.
	/// </summary>
	public FormTemplate(string name):base(name,VisEngine.ComponentByName["VisForm"],null)
		{
		Name=name;
		Info=VisEngine.ComponentByName["VisForm"];
		// The form registers under its own name, so a template with the same name cannot be added
		// later (Add throws).
		Templates.Add(name,this);
		FormTpl=this;
		}// FormTemplate()
	}// class FormTemplate

}// namespace VisTool

namespace uVisStudio
{
	using System;
	using VisTool;
	using uVisStudio.VisPropertyBox;
	
	//-----------------------------------------------------------------
	// translate between VisTool.Template events and the designer
	//-----------------------------------------------------------------
	// Used for notification when a template (or a template instance) is selected.
	public class TemplateHandler
	{
		public static event EventHandler<TemplateEventArgs> TemplateSelected;
		public static event EventHandler<InstanceEventArgs> InstanceSelected;
		
		// invoked from the Form Designer
		public static void SelectTemplate(Template template){
			// Raises the event with no null check, so at least one handler must be attached before
			// any selection call.
			TemplateSelected(template, new TemplateEventArgs(template));
		}
		
		// invoked from the template selection exploration dialog
		public static void SelectTemplate(Template template, StudioGrid grid){
			// Carries the grid but no instance, so handlers see only the template.
			InstanceSelected(template, new InstanceEventArgs(null, grid));
		}
		
		public static void SelectTemplate(VisComponent instance, StudioGrid grid){
			// A null instance is ignored and no event is raised.
			if(instance != null){
				Template template = instance.tpl; 
				InstanceSelected(template, new InstanceEventArgs(instance, grid));
			}
		}

		// invoked from the template selection exploration dialog and the control
		public static void SelectTemplate(VisComponent instance){
			// As above, a null instance is ignored; the grid field is left null here.
			if(instance != null){
				Template template = instance.tpl; 
				InstanceSelected(template, new InstanceEventArgs(instance));
			}
		}		
	}

	public sealed class TemplateEventArgs : EventArgs
	{
		public readonly Template template;
		public TemplateEventArgs(Template template){ this.template = template; }
	}

	public sealed class InstanceEventArgs : EventArgs
	{
		public readonly VisComponent Instance;
		public readonly StudioGrid grid;
		public InstanceEventArgs(VisComponent instance, StudioGrid grid){ 
			Instance = instance;
			this.grid = grid;
		}
		public InstanceEventArgs(VisComponent instance){ 
			Instance = instance;
		}
	}
}

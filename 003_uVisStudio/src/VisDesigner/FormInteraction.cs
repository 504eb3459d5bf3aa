using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using VisTool;
using uVisStudio.VisPropertyBox;
using System.Windows.Controls;

namespace uVisStudio.VisDesigner
{
    public class FormInteraction
    {
        /// <summary>
        /// Fetched once when this object is built; every handler below uses that same controller.
        /// </summary>
        private Controller controller = Controller.Instance;
        public const int MinRectangleSize = 50;

        public FormInteraction()
        {
            VisEngine.ShowForm += new EventHandler<DesignModeEventArgs>(ShowForm);
        }

        /// <summary>
        /// Copy is allowed only for ComponentInfo data while design mode is on; otherwise the
        /// effect is left unchanged and the drop is refused.
        /// </summary>
        public static void AllDragEnter(object sender, DragEventArgs e)
        {
            ComponentInfo data = (ComponentInfo)e.Data.GetData(typeof(ComponentInfo));
            if (data != null && HookState.IsDesignMode())
            {
                e.Effect = DragDropEffects.Copy;
            }
        }

        /// <summary>
        /// Each handler is removed before it is added, so showing the same form again does not
        /// attach it twice and fire it twice.
        /// </summary>
        public void ShowForm(object sender, VisTool.DesignModeEventArgs e)
        {
            Form form = e.form;
            form.AllowDrop = true;
            // Resize begin and end, moves and size changes all go to one handler, so selection
            // boxes and position fields follow every kind of change.
            form.ResizeBegin -= new EventHandler(FormLocationChanged); form.ResizeBegin += new EventHandler(FormLocationChanged);
            form.ResizeEnd -= new EventHandler(FormLocationChanged); form.ResizeEnd += new EventHandler(FormLocationChanged);
            form.LocationChanged -= new EventHandler(FormLocationChanged); form.LocationChanged += new EventHandler(FormLocationChanged);
            form.SizeChanged -= new EventHandler(FormLocationChanged); form.SizeChanged += new EventHandler(FormLocationChanged);
            form.DragDrop -= new DragEventHandler(FormDragDrop); form.DragDrop += new DragEventHandler(FormDragDrop);
            form.DragEnter -= new DragEventHandler(AllDragEnter); form.DragEnter += new DragEventHandler(AllDragEnter);
            VisForm visForm = (VisForm)form.Tag;
            form.FormClosing -= new FormClosingEventHandler(FormsClosing); form.FormClosing += new FormClosingEventHandler(FormsClosing);
        }

        private void FormsClosing(object sender, FormClosingEventArgs e)
        {
            Form form = ((Form)sender);
            FormTemplate template = ((VisForm)form.Tag).tpl.FormTpl;
            
            // If any selection sits on the closing form, all selections are cleared, not only that
            // form's; the loop stops at the first match because the collection is changed.
            foreach (var one in SelectionBox.selections)
            {
                if (one.Value.form == form)
                {
                    SelectionBox.DeleteAll();
                    break;
                }
            }

            // Counts the open copies of this template, this closing form included; when more than
            // one is open the others still show it, so no save prompt.
            int openCopies = 0;
            foreach (FormTemplate clone in template.clones)
            {
                if (clone != null && clone.open) openCopies++;
            }
            if (openCopies > 1) return;
            // Cancels the close when SaveFile returns true.
            if (controller.SaveFile(template, true)) e.Cancel = true; // Show AvalonDock window in Controller class when you click save in this pop up
        }

        public void FormDragDrop(object sender, DragEventArgs e)
        {
            Form form = ((Form)sender);
            ContainerComponent container = form.Tag as ContainerComponent; // the Tag is always a VisForm, VisGroup or VisPanel. See VisEngine: Here the tag is allocated to a visForm.
            // e.X and e.Y are screen coordinates; they are turned into client coordinates only
            // after the container is known.
            Point p = new Point(e.X, e.Y);
            ComponentInfo data = (ComponentInfo)e.Data.GetData(typeof(ComponentInfo));

            // first look for the container where the component is dropped. Because this method is the DragDrop of the Form, not CONTROL. So first we look where we are.
            container = HookState.FindContainer(container, p);

            // now we figured out in which container we are, we convert the screen coords to container (child of form) coordinates.
            if (container != null)
            {
                // use this system method to calcluate coordinates
                Point c = container.GuiInstance.PointToClient(p);

                // Notify controller of dropped VisComponent
                controller.TemplateDropped(data, container, c);
            }
        }

        public void FormLocationChanged(object sender, EventArgs e)
        {
            Template template = null;
            Form form = ((Form)sender);
            VisComponent visComponent = form.Tag as VisComponent;
            if (visComponent == null)
                return;
            
            // update blue box on moving
            foreach (KeyValuePair<Template, SelectionBox> kvp in SelectionBox.selections)
            {
                SelectionBox selection = kvp.Value;
                if (selection.form == form)
                {
                    // Blue boxes keep their offset from the form; for example, form Left 200 plus
                    // relativeX 15 puts the box at 215.
                    selection.blueBox.Left = form.Left + selection.relativeX;
                    selection.blueBox.Top = form.Top + selection.relativeY;
                }
            }

            // now the propertyBox is dealt with
            template = visComponent.tpl; // the template is also the tag of the PropertyBox Class

            // find StudioGrid belonging to this template
            StudioGrid studioGrid = PropertyBoxManager.FindStudioGrid(template); // get the root StudioGrid
            // A form with no open property grid still gets its selection boxes moved, but has no
            // fields to update.
            if (studioGrid == null)
                return;

            // get PropertyGrid from StudioGrid
            PropertyBoxTemplate propertyGrid = studioGrid.Grid; // get the Grid belonging to the VisForm

            // Get category at 0 because it only has the main category
            Category category = propertyGrid.Categories[0]; // The category MainVisForm. Only one category

            foreach (PropertyGridLine line in category.Properties)
            {
                if (line.Property.TemplateProperty.Name == "Top") // Check in the dictionary if the name is "Top"
                    line.instanceValue.Text = form.Top.ToString(); // Put the value in the textbox
                if (line.Property.TemplateProperty.Name == "Left") // Check in the dictionary if the name is "Left"
                    line.instanceValue.Text = form.Left.ToString(); // Put the value in the textbox
                if (line.Property.TemplateProperty.Name == "Height") // Check in the dictionary if the name is "Height"
                    line.instanceValue.Text = form.Height.ToString(); // Put the value in the textbox
                if (line.Property.TemplateProperty.Name == "Width") // Check in the dictionary if the name is "Width"
                    line.instanceValue.Text = form.Width.ToString(); // Put the value in the textbox
            }
        }
    }
}

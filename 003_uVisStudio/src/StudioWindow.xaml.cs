using System.ComponentModel;
using System.Windows;
using VisTool;
using uVisStudio.VisDesigner;
using uVisStudio.VisPropertyBox;

namespace uVisStudio
{
    /// <summary>
    /// The designer's main window (App.xaml's StartupUri): the application explorer, the data map,
    /// the error list, the toolbox and the property boxes.
    /// </summary>
    public partial class StudioWindow : Window
    {
        /// <summary>
        /// The one FormInteraction: it joins every form the engine shows to the designer.
        /// </summary>
        private FormInteraction formInteraction;

        public StudioWindow()
        {
            StudioBase.Studio = this;
            InitializeComponent();
            // The engine's forms are WinForms windows run by this WPF message loop: their keys
            // (Tab, arrows, accelerators) need the interop filter.
            System.Windows.Forms.Integration.WindowsFormsHost.EnableWindowsFormsInterop();
            formInteraction = new FormInteraction();
            // TemplateHandler raises its events without a null check: they are subscribed before
            // anything can be selected.
            TemplateHandler.TemplateSelected += TemplateSelected;
            TemplateHandler.InstanceSelected += InstanceSelected;
            Hook.Install();
            // Ctrl+click on a running form selects a template; other input goes to the form.
            VisEngine.InteractionMode = VisEngine.interactionMode.DesignWithControl;
            Closing += StudioClosing;
        }

        private void TemplateSelected(object sender, TemplateEventArgs e)
        {
            PropertyBoxManager.ShowPropertyBox(e.template, null, null);
        }

        private void InstanceSelected(object sender, InstanceEventArgs e)
        {
            PropertyBoxManager.ShowPropertyBox((Template)sender, e.Instance, e.grid);
        }

        private void StudioClosing(object sender, CancelEventArgs e)
        {
            Controller.Instance.SaveAll(true);
        }
    }
}

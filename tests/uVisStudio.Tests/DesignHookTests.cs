/*
 * Drives the designer's mouse hook against the demo map's running Patient_List form, checking
 * which presses the hook consumes and which component it reports as selected in each interaction
 * mode. The constructor opens the map and form, listens to TemplateHandler.InstanceSelected and
 * puts the hook in its neutral state. Dispose undoes each of these, so the next test in the Engine
 * collection starts with closed forms, no selection and end-user mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using uVisStudio.VisDesigner;
using uVisStudio.VisToolbox;
using VisTool;
using Xunit;
using Point = System.Drawing.Point;

namespace uVisStudio.Tests
{
    /// <summary>
    /// The design hook on the demo's running Patient_List form: the messages it hands to the
    /// designer's state machine select a component.
    /// </summary>
    [Collection("Engine")]
    public class DesignHookTests : IDisposable
    {
        readonly FormTemplate frm;
        readonly Form form;
        readonly List<VisComponent> selected = new List<VisComponent>();

        public DesignHookTests()
        {
            VisEngine.Forms.Clear();
            // The map path is built from the test assembly's folder, so the demo folder must lie
            // two levels above it.
            Assert.True(Parser.OpenMapFile(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(DesignHookTests).Assembly.Location), "../../VisToolDemo/EHR_05/EHR.vism"))));
            int cloneID;
            frm = VisEngine.OpenForm("Patient_List", null, out cloneID);
            // The first row instance of the form template holds the form component; its GUI
            // instance is the Windows Forms form used to map points to the screen.
            form = (Form)frm.RowBundle.Instances[0].cmp.GuiInstance;
            // Handles the pending window messages before any point is converted or dispatched.
            Application.DoEvents();
            TemplateHandler.InstanceSelected += Selected;
            // The hook's state is static, so each test starts from the neutral state instead of
            // one an earlier test left behind.
            Hook.State = new HookNeutralState();
        }

        void Selected(object sender, InstanceEventArgs e) { selected.Add(e.Instance); }

        public void Dispose()
        {
            // The event is static; left subscribed, it would keep this instance alive and keep
            // filling its list during later tests.
            TemplateHandler.InstanceSelected -= Selected;
            SelectionBox.DeleteAll();
            VisToolboxItem.Deselect();
            VisEngine.InteractionMode = VisEngine.interactionMode.AsEndUser;
            VisEngine.CloseAllForms();
        }

        /// <summary>
        /// Dispatch takes screen coordinates, so points given relative to the form are converted
        /// here.
        /// </summary>
        Point Screen(int x, int y) { return form.PointToScreen(new Point(x, y)); }

        [Fact]
        public void ADesignClickSelectsTheComponentUnderThePointer()
        {
            VisEngine.InteractionMode = VisEngine.interactionMode.AsDesigner;
            VisComponent second = frm.Templates["txtPatient"].RowBundle.Instances[1].cmp;
            // Five pixels below the top of the second txtPatient instance falls on that component;
            // in AsDesigner mode the hook returns true, consuming the press, and reports exactly
            // that instance.
            Assert.True(Hook.Dispatch(Hook.WM_LBUTTONDOWN, Screen(20, second.top + 5), Keys.None));
            Assert.Equal(new[] { second }, selected);

            // Outside design mode the press goes on to the form.
            VisEngine.InteractionMode = VisEngine.interactionMode.AsEndUser;
            Assert.False(Hook.Dispatch(Hook.WM_LBUTTONDOWN, Screen(20, second.top + 5), Keys.None));
        }

        [Fact]
        public void TheDemoMapOpensInDesignWithControl()
        {
            // The map's InteractionMode line: design mode, where a click without Ctrl goes on to the form.
            Assert.Equal(VisEngine.interactionMode.DesignWithControl, VisEngine.InteractionMode);
            Assert.True(HookState.IsDesignMode());
            // Without Ctrl the hook returns false, passing the press on, and nothing is selected.
            Assert.False(Hook.Dispatch(Hook.WM_LBUTTONDOWN, Screen(20, 15), Keys.None));
            Assert.Empty(selected);
        }

        [Fact]
        public void TheToolboxListsTheCatalogueComponentsThatShowInIt()
        {
            List<Type> types = VisToolboxItem.Catalogue().Select(i => i.ComponentInfo.Type).ToList();
            Assert.Contains(typeof(Textbox), types);
            Assert.Contains(typeof(VisForm), types);
            Assert.DoesNotContain(typeof(PanelGrid.PanelCell), types);
            Assert.DoesNotContain(typeof(ContainerComponent), types);
        }
    }
}

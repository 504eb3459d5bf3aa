using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace VisTool
{
    /// <summary>
    /// The form component: one per open form, the root canvas of its components. Its control is
    /// a WinForms Form; Left, Top, Width and Height place the window.
    /// </summary>
    [VisClassAtt(ToolboxCategory = "Container", ShortHelp = "A form: a window holding components", Icon = "form.png")]
    public class VisForm : ContainerComponent
    {
        /// <summary>The component that receives the keys typed on the form.</summary>
        public VisComponent keyFocus;
        public Form form;
        /// <summary>Raised when the window has closed.</summary>
        public event EventHandler FormClosed = delegate { };

        /// <summary>A double-buffered Form, the control of a VisForm.</summary>
        public class VisWinForm : Form
        {
            public VisWinForm() { DoubleBuffered = VisEngine.doubleBuffer; }
        }

        public VisForm(int targetCount, DataRow row, Template tpl)
            : base(targetCount, row, tpl, new VisWinForm())
        {
            form = (Form)GuiInstance;
            form.StartPosition = FormStartPosition.Manual;
            form.KeyPreview = true;
            form.Text = tpl.FormTpl == null ? tpl.Name : tpl.FormTpl.Name;
            form.FormClosing += FormClosing;
            form.FormClosed += (s, e) =>
            {
                tpl.FormTpl.open = false;
                FormClosed(this, e);
            };
            form.KeyDown += (s, e) => { if (keyFocus != null && keyFocus != this && keyFocus.GuiInstance == null) keyFocus.KeyDown(s, e); else KeyDown(s, e); };
            form.KeyPress += (s, e) => { if (keyFocus != null && keyFocus != this && keyFocus.GuiInstance == null) keyFocus.KeyPress(s, e); else KeyPress(s, e); };
            form.KeyUp += (s, e) => { if (keyFocus != null && keyFocus != this && keyFocus.GuiInstance == null) keyFocus.KeyUp(s, e); else KeyUp(s, e); };
        }

        public static int TextID;

        [VisPropAtt(VisPropAtt.PropertyType.Property, null, Position = 0, ShowInitially = true,
        ShortHelp = "My window's title. Default: the form's name.")]
        public string Text
        {
            get
            {
                if (propertyValues[TextID].state >= State.Updated)
                    return form.Text;
                Text = toString(EvalProp(TextID, form.Text), form.Text);
                return form.Text;
            }
            set
            {
                form.Text = value;
                SetUpdated(ref propertyValues[TextID]);
            }
        }

        public override int heightDefault { get { return 400; } }
        public override int widthDefault { get { return 600; } }

        /// <summary>Moves the window to Left and Top once they are computed.</summary>
        public override void ComponentUpdated()
        {
            form.Location = new Point(left, top);
            base.ComponentUpdated();
        }

        [VisPropAtt(VisPropAtt.PropertyType.Eventhandler, null, Position = 40, PropertyCategory = "EventHandler", ReadOnly = false,
        ShortHelp = "I am about to close. Set System.Handled to true to keep me open.")]
        public virtual void FormClosing(object sender, FormClosingEventArgs e)
        {
            ExecuteHandler("FormClosing", false);
            e.Cancel = SystemItems.Handled;
        }
    }
}

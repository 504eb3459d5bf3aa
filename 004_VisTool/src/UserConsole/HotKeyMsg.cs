/*
 * The constructor builds the whole dialog in code and wires two handlers that share the local
 * variable pressed. KeyDown writes each key's name into pressed and the label. FormClosing copies
 * pressed into KeyInput only when the dialog result is OK, so Cancel or closing the window keeps
 * the starting value.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VisTool.UserConsole
{
    /// <summary>
    /// Asks for a hot key: the key pressed is shown, OK keeps it in KeyInput. KeyInput starts as
    /// the key stored under subRegistry, or the default.
    /// </summary>
    public class HotKeyMsg : Form
    {
        public string KeyInput;
        System.Windows.Forms.Label lblKey;

        public HotKeyMsg(IWin32Window owner, string subRegistry, string defaultKeyCode)
        {
            object stored = Registry.GetValue(ConsoleForm.GlobalRegistry, subRegistry, null);
            // A missing or blank stored value falls back to defaultKeyCode.
            KeyInput = stored == null || stored.ToString() == "" ? defaultKeyCode : stored.ToString();
            Owner = owner as Form;
            Text = subRegistry;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(260, 90);
            // KeyPreview lets the form's KeyDown see keys before the focused button does.
            KeyPreview = true;
            Controls.Add(new System.Windows.Forms.Label { Text = "Press the new key:", Location = new Point(10, 10), AutoSize = true });
            lblKey = new System.Windows.Forms.Label { Text = KeyInput, Location = new Point(130, 10), AutoSize = true };
            Controls.Add(lblKey);
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(90, 50), TabStop = false };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(170, 50), TabStop = false };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            string pressed = KeyInput;
            KeyDown += (s, e) =>
            {
                // Enter and Escape are left to AcceptButton and CancelButton, so they close the
                // dialog instead of becoming the hot key.
                if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape) return;
                pressed = lblKey.Text = e.KeyCode.ToString();
                e.Handled = true;
            };
            FormClosing += (s, e) => { if (DialogResult == DialogResult.OK) KeyInput = pressed; };
        }
    }
}

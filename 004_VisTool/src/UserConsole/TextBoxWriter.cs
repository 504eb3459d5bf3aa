using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace VisTool.UserConsole
{
    /// <summary>Console output for the debug window: what is written is appended to the text box.</summary>
    public class TextBoxWriter : TextWriter
    {
        TextBox box;

        public TextBoxWriter(TextBox box)
        {
            this.box = box;
        }

        public override Encoding Encoding { get { return Encoding.UTF8; } }

        public override void Write(char value)
        {
            Write(value.ToString());
        }

        public override void Write(string value)
        {
            if (value == null || box.IsDisposed) return;
            // Output may come from another thread; the box is changed on its own.
            if (box.InvokeRequired && box.IsHandleCreated)
                box.BeginInvoke(new Action<string>(box.AppendText), value);
            else
                box.AppendText(value);
        }
    }
}

/*
 * Extension helpers that turn a GDI bitmap into a WPF image, run and undo commands with exceptions
 * caught, read a component's form and size, and find a template again among the open forms.
 * TryExecute turns any exception into false, while TryUndo turns one into true after clearing both
 * undo lists.
 */
using System;
using VisTool;
using System.Windows.Media.Imaging;
using System.Windows.Forms;
using System.Windows.Media;
using System.Drawing;

namespace uVisStudio
{
    public static class ExtensionMethods
    {
        public static BitmapImage GetImage(this Bitmap image)
        {
            BitmapImage bi = new BitmapImage();

            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            // The stream is rewound to position 0 so BitmapImage decodes the PNG from its start.
            ms.Position = 0;

            bi.BeginInit();
            bi.StreamSource = ms;
            bi.EndInit();
            return bi;
        }

        public static bool TryExecute(this ICommand command)
        {
            try
            {
                return command.Execute();
            }
            catch (Exception exc)
            {
                System.Diagnostics.Debug.Print("Studio Error: " + exc.Message + " " + exc.ToString());
                return false;
            }
        }

        public static bool TryUndo(this ICommand command)
        {
            try
            {
                // False is returned only when Undo itself returns false. An exception is logged,
                // empties both the popped and the pending command lists so no undo or redo
                // remains, and still returns true.
                if(!command.Undo())
                    return false; 
            }
            catch (Exception exc)
            {
                System.Diagnostics.Debug.Print("Studio Error: " + exc.Message + " " + exc.ToString());
                UndoManager.PoppedCommands.Clear();
                UndoManager.Commands.Clear();
            }
            return true; 
        }

        public static Form FindForm(this VisComponent cmp)
        {
            VisForm vForm = cmp.Form();
            // Returns null when the form's GUI instance is not a WinForms Form.
            return vForm.GuiInstance as Form;
        }

        public static int GetWidth(this VisComponent instance)
        {
            // The live control's client width is used when a GUI instance exists, otherwise the
            // stored width; GetHeight does the same for height.
            return instance.GuiInstance != null ? instance.GuiInstance.ClientRectangle.Width : instance.width;
        }

        public static int GetHeight(this VisComponent instance)
        {
            return instance.GuiInstance != null ? instance.GuiInstance.ClientRectangle.Height : instance.height;
        }

        /// <summary>
        /// Integrity check
        /// </summary>
        public static Template LookUp(this Template template)
        {


            // Returns the same-named template from its form only while that form is still listed
            // in VisEngine.Forms; otherwise it shows a message and returns null.
            FormTemplate tplForm = template.FormTpl;
            if (VisEngine.Forms.ContainsKey(tplForm.Name))
            {
                Template res;
                if (tplForm.Templates.TryGetValue(template.Name, out res))
                    return res;
            }

            MessageBox.Show(template.Name +  " is closed. Cannot undo/redo", null, MessageBoxButtons.OK);
            return null; 
        }

    }

    
}

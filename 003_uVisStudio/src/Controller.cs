/*
 * Acts as the single entry point through which studio actions on templates, properties and files
 * are carried out. Most edits are wrapped in command objects and run through TryExecute, and only
 * a command that succeeds is pushed onto UndoManager, so undo history holds only applied changes.
 * Forms are saved as plain-text .vis files in the application directory: the form's template comes
 * first, then each template's header, property lines and a dashed separator. When a folder is
 * opened, its .vism file is opened before the chosen file. Successful create, copy and rename
 * operations, and any delete, refresh the explorer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisTool;
using uVisStudio.VisPropertyBox;
using System.Windows;
using System.Windows.Forms;
using uVisStudio.VisDesigner;
using System.IO;
using System.Windows.Input;

namespace uVisStudio
{
    /// <summary>
    /// A single instance is built by the static field initializer and reached through Instance; the
    /// private constructor stops any other instance from being made.
    /// </summary>
    public class Controller
    {
        public static Controller Instance
        {
            get { return instance; }
        }

        private static Controller instance = new Controller();

        public bool isSomeCopyProperties = false;

        public List<PropertyGridLine> listSelectedProperties = new List<PropertyGridLine>();

        private Controller()
        {
        }

        //-------------------------------------------------------------------
        //  Templates operations  
        //-------------------------------------------------------------------

        #region TEMPLATES

        public bool TemplateDropped(ComponentInfo componentInfo, ContainerComponent container, System.Drawing.Point relativePoint)
        {
            // A dropped template gets width and height 0, whereas TemplateDrawn passes the size
            // that was dragged out.
            TemplateDrawnCommand command = new TemplateDrawnCommand(componentInfo, container, relativePoint, 0, 0);
            bool res = command.TryExecute();
            // TryExecute returns false on failure or on an exception, so a failed drop leaves undo
            // history unchanged.
            if (res)
                UndoManager.AddCommand(command);
            return res;
        }

        public bool TemplateDrawn(ComponentInfo componentInfo, ContainerComponent container, System.Drawing.Point relativePoint, int width, int height)
        {
            TemplateDrawnCommand command = new TemplateDrawnCommand(componentInfo, container, relativePoint, width, height);
            bool res = command.TryExecute();
            if (res)
                UndoManager.AddCommand(command);
            return res;
        }

        public void Deselect()
        {
            SelectionBox.DeleteAll();
        }

        public bool CopyTemplates(List<MoveTransaction> transactions)
        {
            TemplatesCopiedCommand command = new TemplatesCopiedCommand(transactions);
            bool res = command.TryExecute();
            if (res)
                UndoManager.AddCommand(command);
            return res;
        }

        public bool DeleteTemplates(List<Template> templates)
        {
            // An empty list returns false before any command is built, so no empty entry reaches
            // the undo history.
            if (templates.Count > 0)
            {
                DeleteTemplateCommand command = new DeleteTemplateCommand(templates);
                bool res = command.TryExecute();
                if (res)
                    UndoManager.AddCommand(command);
                return res;
            }
            else
                return false;
        }

        public bool MoveTemplates(List<MoveTransaction> transactions)
        {
            TemplatesMovedCommand command = new TemplatesMovedCommand(transactions);
            bool res = command.TryExecute();
            if (res)
                UndoManager.AddCommand(command);
            return res;
        }

        public bool ResizeTemplates(List<ResizeTransaction> transactions)
        {
            TemplatesResizedCommand command = new TemplatesResizedCommand(transactions);
            bool res = command.TryExecute();
            if (res)
                UndoManager.AddCommand(command);
            return res;
        }

        #endregion

        //------------------------------------------------

        #region FILES

        public void SaveAll(bool showMessage)
        {
            // For each form name, VisEngine is asked for its template, with copy starting at 0 and
            // passed by reference. Any non-null result is passed to SaveFile, whose Cancel result
            // is ignored here, so cancelling one form does not stop the loop.
            foreach (KeyValuePair<string, List<FormTemplate>> pair in VisEngine.Forms)
            {
                string formName = pair.Key;
                int copy = 0;
                FormTemplate formTemplate = VisEngine.GetFormTemplate(formName, ref copy);
                if (formTemplate != null)
                    SaveFile(formTemplate, showMessage);

            }
        }
        // Save project to .vis-file
        public bool SaveFile(FormTemplate frm, bool showMessage)
        {
            // Returns true only when the user presses Cancel; a clean form, a saved form and a No
            // answer all return false.
            if (!frm.isDirty)
                return false;

            if (showMessage)
            {
                DialogResult dr = System.Windows.Forms.MessageBox.Show("Want to save form: " + frm.Name + "?", "Save vis-file", MessageBoxButtons.YesNoCancel);
                if (dr == DialogResult.Cancel)
                    return true;

                // On No the file is not written, but the form is still marked clean, so later
                // saves won't ask about it again until it is marked dirty.
                if (dr == DialogResult.Yes)
                    Save(frm);

                frm.isDirty = false;
                return false;
            }

            Save(frm);
            frm.isDirty = false;
            return false;
        }

        private void Save(FormTemplate formTemplate)
        {
            List<string> lines = new List<string>();

            List<KeyValuePair<string, Template>> list = formTemplate.Templates.ToList();
            // The form's own template is compared as "0" instead of by its key, so it sorts ahead
            // of letter-initial keys and is written first. For example, a form with keys "Label1"
            // and "btnOk" is written as form, btnOk, Label1.
            list.Sort((a, b) => (a.Value is FormTemplate ? "0" : a.Key).CompareTo(b.Value is FormTemplate ? "0" : b.Key));

            // this sorting is used to get consistently ordered templates in saved file 
            foreach (KeyValuePair<string, Template> pair in list)
            {
                WriteTemplate(pair.Value, lines);
            }
            // Setting the process-wide current directory lets the relative name Name + ".vis"
            // resolve inside the application directory, and that directory then stays current for
            // the rest of the process.
            System.IO.Directory.SetCurrentDirectory(VisEngine.ApplicationDirectory);
            System.IO.File.WriteAllLines(formTemplate.Name + ".vis", lines);
        }

        private void WriteTemplate(Template tpl, List<string> lines)
        {
            string name = tpl.Name;
            string typeName = tpl.Info.Type.Name;
            TplProperty nameProp = tpl.valPropArray[VisComponent.NameID];

            // A form's header is the trimmed space text of the second token in its name property's
            // chain, and it is skipped when the chain has fewer than two tokens. Any other
            // template gets a "TypeName: nameFormula" header line.
            if (tpl is FormTemplate)
            {
                Token token = nameProp.startChain;
                if (token != null && token.next != null)
                    lines.Add(token.next.space.Trim());
            }
            else
                lines.Add(typeName + ": " + nameProp.Formula);

            WriteTemplateProperties(tpl, lines);
            // The dashed line ends each template's block, so a file is a run of header, property
            // lines and separator.
            lines.Add("-----------------------------------");
        }

        private void WriteTemplateProperties(Template template, List<string> lines)
        {
            // first write value-properties  
            List<PropertyBoxMenu.CategoryData> categories = PropertyBoxMenu.CreateCategories(template.Info);

            foreach (TplPropValue valProp in template.valPropArray)
            {
                // The name is skipped because the header line already carries it.
                if (valProp.cmpPropIndex == VisComponent.NameID)
                    continue;

                if (string.IsNullOrWhiteSpace(valProp.Formula))
                    continue;

                // Blank formulas and read-only properties are left out, so only editable values
                // that are set reach the file.
                if (valProp.PropInfo.VisAttribute.ReadOnly)
                    continue;

                string line = valProp.Name + ": " + valProp.Formula;
                lines.Add(line);
            }

            // then write designer-properties
            var orderedPropDes = template.DesignProperties.OrderBy(v => v.Key);
            foreach (KeyValuePair<string, TplPropDesigner> keyProp in orderedPropDes)
            {
                string line = keyProp.Key + ": " + keyProp.Value.Formula;
                lines.Add(line);
            }

            // then write event-properties
            foreach (TplPropEvent evtProp in template.evtPropArray)
            {
                if (string.IsNullOrWhiteSpace(evtProp.Formula))
                    continue;

                string line = evtProp.Name + ": " + evtProp.Formula;
                lines.Add(line);
            }
        }

        public void OpenFile(string file)
        {
            // Opening is executed but never added to undo history, and the command's result is
            // discarded.
            OpenFileCommand command = new OpenFileCommand(file);
            command.TryExecute();
        }

        public void AddFolder(string path)
        {
            var workFolder = Path.GetDirectoryName(path);
            // Only the folder of the given path is listed, and subfolders are not included;
            // extension tests use ToUpper, so ".vism" and ".VISM" both match.
            string[] FilesInFolder = Directory.GetFiles(workFolder);

            // first open visBase
            if (Path.GetExtension(path).ToUpper().Equals(".VISM"))
            { 
                OpenFile(path);
            }
            else
            {
                // The first .vism file found is opened before the given file, and break stops
                // after it; if the folder has no .vism file, the given file is not opened at all.
                foreach (var item in FilesInFolder)
                {
                    if (Path.GetExtension(item).ToUpper().Equals(".VISM"))
                    {
                        OpenFile(item);
                        OpenFile(path);
                        break;
                        }
                    }
                }
        }

        public void CreateFile(string file)
        {
            CreateFileCommand command = new CreateFileCommand(file);
            // The explorer is refreshed only after a successful create, so the new file shows up
            // there.
            if (command.TryExecute())
            {
                UndoManager.AddCommand(command);
                StudioBase.Explorer.UpdateExplorer();
            }
        }

        public void CopyFile(string file)
        {
            CopyFileCommand command = new CopyFileCommand(file);

            if (command.TryExecute())
            {
                UndoManager.AddCommand(command);
                StudioBase.Explorer.UpdateExplorer();
            }
        }

        public bool RenameFile(string file, string newNameWithExtension)
        {
            RenameFileCommand command = new RenameFileCommand(file, newNameWithExtension);

            bool res = command.TryExecute();
            if (res)
            {
                UndoManager.AddCommand(command);
                StudioBase.Explorer.UpdateExplorer();
            }
            return res;
        }

        public void DeleteFile(string file)
        {
            // Deletion bypasses the command system and is not recorded in undo history. The
            // relative name is resolved against the application directory set here, and a missing
            // file is ignored, but the explorer is still refreshed.
            System.IO.Directory.SetCurrentDirectory(VisEngine.ApplicationDirectory);
            
            if (System.IO.File.Exists(file))
                System.IO.File.Delete(file);
            
            StudioBase.Explorer.UpdateExplorer();
        }

        public void EditFile(string file)
        {
        }

        #endregion

        #region PROPERTIES

        public bool ChangeTemplatePropertyName(TplProperty property, string newName)
        {
            // An unchanged name, compared case-sensitively, returns false before any command is
            // built, so no no-op entry is recorded.
            if (property.Name.Equals(newName))
                return false;

            ChangePropertyNameCommand command = new ChangePropertyNameCommand(property, newName);
            bool res = command.TryExecute();
            if (res)
                UndoManager.AddCommand(command);
            return res;
        }

        public bool ChangePropertyFormula(TplProperty property, string oldFormula, string newFormula)
        {
            ChangePropertyCommand command = new ChangePropertyCommand(property, oldFormula, newFormula);
            bool res = command.TryExecute();
            if (res)
                UndoManager.AddCommand(command);
            return res;
        }

        public bool ChangeTemplateType(Template tpl, string oldFormula, string newFormula)
        {
            ChangeTemplateTypeCommand command = new ChangeTemplateTypeCommand(tpl, oldFormula, newFormula);
            bool res = command.TryExecute();
            if (res)
                UndoManager.AddCommand(command);
            return res;
        }

        public bool AddTemplateProperty(Template tpl, PropInfo propInfo)
        {
            ICommand command = null;
            // A null propInfo adds a designer property named "des" with an empty formula.
            if (propInfo == null)
            {
                command = new AddPropertyCommand(tpl, "des", "");
                bool res = command.TryExecute();
                if (res)
                    UndoManager.AddCommand(command);
                return res;
            }
            else
            {
                TplProperty property;
                // A ValueInfo indexes the value-property array and anything else indexes the event
                // array, both by propIndex.
                if (propInfo is ValueInfo)
                    property = tpl.valPropArray[propInfo.propIndex];
                else
                    property = tpl.evtPropArray[propInfo.propIndex];

                // A command is built only while the property's formula is null, and a property
                // that already has a formula returns false. The new formula starts as the
                // attribute's default formula, or empty when there is none.
                if (property.Formula == null)
                {
                    string defFormula = propInfo.VisAttribute.DefaultFormula == null ? "" : propInfo.VisAttribute.DefaultFormula;

                    command = new AddPropertyCommand(tpl, propInfo.Name, defFormula);
                    bool res = command.TryExecute();
                    if (res)
                        UndoManager.AddCommand(command);
                    return res;
                }
                else
                    return false;
            }
        }

        public bool RemoveTemplateProperty(Template template, string name)
        {
            RemovePropertyCommand command = new RemovePropertyCommand(template, name);
            bool res = command.TryExecute();
            if (res)
                UndoManager.AddCommand(command);
            return res;
        }

        #endregion

    }
}

/*
 * Undoable editing commands for the designer: each class implements ICommand with an Execute and
 * an Undo. Each constructor captures what the change needs. The template commands re-resolve their
 * templates through LookUp on every run and then call VisEngine to create, delete, copy, move or
 * resize templates and to add, remove, rename or reformulate their properties. The file commands
 * create, copy and rename files directly in the application directory. After a change, the
 * commands refresh the affected template through UndoManager.Refresh and update the property grids
 * or the explorer. Both methods return false when a lookup or engine call fails, and work done
 * before the failure is not rolled back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

using VisTool;

namespace uVisStudio
{
    /// <summary>
    /// Draws either a new form, written as a .vis file in the application directory, or a new
    /// component template inside the container's form at the drawn rectangle. Execute sets tpl and
    /// newFrmName, and Undo reads them, so Undo only works after Execute has run.
    /// </summary>
    public class TemplateDrawnCommand : ICommand
    {
        private ComponentInfo componentInfo;
        private Template tpl;
        private ContainerComponent container;
        /// <summary>
        /// The point is relative to the container's visible area. Execute adds the container's
        /// scroll offsets to it to get the position within the scrolled content.
        /// </summary>
        private System.Drawing.Point relativePoint;
        /// <summary>
        /// The size of the drawn rectangle. For a form, 0 selects the default size. For a
        /// component, a size of 3 or less leaves that dimension's formula unset.
        /// </summary>
        private int width, height;
        //used for creating forms
        string newFrmName;

        //Constructor. Gets called when you are about to draw a new template.
        public TemplateDrawnCommand(ComponentInfo componentInfo, ContainerComponent container, System.Drawing.Point relativePoint, int width, int height)
        {
            this.componentInfo = componentInfo;
            this.container = container;
            this.relativePoint = relativePoint;
            this.width = width;
            this.height = height;
        }

        //Creates a new template when executed
        public bool Execute()
        {
            //create a form
            if (componentInfo.Type == typeof(VisForm))
            {
                // The FileInfo paths below are relative, so they resolve against the current
                // directory, which is set to the application directory first.
                System.IO.Directory.SetCurrentDirectory(VisEngine.ApplicationDirectory);

                // Probes frm1.vis, frm2.vis and so on until a file name is free. For example, if
                // frm1.vis and frm2.vis exist, frm3.vis is created. The loop ends only by the
                // break after writing the file or by the return in the catch block.
                int i = 1;
                while (true)
                {
                    newFrmName = "frm" + (i).ToString();
                    try
                    {
                        //see if new file exists
                        System.IO.FileInfo visFile = new System.IO.FileInfo(newFrmName + ".vis");

                        if (!visFile.Exists)
                        {
                            //Write an empty vis file to the app directory, so both uVis and uVisStudio can edit it
                            System.IO.StreamWriter sw = visFile.AppendText();
                            // Width 0 becomes 400. Any other value of 12 or less, including a
                            // negative one, becomes 12, and larger values are kept. For example, a
                            // drag 8 wide writes "Width: 12", and one 250 wide writes "Width:
                            // 250".
                            sw.Write("Text: Name\r\nWidth: " + ((width == 0)? 400: ((width > 12)? width : 12)).ToString());
                            // Height follows the same rule with 300 as the default and 30 as the
                            // floor. For example, a drag 20 high writes "Height: 30".
                            sw.Write("\r\nHeight: " + ((height == 0) ? 300 : ((height > 30) ? height : 30)).ToString() + "\r\n");

                            // Closing the writer flushes the text to disk before OpenForm below
                            // reads the file.
                            sw.Close();

                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        // Any I/O failure while probing or writing ends the command with false,
                        // and no form is opened.
                        System.Windows.Forms.MessageBox.Show("Cannot create file \"" + newFrmName + ".vis in the application directory: " + e.Message);
                        return false;
                    }

                    i++;
                }

                // Refreshes the explorer so the new .vis file is listed before the form is opened.
                StudioBase.Explorer.UpdateExplorer();

                // OpenForm loads the new file and returns its FormTemplate, which is kept in tpl.
                // Undo relies on tpl being a FormTemplate to take the form branch.
                int tplCount;
                //Opens the written file with uVis, so it will internally know about it.
                tpl = VisEngine.OpenForm(newFrmName, null, out tplCount);
                //Get the GUI instance from the uVis window template, so you can execute functions on it in uVisStudio, for example "Show"
                System.Windows.Forms.Form form = tpl.RowBundle.Instances[0].cmp.GuiInstance as System.Windows.Forms.Form;
            }
            else
            {
                //create a user controll
                FormTemplate tplForm = container.tpl.FormTpl;

                //generate a template name for the new component
                string newCmpName = uVisStudio.VisDesigner.HookState.CreateTemplateName(tplForm, (componentInfo.Type.Name));

                //create a template for the component and show it in the designer
                tpl = VisEngine.CreateTemplate(newCmpName, componentInfo, tplForm);
                // If the engine cannot create the template, the command fails before any property,
                // position or selection is touched.
                if (tpl == null)
                    return false;

                //Store properties with Design Flag
                //--------------------------------------------------------
                foreach (PropInfo propInfo in componentInfo.PropertyByName.Values)
                {
                    // Only properties whose attribute has a non-empty default formula and is not
                    // read-only get a design property here. All other properties are left unset on
                    // the new template.
                    VisPropAtt Att = propInfo.VisAttribute;
                    if (Att == null)
                        continue;

                    if (Att.DefaultFormula == null || Att.ReadOnly)
                        continue;

                    string valueFormula = Att.DefaultFormula;
                    // A null formula was already excluded above, so this check only removes the
                    // empty string.
                    if (String.IsNullOrEmpty(valueFormula))
                        continue;

                    VisEngine.CreateOrSetTemplateProperty(tpl, propInfo.Name, valueFormula);
                }

                //Set position and size
                //--------------------------------------------------------
                System.Windows.Forms.ScrollableControl ctrl = container.GuiInstance as System.Windows.Forms.ScrollableControl;
                // The position is the drawn point plus the scroll offset, passed through LogS. For
                // example, a click at Y=40 in a container scrolled down by 100 gives LogS(140).
                // The container's GUI instance must be a ScrollableControl for the offsets to be
                // read.
                VisComponent.SetTopFormula(componentInfo, tpl, tpl, VisComponent.LogS(relativePoint.Y + ctrl.VerticalScroll.Value), 0);
                VisComponent.SetLeftFormula(componentInfo, tpl, tpl, VisComponent.LogS(relativePoint.X + ctrl.HorizontalScroll.Value), 0);

                // A drag of 3 pixels or less, such as a plain click, sets no height formula. The
                // same rule applies to width on the next check.
                if (height > 3)
                    VisComponent.SetHeightFormula(componentInfo, tpl, tpl, VisComponent.LogS(height), 0);

                if (width > 3)
                    VisComponent.SetWidthFormula(componentInfo, tpl, tpl, VisComponent.LogS(width), 0);

                //assign the correct parent canvas
                //--------------------------------------------------------
                string prop = container.GetCanvasFormula();
                // A container that yields no canvas formula leaves the Canvas property unset on
                // the new template.
                if (prop != null)
                    VisEngine.CreateOrSetTemplateProperty(tpl, "Canvas", prop);

                // Refresh runs before Instances[0] is read below. The selection is built on the
                // first instance of the new template.
                UndoManager.Refresh(tpl);

                //Select the new guy
                VisDesigner.SelectionBox.DeleteAll();
                // The old selection is cleared, a selection box on the new component's first
                // instance becomes the current selection, and the template handler selects it.
                VisComponent cmp = tpl.RowBundle.Instances[0].cmp;
                VisDesigner.SelectionBox.selected = 
                new VisDesigner.SelectionBox(cmp);
                TemplateHandler.SelectTemplate(cmp);
            }

            return true;
        }

        /// <summary>
        /// Reverses Execute. For a form, it closes the form and deletes the .vis file named in
        /// Execute. For a component, it deletes the template after resolving it.
        /// </summary>
        public bool Undo()
        {
            // The two branches are told apart by the runtime type of tpl, not by componentInfo.
            if (tpl is FormTemplate)
            {
                // The form is closed before its file is deleted.
                SystemItems.CloseForm(tpl.RowBundle.Instances[0].cmp);

                try
                {
                    // The file name is relative, so the current directory is set to the
                    // application directory again before the delete.
                    System.IO.Directory.SetCurrentDirectory(VisEngine.ApplicationDirectory);
                    //see if new file exists
                    System.IO.FileInfo visFile = new System.IO.FileInfo(newFrmName + ".vis");
                    visFile.Delete();

                    UndoManager.Refresh(tpl);
                    return true;
                }
                catch (Exception e)
                {
                    System.Windows.Forms.MessageBox.Show("Cannot delete file " + tpl.Name + ".vis\n" + e.Message);
                    return false;
                }
            }

            // The stored template is replaced by the result of LookUp, and that resolved template
            // is the one deleted. Null means it can no longer be found, and Undo fails.
            tpl = tpl.LookUp();

            if (tpl == null)
                return false;

            // If the engine deletes the template, the form, property grids and explorer are
            // refreshed. Otherwise Undo returns false and nothing is refreshed.
            if (VisEngine.DeleteTemplate(tpl))
            {
                UndoManager.Refresh(tpl);
                VisPropertyBox.PropertyBoxManager.UpdateAllGrids(true);
                StudioBase.Explorer.UpdateExplorer();
                return true;
            }

            return false;
        }

    }

    /// <summary>
    /// Deletes a list of templates. Undo re-creates them from the Template objects kept in the
    /// list.
    /// </summary>
    public class DeleteTemplateCommand : ICommand
    {
        private List<Template> templates;

        public DeleteTemplateCommand(List<Template> templates)
        {
            this.templates = templates;
            
        } 

        public bool Execute()
        {
            // Deletes in list order and stops at the first template that cannot be resolved or
            // deleted. Templates deleted before that point stay deleted, and nothing is refreshed.
            foreach (Template tpl in templates)
            {
                Template toDelete = tpl.LookUp();

                if (toDelete == null) return false;

                if (!VisEngine.DeleteTemplate(toDelete))
                    return false;

            }
            
            // The refresh uses the first template of the list, so the list must hold at least one
            // template.
            UndoManager.Refresh(templates[0]);
            VisPropertyBox.PropertyBoxManager.UpdateAllGrids(true);
            StudioBase.Explorer.UpdateExplorer();
            return true;
           
            
        }

        /// <summary>
        /// Re-creates each template inside its own form template. The form of the last template
        /// processed is the one refreshed.
        /// </summary>
        public bool Undo()
        {
            FormTemplate formTemplate = null;
            foreach (Template template in templates)
            {
                formTemplate = template.FormTpl;

                // A form in the list stops the undo with a message and returns true. Templates
                // before it have been re-created, and those after it are not.
                if (template is FormTemplate)
                {
                    System.Windows.Forms.MessageBox.Show("Cannot undo deletion of a Form. The vis-file has been deleted.");
                    return true;
                }

                // The engine rebuilds the template from the stored object inside formTemplate. A
                // null result aborts the undo with false.
                if (VisEngine.CreateTemplate(template, formTemplate) == null)
                    return false;
            }

            if (formTemplate != null)
                UndoManager.Refresh(formTemplate);
            VisPropertyBox.PropertyBoxManager.UpdateAllGrids(true);
            StudioBase.Explorer.UpdateExplorer();
            return true;
        }

    }

    /// <summary>
    /// Copies templates into target forms at new positions. oldTransactions describe the sources,
    /// and newTransactions record the copies so Undo can delete them.
    /// </summary>
    public class TemplatesCopiedCommand : ICommand
    {
        List<uVisStudio.VisDesigner.MoveTransaction> oldTransactions;
        /// <summary>
        /// Holds one entry per source transaction at the same index. Execute fills in each entry's
        /// tpl with the copy it creates.
        /// </summary>
        List<uVisStudio.VisDesigner.MoveTransaction> newTransactions = new List<uVisStudio.VisDesigner.MoveTransaction>(0);

        public TemplatesCopiedCommand(List<uVisStudio.VisDesigner.MoveTransaction> transactions)
        {
            oldTransactions = transactions;

            for (int i = 0; i < transactions.Count; i++)
            {
                uVisStudio.VisDesigner.MoveTransaction transaction = transactions[i];
                // Each new transaction takes the source instance and target form. Its tpl is
                // assigned in Execute.
                newTransactions.Add(new uVisStudio.VisDesigner.MoveTransaction(transaction.Instance, transaction.newFrmTpl));
            }
        }

        public bool Execute()
        {
            Template tplToCopy = null;
            FormTemplate newFrm = null;
            bool retValue = true;
            for (int i = 0; i < oldTransactions.Count; i++)
            {
                uVisStudio.VisDesigner.MoveTransaction transaction = oldTransactions[i];

                // The source is resolved on each execution. If it cannot be found, the copy stops
                // with false, and copies made earlier in the loop remain.
                tplToCopy = transaction.tpl.LookUp();
                if (tplToCopy == null)
                    return false;

                // If locking fails, Execute returns false before this source is copied.
                if (!VisEngine.LockNoClones(tplToCopy))
                    return false;

                //HACK: To not conflict with already placed components
                VisEngine.UnLockForm(tplToCopy);

                newFrm = transaction.newFrmTpl;

                // The copy is placed in the transaction's target form. A null copy ends the
                // command with false.
                Template newTpl = VisEngine.CopyTemplate(tplToCopy, newFrm);
                if (newTpl == null)
                    return false;

                // Stores the copy at the same index as its source. The selection loop and Undo
                // read it from there.
                newTransactions[i].tpl = newTpl;
                // The copy takes the source's left and top start chains before its position
                // formulas are rewritten. The source template is passed as the reference to the
                // Set calls below.
                newTpl.propLeft.startChain = tplToCopy.propLeft.startChain;
                newTpl.propTop.startChain = tplToCopy.propTop.startChain;

                // The &= keeps the loop running when a formula cannot be set. A false result only
                // triggers the message at the end, and Execute still returns true.
                retValue &= VisComponent.SetLeftFormula(newTpl.Info, newTpl, tplToCopy, transaction.NewLeft, transaction.Instance.left);
                retValue &= VisComponent.SetTopFormula(newTpl.Info, newTpl, tplToCopy, transaction.NewTop, transaction.Instance.top);

                // Writes the transaction's canvas formula on the copy. After the loop, only the
                // target form of the last transaction is refreshed.
                VisEngine.CreateOrSetTemplateProperty(newTpl, "Canvas", transaction.CanvasFormula);

            }

            //Update the form
            UndoManager.Refresh(newFrm);

            //Select the newTemplate
            VisDesigner.SelectionBox.DeleteAll();
            // Selects only the first copy that has an instance. Copies without instances are
            // skipped, and the loop breaks after the first selection.
            for (int i = 0; i < newTransactions.Count; i++)
            {
                Template tpl = newTransactions[i].tpl;
                if (tpl.RowBundle.Instances.Count < 1)
                    continue;

                VisComponent cmp = tpl.RowBundle.Instances[0].cmp;
                VisDesigner.SelectionBox.selected =
                     new VisDesigner.SelectionBox(cmp);

                // For the first one.
                TemplateHandler.SelectTemplate(cmp);
                break;

            }


            // Formula failures are reported to the user, but the copy itself counts as done, so
            // Execute returns true.
            if (!retValue)
                System.Windows.Forms.MessageBox.Show("Couldn't change one or more formulas to reflect the new position", "uVis");

            return true;
        }

        /// <summary>
        /// Deletes every copy recorded in newTransactions and stops with false at the first one
        /// that cannot be resolved or locked. The result of DeleteTemplate is not checked.
        /// </summary>
        public bool Undo()
        {
            Template tplToRemove = null;
            foreach (uVisStudio.VisDesigner.MoveTransaction transaction in newTransactions)
            {
                tplToRemove = transaction.tpl.LookUp();
                if (tplToRemove == null)
                    return false;

                if (!VisEngine.LockNoClones(tplToRemove))
                    return false;

                //HACK: To not conflict with already placed components
                VisEngine.UnLockForm(tplToRemove);

                VisEngine.DeleteTemplate(tplToRemove);
            }
            
            // Refreshes using the last template removed.
            UndoManager.Refresh(tplToRemove);
            return true;
        }
    }

    /// <summary>
    /// Moves templates by rewriting whichever position formulas each one uses. Undo writes back the
    /// formulas saved in each transaction's oldFormulas.
    /// </summary>
    public class TemplatesMovedCommand : ICommand
    {
        private List<uVisStudio.VisDesigner.MoveTransaction> transactions;
        public TemplatesMovedCommand(List<uVisStudio.VisDesigner.MoveTransaction> transactions)
        {
            this.transactions = transactions;
        }

        public bool Execute()
        {
            Template tpl = null;
            bool retValue = true;

            foreach (uVisStudio.VisDesigner.MoveTransaction transaction in transactions)
            {
                tpl = transaction.tpl.LookUp();
                if (tpl == null)
                    return false;

                if (!VisEngine.LockNoClones(tpl))
                    return false;

                VisEngine.UnLockForm(tpl);

                // Left is rewritten when the template has a Left expression, or when neither Right
                // nor Width defines it. For example, a template with only Right set keeps its Left
                // untouched, while one with no horizontal formulas gets a Left formula.
                if (tpl.propLeft.expr != null || ((tpl.propRight.expr == null) && (tpl.propWidth.expr == null)))
                    retValue &= VisComponent.SetLeftFormula(tpl.Info, tpl, transaction.tpl, transaction.NewLeft, transaction.Instance.left);

                // Right receives the same new left and current instance left as the Left formula.
                // A template with both Left and Right expressions has both rewritten.
                if (tpl.propRight.expr != null)
                    retValue &= VisComponent.SetRightFormula(tpl.Info, tpl, transaction.tpl, transaction.NewLeft, transaction.Instance.left);


                // The vertical axis follows the same rule with Top, Bottom and Height.
                if (tpl.propTop.expr != null || ((tpl.propBottom.expr == null) && (tpl.propHeight.expr == null)))
                    retValue &= VisComponent.SetTopFormula(tpl.Info, tpl, transaction.tpl, transaction.NewTop, transaction.Instance.top);

                if (tpl.propBottom.expr != null)
                    retValue &= VisComponent.SetBottomFormula(tpl.Info, tpl, transaction.tpl, transaction.NewTop, transaction.Instance.top);

                // The canvas formula is written on every move, whether or not the container
                // changed.
                VisEngine.CreateOrSetTemplateProperty(tpl, "Canvas", transaction.CanvasFormula);

                // Form templates are refreshed one by one inside the loop. Other templates get a
                // single refresh after the loop, passing the last template processed.
                if (tpl.Info.Type == typeof(VisForm))
                    UndoManager.Refresh(tpl);
            }


            if (tpl.Info.Type != typeof(VisForm))
                UndoManager.Refresh(tpl);

            VisPropertyBox.PropertyBoxManager.UpdateAllGrids(false);

            // As with copying, formula failures only produce a message, and Execute returns true.
            if (!retValue)
                System.Windows.Forms.MessageBox.Show("Couldn't change one or more formulas to reflect the move", "uVis");

            return true;
        }

        /// <summary>
        /// Restores each valPropArray entry whose current formula differs from the saved one. The
        /// index f pairs oldFormulas with valPropArray, so the saved formulas must follow that
        /// array's order and be no longer than it.
        /// </summary>
        public bool Undo()
        {
            Template tpl = null;
            foreach (uVisStudio.VisDesigner.MoveTransaction transaction in transactions)
            {
                tpl = transaction.tpl.LookUp();
                if (tpl == null)
                    return false;

                if (!VisEngine.LockNoClones(tpl))
                    return false;

                VisEngine.UnLockForm(tpl);

                for (int f = 0; f < transaction.oldFormulas.Length; f++)
                {
                    string oldFormula = transaction.oldFormulas[f];
                    // Only changed properties are written. For example, if a move changed only
                    // Left and Top, exactly two CreateOrSet calls are made.
                    if (tpl.valPropArray[f].Formula != oldFormula)
                        VisEngine.CreateOrSetTemplateProperty(tpl, tpl.valPropArray[f].Name, oldFormula);
                }

                if (tpl.Info.Type == typeof(VisForm))
                    UndoManager.Refresh(tpl);
            }


            if (tpl.Info.Type != typeof(VisForm))
                UndoManager.Refresh(tpl);

            VisPropertyBox.PropertyBoxManager.UpdateAllGrids(false);
            return true;
        }

    }

    /// <summary>
    /// Resizes templates. A changed Left means the left edge was dragged, and an unchanged Left
    /// with a changed Width means the right edge was dragged. Top and Height are read the same way.
    /// </summary>
    public class TemplatesResizedCommand : ICommand
    {
        private List<uVisStudio.VisDesigner.ResizeTransaction> transactions;
        public TemplatesResizedCommand(List<uVisStudio.VisDesigner.ResizeTransaction> transactions)
        {
            this.transactions = transactions;
        }
        public bool Execute()
        {
            bool retValue = true;

            Template tpl = null;
            foreach (uVisStudio.VisDesigner.ResizeTransaction transaction in transactions)
            {
                tpl = transaction.tpl.LookUp();
                if (tpl == null)
                    return false;

                if (!VisEngine.LockNoClones(tpl))
                    return false;

                VisEngine.UnLockForm(tpl);

                // Left edge dragged: Left is rewritten if the template uses it, or if neither
                // Width nor Right is set. Width is rewritten unless both Left and Right are
                // expressions. For example, a Left+Width template gets both rewritten, while a
                // Left+Right template gets only Left.
                if (transaction.BeforeLeft != transaction.NewLeft)
                {
                    if (tpl.propLeft.expr != null || ((tpl.propWidth.expr == null) && (tpl.propRight.expr == null)))
                        retValue &= VisComponent.SetLeftFormula(tpl.Info, tpl, tpl, transaction.NewLeft, transaction.Instance.Left);

                    if (tpl.propLeft.expr == null || tpl.propRight.expr == null)
                        retValue &= VisComponent.SetWidthFormula(tpl.Info, tpl, tpl, transaction.NewWidth, transaction.Instance.Width);
                }
                else if (transaction.BeforeWidth != transaction.NewWidth)
                {
                    // Right edge dragged: Right is compared as left plus width. For example,
                    // NewLeft 10 and NewWidth 50 give 60, against the instance's current Left +
                    // Width.
                    if (tpl.propRight.expr != null || ((tpl.propWidth.expr == null) && (tpl.propLeft.expr == null)))
                        retValue &= VisComponent.SetRightFormula(tpl.Info, tpl, tpl, transaction.NewLeft + transaction.NewWidth, transaction.Instance.Left + transaction.Instance.Width);
                   
                    if (tpl.propLeft.expr == null || tpl.propRight.expr == null)
                        retValue &= VisComponent.SetWidthFormula(tpl.Info, tpl, tpl, transaction.NewWidth, transaction.Instance.Width);
                }

                // Top edge dragged: the same rule as the left edge, applied to Top, Height and
                // Bottom.
                if (transaction.BeforeTop != transaction.NewTop)
                {
                    if (tpl.propTop.expr != null || ((tpl.propHeight.expr == null) && (tpl.propBottom.expr == null)))
                        retValue &= VisComponent.SetTopFormula(tpl.Info, tpl, tpl, transaction.NewTop, transaction.Instance.top);
                    
                    if (tpl.propTop.expr == null || tpl.propBottom.expr == null)
                        retValue &= VisComponent.SetHeightFormula(tpl.Info, tpl, tpl, transaction.NewHeight, transaction.Instance.height);
                }
                else if (transaction.BeforeHeight != transaction.NewHeight)
                {
                    // Bottom edge dragged: Bottom is passed as top plus height, mirroring the
                    // right-edge case.
                    if (tpl.propBottom.expr != null || ((tpl.propHeight.expr == null) && (tpl.propTop.expr == null)))
                        retValue &= VisComponent.SetBottomFormula(tpl.Info, tpl, tpl, transaction.NewTop + transaction.NewHeight, transaction.Instance.top + transaction.Instance.height);
                    
                    if (tpl.propTop.expr == null || tpl.propBottom.expr == null)
                        retValue &= VisComponent.SetHeightFormula(tpl.Info, tpl, tpl, transaction.NewHeight, transaction.Instance.height);
                }

                // Forms are refreshed inside the loop. Other templates get one refresh after it,
                // passing the last template.
                if (tpl.Info.Type == typeof(VisForm))
                    UndoManager.Refresh(tpl);
                
            }
            


            if (tpl.Info.Type != typeof(VisForm))
                UndoManager.Refresh(tpl);

            VisPropertyBox.PropertyBoxManager.UpdateAllGrids(false);

            if (!retValue)
                System.Windows.Forms.MessageBox.Show("Couldn't change one or more formulas to reflect the new size", "uVis");

            return true;
        }

        /// <summary>
        /// Unlike the other undos, this one skips templates that cannot be resolved or locked and
        /// goes on with the rest.
        /// </summary>
        public bool Undo()
        {
            Template tpl = null;
            foreach (uVisStudio.VisDesigner.ResizeTransaction transaction in transactions)
            {
                tpl = transaction.tpl.LookUp();
                if (tpl == null)
                    continue;

                if (!VisEngine.LockNoClones(tpl))
                    continue;


                VisEngine.UnLockForm(tpl);

                // Writes back every saved formula that differs, paired by index with valPropArray,
                // as in the move undo.
                for (int f = 0; f < transaction.oldFormulas.Length; f++)
                {
                    string oldFormula = transaction.oldFormulas[f];
                    if (tpl.valPropArray[f].Formula != oldFormula)
                        VisEngine.CreateOrSetTemplateProperty(tpl, tpl.valPropArray[f].Name, oldFormula);
                }

                if (tpl.Info.Type == typeof(VisForm))
                    UndoManager.Refresh(tpl);
            }


            // If the last template could not be looked up, tpl is null here and nothing is refreshed.
            if (tpl != null && tpl.Info.Type != typeof(VisForm))
                UndoManager.Refresh(tpl);

            VisPropertyBox.PropertyBoxManager.UpdateAllGrids(false);
            return true;
        }


    }

    /// <summary>
    /// Renames a file by moving it. Both strings are used as given, so relative paths resolve
    /// against the current directory.
    /// </summary>
    public class RenameFileCommand : ICommand
    {
        private string newLocation;
        private string oldLocation;

        public RenameFileCommand(string file, string newNameWithExtension)
        {
            oldLocation = file;
            newLocation = newNameWithExtension;

        }

        public bool Execute()
        {
            // If the source file is missing, no move happens, but the grids, explorer and form
            // directories are still updated, and Execute returns true. File.Move throws if the
            // target already exists.
            if (System.IO.File.Exists(oldLocation))
            {
                System.IO.File.Move(oldLocation, newLocation);
            }

            VisPropertyBox.PropertyBoxManager.UpdateAllGrids(false);
            StudioBase.Explorer.UpdateExplorer();
            VisEngine.UpdateFormDirectories(null, null);
            return true;
        }

        public bool Undo()
        {
            // Moves the file back only if it still exists under the new name.
            if (System.IO.File.Exists(newLocation))
            {
                System.IO.File.Move(newLocation, oldLocation);
            }

            VisPropertyBox.PropertyBoxManager.UpdateAllGrids(false);
            StudioBase.Explorer.UpdateExplorer();
            VisEngine.UpdateFormDirectories(null, null);
            return true;
        }

    }

    /// <summary>
    /// Removes a property from a template. The constructor saves the current formula so Undo can
    /// re-create the property with it.
    /// </summary>
    public class RemovePropertyCommand : ICommand
    {
        private string propName;
        private Template template;
        private string formula;

        public RemovePropertyCommand(Template tpl, string propName)
        {
            template = tpl;
            this.propName = propName;
            TplProperty tplProp;
            PropInfo propInfo;
            tplProp = TplProperty.GetTemplateProperty(tpl, propName, out propInfo);
            // The saved formula is null if the property did not exist when the command was built.
            formula = tplProp == null ? null : tplProp.Formula;
        }

        public bool Execute()
        {
            // Resolves the template again and keeps the result. If the property is no longer
            // found, Execute fails.
            template = template.LookUp();
            if (template == null)
                return false;

            TplProperty tplProp;
            PropInfo propInfo;
            tplProp = TplProperty.GetTemplateProperty(template, propName, out propInfo);

            if (tplProp == null)
                return false;

            if (VisEngine.DeleteTemplateProperty(template, tplProp))
            {
                UndoManager.Refresh(template);
                TemplateHandler.SelectTemplate(template);
                VisPropertyBox.PropertyBoxManager.UpdateAllGrids(true);
                return true;
            }
            return false;
        }

        public bool Undo()
        {
            template = template.LookUp();
            if (template == null)
                return false;

            // Re-creates the property with the saved formula. A null result from CreateOrSet means
            // failure.
            if (VisEngine.CreateOrSetTemplateProperty(template, propName, formula) != null)
            {
                UndoManager.Refresh(template);
                TemplateHandler.SelectTemplate(template);
                VisPropertyBox.PropertyBoxManager.UpdateAllGrids(true);
                return true;
            }
            return false;
        }
    }


    /// <summary>
    /// Adds a property under a name that is unique on the template. Undo deletes the property by
    /// that same name.
    /// </summary>
    public class AddPropertyCommand : ICommand
    {
        private string propName;
        private string formula;
        private Template template;

        public AddPropertyCommand(Template template, string propName, string formula)
        {
            this.template = template;
            this.propName = propName;
            this.formula = formula;
        }

        public bool Execute()
        {
            template = template.LookUp();
            if (template == null)
                return false;

            // Stores the unique name in the field so Undo deletes exactly the property created
            // here.
            propName = CreatePropertyName(template, propName);

            TplProperty tplProp = VisEngine.CreateOrSetTemplateProperty(template, propName, formula);


            if (tplProp != null)
            {
                UndoManager.Refresh(template);
                TemplateHandler.SelectTemplate(template);
                VisPropertyBox.PropertyBoxManager.UpdateAllGrids(true);
                return true;
            }
            return false;
        }

        public bool Undo()
        {
            template = template.LookUp();
            if (template == null)
                return false;

            TplProperty tplProp;
            PropInfo propInfo;
            tplProp = TplProperty.GetTemplateProperty(template, propName, out propInfo);


            if (tplProp != null)
            {
                if (VisEngine.DeleteTemplateProperty(template, tplProp))
                {
                    UndoManager.Refresh(template);
                    TemplateHandler.SelectTemplate(template);
                    VisPropertyBox.PropertyBoxManager.UpdateAllGrids(true);
                    return true;
                }

            }

            return false;
        }

        /// <summary>
        /// Returns propName if the template's design properties lack it. Otherwise it tries
        /// propName1, propName2 and so on. For example, with Color and Color1 taken it returns
        /// Color2. The suffix is always added to the base name, so Color12 never comes from Color1.
        /// </summary>
        private string CreatePropertyName(Template template, string propName)
        {
            string newName = propName;

            int i = 1;
            while (true)
            {
                if (!template.DesignProperties.ContainsKey(newName))
                {
                    return newName;
                }
                else
                {
                    newName = propName +  i.ToString();
                    i++;
                }
            }
        }
    }

    /// <summary>
    /// Renames a template property. Undo renames it back, looking it up by the new name.
    /// </summary>
    public class ChangePropertyNameCommand : ICommand
    {
        private TplProperty tplProp;
        private Template template;
        private string oldName;
        private string newName;

        public ChangePropertyNameCommand(TplProperty tplProp, string newName)
        {
            this.tplProp = tplProp;
            this.template = tplProp.tpl;
            this.oldName = tplProp.Name;
            this.newName = newName;
        }

        public bool Execute()
        {
            // Properties named NAME or TYPE, compared case-insensitively, cannot be renamed, and
            // Execute returns false. Undo has no such check because it only reverses an allowed
            // rename.
            if (oldName.ToUpper() == "NAME" || oldName.ToUpper() == "TYPE")
                return false;

            template = template.LookUp();
            if (template == null)
                return false;

            TplProperty tplProp;
            PropInfo propInfo;
            // Looks up the property by its old name on the resolved template before renaming.
            tplProp = TplProperty.GetTemplateProperty(template, oldName, out propInfo);

            return ChangeName(tplProp, oldName, newName);
        }

        public bool Undo()
        {
            template = template.LookUp();
            if (template == null)
                return false;

            PropInfo propInfo;
            tplProp = TplProperty.GetTemplateProperty(template, newName, out propInfo);

            return ChangeName(tplProp, newName, oldName);
        }

        /// <summary>
        /// Renames through the engine on the property's own template. On success it refreshes the
        /// template, the grids and the selection.
        /// </summary>
        private bool ChangeName(TplProperty property, string oldName, string newName)
        {
            Template tpl = property.tpl;

            if( VisEngine.RenameTemplateProperty(tpl, property, newName))
            {
                UndoManager.Refresh(tpl);
                VisPropertyBox.PropertyBoxManager.UpdateAllGrids(true);
                TemplateHandler.SelectTemplate(tpl);
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Sets a property's formula. The caller supplies both the old and new formula, and each run
    /// finds the property again by name on the resolved template.
    /// </summary>
    public class ChangePropertyCommand : ICommand
    {

        private TplProperty property;
        private string propName;
        private Template template;
        private string oldFormula;
        private string newFormula;

        public ChangePropertyCommand(TplProperty property, string oldFormula, string newFormula)
        {
            this.property = property;
            this.propName = property.Name;
            this.template = property.tpl;
            this.oldFormula = oldFormula;
            this.newFormula = newFormula;
        }

        public bool Execute()
        {
            template = template.LookUp();
            if (template == null)
                return false;

            PropInfo pinfo;
            property = TplProperty.GetTemplateProperty(template, propName, out pinfo);
            // A missing property or a null result from CreateOrSet makes Execute return false with
            // nothing refreshed.
            if (property != null && ChangeProperty(property, newFormula) != null)
            {
                UndoManager.Refresh(template);
                VisPropertyBox.PropertyBoxManager.UpdateAllGrids(false);
                VisPropertyBox.PropertyBoxManager.UpdateRichText(property);
                // A change to a form's Name property, compared case-insensitively, also refreshes
                // the explorer.
                if ((template is FormTemplate) && (propName.ToUpper() == "NAME"))
                    StudioBase.Explorer.UpdateExplorer();
                return true;
            }
            return false;
        }

        public bool Undo()
        {
            template = template.LookUp();
            if (template == null)
                return false;

            PropInfo pinfo;
            property = TplProperty.GetTemplateProperty(template, propName, out pinfo);
            if (property != null && ChangeProperty(property, oldFormula) != null)
            {
                UndoManager.Refresh(template);
                VisPropertyBox.PropertyBoxManager.UpdateAllGrids(false);
                VisPropertyBox.PropertyBoxManager.UpdateRichText(property);
                if ((template is FormTemplate) && (propName.ToUpper() == "NAME"))
                    StudioBase.Explorer.UpdateExplorer();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the formula under the property's name on the template the property belongs to.
        /// </summary>
        private TplProperty ChangeProperty(TplProperty property, string value)
        {
            Template tpl = property.tpl;
            string propName = property.Name;

            return VisEngine.CreateOrSetTemplateProperty(tpl, propName, value);
        }
    }

    /// <summary>
    /// Switches a template between two type names given as strings. Execute applies the new type
    /// and Undo applies the old one.
    /// </summary>
    public class ChangeTemplateTypeCommand : ICommand
    {
        private Template template;
        private string oldType;
        private string newType;
        public ChangeTemplateTypeCommand(Template template, string oldType, string newType)
        {
            this.template = template;
            this.oldType = oldType;
            this.newType = newType;
        }

        public bool Execute()
        {
            template = template.LookUp();

            if (template == null)
                return false;
            return ChangeTemplateType(template, newType);
        }

        public bool Undo()
        {
            template = template.LookUp();
            if (template == null)
                return false;
            return ChangeTemplateType(template, oldType);
        }

        /// <summary>
        /// On success, refreshes the template and the grids. Otherwise it returns false.
        /// </summary>
        private bool ChangeTemplateType(Template template, string value)
        {
            if (VisEngine.ChangeTemplateType(template, value))
            {
                UndoManager.Refresh(template);
                VisPropertyBox.PropertyBoxManager.UpdateAllGrids(true);
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Opens a .vis file as a form or a .vism file as the application's map file. Extensions are
    /// compared case-insensitively. Any other extension does nothing and returns true. Undo does
    /// nothing.
    /// </summary>
    public class OpenFileCommand : ICommand
    {
        private string file;

        /// <summary>
        /// Execute invokes this event directly, so a handler must be attached before a .vism file
        /// is opened.
        /// </summary>
        public static event EventHandler MapFileOpened;

        public OpenFileCommand(string file)
        {
            this.file = file;
        }

        public bool Execute()
        {
            string fileName = System.IO.Path.GetFileNameWithoutExtension(file);
            string exten = System.IO.Path.GetExtension(file);

            int tplCount = 0;
            if (exten.ToUpper().Equals(".VIS"))
            {
                // Form templates array
                FormTemplate formTemplate = VisEngine.OpenForm(fileName, new VisTool.Expression[0], out tplCount);
            }
            else if (exten.ToUpper().Equals(".VISM"))
            {
                // All forms are closed and the data map is cleaned before the map file is parsed.
                // A parse failure returns false with the forms already closed.
                VisEngine.CloseAllForms();
                StudioBase.datamap.Clean();
                if (!Parser.OpenMapFile(file))
                    return false;

                // The title shows the application directory, the map file name and the program
                // directory.
                StudioBase.Studio.Title = "Application: " + VisEngine.ApplicationDirectory + "\\" + VisEngine.MapFile + ".vism     uVis: " + VisEngine.ProgramDirectory;

                MapFileOpened(this, new EventArgs());

                // Form templates array
                FormTemplate formTemplate = VisEngine.OpenForm(VisEngine.startUpForm, null, out tplCount);
                // After the map loads, the startup form it names is opened. If that fails, a
                // message is shown and Execute returns false.
                if (formTemplate == null)
                {
                    System.Windows.Forms.MessageBox.Show("Cannot open form " + VisEngine.startUpForm);
                    return false;
                }
            }

            return true;
        }

        public bool Undo()
        {
            return true;
        }
    }


    /// <summary>
    /// Creates a file by copying the program directory's default file for the same extension. For
    /// example, "a.vis" copies default.vis into the application directory as a.vis.
    /// </summary>
    public class CreateFileCommand : ICommand
    {
        private string file;

        public CreateFileCommand(string file)
        {
            this.file = file;
        }

        public bool Execute()
        {
            string exten = System.IO.Path.GetExtension(file);
            // Default content for new files are saved in these files
            string defaultFile = VisEngine.ProgramDirectory + "\\default" + exten;
            string destinationFile = System.IO.Path.Combine(VisEngine.ApplicationDirectory, file);

            // File.Copy does not overwrite, so an existing destination file makes it throw.
            System.IO.File.Copy(defaultFile, destinationFile);
            SystemItems.Refresh();
            StudioBase.Explorer.UpdateExplorer();
            return true;
        }

        /// <summary>
        /// Deletes the created file from the application directory and refreshes the explorer.
        /// </summary>
        public bool Undo()
        {
            string destinationFile = System.IO.Path.Combine(VisEngine.ApplicationDirectory, file);
            System.IO.File.Delete(destinationFile);
            StudioBase.Explorer.UpdateExplorer();
            return true;
        }
    }

    /// <summary>
    /// Copies a form file into the application directory under the name &lt;name&gt;_copy.vis.
    /// </summary>
    public class CopyFileCommand : ICommand
    {
        private string file;
        private string newFile;

        public CopyFileCommand(string file)
        {
            this.file = file;
        }

        public bool Execute()
        {
            string name = System.IO.Path.GetFileName(file);

            // Drops the last four characters, the ".vis" extension. For example, "frm1.vis"
            // becomes "frm1" and then "frm1_copy.vis". Names shorter than four characters make
            // Remove throw.
            name = name.Remove(name.Length - 4);

            string copyName = name + "_copy.vis";

            newFile = VisEngine.ApplicationDirectory + "\\" + copyName;

            // File.Copy throws if the _copy file already exists, for example when the same form is
            // copied twice.
            System.IO.File.Copy(file, newFile);
            StudioBase.Explorer.UpdateExplorer();
            VisEngine.UpdateFormDirectories(null, null);
            return true;
        }

        /// <summary>
        /// Deletes the copy made by Execute if it still exists, then refreshes the explorer and
        /// form directories.
        /// </summary>
        public bool Undo()
        {
            if (System.IO.File.Exists(newFile))
            {
                System.IO.File.Delete(newFile);
            }

            StudioBase.Explorer.UpdateExplorer();
            VisEngine.UpdateFormDirectories(null, null);
            return true;
        }
    }

}

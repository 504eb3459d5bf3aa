using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Data;
using System.Linq;
using System.Reflection;

namespace VisTool
{
    public partial class VisEngine
    {
// -----  Work classes  ---------------------------------
        public class ControlAddress
        {
            string formName;
            int cloneID;
            string tplName;
            int index;


            public ControlAddress(VisComponent ctrl)
            { 
                if( ctrl == null )
                    return;
                formName = ctrl.tpl.FormTpl.Name;
                cloneID = ctrl.tpl.FormTpl.cloneID;
                tplName = ctrl.tpl.Name;
                index = ctrl.Index();
            }

            public VisComponent GetControl()
            {
                List<FormTemplate> cloneList = null;
                if (Forms.TryGetValue(formName, out cloneList) == false)
                {
                    return null;
                }
                if (cloneList.Count == 0)
                { 
                    // no open clones
                    return null;
                }
                // The saved clone may have been closed since this address was taken. In that case
                // the first open clone is used.
                if (cloneList.Count <= cloneID || cloneList[cloneID] == null)
                {
                    // no such clone of the form - find an open one
                    cloneID = -1;
                    for (int i = 0; i < cloneList.Count; i++)
                        if (cloneList[i] != null)
                        {
                            cloneID = i;
                            break;
                        }
                    if (cloneID < 0) return null;
                }

                FormTemplate frmTemplate = cloneList[cloneID];
                Template tpl;
                if (frmTemplate.Templates.TryGetValue(tplName, out tpl) == false)
                {
                    return null;
                }
                if (tpl.RowBundle == null)
                {
                    return null;
                }
                int count = tpl.RowBundle.Instances.Count;
                if (count == 0)
                {
                    return null;
                }
                // The row index is clamped to the last instance, so an address to a row that no
                // longer exists resolves to the final row.
                return tpl.RowBundle.Instances[index < count ? index : count - 1].cmp;
            }
        }

        /// <summary>
        /// RefreshMode is set as a response to changes in the 
        /// properties or values of a FormTemplate.
        /// 
        /// ValueChange is the result of any change that should not lead
        /// to a total rebuild of the instance tree. For instance, it could
        /// be a data cell that has been edited, and where it is necessary
        /// to change the value in the DataRow.
        /// 
        /// Requery means that the RowsExpr should be evaluated once more.
        /// 
        /// FormulaChange means that template formulae have been changed,
        /// or that rows declarations (Child, Find, Detail) have been changed.
        /// Thus, the properties (Formula, Init) may have been changed in the
        /// parser. Also, the components may have lost any initial value that
        /// they had, and it will consequently be set.
        /// 
        /// ReInit is for complete reinitialization of the component instance
        /// tree. It will be the same as FormulaChange, but also with the INIT
        /// values being reset to their original values.
        /// 
        /// StructureChange is used for complete rebuilding of the (even visual)
        /// control tree, i.e. creating all controls again. This is normally only
        /// used when cloning a FormTemplate.
        /// </summary>
        public enum RefreshMode
        {
            /// <summary>
            /// Value change
            /// </summary>
            ValueChange,
            /// <summary>
            /// Recalculate query
            /// </summary>
            Requery,
            /// <summary>
            /// Template property formula change
            /// </summary>
            FormulaChange,
            /// <summary>
            /// Reinit after form clone
            /// </summary>
            ReInit,
            /// <summary>
            /// (Re)initialize from scratch
            /// </summary>
            StructureChange
        };

        public static RefreshMode refreshMode = RefreshMode.ValueChange;
        public static bool CompileOnly = false;        

// -----  Work instance fields and methods  --------------
        public static CmpProp curCmpProp;       // Current Component Property

        public static VisComponent curCmp;         // Current Component

        public static Token curExprToken;       // Token in current Expression

        public static Template curTemplate;     // Current Template

        public static TplProperty curTplProp;   // Current Template Property
        public static TplProperty modifedTplProp = null;     // Most recently modified Template Property
        public static BundleRef leftBundleRef = null;
        public static VisComponent SelectedComponent = null;
        static public event System.EventHandler<DesignModeEventArgs> ShowForm = delegate { };

        public static void UpdateFormDirectories(string oldName, string newName)
        {
            Dictionary<string, List<FormTemplate>> newForms = new Dictionary<string, List<FormTemplate>>(100, StringComparer.OrdinalIgnoreCase);

            DirectoryInfo di = new DirectoryInfo(ApplicationDirectory);
            FileInfo[] foundFiles = di.GetFiles("*.vis");
            for (int i = 0; i < foundFiles.Length; i++)
            {
                string fileName = foundFiles[i].Name;
                if (foundFiles[i].Extension.ToUpper() != ".VIS") continue;
                List<FormTemplate> clones = null;
                // The last four characters removed are the ".vis" extension.
                string formName = fileName.Remove(fileName.Length - 4);
                // During a rename, the new file name takes over the clone list kept under the old
                // name, so open clones are not lost.
                if (Forms.TryGetValue(formName == newName ? oldName : formName, out clones))
                    newForms.Add(formName, clones);
                else
                    newForms.Add(formName, new List<FormTemplate>(5));
            }
            Forms = newForms;
            SortedForms = Enumerable.ToList<KeyValuePair<string, List<FormTemplate>>>(newForms);
            SortedForms.Sort((KeyValuePair<string, List<FormTemplate>> a, KeyValuePair<string, List<FormTemplate>> b) => a.Key.CompareTo(b.Key));
            FormNames = new Dictionary<string, string>(Forms.Count, StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, List<FormTemplate>> kv in newForms)
                FormNames.Add(kv.Key, kv.Key);
        }
        /// <summary>
        /// A Form (i.e. an actual data document such as a "Sales Order") can be opened (shown) in several copies.
        /// The FormTemplate (URL) is the same, but the Components (gui objects) are separate.
        /// In extreme cases, that is not what we want, as for instance a Sales Order for a customer who already has a
        /// Sales Order open. To edit an old Sales Order while a new is open, i.e. while you are creating a new Order or have
        /// returned to the Customer Search window, we should be able to use Reload. Reload is however only one single
        /// Form Template, and cannot simultaneously have several values of the Name: A single "var" statement.
        /// 
        /// To solve this, if Reload is called when another copy of Reload is already active, Reload asks Vis Engine to create
        /// a clone, with another Form Template. One of the clones - called the original - has some special meaning:
        /// It contains the actual persistent values, whereas the other copies are cleared when they close.
        /// 
        /// GetFormTemplate return the Original form (typically zero) if no Form is open, otherwise it returns the first open form.
        /// </summary>
        /// <param name="formName"> Name of form, whichever copy. Name property is protected and can only occur once. </param>
        /// <param name="cloneID"> Must be 0 for existing Original, then ignored. Other index, find the one not closed in th clone list. </param>
        public static FormTemplate GetFormTemplate(string formName, ref int cloneID)
        {
            // Forms is filled lazily from the *.vis files in ApplicationDirectory on first use.
            if (Forms.Count == 0) UpdateFormDirectories(null, null);
            List<FormTemplate> clones = null;

            if (Forms.TryGetValue(formName, out clones) == false)
            {
                // A cloneID of -1 tells callers that no .vis file with this name exists.
                cloneID = -1;
                return null;
            }
            // An index that is in range and not null is returned even if that clone is closed.
            // Without one, the first open clone is chosen. When no clone is open, the result is
            // null and cloneID is set to 0.
            if (cloneID >= 0 && cloneID < clones.Count && clones[cloneID] != null)
                return clones[cloneID];
            for (int i = 0; i < clones.Count; i++)
                if (clones[i] != null && clones[i].open)
                {
                    cloneID = i;
                    return clones[i];
                }
            // return not opened
            cloneID = 0;
            return null;
        }

        /// <summary>
        /// CompileRows for all Templates in the Form. This cannot be done at once, because only 
        /// templates with not yet compiled rows can participate in the loop variable of find-option of row definitions,
        /// and it must be ready for the next template, because a template 
        /// </summary>
        /// <param name="frm"></param>
        static public void CompileRows(FormTemplate frm)
        {
            // All flags are cleared before anything is compiled, because compiling one template's
            // rows can compile the rows of other templates it refers to. Those templates are then
            // skipped.
            foreach (KeyValuePair<string, Template> kvTpl in frm.Templates)
            {
                Template tpl = kvTpl.Value;
                tpl.RowsCompiled = false;
            }
            foreach (KeyValuePair<string, Template> kvTpl in frm.Templates)
            {
                Template tpl = kvTpl.Value;
                if (tpl.Ignore || tpl.RowsCompiled) continue;
                if (tpl.propRows.Formula == null)
                {
                    continue;
                }
                Parser p = new Parser(tpl, new StringReader(tpl.propRows.Formula), tpl.propRows, false);
                p.rowsFormula(tpl.propRows);
            }
        }

        /// <summary>
        /// CompileTemplates for all Templates in the Form.
        /// </summary>
        /// <param name="frmTpl"> The formtemplate that holds all templates.</param>
        public static void CompileTemplates(FormTemplate frmTpl)
        {
            Parser p;
            foreach (KeyValuePair<string, Template> kv in frmTpl.Templates)
            {
                Template template = kv.Value;
                // Find properties are gathered again while formulas compile, so the old lists must
                // be emptied first.
                template.findProperties.Clear();
            }
            foreach (KeyValuePair<string, Template> kv in frmTpl.Templates)
            {
                Template tpl = kv.Value;
                if (tpl.Ignore) continue;
                foreach (TplPropValue tplProp in tpl.valPropArray)
                {
                    // Index 0 is Name. It was checked when it was set, and it is never compiled as
                    // a formula.
                    if (tplProp.cmpPropIndex == 0) continue;  // name property is static, never recalculate
                    if (tplProp == tpl.propRows) continue;
                    if (tplProp.Formula == null) continue;
                    p = new Parser(tpl, new StringReader(tplProp.Formula), tplProp, false);
                    p.Formula(tplProp);
                }
                foreach (TplPropEvent tplProp in tpl.evtPropArray)
                {
                    if (tplProp.Formula == null) continue;
                    p = new Parser(tpl, new StringReader(tplProp.Formula), tplProp, false);
                    p.Formula(tplProp);
                }
                foreach (KeyValuePair<string, TplPropDesigner> kv1 in tpl.DesignProperties)
                {
                    TplPropDesigner tplProp = kv1.Value;
                    TplProperty tp = tplProp;
                    curTplProp = tplProp;
                    if (tp.Formula == null) continue;
                    p = new Parser(tpl, new StringReader(tp.Formula), tp, false);
                    p.Formula(tp);
                }

                // now compare Left, Top, Right and Bottom and maybe revert one of them
                if (tpl.propTop.expr != null && tpl.propHeight.expr != null && tpl.propBottom.expr != null)
                {
                    tpl.propTop.expr = null;
                    ErrorLog.Log(ErrorMode.CompileTime, Priority.Warning, tpl, tpl.propTop, "Ignoring Top since Bottom and Height are defined.", null, 0);
                }
                if (tpl.propLeft.expr != null && tpl.propWidth.expr != null && tpl.propRight.expr != null)
                {
                    tpl.propLeft.expr = null;
                    ErrorLog.Log(ErrorMode.CompileTime, Priority.Warning, tpl, tpl.propLeft, "Ignoring Left since Width and Right are defined.", null, 0);
                }
            }
        }

        /// <summary>
        /// The actual calculation on calculated properties is carried out here.
        /// </summary>
        /// <param name="tpl">A template that haas been provided with a component instance</param>
        /// <param name="inst">The Control instance</param>
        private static void CalculateProperties(Template tpl, VisComponent inst)
        {
            foreach (TplPropValue tplProp in tpl.valPropArray)
                CalculateProp(tplProp, inst, -1, null);
            foreach (KeyValuePair<string, TplPropDesigner> kv in tpl.DesignProperties)
                CalculateProp(kv.Value, inst, -1, null);
            // The form itself has no parent canvas to fit into.
            if (!(inst is VisForm)) inst.AssignAndAdjustCanvas(inst.canvas);
        }

        /// <summary>
        /// This is a recursive function that calculates an individual property.
        /// Initially, it is called by CreateAndCalculate for all value properties.
        /// 
        /// As it calls itself recursively, it needs two sets of input parameters:
        /// initial and current, as it will change global Work fields.
        /// 
        /// The important trick of the function is that if an expression needs a property value that
        /// has not been calculated yet, the functien is called recursively for this property, and
        /// it can thus calk itself indire-ctly.
        /// 
        /// It is stolen from the Concepts code, but the concepts was detected and resolved by
        /// a simple technique: If a value is not Visty, it is of basic type.  Visual control
        /// references are Visty, and thus they are detected at the property level.
        /// Concepts can occur on any level of BundleRef as in a Row.Header.Order.Header, it is much
        /// more difficult to detect, mainly due to the fact that property values can be null.
        /// </summary>
        /// <param name="initRootProp">The representant Template Property</param>
        /// <param name="initCmp">The position in the instance tree</param>
        /// <param name="initListIndex">list index - value properties may be array of References</param>
        /// <param name="tk">For cycle loop reporting</param>
        public static void CalculateProp(TplProperty initRootProp, VisComponent initCmp, int initListIndex, Token tk)
        {
            // The principle of the code is: RECURSIVE!
            // tplProp is a template (root) or instance (value part of it)
            // tplVal.propStatus values: Old = not calculated, Top = calculation started, Updated = calculation finished
            // Cycle detection is acieved through the crossRefStack list.
            // It is OK if a (possibly calculated name or type) property references a named control
            //  property, but this should be evaluated first.
            // CircularReference - detect if any of its value properties are on the stack.
            // If so, report it in a FormulaError.
            // If anything goes wrong, the error is logged and the calculation returns.
            // If any control is not yet created, the necessary crossRef is set in ExitNow, 
            //  pushed onto the cross reference stack and calculated first.
            CalcCount++;
            // The working state lives in static fields, not locals, because formula evaluation
            // reads curCmp and curTplProp and may change them. These fields are reset each time
            // through the loop from the saved stack entries.
            curTplProp = initRootProp;
            curCmp = initCmp;
            int listIndex = initListIndex;
            curCmpProp = null;
            while (true)
            {
                try
                {
                    ExitNow = null;
                    leftBundleRef = null;

                    Template tplTemplate = curTplProp.tpl;
                    TplPropValue tplValue = curTplProp as TplPropValue;
                    // A null component means the template's row set itself is being calculated,
                    // not one property of one instance.
                    if (curCmp == null)
                    {
                        curCmpProp = tplTemplate.cmpProp;
                        // is this the row template?
                        if (curCmpProp.state < State.Updated) CreateInstances(tplTemplate);
                    }
                    else if (listIndex >= 0)  // loop over an array (=reference to list) of Non Simple values
                    {   //        LIST CALCULATION
                        CmpProp p = null;
                        if (tplValue != null)
                            p = curCmp.propertyValues[tplValue.cmpPropIndex];
                        else
                            p = curCmp.designerPropValues[(curTplProp as TplPropDesigner).cmpPropIndex];  // index property

                        // For list-valued properties each element is its own CmpProp, so its state
                        // and cycle tracking are kept per index.
                        curCmpProp = (p.Value as CmpProp[])[listIndex];
                        List<Expression> inits = curCmp.InitListProp(curTplProp, p);
                        CmpProp[] values = p.Value as CmpProp[];
                        values[listIndex].Value = inits[listIndex].Eval(curCmp, tplTemplate);
                        // The element is marked done only when the evaluation did not defer. An
                        // Init expression leaves it Initialized, which ResetUpdated keeps between
                        // ordinary refreshes.
                        if (VisEngine.ExitNow == null)
                            values[listIndex].state = inits[listIndex].Init ? State.Initialized : State.Updated;
                    }
                    else if (tplValue != null)   // loop rest of values - Not a list
                    {
                        curCmpProp = curCmp.propertyValues[tplValue.cmpPropIndex];
                        if (curCmpProp.state < State.Updated)
                        {
                            // Reading the property through its reflected getter is what makes the
                            // value get calculated. The value itself is not needed here.
                            PropertyInfo pi = tplValue.PropInfo.PropertySetter;
                            pi.GetValue(curCmp, null);
                        }
                    }
                    else if (curTplProp is TplPropDesigner)  // doesn't put Names and References in list when set
                    {
                        TplPropDesigner tplPropEx = curTplProp as TplPropDesigner;
                        curCmpProp = curCmp.designerPropValues[tplPropEx.cmpPropIndex];
                        if (curCmpProp.state < State.Updated)
                        {
                            //  VALUE CALCULATION
                            tplPropEx.EvalAndSet(curCmp);
                        }
                    }
                }
                catch (Exception ex)
                {
                    curCmpProp.state = State.Updated;
                    ErrorLog.Log(ErrorMode.RunTime, Priority.Error, curTplProp.tpl, curTplProp, ex.Message, curExprToken,
                        curCmp == null ? -1 : curCmp.Index());
                    return;  // cannot have put anything on the stack
                }
                // ExitNow is set while a formula is evaluated, when a needed value is not ready
                // yet. A CrossRef means "calculate this first". Any other Exit stops the
                // calculation and leaves the stack as it is.
                if (VisEngine.ExitNow != null)
                {
                    CrossRef cr = VisEngine.ExitNow as CrossRef;

                    if (cr == null) return;  // some other halt

                    // CAUTION - VERY DIFFICULT CODE CONSTRUCT 
                    // -----------------------------------------
                    // The current property is pushed onto the cross reference stack, and the referenced
                    // property is calculated first. When it is finished, the current property is popped and recalculated.
                    // ---------------------------------------
                    BackTrackCount++;
                    // The current property is saved with its list index so the loop can come back
                    // and evaluate it again once the referenced property is Updated.
                    CrossRefStack.Add(new CrossRef(curCmp, curCmpProp, listIndex, cr.callerToken));
                    if (CrossRefStack.Count > maxStack) maxStack = CrossRefStack.Count;
                    // Visited marks the property as waiting for something else. If a later
                    // reference reaches a Visited property, the references have gone round in a
                    // circle.
                    curCmpProp.state = State.Visited;
                    // Only an Old target starts a new calculation round. A target that is already
                    // Updated falls through, and the current property is popped and evaluated
                    // again right away.
                    if (cr.prop.state == State.Old) // recursion should start
                    {
                        curCmp = cr.cmp;
                        curTplProp = cr.tplProp;
                        listIndex = cr.listIndex;
                        tk = cr.callerToken;
                        continue;
                    }
                    if (cr.prop.state == State.Visited)  // has occurred before! no success at this recursive call
                    {
                        ReportCyclicalRef(cr);
                    }
                }
                // A property that was deferred stays Visited after this line, because its state is
                // already at or above Updated only when it has finished.
                if (curCmpProp.state < State.Updated) curCmpProp.state = State.Updated;
                // An empty stack means the original request and everything it pulled in are done.
                // Otherwise the top entry is popped and evaluated again, now that its dependency
                // is available.
                if (CrossRefStack.Count == 0) break;
                int i = CrossRefStack.Count - 1;
                curTplProp = CrossRefStack[i].tplProp;
                curCmp = CrossRefStack[i].cmp;
                listIndex = CrossRefStack[i].listIndex;
                CrossRefStack.RemoveAt(i);
                // go back to have the current calculated property further used in a call.
                // this is the heart of the code - functional thinking
            }
        }

        private static void ReportCyclicalRef(CrossRef crossRef)
        {
            CrossRefStack.Add(crossRef);
            crossRef.callerToken = null;
            int circStart = 0;
            int circEnd;
            int circLast;
            int lastPos = CrossRefStack.Count - 1;
            // Find the start of the cyclical references on the stack
            for (int i = 0; i < CrossRefStack.Count; i++)
            {
                CrossRef crRef = CrossRefStack[i];
                if (crRef.prop == crossRef.prop && crRef.listIndex == crossRef.listIndex && (crRef.cmp != null ? crRef.cmp.Index() : -1) == (crossRef.cmp != null ? crossRef.cmp.Index() : -1))
                {
                    circStart = i;
                    break;
                }
            }
            // Only the first maxCycleReport entries of the cycle and the last ones before the top
            // are logged. With 20 entries from circStart 0 and maxCycleReport 6, entries 0..5 and
            // 14..19 are logged, and entry 5 gets the " . . ." marker.
            circEnd = circStart + VisEngine.maxCycleReport - 1;
            circLast = CrossRefStack.Count - VisEngine.maxCycleReport;
            if (circEnd >= CrossRefStack.Count) circEnd = CrossRefStack.Count - 1;
            // When the cycle is short, circLast is moved just past circEnd so that the head and
            // tail loops never log the same entry twice.
            if (circLast <= circEnd) circLast = circEnd + 1;

            for (int i = circStart; i <= circEnd; i++)
            {
                CrossRef crRef = CrossRefStack[i];
                ErrorLog.Log(ErrorMode.RunTime, Priority.Error,
                            crRef.tplProp.tpl, crRef.tplProp,
                            (i < circStart ? "Pending" : "Circle point " + (i - circStart) + (i == circEnd && circEnd < circLast - 1 ? " . . ." : "")),
                            crRef.callerToken, crRef.cmp != null ? crRef.cmp.Index() : -1);
                CrossRefStack[i].prop.state = State.Updated;
            }
            for (int i = circLast; i <= lastPos; i++)
            {
                CrossRef crossRefX = CrossRefStack[i];
                ErrorLog.Log(ErrorMode.RunTime, Priority.Error,
                            crossRefX.tplProp.tpl, crossRefX.tplProp,
                            "circle point " + (i - circStart),
                            crossRefX.callerToken, crossRefX.cmp != null ? crossRefX.cmp.Index() : -1);
            }
            // Every property in the cycle is marked Updated so that CalculateProp does not try it
            // again, and the cycle entries are then removed from the stack. Entries below
            // circStart stay on the stack to be resumed.
            for (int i = circStart; i <= lastPos; i++)
            {
                CrossRef crRef = CrossRefStack[i];
                crRef.prop.state = State.Updated;
            }
            CrossRefStack.RemoveRange(circStart, lastPos - circStart + 1);
        }
    }

    public partial class VisEngine
    {
        public static FormTemplate LoadForm(string frmName)
        {
            FormTemplate form;
            List<FormTemplate> oldClones;
            int cloneID = -1;
            form = GetFormTemplate(frmName, ref cloneID);
            if (Forms.TryGetValue(frmName, out oldClones) == false)
                return null;
            form = Parser.OpenVisFile(frmName);
            if (form == null) return null;
            oldClones.Add(form);
            form.cloneID = 0;
            form.clones = oldClones;
            return form;
        }

        static private void CopyTemplate(Template newTpl, Template oldTpl)
        {
            for (int ix = 0; ix < oldTpl.valPropArray.Length; ix++)
                newTpl.valPropArray[ix].Formula = oldTpl.valPropArray[ix].Formula;
            for (int ix = 0; ix < oldTpl.evtPropArray.Length; ix++)
                newTpl.evtPropArray[ix].Formula = oldTpl.evtPropArray[ix].Formula;

            foreach (KeyValuePair<string, TplPropDesigner> kv in oldTpl.DesignProperties)
            {
                TplPropDesigner oldProp = kv.Value;
                TplPropDesigner tplProp = new TplPropDesigner(newTpl, oldProp.Name, typeof(object), PropertyKind.Designer);
                tplProp.cmpPropIndex = newTpl.DesignProperties.Count;
                tplProp.Formula = oldProp.Formula;
                newTpl.DesignProperties.Add(oldProp.Name, tplProp);
            }
            newTpl.Name = oldTpl.Name;
            newTpl.Comment = oldTpl.Comment;
        }
        /// <summary>
        /// Every form has a "Rows = ..." property, and all other controls are created on the basis
        /// of the records in the RecordSet, returned by the expression after the property symbol.
        /// 
        /// To be able to run a form multiple times, the FormTemplate only holds the general layout and behaviour,
        /// whereas the individual copies of the form are kept in the clones list of the form.
        /// In this way, we can have multiple open copies of the same form.
        /// </summary>
        /// <param name="frmName"> Form Name can be passed either with or without ".vis" at the end.</param>
        /// <param name="frmParams"> Arguments to the the VisForm.Create expression may evaluate to none, empty, one or several values.</param>
        /// <param name="cloneID"> 
        /// On return, this variable holds the index in the clones array that has been opened,
        /// or -1 if the form could not be found.</param>
        /// <returns> 
        /// The newly opened form, or null if nothing was opened. If a form of the same URL was
        /// already open, an exact copy is made of the FormTemplate object
        /// before it is opened.
        /// </returns>
        public static FormTemplate OpenForm(string frmName, Expression[] frmParams, out int cloneID)
        {
            cloneID = -1;
            if (frmName == null || frmName.Length < 1) return null;
            if (frmName.EndsWith(".vis", System.StringComparison.OrdinalIgnoreCase))
                frmName = frmName.Remove(frmName.Length - 4);
            FormTemplate newFrm = null;
            int cloneInx = -1;
            // GetFormTemplate returns an open clone if there is one, so frm != null means a copy
            // is already showing and a new clone is built from it.
            FormTemplate frm = GetFormTemplate(frmName, ref cloneID);
            if (cloneID < 0)
                // form URL not found 
                return null;
            List<FormTemplate> clones;
            Forms.TryGetValue(frmName, out clones);
            if (frm != null)
            {
                for (int i = 0; i < clones.Count; i++)
                    // has another copy been closed?
                    if (clones[i] == null || !clones[i].open) { cloneInx = i; break; }
                if (cloneInx < 0)
                {
                    cloneInx = clones.Count;
                    clones.Add(null); // garantees array big enough
                }
                newFrm = new FormTemplate(frmName);  // -copy the FormTemplate
                newFrm.FormTpl = newFrm;
                clones[cloneInx] = newFrm;
                newFrm.isDirty = frm.isDirty;
                foreach (KeyValuePair<string, Template> tplKV in frm.Templates)
                {
                    // The form template is its own entry in Templates, so the new FormTemplate
                    // takes its place and no extra Template is made for it.
                    Template newTpl = newFrm;
                    if (!(tplKV.Value is FormTemplate)) // the template needs to be loaded into the form
                    {
                        newTpl = new Template(tplKV.Key, tplKV.Value.Info, newFrm);
                        newFrm.Templates.Add(tplKV.Key, newTpl);
                    }
                    CopyTemplate(newTpl, tplKV.Value);
                }
            }
            else
            {
                // When no copy is open, a closed clone is reopened. Only when there is none is the
                // file parsed into slot 0.
                for (int i = 0; i < clones.Count; i++)
                    if (clones[i] != null && !clones[i].open)
                    { cloneInx = i; newFrm = clones[i]; break; }
                if (cloneInx < 0)
                {
                    cloneInx = 0;
                    newFrm = LoadForm(frmName);
                    if (newFrm == null) return null;
                }
            }
            newFrm.cloneID = cloneInx;
            newFrm.clones = clones;
            // ResetTemplates runs before compilation because compiling rows depends on the old row
            // instances being gone.
            ResetTemplates(newFrm);  // cleans RowBundle, reset type name cache and SQL code cache
            CompileRows(newFrm); // requery rows due to changed Row formulas only after having removed old Rows (because find/row index)
            CompileTemplates(newFrm);
            newFrm.open = true;
            LockForm(newFrm);  // could change code later to let some other components instance tree update continue (Must lock out this, however)
            newFrm.exprParameters = frmParams;
            if (frmParams != null)
            {
                newFrm.parameters = new object[frmParams.Length];
                for (int i = 0; i < frmParams.Length; i++)
                    newFrm.parameters[i] = frmParams[i].Eval(curCmp, curTemplate);
            }
            newFrm.callingContext = curCmp;
            // The form's bundle always starts with exactly one slot, for the form component.
            newFrm.RowBundle = new Bundle(1, null, newFrm.propRows);
            refreshMode = RefreshMode.StructureChange;
            CreateAndCalculate(newFrm);
            UnLockForm(newFrm);  // could change code later to let some other components instance tree update continue
            refreshMode = RefreshMode.ValueChange;
            Show(newFrm);
            newFrm.RowBundle.Instances[0].cmp.GuiInstance.Focus();
            newFrm.RowBundle.Instances[0].cmp.SetKeyFocus();
            cloneID = newFrm.cloneID;
            return newFrm;
        }
        /// <summary>
        /// Used in the EF design mode before a new version of an opened form is to be shown.
        /// </summary>
        /// <param name="frmName"></param>
        public static void CloseAllFormClones(string frmName)
        {
            // Closing forms fires events that may change the current template and token, so both
            // are restored afterwards.
            Template lastTpl = curTemplate;
            Token lastToken = curExprToken;
            List<FormTemplate> frmTemplates;
            if (Forms.TryGetValue(frmName, out frmTemplates))
            {
                for (int i = 0; i < frmTemplates.Count; i++)
                {
                    if (frmTemplates[i] != null && frmTemplates[i].RowBundle != null && frmTemplates[i].RowBundle.Instances.Count > 0)
                    {
                        ((Form)frmTemplates[i].RowBundle.Instances[0].cmp.GuiInstance).Close();
                    }
                }
            }
            curTemplate = lastTpl;
            curExprToken = lastToken;
        }

        public static void CloseAllForms()
        {
            foreach (KeyValuePair<string, List<FormTemplate>> kv in Forms)
            {
                CloseAllFormClones(kv.Key);
            }
            // Forms is emptied, so the next GetFormTemplate reads the directory again.
            Forms.Clear();
            curTemplate = null;
            curExprToken = null;
        }
        /// <summary>
        /// FormRefresh should be called whenever changes have been made either in properties
        /// or field values. It will recalculate all cross reference properties and update the
        /// gui instance fields.
        /// </summary>
        /// <param name="frmTpl">
        /// The FormTemplate object based on which the Form was opened to begin with. If the VisForm
        /// control is the calling context of the function this FormTemplate</param>
        public static void FormRefresh(FormTemplate frmTpl)
        {
            // Below StructureChange only the given clone is refreshed. A structure change
            // refreshes every open clone.
            if (refreshMode < RefreshMode.StructureChange)
            {
                refreshOne(frmTpl);  // inefficient! this will default to clones.
                refreshMode = RefreshMode.ValueChange;
            }
            else  // clone-less refresh might be more effcient though - also for Requery after change condition
            {
                List<FormTemplate> clones = frmTpl.clones;
                for (int i = 0; i < clones.Count; i++)
                    if (clones[i] != null && clones[i].open)
                        refreshOne(clones[i]);
                refreshMode = RefreshMode.ValueChange;
            }
        }
        public static void refreshOne(FormTemplate frmTpl)
        {
            // A form that is already updating is skipped, which stops refreshes triggered from
            // inside a calculation.
            if (!LockForm(frmTpl))
            {
                return;       // skip recursive calls
            }
            ErrorLog.ClearAllErrors(frmTpl.Name);
            if (refreshMode >= RefreshMode.FormulaChange)
            {
                CompileRows(frmTpl); // requery rows due to changed Row formulas only after having removed old Rows (because find/row index)
                CompileTemplates(frmTpl); // requery rows due to changed Row formulas only after having removed old Rows (because find/row index)
            }
            if (refreshMode >= RefreshMode.StructureChange)
            {
                ResetTemplates(frmTpl);  // force reinit
            }
            if (!CompileOnly)
            {
                ResetUpdated(frmTpl);  // in the new version, the obsoletion - we could skip already calculated values - is not needed
                CreateAndCalculate(frmTpl);
            }
            UnLockForm(frmTpl);
            Show(frmTpl);
            // The counters are per refresh and are reset after each form.
            CalcCount = BackTrackCount = DefaultCount = maxStack = 0;
        }

        public static void MasterRefresh()
        {
            foreach (KeyValuePair<string, List<FormTemplate>> kv in Forms)
            {
                foreach (FormTemplate frm in kv.Value)
                    if (frm != null && frm.open)
                        refreshOne(frm);
            }
            refreshMode = RefreshMode.ValueChange;
        }

        /// <summary>
        /// ResetTemplates removes the Row component instances
        /// and clears the old type name (if any) so that the proper one will
        /// be recaluclated, as well as the SQLquery cache. This forces Rows
        /// to do a new SQL call. Thus, the individual Gui instances are not removed here.
        /// </summary>
        /// <param name="frmTpl"></param>
        public static void ResetTemplates(FormTemplate frmTpl)
        {
            if (SystemItems.Popup != null)
            {
                SystemItems.Popup.Close();
                SystemItems.Popup.Dispose();
            }
            foreach (KeyValuePair<string, Template> kvTpl in frmTpl.Templates)
            {
                Template tpl = kvTpl.Value;
                // The form template keeps its instance, which is its own window.
                if (tpl != frmTpl) tpl.deleteInstances();  // RowBundle = null
                tpl.cmpProp.state = State.Old;
                tpl.SQLstring = null;
            }
        }

        /// <summary>
        /// All previous calculated values need to be reset. Unless RefreshMode is set to ReInit or higher, however,
        /// initialized values are kept, as control properties could be changed.
        /// 
        /// We are here only resetting the Status flags of TplValues, i.e. Property Templates
        /// that are placed within a Template in the FormTemplate. We are not
        /// resetting CmpProp at this point. This is done at the time of calculation.
        /// That is why we are still capable of using the EditCell and ControlChangedEvent
        /// as a flag regarding which variables that should be updated at the Refresh.
        /// </summary>
        /// <param name="frm">The Form</param>
        public static void ResetUpdated(FormTemplate frm)
        {
            ErrorLog.ClearRuntimeErrors();   // old errors are removed before the calculation
            foreach (KeyValuePair<string, Template> kvTpl in frm.Templates)
            {
                Template tpl = kvTpl.Value;
                if (tpl.Ignore) continue;
                foreach (KeyValuePair<string, TplPropDesigner> kv1 in tpl.DesignProperties)
                    kv1.Value.FindBundles = null;
                foreach (TplPropValue tplProp in tpl.valPropArray)
                    tplProp.FindBundles = null;
                tpl.cmpProp.state = State.Old;
                if (tpl.RowBundle == null) continue;
                foreach (CmpProp cmpProp in tpl.RowBundle.Instances)
                {
                    VisComponent comp = cmpProp.cmp;
                    comp.childBundles = null;
                    comp.ResetUpdated();
                    if (comp is ContainerComponent)
                    {
                        (comp as ContainerComponent).dictComponents.Clear();
                    }
                    comp.canvas = null;
                    foreach (CmpProp prop in comp.propertyValues)
                    {
                        // Initialized values survive an ordinary refresh. They are recalculated
                        // only on ReInit or higher, or when their template property was just
                        // modified.
                        if (prop.state != State.Initialized || refreshMode >= RefreshMode.ReInit || prop.tplProp == modifedTplProp) prop.state = State.Old;
                        CmpProp[] vp = prop.Value as CmpProp[];
                        if (vp != null)
                            foreach (CmpProp p in vp)
                                if (p.state != State.Initialized || refreshMode >= RefreshMode.ReInit) p.state = State.Old;
                    }
                    foreach (CmpProp prop in comp.designerPropValues)
                    {
                        if (prop.state != State.Initialized || refreshMode >= RefreshMode.ReInit || prop.tplProp == modifedTplProp) prop.state = State.Old;
                        CmpProp[] vp = prop.Value as CmpProp[];
                        if (vp != null)
                            foreach (CmpProp p in vp)
                                if (p.state != State.Initialized || refreshMode >= RefreshMode.ReInit) p.state = State.Old;
                    }
                }
            }
            modifedTplProp = null;
        }
        /// <summary>
        /// The calculation is carried out template by template, and for each template
        /// row instance by row instance.
        /// 
        /// After a new calc, remember to reset updated. 
        /// Attention! must run through all templates, including subfrms that are outside the actual frame.
        /// 
        /// Reuqery of row templates is done within the CalculateProperty (CreateInstances).
        /// </summary>
        /// <param name="frmTpl">The Form Template</param>
        public static void CreateAndCalculate(FormTemplate frmTpl)
        {
            foreach (KeyValuePair<string, Template> kv in frmTpl.Templates)
            {
                Template tpl = kv.Value;
                if (tpl.Ignore) continue;
                // Rows are calculated first, so that RowBundle exists before its instances are
                // visited.
                CalculateProp(tpl.propRows, null, -1, null);   // rows are now available even for the form
                VisComponent tplC = null;
                for (int i = 0; i < tpl.RowBundle.Instances.Count; i++)
                {
                    tplC = tpl.RowBundle.Instances[i].cmp;
                    CalculateProperties(tpl, tplC);
                    tplC.ComponentUpdated();
                }
                // BundleUpdated is called once, on the last instance only.
                if (tplC != null) tplC.BundleUpdated();
            }
        }
        public static void Show(FormTemplate frmtpl)
        {
            VisForm frm = frmtpl.RowBundle.Instances[0].cmp as VisForm;
            // In DesignTiime, no Show - SUpress flashing.
            if (VisEngine.CompileOnly)
            {
                ShowForm(frm, new DesignModeEventArgs(frm.GuiInstance as Form, frmtpl));
            }
            else
            {
                if (!frm.GuiInstance.IsDisposed)
                {
                    frm.GuiInstance.Show();
                    frm.GuiInstance.Refresh();
                }

                ShowForm(frm, new DesignModeEventArgs(frm.GuiInstance as Form, frmtpl));
            }
        }

        /// <summary>
        /// Creates or updates the component instances of a template from the rows of its Rows query.
        /// </summary>
        public static void CreateInstances(Template tpl)
        {
            // Rows are built only once per pass. ResetTemplates and ResetUpdated set the state
            // back to Old so they are built again.
            if (tpl.cmpProp.state >= State.Updated) return;
            DataRow[] rows;
            // A template that shares another template's rows must wait until that row template is
            // built. The CrossRef with a null component sends CalculateProp to build it first.
            if (tpl.RowTpl != tpl)
            {
                if (tpl.RowTpl.cmpProp.state < State.Updated)
                {
                    ExitNow = new CrossRef(null, tpl.RowTpl.cmpProp, -1, null);  // the CrossRef passes the row templates reference
                    return;
                }
            }
            else
            {
                if (tpl.RowsExpr == null)
                {
                    NoRows(tpl.CreateComponent, tpl);  // So that if some property references a Row file, there will be none - but still a created component
                    return;
                }

                // The form's own component must exist before RowsExpr is evaluated, because the
                // expression is evaluated in that component's context.
                if (tpl.cmpProp.cmp == null)  // FormTemplate 
                {
                    NoRows(tpl.CreateComponent, tpl); // creates tpl.RowBundle
                    tpl.cmpProp.cmp = tpl.RowBundle.Instances[0].cmp;
                }
                string query = tpl.RowsExpr.Eval(tpl.cmpProp.cmp, tpl) as string;
                if (ExitNow != null) return;
                // The query is run again only when the SQL text changed, when the expression was
                // recreated (createCount differs), or when a Requery or stronger refresh was asked
                // for. In all other cases the cached RecordSet is reused.
                if (query != tpl.SQLstring || tpl.RowsExpr.createCount != tpl.createCount || refreshMode >= RefreshMode.Requery)
                {
                    tpl.SQLstring = query;
                    tpl.createCount = tpl.RowsExpr.createCount;
                    tpl.RowsExpr.Load(query, tpl);
                }
            }
            if (tpl.RowTpl.RowsExpr == null || tpl.RowTpl.RowsExpr.RecordSet == null)
            {
                NoRows(tpl.CreateComponent, tpl); // no record set - indicates no rows
                return;
            }
            rows = tpl.RowTpl.RowsExpr.RecordSet.Rows.OfType<DataRow>().ToArray();

            // A form with no rows still needs one component, because Show and OpenForm always use
            // Instances[0].
            if (tpl is FormTemplate && rows.Length == 0)   // an empty form still gets its component
                NoRows(tpl.CreateComponent, tpl);
            else
                UpdateBundle(tpl.CreateComponent, rows, tpl);  // even for DB without rows, we need a new control

            tpl.cmpProp.state = State.Updated;
        }

        public static void NoRows(ConstructorInfo ciCreateCtlInst, Template tpl)
        {
            UpdateBundle(ciCreateCtlInst, null, tpl);
            tpl.cmpProp.state = State.Updated;
            tpl.RowTpl.addedRows.Clear();
        }

        /// <summary>
        /// Instances are reused by position. Extra ones are deleted, existing ones are bound to
        /// their new row, and missing ones are created. With rows == null there is exactly one
        /// instance, and its Row is null.
        /// </summary>
        public static void UpdateBundle(ConstructorInfo ciCreateCtlInst, DataRow[] rows, Template tpl)
        {
            try
            {
                if (tpl.RowBundle == null) tpl.RowBundle = new Bundle(rows == null ? 1 : rows.Length, null, tpl.propRows);
                int oldCount = tpl.RowBundle.Instances.Count;
                int newCount = rows == null ? 1 : rows.Length;
                Bundle bundle = tpl.RowBundle;
                if (oldCount < newCount)
                    bundle.Instances.Capacity = newCount;
                else if (oldCount > newCount)
                {
                    tpl.deleteInstances(bundle, newCount, oldCount - newCount);
                    bundle.Instances.RemoveRange(newCount, oldCount - newCount);
                }
                int min = oldCount < newCount ? oldCount : newCount;
                // datarow==null indicates no rows at all and null in the row field in the control
                // Vis uses detail or row to tell whether a reference is local (detail) or to a list element (row)
                for (int i = 0; i < min; i++)
                {
                    VisComponent cmp = bundle.Instances[i].cmp;
                    // Designer properties may have been added or deleted since the component was
                    // created, so its value slots are rebuilt to match the template.
                    if (cmp.designerPropValues.Length != tpl.DesignProperties.Count)
                    {
                        cmp.designerPropValues = new CmpProp[tpl.DesignProperties.Count];
                        int ix = 0;
                        foreach (KeyValuePair<string, TplPropDesigner> kv in tpl.DesignProperties)
                        {
                            cmp.designerPropValues[ix++] = new CmpProp(kv.Value, cmp);
                        }
                    }
                    if (rows == null)
                        cmp.Row = null;
                    else
                        cmp.Row = rows[i];
                }
                for (int ix = oldCount; ix < newCount; ix++)
                {
                    // The constructor must have the signature (int, DataRow, Template) that
                    // ChangeTemplateType looks up.
                    VisComponent cmp = ciCreateCtlInst.Invoke(new object[] { tpl.findProperties.Count, (rows == null ? null : rows[ix]), tpl }) as VisComponent;
                    if (cmp.GuiInstance != null)
                        cmp.GuiInstance.Tag = cmp;
                    CmpProp cmpProp = cmp.propertyValues[VisComponent.RowsID];
                    // The Rows property of each new instance points back into the bundle at its
                    // own index ix.
                    cmpProp.Value = new BundleRef(tpl.RowBundle, true, ix, null, null);
                    bundle.Instances.Add(cmpProp);
                }
            }
            catch (Exception ex)
            {
                Debug.Print("Exception during UpdateBundle: " + tpl.Name + "  " + ex.Message);
            }
        }
    }

    public partial class VisEngine
    {
        /// <summary>
        /// A lock mechanism for form templates. If a new version of the same template is created, 
        /// we must make him wait until the old has been updated.
        /// </summary>
        /// <param name="tpl"></param>
        /// <returns></returns>
        public static bool LockForm(Template tpl)
        {
            // The updating flag is not thread-safe. Its job is to refuse re-entrant refreshes of
            // the same form while one is running, not to coordinate threads.
            if (tpl.FormTpl.updating) return false;
            tpl.FormTpl.updating = true;
            return true;
        }

        /// <summary>
        /// The Form declarations cannot be changed in the Designer as long as any copy of the form is open.
        /// </summary>
        /// <param name="tpl"></param>
        /// <returns></returns>
        public static bool LockNoClones(Template tpl)
        {
            if (tpl.FormTpl.updating) return false;
            FormTemplate lockingForm = tpl.FormTpl;
            // Every open clone other than this form template is closed, and all clone slots except
            // this one are set to null. This means design changes apply only to this single copy.
            for (int ix = 0; ix < tpl.FormTpl.clones.Count; ix++)
            {
                FormTemplate clone = tpl.FormTpl.clones[ix];
                if (clone == lockingForm) continue;  // this is to be changed
                if (clone == null) continue;
                if (clone.open)
                {
                    VisForm frmGui = clone.RowBundle.Instances[0].cmp as VisForm;
                    ((System.Windows.Forms.Form)frmGui.GuiInstance).Close();
                }
                tpl.FormTpl.clones[ix] = null;
            }
            tpl.FormTpl.updating = true;
            return true;
        }

        public static void UnLockForm(Template tpl)
        {
            tpl.FormTpl.updating = false;
        }

        /// <summary>
        /// Append (not suspend chain) can only occur on the fly at runtime.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="info"></param>
        /// <param name="frm"></param>
        /// <returns></returns>
        public static Template CreateTemplate(string name, ComponentInfo info, FormTemplate frm)
        {
            // Every lock-taking method must call UnLockForm on all of its return paths, or the
            // form stays locked and further refreshes are skipped.
            if (!LockNoClones(frm)) return null;
            Template tpl = CreateTemplateNoLock(name, info, frm);
            UnLockForm(frm);
            return tpl;
        }

        public static Template CreateTemplateNoLock(string name, ComponentInfo info, FormTemplate frm)
        {
            Template existingTpl;
            if (frm.Templates.TryGetValue(name, out existingTpl))
            {
                MessageBox.Show("Another template has this name");
                return null;
            }

            PropInfo pi;

            if (TplProperty.GetTemplateProperty(frm, name, out pi) != null)
            {
                MessageBox.Show(name + " is also a Form property name");
                return null;
            }
            Template tpl = new Template(name, info, frm);
            tpl.FormTpl = frm;
            frm.Templates.Add(name, tpl);
            tpl.Name = name;
            CreateOrSetTemplatePropertyNoLock(tpl, "Name", name);
            frm.isDirty = true;
            refreshMode = RefreshMode.FormulaChange;
            return tpl;
        }


        /// <summary>
        /// Insert new template with the original info (no suspend chain)
        /// </summary>
        /// <param name="tpl"></param>
        /// <param name="frm"></param>
        /// <returns></returns>
        public static Template CreateTemplate(Template tpl, FormTemplate frm)
        {
            if (frm.Templates.ContainsKey(tpl.Name))
            {
                MessageBox.Show("Another template has this name");
                return null;
            }
            if (!LockNoClones(frm)) return null;
            tpl.FormTpl = frm;
            frm.Templates.Add(tpl.Name, tpl);
            frm.isDirty = true;
            UnLockForm(tpl);
            return tpl;
        }


        public static Template CopyTemplate(Template tpl, FormTemplate newFrm)
        {
            if (tpl is FormTemplate)
            {
                MessageBox.Show("Cannot copy a Form");
                return null;
            }

            if (!LockNoClones(newFrm)) return null;
            int ix = 1;
            string name = tpl.Name;
            // The suffix counter is shared by the three checks, so a name that clears a later
            // check is not checked again against the earlier ones.
            while (newFrm.Templates.ContainsKey(name))
            {
                name = tpl.Name + "_" + ix++;
            }
            while (newFrm.Info.PropertyByName.ContainsKey(name))
            {
                name = tpl.Name + "_" + ix++;
            }
            while (newFrm.DesignProperties.ContainsKey(name))
            {
                name = tpl.Name + "_" + ix++;
            }
            Template newTpl = CreateTemplateNoLock(name, tpl.Info, newFrm);   // Info dictionary without suspend chain: we need to overwrite the dictionary
            if (newTpl == null)
            {
                UnLockForm(newFrm);
                return null;
            }
            // The loop starts at 1 to skip the Name property, which CreateTemplateNoLock already
            // set to the new name.
            for (int i = 1; i < tpl.valPropArray.Length; i++)
            {
                TplPropValue propTpl = tpl.valPropArray[i];
                CreateOrSetTemplatePropertyNoLock(newTpl, propTpl.Name, propTpl.Formula);
            }
            foreach (TplPropEvent evPropTpl in tpl.evtPropArray)
                CreateOrSetTemplatePropertyNoLock(newTpl, evPropTpl.Name, evPropTpl.Formula);
            foreach (KeyValuePair<string, TplPropDesigner> kv in tpl.DesignProperties)
            {
                TplPropDesigner designProp = kv.Value;
                CreateOrSetTemplatePropertyNoLock(newTpl, designProp.Name, designProp.Formula);
            }

            newFrm.isDirty = true;
            UnLockForm(newFrm);
            return newTpl;
        }

        /// <summary>
        /// As we see it, someone will start off in a developer's state and change types until the control has the look and feel.
        /// It might be possible to add properties like ToolTips later on, but dropping control properties and go forward again is
        /// not an interesting workflow.
        /// The best alternative is therefore for the developer to try controls until it is decided what it should be.
        /// 
        /// The template keeps its identity and changes control type; its formulas are set again on the new type.
        /// </summary>
        /// <param name="tpl"></param>
        /// <param name="typeName"></param>
        /// <returns></returns>
        public static bool ChangeTemplateType(Template tpl, string typeName)
        {
            if (!LockNoClones(tpl)) return false;
            if (tpl is FormTemplate)
            {
                MessageBox.Show("Cannot change the type of the Form");
                UnLockForm(tpl);
                return false;
            }
            ComponentInfo ctlInfo;
            if (!ComponentByName.TryGetValue(typeName, out ctlInfo))
            {
                MessageBox.Show("Cannot find control type: " + typeName);
                UnLockForm(tpl);
                return false;
            }
            // Instances are dropped before the property arrays are replaced, because existing
            // components belong to the old control type.
            tpl.deleteInstances();
            TplPropValue[] oldValArray = tpl.valPropArray;
            TplPropEvent[] oldEvtArray = tpl.evtPropArray;
            Dictionary<string, TplPropDesigner> oldPropsEx = tpl.DesignProperties;
            tpl.Info = ctlInfo;
            tpl.CreateComponent = tpl.Info.Type.GetConstructor(new Type[] { typeof(int), typeof(DataRow), typeof(Template) });
            tpl.CreateTplProps();
            // Old formulas are set again by name. Names the new type does not have become designer
            // properties, because CreateOrSetTemplatePropertyNoLock falls back to that.
            foreach (TplPropValue propTpl in oldValArray)
            {
                if (propTpl.Formula != null)
                    CreateOrSetTemplatePropertyNoLock(tpl, propTpl.Name, propTpl.Formula);  // You automatically get a warning when formula is no good
            }
            foreach (TplPropEvent evPropTpl in oldEvtArray)
                if (evPropTpl.Formula != null)
                    CreateOrSetTemplatePropertyNoLock(tpl, evPropTpl.Name, evPropTpl.Formula);

            foreach (KeyValuePair<string, TplPropDesigner> kv in oldPropsEx)
            {
                TplProperty propTpl = kv.Value;
                CreateOrSetTemplatePropertyNoLock(tpl, propTpl.Name, propTpl.Formula);
            }

            refreshMode = RefreshMode.FormulaChange;
            tpl.FormTpl.isDirty = true;
            UnLockForm(tpl);
            return true;
        }

        /// <summary>
        /// Delete a template from the form. It still occurs in
        /// the dichtionary of the Info class. Therefore,
        /// if you want to create a new template with the same name
        /// CreateTempalte should be used instead of one of the
        /// NextTemplateX methods.
        /// </summary>
        /// <param name="tpl"></param>
        /// <returns></returns>
        public static bool DeleteTemplate(Template tpl)
        {
            if (tpl is FormTemplate)
            {
                MessageBox.Show("You cannot delete the Form this way.\r\nDelete the vis-file, e.g. from the Application explorer.");
                return false;
            }
            if (!LockNoClones(tpl)) return false;
            FormTemplate frm = tpl.FormTpl;
            refreshMode = RefreshMode.FormulaChange;
            tpl.deleteInstances();
            frm.Templates.Remove(tpl.Name);
            frm.isDirty = true;
            UnLockForm(frm);
            return true;
        }

        public static bool DeleteTemplateProperty(Template tpl, TplProperty tplProp)
        {
            if (!LockNoClones(tpl)) return false;
            bool ok = DeleteTemplatePropertyNoLock(tpl, tplProp);
            UnLockForm(tpl);
            return ok;
        }

        /// <summary>
        /// When a property is deleted in the design-time nothing
        /// really happens to it other than the fact that the formula is removed.
        /// In the end of refreshmode, the proerty will be calculated once more.
        /// As the formula is empty, the original value will be used: its name will
        /// be reset to "name".
        /// 
        /// The question it what happens to its index! I keeo the index so that it can
        /// be used again the next time the property is expanded. 
        /// 
        /// If we keep the enpty slot, it does not take us more time to loop over the
        /// array, since we will continue if the type is Simple.
        /// Designer properties are removed from the template, and the remaining ones are reindexed.
        /// </summary>
        /// <param name="tpl"></param>
        /// <param name="tplProp"></param>
        /// <returns></returns>
        public static bool DeleteTemplatePropertyNoLock(Template tpl, TplProperty tplProp)
        {
            FormTemplate frm = tpl.FormTpl;
            PropInfo pi;

            if (tpl.Info.PropertyByName.TryGetValue(tplProp.Name, out pi))  // Can find design properties as well
            {
                if (pi is ValueInfo)
                {
                    // Built-in value properties up to RowsID (Name, Type, Rows) are required for
                    // every template.
                    if (pi.propIndex <= VisComponent.RowsID)
                    {
                        MessageBox.Show("You cannot delete Name, Type or Rows");
                        return false;
                    }
                    tplProp = tpl.valPropArray[pi.propIndex];
                }
                else if (pi is EvtInfo)
                    tplProp = tpl.evtPropArray[pi.propIndex];
                else
                {
                    return false;  // There should be no other property types - exceptions cannot be deleted
                }
                // Only the formula is cleared. The slot stays in the array so its cmpPropIndex
                // keeps matching the component value arrays.
                tplProp.Formula = null;
                tplProp.expr = null;  // Format: Only the expr object should be null
            }
            else // now look through designer properties
            {
                // Order of refreshing: a changed Find(,loopVar, ) could have been thrown away, and DetailRows must be removed before find.
                tpl.DesignProperties.Remove(tplProp.Name);
                // rename property earlier in list!!! This is necessary to keep credibility in the Find-loop-variable scheme
                int ix = 0;
                // Designer property indexes must stay contiguous from 0, because UpdateBundle
                // rebuilds designerPropValues by enumeration order and compares only the count.
                foreach (KeyValuePair<string, TplPropDesigner> kv in tpl.DesignProperties)
                    kv.Value.cmpPropIndex = ix++;  // Recalculate the index (if Find( ,TplRef, ) is deleted by finds-cmpPropIndex needs to be resetet)
                tplProp.Name = null;
            }
            if (refreshMode < RefreshMode.FormulaChange) refreshMode = RefreshMode.FormulaChange;
            frm.isDirty = true;
            return true;
        }

        /// <summary>
        /// Renames a designer property by deleting it and creating it again with the same formula.
        /// Built-in properties cannot be renamed.
        /// </summary>
        /// <param name="tpl"></param>
        /// <param name="tplProp"></param>
        /// <param name="newName"></param>
        /// <returns></returns>
        public static bool RenameTemplateProperty(Template tpl, TplProperty tplProp, string newName)
        {
            if (tplProp.PropKind == PropertyKind.Value)
            {
                MessageBox.Show("You cannot change the name of a built-in property");
                return false;
            }
            if (!LockNoClones(tpl)) return false;
            FormTemplate frm = tpl.FormTpl;
            // The comparison is case-insensitive, so a change of case only renames the property
            // and skips the existence checks.
            if (newName.ToUpper() == tplProp.Name.ToUpper())
            {
                if (tplProp.Name != newName) tpl.FormTpl.isDirty = true; // a change of case (e.g. prefix) marks the form as dirty
                tplProp.Name = newName;
                UnLockForm(tpl);
                return true;
            }
            // LAST and INDEX are reserved in the same way as existing designer properties.
            if (tpl.DesignProperties.ContainsKey(newName)
                || newName.ToUpper() == "LAST"
                || newName.ToUpper() == "INDEX")
            {
                MessageBox.Show("Property " + newName + " already exists");
                UnLockForm(tpl);
                return false;
            }

            if (tpl is FormTemplate && frm.Templates.ContainsKey(newName))
            {
                MessageBox.Show("Property " + newName + " is the name of a template");
                UnLockForm(tpl);
                return false;
            }
            PropInfo pi;
            if (tpl.Info.PropertyByName.TryGetValue(newName, out pi))
            {
                // A built-in property name can be taken over only while its slot has no compiled
                // expression. Function names can never be taken.
                if ((pi is ValueInfo && tpl.valPropArray[pi.propIndex].expr != null)
                    || (pi is EvtInfo && tpl.evtPropArray[pi.propIndex].expr != null)
                    || pi is FunctInfo)
                {
                    MessageBox.Show("Property " + newName + " already exists");
                    UnLockForm(tpl);
                    return false;
                }
            }
            string formula = tplProp.Formula;
            if (!DeleteTemplatePropertyNoLock(tpl, tplProp))
            {
                UnLockForm(tpl);
                return false;
            }
            CreateOrSetTemplatePropertyNoLock(tpl, newName, formula);
            tpl.FormTpl.isDirty = true;
            UnLockForm(tpl);
            return true;
        }

        /// <summary>
        /// A special case: You can assign a new name a new formula to the Url of the form.
        /// First, the name must be checked, and second it may require renaming both a file and a directory entry (and removing the old entry).
        /// A template name may be followed by "ignore", which excludes the template from the calculation.
        /// </summary>
        /// <param name="tpl"></param>
        /// <param name="prop"></param>
        /// <param name="formula"></param>
        /// <returns></returns>
        static bool CheckAndSetTemplateNameNoLock(Template tpl, TplProperty prop, string formula)
        {
            if (formula == null) return false;
            FormTemplate frm = tpl.FormTpl;
            Parser newP = null;
            if (formula != null)
            {
                newP = new Parser(tpl, new StringReader(formula), prop, false);
                newP.Get();
            }
            if (formula == null || newP.token.kind != Parser.TkKind.Ident)
            {
                MessageBox.Show("The name formula must start with the template name. You can add comments after the name.");
                return false;
            }
            string nameStr = newP.token.val;
            // An unchanged formula is accepted without renaming anything.
            if (formula == tpl.valPropArray[VisComponent.NameID].Formula)
                return true;

            if (tpl is FormTemplate)
            {
                if (nameStr.ToUpper() != tpl.Name.ToUpper())
                {
                    try
                    {
                        // The file is renamed before any dictionary is touched. If the move fails,
                        // the template, the Forms map and the file all keep their old name.
                        File.Move(tpl.Name + ".vis", nameStr + ".vis");
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Form " + nameStr + " exists already");
                        return false;  // exception thrown, do not rename template and Form, the old one is still there!

                    }
                    // UpdateFormDirectories moves the existing clone list from the old key to the
                    // new file name.
                    UpdateFormDirectories(tpl.Name, nameStr);
                    frm.Templates.Remove(tpl.Name);
                    frm.Templates.Add(nameStr, tpl);
                    tpl.Name = nameStr;
                }
                tpl.valPropArray[VisComponent.NameID].Formula = formula;
                if (newP.la.kind != Parser.TkKind.EOL)
                    MessageBox.Show("Unexpected symbol in Name formula: " + newP.la.val);
                refreshMode = RefreshMode.FormulaChange;
                tpl.FormTpl.isDirty = true;
                return true;
            }

            if (nameStr.ToUpper() != tpl.Name.ToUpper() && tpl.FormTpl.Templates.ContainsKey(nameStr))
            {
                MessageBox.Show("Template \"" + nameStr + "\" already exists");
                return false;
            }
            PropInfo pi;
            if (TplProperty.GetTemplateProperty(tpl.FormTpl, nameStr, out pi) != null)
            {
                MessageBox.Show(nameStr + " is also a Form property name");
                return false;
            }
            tpl.FormTpl.Templates.Remove(tpl.Name);
            tpl.FormTpl.Templates.Add(nameStr, tpl);
            tpl.Name = nameStr;
            tpl.valPropArray[VisComponent.NameID].Formula = formula;
            // An "ignore" word after a template name excludes the template from compiling and
            // calculation. Form templates do not accept this word.
            if (newP.la.val.ToUpper() == "IGNORE")
            {
                tpl.Ignore = true;
                newP.Get();
            }
            else
                tpl.Ignore = false;

            if (newP.la.kind != Parser.TkKind.EOL)
                MessageBox.Show("Unexpected symbol in Name formula: " + newP.la.val);
            refreshMode = RefreshMode.FormulaChange;
            tpl.FormTpl.isDirty = true;
            return true;
        }

        public static TplProperty CreateOrSetTemplateProperty(Template tpl, string propertyName, string formula)
        {
            if (!LockNoClones(tpl)) return null;
            TplProperty newPr = CreateOrSetTemplatePropertyNoLock(tpl, propertyName, formula);
            UnLockForm(tpl);
            return newPr;
        }

        /// <summary>
        /// This is a helper function of CreateVsiStructure and
        /// CreateOrSetSubTemplateProperty.
        /// </summary>
        /// <param name="tpl">First placeholder for first control. Child templates created and assigned.</param>
        /// <param name="propertyName">The property name.</param>
        /// <param name="formula">Complete new expression of the property.</param>
        /// <returns>On success, returns the actual Template Property instance. On error, returns null.</returns>
        // inherits suspend chain
        public static TplProperty CreateOrSetTemplatePropertyNoLock(Template tpl, string propertyName, string formula)
        {
            PropInfo pi;
            if (tpl.Info.PropertyByName.TryGetValue(propertyName, out pi))
            {
                TplProperty tplProp;
                if (pi is ValueInfo)
                    tplProp = tpl.valPropArray[pi.propIndex];
                else if (pi is EvtInfo)
                    tplProp = tpl.evtPropArray[pi.propIndex];
                else
                    return null;  // functions like MessageBox and MergeDoc cannot be set, only read.  
                FormTemplate frm = tpl.FormTpl;
                // Name is handled before the formula is stored, so a rejected name leaves the
                // property unchanged.
                tplProp.startChain = null;  // as this is a change from the definition window, the suspend chain is dropped
                switch (propertyName.ToUpper())
                {
                    case "NAME":
                        if (!CheckAndSetTemplateNameNoLock(tpl, tplProp, formula))
                        {
                            return null; // do not make any changes on error
                        }
                        break;
                    case "ROWS":
                        tpl.RowsCompiled = false;
                        break;
                }
                tplProp.expr = null;
                tplProp.findProp = false;
                tplProp.Formula = formula;
                if (formula != null)
                {
                    // A formula beginning with "FIND " marks a find property. Leading white space
                    // and case are ignored.
                    if (formula.TrimStart().ToUpper().StartsWith("FIND ")) tplProp.findProp = true;
                }
                // if we change from empty -> value or from value->empty or anything->validformula, restart from main loop = requery
                if (refreshMode < RefreshMode.FormulaChange) refreshMode = RefreshMode.FormulaChange;
                frm.isDirty = true;
                // ResetUpdated forces this property to be recalculated even if it was Initialized,
                // and then clears this marker.
                modifedTplProp = tplProp;
                return tplProp;
            }
            TplPropDesigner tplPropEx;
            if (!tpl.DesignProperties.TryGetValue(propertyName, out tplPropEx))
            {  // need to create new if non-existing
                tplPropEx = new TplPropDesigner(tpl, propertyName, typeof(object), PropertyKind.Designer);
                // The new property goes last, so its index is the count taken before it is added.
                tplPropEx.cmpPropIndex = tpl.DesignProperties.Count;  // let it be reset at delete of another property
                tpl.DesignProperties[propertyName] = tplPropEx;
                if (refreshMode < RefreshMode.FormulaChange) refreshMode = RefreshMode.FormulaChange;
            }
            // Null, empty and white-space formulas count as the same value, so switching between
            // them does not make the form dirty.
            if (tplPropEx.Formula == formula || (String.IsNullOrWhiteSpace(tplPropEx.Formula) && String.IsNullOrWhiteSpace(formula))) // no change
                return tplPropEx;

            tplPropEx.expr = null;
            tplPropEx.findProp = false;
            tplPropEx.startChain = null;
            // A designer property deleted to null keeps a single space as its formula, because a
            // null Formula would skip it during compilation.
            tplPropEx.Formula = formula == null ? " " : formula;
            if (formula != null)
            {
                if (formula.TrimStart().ToUpper().StartsWith("FIND ")) tplPropEx.findProp = true;
            }
            // if we change from empty -> value or from value->empty or anything->validformula, restart from main loop = requery
            if (refreshMode < RefreshMode.FormulaChange) refreshMode = RefreshMode.FormulaChange;
            modifedTplProp = tplPropEx;
            tpl.FormTpl.isDirty = true;
            return tplPropEx;
        }

        /// <summary>
        /// You can get to any property by the form name and the template and property names.
        /// If the form is not open, or the template or property does not exist, the function returns null.
        /// This method is useful for the common usage to let a control in one
        /// form depend on information somewhere else.
        /// </summary>
        /// <param name="frmName"></param>
        /// <param name="tplName"></param>
        /// <param name="propName"></param>
        /// <returns></returns>
        public static TplProperty GetProperty(string frmName, string tplName, string propName)
        {
            Template tpl = null;
            PropInfo pi;
            int cloneID = -1;
            FormTemplate frm = GetFormTemplate(frmName, ref cloneID);
            if (frm == null || !frm.open)
                return null;

            if (tplName == null || propName == null || !frm.Templates.TryGetValue(tplName, out tpl) || tpl.Ignore)
                return null;
            return TplProperty.GetTemplateProperty(tpl, propName, out pi);
        }

        /// <summary>
        /// GetValue allows you to get a specific property value.
        /// It does not work with events (Move, Click and KeyDown) as they are not
        /// properties but IAction references.
        /// </summary>
        /// <param name="cmp">A Visual Component Instance</param>
        /// <param name="propName">One of our splendid property names</param>
        /// <returns>A type wrapper around the object.</returns>
        public static object GetValue(VisComponent cmp, string propName, out bool propExists)
        {
            propExists = false;
            if (propName == null) return null;

            ValueInfo pi;
            Template tpl = cmp.tpl;

            if (tpl.Info.ValuePropertyByName.TryGetValue(propName, out pi))
            {
                propExists = true;
                return pi.PropertySetter.GetValue(cmp, null);
            }

            TplPropDesigner prop;
            if (tpl.DesignProperties.TryGetValue(propName, out prop))
            {
                propExists = true;
                return prop.EvalAndSet(cmp);
            }
            return null;
        }
    }
}

/*
 * Runs the designer's mouse and keyboard editing as a small state machine: Hook.State holds one
 * HookState object, and its handlers clear Hook.Handled when they leave an event to others.
 * HookNeutralState reads a press and decides whether to draw a new component (HookCreateState),
 * resize (HookResizeState) or, once the pointer has travelled 3 pixels, drag (HookMoveState). Each
 * of those three sets Hook.State back to a new HookNeutralState on release. All states share the
 * static SelectionBox registry and Hook.StartPoint, and they move or resize the blue outline
 * windows while the mouse moves. On release they hand lists of MoveTransaction or
 * ResizeTransaction records to Controller.Instance; these records capture a template's formulas,
 * and for resizes its geometry, before the change.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using VisTool;
using uVisStudio.VisToolbox;
using Point = System.Drawing.Point;

namespace uVisStudio.VisDesigner
{
    /// <summary>
    /// Base state: each handler that is not overridden only clears Hook.Handled, so a subclass
    /// overrides just the events it consumes. The static helpers below work on the shared
    /// SelectionBox.selections and are called from the subclasses.
    /// </summary>
    public class HookState
    {
	    public virtual void MouseLeftButtonDown(Point point) { Hook.Handled = false; }
        public virtual void MouseMove(Point point)           { Hook.Handled = false; }
        public virtual void MouseLeftButtonUp(Point point)   { Hook.Handled = false; }
        public virtual void KeyDown(Keys key)                { Hook.Handled = false; }
        public virtual void KeyUp(Keys key)                  { Hook.Handled = false; }

        /// <summary>
        /// True in every interaction mode except AsEndUser.
        /// </summary>
        public static Boolean IsDesignMode()
        {
            return VisEngine.InteractionMode != VisEngine.interactionMode.AsEndUser;
        }

        /// <summary>
        /// In AsDesigner mode every click counts as a design click; in DesignWithControl or
        /// DesignWithAlt mode only a click made while holding that key does.
        /// </summary>
        public static Boolean IsDesignClick()
        {
            return (Hook.IsKeyPressed(Keys.ControlKey) && VisEngine.InteractionMode == VisEngine.interactionMode.DesignWithControl)
                || (Hook.IsKeyPressed(Keys.Alt) && VisEngine.InteractionMode == VisEngine.interactionMode.DesignWithAlt)
                || VisEngine.InteractionMode == VisEngine.interactionMode.AsDesigner;
        }

        /// <summary>
        /// Descends from container to the deepest nested ContainerComponent whose screen rectangle,
        /// edges included, holds screenPoint; children are tried in array order and the first hit
        /// is followed. Returns container itself when no child matches, and null only for a null
        /// start.
        /// </summary>
        public static ContainerComponent FindContainer(ContainerComponent container, Point screenPoint)
        {
            if (container == null) return null;
            for (int i = 0; i < container.visComponents.Length; i++)
            {
                ContainerComponent childContainer = container.visComponents[i] as ContainerComponent;
                if (childContainer != null)
                {
                    // Compares in screen coordinates: the child's client origin plus its width and
                    // height passed through PhyS.
                    Point cmpCorner = childContainer.GuiInstance.PointToScreen(new Point(0, 0));
                    if (cmpCorner.X <= screenPoint.X && cmpCorner.X + VisComponent.PhyS(childContainer.width) >= screenPoint.X
                        && cmpCorner.Y <= screenPoint.Y && cmpCorner.Y + VisComponent.PhyS(childContainer.height) >= screenPoint.Y)
                        return FindContainer(childContainer, screenPoint);
                }
            }
            return container;
        }

        /// <summary>
        /// Returns the first free name among typeName1, typeName2 and so on; a name counts as taken
        /// if it is a DesignProperties key or a template name in frm. Example: with Button1 and
        /// Button2 in use it returns Button3. The loop runs until it finds a free name.
        /// </summary>
        public static String CreateTemplateName(FormTemplate frm, String typeName)
        {
            int counter = 0;
            while (true)
            {
                counter++;
                Template tpl;
                String newName = typeName + counter.ToString();
                if (frm.DesignProperties.ContainsKey(newName)) continue;
                if (frm.Templates.TryGetValue(newName, out tpl)) continue;
                return newName;
            }
        }

        /// <summary>
        /// Selects the component under point. Without Shift the click replaces the whole selection;
        /// with Shift it toggles the clicked template, and adds it only when it shares a canvas
        /// with the first existing selection.
        /// </summary>
        public static void DesignClick(Form form, Point point)
        {
            Hook.Shift = Hook.IsKeyPressed(Keys.ShiftKey);
            // Reset before ScanClickedCmps, whose result is read from Hook.newClicked below.
            Hook.newClicked = null;
            Hook.ScanClickedCmps(form.Tag as ContainerComponent, point);
            if (!Hook.Shift)
            {
                SelectionBox.DeleteAll();
                SelectionBox.selected = new SelectionBox(Hook.newClicked);
                TemplateHandler.SelectTemplate(Hook.newClicked);
            }
            else
            {
                SelectionBox selection;
                Template tpl = Hook.newClicked.tpl;
                // Already selected: a Shift-click removes it.
                if (SelectionBox.selections.TryGetValue(tpl, out selection))
                {
                    SelectionBox.DeleteBox(tpl);
                }
                else
                {
                    // Dictionary order decides which selection counts as first; with nothing
                    // selected MoveNext fails and the clicked component is added.
                    Dictionary<Template, SelectionBox>.Enumerator first = SelectionBox.selections.GetEnumerator();
                    //check if first selected template canvas == newclicked canvas
                    if (first.MoveNext() && first.Current.Value.cmp.canvas != Hook.newClicked.canvas)
                        return;
                    SelectionBox.selected = new SelectionBox(Hook.newClicked);
                    TemplateHandler.SelectTemplate(Hook.newClicked);
                }
            }
        }

        /// <summary>
        /// Builds one MoveTransaction per selection from where its blue box now sits. With a target
        /// form, the box's screen origin is turned into container client coordinates, the scroll
        /// offsets are added, and the sum is divided by SystemItems.Zoom2 and rounded by adding 0.5
        /// before truncating. Example: client X 151, scroll 0 and Zoom2 2 give 75.5 + 0.5, so 76.
        /// In that case container must not be null. Without a target form, as when a form itself is
        /// moved, the box's screen Left and Top are used as they are.
        /// </summary>
        public static List<MoveTransaction> GetMoves(ContainerComponent container, VisForm newFrm)
        {
            ScrollableControl cmpParent = null;
            FormTemplate newFrmTemplate = null;
            if (container != null) cmpParent = container.GuiInstance as ScrollableControl;
            List<MoveTransaction> moves = new List<MoveTransaction>();
            if (newFrm != null) newFrmTemplate = newFrm.tpl as FormTemplate;
            foreach (KeyValuePair<Template, SelectionBox> tu in SelectionBox.selections)
            {
                SelectionBox ent = tu.Value;
                MoveTransaction move = new MoveTransaction(ent.cmp, newFrmTemplate);
                // if not new componentcreated
                if (newFrm != null)
                {
                    // Each moved component gets the target container's canvas formula, replacing
                    // the one copied from its own template.
                    move.CanvasFormula = container.GetCanvasFormula();
                    Point cmPoint = ent.blueBox.PointToScreen(new Point(0, 0));
                    Point conPoint = cmpParent.PointToClient(cmPoint);
                    move.NewLeft = (int)((conPoint.X + cmpParent.HorizontalScroll.Value) / SystemItems.Zoom2 + 0.5);
                    move.NewTop = (int)((conPoint.Y + cmpParent.VerticalScroll.Value) / SystemItems.Zoom2 + 0.5);
                }
                else
                {
                    move.NewLeft = ent.blueBox.Left;
                    move.NewTop = ent.blueBox.Top;
                }
                moves.Add(move);
            }
            return moves;
        }

        public static void ResizeInstances(HookResizeMode resizeMode, Point point)
        {
            int xShift = point.X - Hook.StartPoint.X;
            int yShift = point.Y - Hook.StartPoint.Y;
            foreach (KeyValuePair<Template, SelectionBox> tu in SelectionBox.selections)
            {
                SelectionBox ent = tu.Value;
                VisComponent cmp = ent.cmp;
                // Sizes come from the component, not from the blue box, so each mouse move
                // recomputes from the drag start instead of adding up earlier moves.
                int cmpWidth = cmp is VisForm ? (cmp as VisForm).form.ClientSize.Width : VisComponent.PhyS(cmp.width);
                int cmpHeight = cmp is VisForm ? (cmp as VisForm).form.ClientSize.Height : VisComponent.PhyS(cmp.height);
                BlueBox blueBox = ent.blueBox;
                // Only one of the four blocks runs. A zero shift returns for all selections at
                // once, since every selection has the same shift. West and North move the box's
                // corner by the shift and shrink the box by the same amount. Example: dragging the
                // west edge of a 100-wide box 20 to the right puts the box 20 further right at
                // width 80. A shift at least as large as the box skips that selection.
                if (resizeMode == HookResizeMode.West)
                {
                    if (xShift == 0) return;
                    if (xShift >= blueBox.Width) continue;
                    Point point2 = cmp.PointToScreen(new Point(xShift, 0));
                    blueBox.Location = point2;
                    blueBox.Width = cmpWidth - xShift;
                }
                if (resizeMode == HookResizeMode.North)
                {
                    if (yShift == 0) return;
                    if (yShift >= blueBox.Height) continue;
                    Point point2 = cmp.PointToScreen(new Point(0, yShift));
                    blueBox.Location = point2;
                    blueBox.Height = cmpHeight - yShift;
                }
                // East and South change only the size: a width of 100 dragged 20 to the right
                // becomes 120, and a negative shift narrows it.
                if (resizeMode == HookResizeMode.East)
                {
                    if (xShift == 0) return;
                    blueBox.Width = cmpWidth + xShift;
                }
                if (resizeMode == HookResizeMode.South)
                {
                    if (yShift == 0) return;
                    blueBox.Height = cmpHeight + yShift;
                }
                blueBox.Invalidate();
            }
        }

        /// <summary>
        /// Commits a resize. It releases the mouse capture set when the resize began, turns each
        /// blue box back into component geometry through VisComponent.LogS, and sends them all in
        /// one ResizeTemplates call; no call is made when nothing is selected.
        /// </summary>
        public static void ResizeInstancesUpdate()
        {
            if (Hook.mouseCapture != null)
            {
                Hook.mouseCapture.Capture = false;
                Hook.mouseCapture = null;
            }
            List<ResizeTransaction> resizes = new List<ResizeTransaction>();
            foreach (KeyValuePair<Template, SelectionBox> tu in SelectionBox.selections)
            {
                SelectionBox ent = tu.Value;
                ResizeTransaction resize = new ResizeTransaction(ent.cmp);
                // No canvas means a top-level form. Its box covers only the client area, so
                // relativeX and relativeY are taken off the position and added to the size, with
                // relativeX counted for both sides and for the bottom. Example: a box 300 wide and
                // 200 high with relativeX 8 and relativeY 31 gives width 316 and height 239.
                if (ent.cmp.canvas == null)
                {
                    resize.NewLeft = VisComponent.LogS(ent.blueBox.Left - ent.relativeX);
                    resize.NewTop = VisComponent.LogS(ent.blueBox.Top - ent.relativeY);
                    resize.NewWidth = VisComponent.LogS(ent.blueBox.Width + 2 * ent.relativeX);
                    resize.NewHeight = VisComponent.LogS(ent.blueBox.Height + ent.relativeX + ent.relativeY);
                }
                else
                {
                    // Inside a canvas: the box's screen origin becomes parent client coordinates
                    // plus scroll. The BlueBox padding for small components is then removed: Htrim
                    // and Vtrim are added to the position and subtracted twice from the size.
                    ScrollableControl parentControl = ent.cmp.canvas.GuiInstance as ScrollableControl;
                    Point cmPoint = ent.blueBox.PointToScreen(new Point(0, 0));
                    Point conPoint = parentControl.PointToClient(cmPoint);
                    resize.NewLeft = VisComponent.LogS(conPoint.X + parentControl.HorizontalScroll.Value + ent.blueBox.Htrim);
                    resize.NewTop = VisComponent.LogS(conPoint.Y + parentControl.VerticalScroll.Value + ent.blueBox.Vtrim);
                    resize.NewWidth = VisComponent.LogS(ent.blueBox.Width - ent.blueBox.Htrim * 2);
                    resize.NewHeight = VisComponent.LogS(ent.blueBox.Height - ent.blueBox.Vtrim * 2);
                }
                resizes.Add(resize);
            }
            if (resizes.Count > 0)
            {
                Controller.Instance.ResizeTemplates(resizes);
            }
        }

        /// <summary>
        /// Copies the templates into a list, so DeleteTemplates gets that list rather than the live
        /// selection dictionary.
        /// </summary>
        public static void DeleteSelected()
        {
            List<Template> templates = new List<Template>();
            foreach (KeyValuePair<Template, SelectionBox> tu in SelectionBox.selections)
                templates.Add(tu.Value.tpl);
            Controller.Instance.DeleteTemplates(templates);
        }

        public enum StepDirection {Left, Right, Up, Down}

        /// <summary>
        /// Nudges every selected component one logical unit, starting from its current left and top
        /// rather than from the blue box, and keeps it in its own form template. All moves go in
        /// one MoveTemplates call; no call is made when nothing is selected.
        /// </summary>
        public static void MoveOneStep(StepDirection direction)
        {
            List<MoveTransaction> moves = new List<MoveTransaction>();
            foreach (KeyValuePair<Template, SelectionBox> tu in SelectionBox.selections)
            {
                VisComponent cmp = tu.Value.cmp;
                MoveTransaction move = new MoveTransaction(cmp, cmp.tpl.FormTpl);  
                move.NewLeft = cmp.left;
                move.NewTop = cmp.top;
                if (direction == StepDirection.Left) { move.NewLeft = cmp.left - 1; }
                else if (direction == StepDirection.Right) { move.NewLeft = cmp.left + 1; }
                else if (direction == StepDirection.Up) { move.NewTop = cmp.top - 1; }
                else if (direction == StepDirection.Down) { move.NewTop = cmp.top + 1; }
                moves.Add(move);
            }
            if (moves.Count > 0) 
            {
                Controller.Instance.MoveTemplates(moves);
            }
        }
    }

    /// <summary>
    /// Idle state: reads presses to choose the next state, and gives cursor feedback while the
    /// pointer hovers.
    /// </summary>
    public class HookNeutralState : HookState
    {
        /// <summary>
        /// Set by a press inside a selection but away from its edges; later mouse moves check
        /// whether the pointer has gone far enough to start a drag. It is cleared on release or
        /// when the drag starts.
        /// </summary>
        private Boolean testMoveState = false;
	    private SelectionBox clicked;

        public override void MouseLeftButtonDown(Point point)
        {
            if (VisEngine.InteractionMode == VisEngine.interactionMode.AsEndUser) // no Format load yet
            {
                Hook.Handled = false;
                return;
            }
            // The form under the press decides whether drawing or selecting may start.
            Hook.currentForm = Hook.GetClickedForm(point);
            // toolbox component selected
            if (VisToolboxItem.SelectedTool != null)
            {
                // A form tool may be used anywhere; any other tool works only on a form.
                if (VisToolboxItem.SelectedTool.ComponentInfo.Type == typeof(VisForm) || Hook.currentForm != null)
                {
                    SelectionBox.DeleteAll();
                    Hook.State = new HookCreateState(point);
                    return;
                }
            }
            if (Hook.currentForm == null) // click not in form
            {
                Hook.Handled = false;
                return;
            }
		
            // The order below matters: design click first, then Shift removal, then edge resize,
            // then arming a drag. In AsDesigner mode every press is a design click, so Shift
            // toggling in that mode goes through DesignClick.
            clicked = SelectionBox.SelectionClicked(point);
            // design click with one ore more selections already made
            if (clicked != null)
            {
                if (IsDesignClick())
                {
                    DesignClick(Hook.currentForm, point);
                    return;
                }
                else if (Hook.IsKeyPressed(Keys.ShiftKey))
                {
                    SelectionBox.DeleteBox(clicked.tpl);
                    return;
                }
                HookResizeMode hookResizeMode = clicked.ResizeMode(point);
                if (hookResizeMode != HookResizeMode.Nothing)
                {
                    // Capturing the mouse on the form keeps move events coming during the resize;
                    // ResizeInstancesUpdate releases the capture.
                    Hook.State = new HookResizeState(hookResizeMode);
                    SelectionBox.selected = clicked;
                    if (hookResizeMode == HookResizeMode.West || hookResizeMode == HookResizeMode.East) Cursor.Current = Cursors.VSplit;
                    else Cursor.Current = Cursors.HSplit;
                    SelectionBox.selected.form.Capture = true;
                    Hook.mouseCapture = SelectionBox.selected.form;
                    return;
                }
                // Nothing moves yet; MouseMove turns this into a drag once the pointer has moved
                // far enough.
                testMoveState = true;
                return;
            }
            else if (IsDesignClick()) // design click on new comp
            {
                DesignClick(Hook.currentForm, point);
                return;
            }
            else if (SelectionBox.selections.Count > 0) // deselect everything
            {
                // A plain press on an empty part of the form clears the selection and consumes the
                // press; with nothing selected, the press is left unhandled.
                SelectionBox.DeleteAll();
                return;
            }
            Hook.Handled = false;
        }
        public override void MouseMove(Point point)
        {
            if (VisEngine.InteractionMode == VisEngine.interactionMode.AsEndUser)
            {
                Hook.Handled = false;
                return;
            }
		
            // While a tool is chosen only the cursor changes: the form cursor for a form tool, or
            // a cross over a form for any other tool.
            if (VisToolboxItem.SelectedTool != null && IsDesignMode())
            {
                Hook.currentForm = Hook.GetClickedForm(point);
                if (VisToolboxItem.SelectedTool.ComponentInfo.Type == typeof(VisForm)) Cursor.Current = HookMoveState.cForm;
                else
                {
                    if (Hook.currentForm == null) return;
                    Cursor.Current = Cursors.Cross;
                }
                return;
            }
            clicked = SelectionBox.SelectionClicked(point);
            // Hovering over a selection makes it the selected one, so the cursor checks below
            // refer to the box under the pointer.
            if (clicked != null) SelectionBox.selected = clicked;
            SelectionBox selection = SelectionBox.selected;
            VisComponent cmp;
            if (selection == null || (cmp = selection.cmp) == null)
            {
                Hook.Handled = false;
                return;
            }

            // check for correct resize mode
            if (testMoveState)
            {
                // Squared distance from the press point, so 9 means 3 pixels: a move of (2, 2)
                // gives 8 and still counts as a click, while (3, 0) starts the drag.
                double dist = Math.Pow(Hook.StartPoint.X - point.X, 2) + Math.Pow(Hook.StartPoint.Y - point.Y, 2);
                if (dist >= 9)
                {
                    Hook.State = new HookMoveState();
                    testMoveState = false;
                    if (SelectionBox.selected == null) return;
                    SelectionBox.selected.form.Capture = true;
                    Hook.mouseCapture = SelectionBox.selected.form;
                    Point selectionPoint = cmp.PointToScreen(new Point(0, 0));
                    // Pointer offset from the component's screen origin; HookMoveState uses it to
                    // keep the grab point under the pointer.
                    SelectionBox.dragOffsetX = point.X - selectionPoint.X;
                    SelectionBox.dragOffsetY = point.Y - selectionPoint.Y;
                    return;
                }
            }
            // Cursor hint: split cursors over an edge, a hand inside the box, and otherwise the
            // default cursor with the event left unhandled.
            HookResizeMode hookResizeMode = selection.ResizeMode(point);
            if (hookResizeMode != HookResizeMode.Nothing)
            {
                if (hookResizeMode == HookResizeMode.West || hookResizeMode == HookResizeMode.East) Cursor.Current = Cursors.VSplit;
                else Cursor.Current = Cursors.HSplit;
            }
            else if (selection.IsMoveable(point))
            {
                Cursor.Current = Cursors.Hand;
            }
            else
            {
                Cursor.Current = Cursors.Default;
                Hook.Handled = false;
            }
        }
        /// <summary>
        /// Pressing and releasing on a selected form without dragging clears the whole selection.
        /// The release is consumed only when it lands on a selection.
        /// </summary>
        public override void MouseLeftButtonUp(Point point)
        {
            if (VisEngine.InteractionMode != VisEngine.interactionMode.AsEndUser)
            {
                clicked = SelectionBox.SelectionClicked(point);
                if (testMoveState && clicked != null && clicked.cmp is VisForm) SelectionBox.DeleteAll();
                testMoveState = false;
                if (clicked != null) return;
            }
            Hook.Handled = false;
        }
        public override void KeyDown(Keys key)
        {
            // Keys act only while the selected component's form has focus. Arrow keys nudge by one
            // unit; Delete requires Keyboard.Modifiers to be exactly Control, so Ctrl+Shift+Delete
            // does nothing here.
            if (SelectionBox.selected != null && SelectionBox.selected.frm.GuiInstance.Focused)
            {
                if (Keys.Left == key) MoveOneStep(StepDirection.Left);
                else if (Keys.Right == key) MoveOneStep(StepDirection.Right);
                else if (Keys.Up == key) MoveOneStep(StepDirection.Up);
                else if (Keys.Down == key) MoveOneStep(StepDirection.Down);
                else if (Keys.Delete == key && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control) DeleteSelected();
                else Hook.Handled = false;
            }
            else Hook.Handled = false;
        }
    }

    /// <summary>
    /// Drag state: moves every blue box with the pointer, then on release moves or copies the
    /// selected templates.
    /// </summary>
    public class HookMoveState : HookState
    {
	    /// <summary>
	    /// Cursors loaded from the Icons folder under the program directory when the class is
	    /// initialized; cCopy signals a copy, and cForm is shown while a form tool is chosen.
	    /// </summary>
	    public static Cursor cCopy = new Cursor(VisEngine.ProgramDirectory + @"\Icons\compCopy.cur");
	    public static Cursor cForm = new Cursor(VisEngine.ProgramDirectory + @"\Icons\form.cur");
	    /// <summary>
	    /// The form under the pointer at the last move or release, compared with the selection's
	    /// own form to detect a drop on another form.
	    /// </summary>
	    private Form form;

        public override void MouseMove(Point point)
        {
            form = Hook.GetClickedForm(point);
            // && binds tighter than ||: the copy cursor shows when Control is held and the
            // selection is not a form, or when the pointer is over a form other than the
            // selection's.
            if (Hook.IsKeyPressed(Keys.ControlKey) && !(SelectionBox.selected.cmp is VisForm) || (form != null && form != SelectionBox.selected.form))
                Cursor.Current = cCopy;
            else Cursor.Current = Cursors.Hand;
		
            // Delta between where the selected box should be (pointer minus grab offset) and where
            // it is now; it is applied to every box, so the group keeps its layout. Example:
            // pointer X 210, dragOffsetX 10 and box Left 195 move all boxes 5 to the right.
            int relativeX = point.X - SelectionBox.dragOffsetX - SelectionBox.selected.blueBox.Left;
            int relativeY = point.Y - SelectionBox.dragOffsetY - SelectionBox.selected.blueBox.Top;
            foreach (KeyValuePair<Template, SelectionBox> tu in SelectionBox.selections)
            {
                BlueBox blueBox = tu.Value.blueBox;
                blueBox.Left += relativeX;
                blueBox.Top += relativeY;
                blueBox.Invalidate();
            }
        }

        /// <summary>
        /// Updates the cursor when Control is pressed during a drag; the key is still left
        /// unhandled.
        /// </summary>
        public override void KeyDown(Keys key)
        {
            // control key used for copy dragging
            if (Hook.IsKeyPressed(Keys.ControlKey) && !(SelectionBox.selected.cmp is VisForm) || (form != null && form != SelectionBox.selected.form))
                        Cursor.Current = cCopy;
            Hook.Handled = false;
        }

        /// <summary>
        /// Restores the hand cursor once Control is released over the selection's own form.
        /// </summary>
        public override void KeyUp(Keys key)
        {
            // undo control key used for copy dragging
            if (!Hook.IsKeyPressed(Keys.ControlKey) && form == SelectionBox.selected.form) Cursor.Current = Cursors.Hand;
            Hook.Handled = false;
        }
        /// <summary>
        /// Picks the drop target. A form being moved has none, so container and newFrm stay null.
        /// Any other component dropped outside all forms stays on its canvas and form; dropped on a
        /// form, it goes to the deepest container under the pointer.
        /// </summary>
        public override void MouseLeftButtonUp(Point point)
        {
            // if form move new form/template else new container/template, new subform/new template
            ContainerComponent container = null;
            VisForm newFrm = null;
            if (!(SelectionBox.selected.cmp is VisForm))
            {
                form = Hook.GetClickedForm(point);
                if (form == null)
                {
                    container = SelectionBox.selected.cmp.canvas;
                    newFrm = SelectionBox.selected.frm;
                }
                else
                {
                    newFrm = form.Tag as VisForm;
                    container = FindContainer(newFrm, point);
                }
            }
            List<MoveTransaction> moves = GetMoves(container, newFrm);
            foreach (MoveTransaction move in moves)
            {
                // A container dropped into itself is retried one level up, on its own canvas; only
                // one retry is made.
                if (move.Instance == container)
                {
                    //cant move container into itself, try on canvas
                    container = container.canvas;
                    moves = GetMoves(container, newFrm);
                    break;
                }
            }
            // The state returns to neutral before the controller runs. The copy test matches the
            // cursor test in MouseMove, so a drop on another form is always a copy.
            Hook.State = new HookNeutralState();
            if (Hook.IsKeyPressed(Keys.ControlKey) && !(SelectionBox.selected.cmp is VisForm) || (form != null && form != SelectionBox.selected.form)) 
                Controller.Instance.CopyTemplates(moves);
            else Controller.Instance.MoveTemplates(moves);
        }
    }

    /// <summary>
    /// Resize state for the edge chosen at the press: each mouse move redraws the outlines, and the
    /// release commits them.
    /// </summary>
    public class HookResizeState : HookState
    {
        private HookResizeMode hookResizeMode;

        public HookResizeState(HookResizeMode hookResizeMode)
        {
            this.hookResizeMode = hookResizeMode;
        }

        public override void MouseMove(Point point)
        {
            ResizeInstances(hookResizeMode, point);
        }
        public override void MouseLeftButtonUp(Point point)
        {
            Hook.State = new HookNeutralState();
            ResizeInstancesUpdate();
        }
    }

    /// <summary>
    /// Drawing state for a new component from the selected toolbox tool; Hook.StartPoint is the
    /// corner where the press began.
    /// </summary>
    public class HookCreateState : HookState
    {
        /// <summary>
        /// Captured when the state is created.
        /// </summary>
        private Controller controller = Controller.Instance;

        public HookCreateState(Point point)
        {
            // A 1 by 1 outline at the press point, which MouseMove then grows.
            SelectionBox.DrawingBox = new BlueBox(point, new Size(1, 1));
        }

        public override void MouseMove(Point point)
        {
            Hook.currentForm = Hook.GetClickedForm(Hook.StartPoint);
            int minX = Hook.StartPoint.X < point.X ? Hook.StartPoint.X : point.X;
            int minY = Hook.StartPoint.Y < point.Y ? Hook.StartPoint.Y : point.Y;
            int x = Math.Abs(point.X - Hook.StartPoint.X);
            int y = Math.Abs(point.Y - Hook.StartPoint.Y);
            // The size is the absolute drag distance on each axis, and it is set only once the
            // pointer has moved away from the press point.
            if (x > 0 || y > 0)
            {
                SelectionBox.DrawingBox.Size = new Size(x, y);
                SelectionBox.DrawingBox.Invalidate();
            }
        }

        public override void MouseLeftButtonUp(Point point)
        {
            ContainerComponent container = null;
            // The form and container come from the press point, not from the release point.
            Hook.currentForm = Hook.GetClickedForm(Hook.StartPoint);
            if (Hook.currentForm != null) container = Hook.currentForm.Tag as ContainerComponent;
            int width = Math.Abs(Hook.StartPoint.X - point.X);
            int height = Math.Abs(Hook.StartPoint.Y - point.Y);
            // Normalizes the rectangle to its top-left corner whatever the drag direction.
            // Example: a press at (50, 80) and a release at (20, 100) give top-left (20, 80),
            // width 30 and height 20.
            int minX = Hook.StartPoint.X <= point.X ? Hook.StartPoint.X : point.X;
            int minY = Hook.StartPoint.Y <= point.Y ? Hook.StartPoint.Y : point.Y;
            Point topLeft = new Point(minX, minY);
            // Read before the tool is deselected below.
            ComponentInfo component = VisToolboxItem.SelectedTool.ComponentInfo;
            if (SelectionBox.DrawingBox != null)
            {
                SelectionBox.DrawingBox.Close();
                SelectionBox.DrawingBox = null;
            }
            if (VisToolboxItem.IsOneSelected) VisToolboxItem.Deselect();
            Hook.State = new HookNeutralState();
            // The deepest container under the top-left corner receives the new component; with no
            // form under the press, container stays null and the screen point is passed on
            // unchanged.
            container = FindContainer(container, topLeft);
            Point pointClient = container == null ? topLeft : container.GuiInstance.PointToClient(topLeft);
            controller.TemplateDrawn(component, container, pointClient, width, height);
        }
    }

    /// <summary>
    /// Record of one move or copy for Controller: the target position and form template, plus the
    /// canvas formula and a copy of every valPropArray formula, both taken when the record is
    /// built.
    /// </summary>
    public class MoveTransaction
    {
        public VisComponent Instance;
        public Template tpl;
        public FormTemplate newFrmTpl;
        public int NewLeft;
        public int NewTop;
        public String CanvasFormula = String.Empty;
        public String[] oldFormulas;
        public MoveTransaction(VisComponent instance, FormTemplate newFrmTpl)
        {
            Instance = instance;
            // A null instance leaves tpl, newFrmTpl and oldFormulas unset.
            if (instance == null) return;
            this.tpl = instance.tpl;
            this.newFrmTpl = newFrmTpl;
            CanvasFormula = this.tpl.propCanvas.Formula;
            int n = tpl.valPropArray.Length;
            oldFormulas = new String[n];
            for (int i = 0; i < n; i++)
            {
                oldFormulas[i] = tpl.valPropArray[i].Formula;
            }
        }
    }

    /// <summary>
    /// Record of one resize: the component's geometry and every valPropArray formula before the
    /// change, plus the new values that ResizeInstancesUpdate fills in.
    /// </summary>
    public class ResizeTransaction
    {
        public VisComponent Instance;
        public Template tpl;
        public int BeforeLeft;
        public int BeforeTop;
        public int BeforeWidth;
        public int BeforeHeight;
        public int NewLeft;
        public int NewTop;
        public int NewWidth;
        public int NewHeight;
        public String[] oldFormulas;
        public ResizeTransaction(VisComponent instance)
        {
            Instance = instance;
            // instance must not be null, because its tpl is read at once.
            this.tpl = instance.tpl;
            BeforeLeft = Instance.left;
            BeforeTop = Instance.top;
            BeforeWidth = Instance.width;
            BeforeHeight = Instance.height;
            int n = tpl.valPropArray.Length;
            oldFormulas = new String[n];
            for (int i = 0; i < n; i++)
            {
                oldFormulas[i] = tpl.valPropArray[i].Formula;
            }
        }
    }
}

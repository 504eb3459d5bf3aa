using System.Linq;
using System.Windows.Forms;
using System.Windows.Interop;
using VisTool;
using Point = System.Drawing.Point;

namespace uVisStudio.VisDesigner
{
    /// <summary>
    /// The design hook: the mouse and key messages of the running forms go to State, the designer's
    /// input state machine, before the forms see them. A message the state takes (Handled stays
    /// true) does not reach the form.
    /// </summary>
    public static class Hook
    {
        public static HookState State = new HookNeutralState();
        public static bool Handled;
        public static bool Shift;
        public static VisComponent newClicked;
        /// <summary>Where the left button went down (screen coordinates).</summary>
        public static Point StartPoint;
        public static Form currentForm;
        public static Form mouseCapture;

        public const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
        public const int WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202;

        /// <summary>Joins the studio's message loop, which also runs the engine's forms.</summary>
        public static void Install()
        {
            ComponentDispatcher.ThreadFilterMessage += FilterMessage;
        }

        static void FilterMessage(ref MSG msg, ref bool handled)
        {
            // Only the windows of WinForms controls: the studio's own windows are WPF.
            int m = msg.message;
            bool input = (m >= WM_KEYDOWN && m <= WM_SYSKEYUP) || (m >= WM_MOUSEMOVE && m <= WM_LBUTTONUP);
            Control control = handled || !input ? null : Control.FromChildHandle(msg.hwnd);
            if (control == null) return;
            long lParam = msg.lParam.ToInt64();
            Point screen = control.PointToScreen(new Point((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF)));
            handled = Dispatch(msg.message, screen, (Keys)(int)msg.wParam.ToInt64());
        }

        /// <summary>Hands one message to State; true when State took it.</summary>
        public static bool Dispatch(int message, Point screenPoint, Keys key)
        {
            Handled = true;
            switch (message)
            {
                case WM_LBUTTONDOWN: StartPoint = screenPoint; State.MouseLeftButtonDown(screenPoint); break;
                case WM_MOUSEMOVE: State.MouseMove(screenPoint); break;
                case WM_LBUTTONUP: State.MouseLeftButtonUp(screenPoint); break;
                case WM_KEYDOWN: case WM_SYSKEYDOWN: State.KeyDown(key); break;
                case WM_KEYUP: case WM_SYSKEYUP: State.KeyUp(key); break;
                default: Handled = false; break;
            }
            return Handled;
        }

        /// <summary>Whether a modifier key (ControlKey, ShiftKey, Alt) is held.</summary>
        public static bool IsKeyPressed(Keys key)
        {
            Keys modifier = key == Keys.ControlKey ? Keys.Control : key == Keys.ShiftKey ? Keys.Shift : key == Keys.Menu ? Keys.Alt : key;
            return (Control.ModifierKeys & modifier) == modifier && modifier != Keys.None;
        }

        /// <summary>The running form under a screen point: the active one first, else the last opened.</summary>
        public static Form GetClickedForm(Point screenPoint)
        {
            Form[] hits = Application.OpenForms.Cast<Form>().Where(f => f.Tag is VisForm && f.Visible && f.Bounds.Contains(screenPoint)).ToArray();
            return hits.Contains(Form.ActiveForm) ? Form.ActiveForm : hits.LastOrDefault();
        }

        /// <summary>
        /// Sets newClicked to the innermost component at the screen point, the topmost (last in
        /// ZOrder) of those that hold it; the container itself when none does.
        /// </summary>
        public static void ScanClickedCmps(ContainerComponent container, Point screenPoint)
        {
            if (container == null) return;
            newClicked = container;
            for (int i = container.visComponents.Length - 1; i >= 0; i--)
            {
                VisComponent cmp = container.visComponents[i];
                Point corner = cmp.PointToScreen(new Point(0, 0));
                if (corner.X <= screenPoint.X && screenPoint.X < corner.X + VisComponent.PhyS(cmp.width)
                    && corner.Y <= screenPoint.Y && screenPoint.Y < corner.Y + VisComponent.PhyS(cmp.height))
                {
                    if (cmp is ContainerComponent) ScanClickedCmps((ContainerComponent)cmp, screenPoint);
                    else newClicked = cmp;
                    return;
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace VisTool
{
    /// <summary>
    /// A component that holds other components: the form and the canvases. Components with a
    /// native control (Textbox, cButton...) live in my control; the others are painted on it, in
    /// ZOrder, and get their mouse events from me.
    /// </summary>
    public class ContainerComponent : VisComponent
    {
        /// <summary>The components on me, as AddToCanvas registers them.</summary>
        public Dictionary<VisComponent, VisComponent> dictComponents = new Dictionary<VisComponent, VisComponent>();
        /// <summary>The components on me by ZOrder, lowest first; rebuilt when scrollAndOrderUpdated is false.</summary>
        public VisComponent[] visComponents = new VisComponent[0];
        public bool scrollAndOrderUpdated = false;
        /// <summary>The extent of my components, in logical pixels; the scroll area is this plus padding.</summary>
        public int virtualHeight, virtualWidth;
        public int paddingBottom = 10, paddingRight = 10;

        VisComponent hovered, captured;

        /// <summary>A double-buffered panel, the control of a canvas.</summary>
        public class CanvasPanel : Panel
        {
            public CanvasPanel() { DoubleBuffered = VisEngine.doubleBuffer; }
        }

        public ContainerComponent(int targetCount, DataRow row, Template tpl)
            : this(targetCount, row, tpl, new CanvasPanel()) { }

        protected ContainerComponent(int targetCount, DataRow row, Template tpl, ScrollableControl gui)
            : base(targetCount, row, tpl)
        {
            GuiInstance = gui;
            gui.Tag = this;
            gui.AutoScroll = true;
            gui.Paint += (s, e) => Paint(e);
            gui.Scroll += (s, e) => gui.Invalidate();
            gui.MouseMove += OnMouseMove;
            gui.MouseDown += OnMouseDown;
            gui.MouseUp += OnMouseUp;
            gui.MouseClick += (s, e) => (captured ?? Hit(e.Location)).Click(s, e);
            gui.MouseDoubleClick += (s, e) => Hit(e.Location).DoubleClick(s, e);
            gui.MouseEnter += (s, e) => MouseEnter(s, e);
            gui.MouseLeave += OnMouseLeave;
            gui.MouseHover += (s, e) => (hovered ?? this).MouseHover(s, e);
            gui.GotFocus += (s, e) => GotFocus(s, e);
            gui.LostFocus += (s, e) => LostFocus(s, e);
        }

        public override void ResetUpdated()
        {
            virtualHeight = virtualWidth = 0;
            scrollAndOrderUpdated = false;
            base.ResetUpdated();
        }

        public void AddVisComponent(VisComponent cmp)
        {
            dictComponents[cmp] = cmp;
            if (cmp.GuiInstance != null && cmp.GuiInstance.Parent != GuiInstance)
                GuiInstance.Controls.Add(cmp.GuiInstance);
            scrollAndOrderUpdated = false;
        }

        public void RemoveVisComponent(VisComponent cmp)
        {
            dictComponents.Remove(cmp);
            if (cmp.GuiInstance != null && cmp.GuiInstance.Parent == GuiInstance)
                GuiInstance.Controls.Remove(cmp.GuiInstance);
            if (hovered == cmp) hovered = null;
            if (captured == cmp) captured = null;
            scrollAndOrderUpdated = false;
        }

        /// <summary>The Canvas formula that places a component on me.</summary>
        public virtual string GetCanvasFormula()
        {
            return tpl.Name;
        }

        /// <summary>
        /// Orders my components by ZOrder, sets the scroll area from the virtual size and places
        /// the native controls where their Left and Top say.
        /// </summary>
        public void UpdateScrollAndOrder()
        {
            if (scrollAndOrderUpdated) return;
            scrollAndOrderUpdated = true;
            visComponents = dictComponents.Keys.Where(c => !c.Disposed).OrderBy(c => c.zOrder).ToArray();
            ScrollableControl gui = (ScrollableControl)GuiInstance;
            if (gui.AutoScroll)
                gui.AutoScrollMinSize = new Size(PhyS(virtualWidth + paddingRight), PhyS(virtualHeight + paddingBottom));
            foreach (VisComponent cmp in visComponents)
            {
                if (cmp.GuiInstance == null) continue;
                cmp.GuiInstance.Location = new Point(cmp.RelativeX(cmp.left), cmp.RelativeY(cmp.top));
                cmp.GuiInstance.BringToFront();
            }
        }

        /// <summary>
        /// Paints my BackColor, then, lowest ZOrder first, the components without a control of
        /// their own and the borders of the containers on me.
        /// </summary>
        public override void Paint(PaintEventArgs e)
        {
            UpdateScrollAndOrder();
            if (backColor != Color.Empty && backColor != Color.Transparent)
                e.Graphics.FillRectangle(new SolidBrush(backColor), GuiInstance.ClientRectangle);
            foreach (VisComponent cmp in visComponents)
                if (cmp.visible && !cmp.Disposed)
                {
                    if (cmp.GuiInstance == null) cmp.Paint(e);
                    else if (cmp is ContainerComponent) ((ContainerComponent)cmp).PaintBorder(e);
                }
        }

        /// <summary>Paints my border on my canvas, outside my inner area, as a Box does.</summary>
        void PaintBorder(PaintEventArgs e)
        {
            int bw = PhyS(borderWeight);
            if (bw > 0)
            {
                int x = (bw + 1) / 2;
                e.Graphics.DrawRectangle(new Pen(borderColor, bw),
                    RelativeX(left) - x, RelativeY(top) - x, PhyS(width) + bw, PhyS(height) + bw);
            }
        }

        /// <summary>The topmost painted component at the point, or me.</summary>
        public VisComponent Hit(Point point)
        {
            UpdateScrollAndOrder();
            for (int i = visComponents.Length - 1; i >= 0; i--)
            {
                VisComponent cmp = visComponents[i];
                if (cmp.GuiInstance == null && cmp.visible && !cmp.Disposed && cmp.InClickArea(point))
                    return cmp;
            }
            return this;
        }

        void OnMouseMove(object sender, MouseEventArgs e)
        {
            VisComponent hit = Hit(e.Location);
            if (hit == this) hit = null;
            // While a button is down the pressed component keeps the mouse, as a native control
            // does: a drag that runs off it gets no MouseLeave.
            if (hit != hovered && captured == null)
            {
                if (hovered != null) hovered.MouseLeave(sender, e);
                hovered = hit;
                if (hovered != null) hovered.MouseEnter(sender, e);
            }
            (captured ?? hovered ?? this).MouseMove(sender, e);
        }

        void OnMouseDown(object sender, MouseEventArgs e)
        {
            captured = Hit(e.Location);
            // Where the drag starts, in the pressed component's logical pixels.
            SystemItems.MouseX = captured.LogicalX(e.X);
            SystemItems.MouseY = captured.LogicalY(e.Y);
            SystemItems.MouseButton = e.Button;
            captured.MouseDown(sender, e);
        }

        void OnMouseUp(object sender, MouseEventArgs e)
        {
            VisComponent cmp = captured ?? Hit(e.Location);
            captured = null;
            cmp.MouseUp(sender, e);
        }

        void OnMouseLeave(object sender, EventArgs e)
        {
            if (hovered != null) hovered.MouseLeave(sender, e);
            hovered = null;
            MouseLeave(sender, e);
        }
    }
}

using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VisTool;
using Xunit;

namespace VisTool.Tests
{
    /// <summary>
    /// Opens the forms of Data/Components, whose templates have no table rows, and checks what the
    /// components compute from their formulas.
    /// </summary>
    [Collection("Engine")]
    public class ComponentTests : IDisposable
    {
        readonly string workDir = Directory.GetCurrentDirectory();
        FormTemplate form;

        FormTemplate Open(string name)
        {
            VisEngine.Forms.Clear();
            File.Delete(Path.Combine(workDir, "Data", "Components", "Components.db"));
            Assert.True(Parser.OpenMapFile(Path.Combine(workDir, "Data", "Components", "Components.vism")));
            ErrorLog.Errors.Clear();
            int cloneID;
            form = VisEngine.OpenForm(name, null, out cloneID);
            Assert.NotNull(form);
            return form;
        }

        T Cmp<T>(string tplName, int index = 0) where T : VisComponent
        {
            return (T)form.Templates[tplName].RowBundle.Instances[index].cmp;
        }

        /// <summary>Paints a component on a bitmap of the form's size and returns the bitmap.</summary>
        static Bitmap Paint(VisComponent cmp)
        {
            Bitmap bmp = new Bitmap(900, 620);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                cmp.Paint(new PaintEventArgs(g, new Rectangle(0, 0, 900, 620)));
            }
            return bmp;
        }

        /// <summary>Raises a mouse event on a control, as a user's mouse would.</summary>
        static void Mouse(Control ctrl, string handler, int x, int y)
        {
            typeof(Control).GetMethod(handler, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(ctrl, new object[] { new MouseEventArgs(MouseButtons.Left, handler == "OnMouseMove" ? 0 : 1, x, y, 0) });
        }

        public void Dispose()
        {
            VisEngine.CloseAllForms();
            Directory.SetCurrentDirectory(workDir);
        }

        [Fact]
        public void EveryTypeIsCreatedAndComputedWithoutErrors()
        {
            Open("AllTypes");
            Assert.Empty(ErrorLog.Errors.Select(e => e.templateName + "." + e.propertyName + ": " + e.ErrorMessage));
            foreach (Template tpl in form.Templates.Values)
                Assert.NotEmpty(tpl.RowBundle.Instances);
            Assert.Equal(2, form.Templates["lblDept"].RowBundle.Instances.Count);
            Assert.Equal(Color.LightBlue, Cmp<Box>("box1").backColor);
            Assert.Equal(3, Cmp<Box>("box1").borderWeight);
            Assert.Equal("Press", Cmp<cButton>("btn1").GuiInstance.Text);
            Assert.Equal("Native label", Cmp<cLabel>("clbl1").GuiInstance.Text);
            // No size formulas: the icon takes the size of its (placeholder) picture.
            Assert.Equal(new[] { 9, 9 }, new[] { Cmp<Icon>("ico1").Width, Cmp<Icon>("ico1").Height });
            // A backslash path of the application folder opens under Mono too; Height 18 keeps the ratio.
            Assert.Equal(new[] { 18, 18 }, new[] { Cmp<Icon>("ico2").Width, Cmp<Icon>("ico2").Height });

            // The button's Click handler shows a popup next to it.
            cButton btn = Cmp<cButton>("btn1");
            btn.Click(null, EventArgs.Empty);
            Assert.Same(btn, SystemItems.PopupSource);
            Assert.False(SystemItems.Popup.IsDisposed);
            SystemItems.ClosePopup(btn);
        }

        [Fact]
        public void GlyphPolygonAndGraphPointTakeTheirShapeFromTheFormulas()
        {
            Open("AllTypes");
            Glyph glyph = Cmp<Glyph>("gly1");
            Paint(glyph);
            // Shape 5, a pentagon in Left 380, Top 10, Width 50, Height 40.
            Assert.Equal(new[] { new PointF(405, 10), new PointF(430, 26), new PointF(420, 50), new PointF(390, 50), new PointF(380, 26) }, glyph.Points);

            // Xpositions 450, 40, 40, -80 and Ypositions 10, 40, -40, 0: a triangle pointing down.
            Polygon poly = Cmp<Polygon>("poly1");
            Assert.Equal(new[] { 450, 10, 80, 40 }, new[] { poly.Left, poly.Top, poly.Width, poly.Height });
            Assert.True(poly.fill);
            Bitmap bmp = Paint(poly);
            Assert.Equal(Color.Green.ToArgb(), bmp.GetPixel(490, 25).ToArgb());
            Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(460, 45).ToArgb());

            // Points (600, 60), (640, 20) ... with PointSize 12: the first box spans to the next point.
            GraphPoint first = Cmp<GraphPoint>("gp1"), last = Cmp<GraphPoint>("gp1", 3);
            Assert.Equal(new[] { 594, 24, 636, 66 }, new[] { first.Left, first.Top, first.Right, first.Bottom });
            Assert.Equal(new[] { 714, 24, 726, 36 }, new[] { last.Left, last.Top, last.Right, last.Bottom });
            bmp = Paint(first);
            Assert.Equal(Color.Blue.ToArgb(), bmp.GetPixel(620, 40).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(600, 60).ToArgb());
        }

        [Fact]
        public void LabelMeasuresItsTextForAutoSizeAndWordWrap()
        {
            Open("AllTypes");
            Label wrap = Cmp<Label>("lblWrap"), auto = Cmp<Label>("lblAuto");
            // Word wrap keeps the Width formula and sizes the height to the wrapped lines.
            Assert.Equal(120, wrap.Width);
            Assert.Equal((int)(wrap.TextHeight + 1) + 4, wrap.Height);
            Assert.True(wrap.TextHeight > 2 * auto.TextHeight / 1.5, wrap.TextHeight + " " + auto.TextHeight);
            // Without wrap both sides follow the text, plus the padding.
            Assert.Equal((int)(auto.TextWidth + 1) + 4, auto.Width);
            Assert.Equal((int)(auto.TextHeight + 1) + 4, auto.Height);
            Assert.True(auto.TextWidth > 40);
            // The measured font paints the text inside the label.
            Bitmap bmp = Paint(auto);
            Assert.Contains(Enumerable.Range(auto.left, auto.width).SelectMany(x => Enumerable.Range(auto.top, auto.height).Select(y => bmp.GetPixel(x, y).R)), r => r < 128);
        }

        [Fact]
        public void FormTextIsTheWindowTitle()
        {
            Open("AllTypes");
            Assert.Equal("All types", form.RowBundle.Instances[0].cmp.GuiInstance.Text);
        }

        [Fact]
        public void ContainersPaintTheirBackColorAndTheirBorder()
        {
            Open("AllTypes");
            // The grid hands its BackColor to its cells, which fill themselves with it.
            PanelGrid.PanelCell cell = Cmp<PanelGrid.PanelGrid>("grid1").panelCells[0, 0];
            Assert.Equal(Color.LightCyan.ToArgb(), Paint(cell).GetPixel(1, 1).ToArgb());
            // The canvas at 10, 150, 200 wide, has a border 2 wide outside its inner area, drawn on
            // the form as a Box draws its border.
            Bitmap bmp = Paint(form.RowBundle.Instances[0].cmp);
            Assert.Equal(new[] { Color.Blue.ToArgb(), Color.Blue.ToArgb() }, new[] { bmp.GetPixel(9, 200).ToArgb(), bmp.GetPixel(210, 200).ToArgb() });
            Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(7, 200).ToArgb());
        }

        [Fact]
        public void CheckboxKeepsTheUsersCheckAcrossARefresh()
        {
            Open("AllTypes");
            Checkbox chk = Cmp<Checkbox>("chk1");
            Assert.False(chk.Check);
            ((CheckBox)chk.GuiInstance).Checked = true;
            VisEngine.FormRefresh(form);
            Assert.True(chk.Check);
            Assert.Equal(14, chk.Width);
        }

        [Fact]
        public void TextboxStoresAnEditOnceOnEnterAndLeave()
        {
            Open("AllTypes");
            Textbox txt = Cmp<Textbox>("txtUpd");
            Assert.Equal("Sales", txt.Text);
            // The user types, presses Enter and leaves: Validate turns the text upper case, and the
            // shown text follows it, but only the edit is stored.
            txt.GuiInstance.Text = "sales dept";
            txt.keyDown(null, new KeyEventArgs(Keys.Return));
            txt.lostFocus(null, EventArgs.Empty);
            Assert.Equal("SALES DEPT", txt.GuiInstance.Text);
            bool exists;
            Assert.Equal(1, Convert.ToInt32(VisEngine.GetValue(txt, "Stores", out exists)));
        }

        [Fact]
        public void TreePlacesItsNodesAndMovesThemOnExpand()
        {
            Open("AllTypes");
            VisComponent sales = Cmp<Label>("lblDept"), research = Cmp<Label>("lblDept", 1), ann = Cmp<Label>("lblEmp");
            // The root Company at the tree's top (95), 16 high; the departments below it, indented.
            Assert.Equal(new[] { 111, 127 }, new[] { sales.top, research.top });
            Assert.Equal(sales.left, research.left);
            Assert.True(sales.left > Cmp<Label>("lblTop").left);
            Assert.False(ann.visible);

            bool exists;
            TreeNode node = ((BundleRef)VisEngine.GetValue(sales, "up", out exists)).tag as TreeNode;
            Assert.True(node.drawExpandCollapse);
            node.Click(null, EventArgs.Empty);
            ann = Cmp<Label>("lblEmp");
            VisComponent bob = Cmp<Label>("lblEmp", 1), cleo = Cmp<Label>("lblEmp", 2);
            Assert.True(ann.visible && bob.visible);
            Assert.False(cleo.visible);
            Assert.Equal(new[] { 127, 143, 159 }, new[] { ann.top, bob.top, Cmp<Label>("lblDept", 1).top });
            Assert.Equal(sales.left + Tree.levelIndent, ann.left);

            node.Click(null, EventArgs.Empty);
            Assert.Equal(127, Cmp<Label>("lblDept", 1).top);
            Assert.False(Cmp<Label>("lblEmp").visible);
        }

        [Fact]
        public void TimeScaleMakesIntervalsAndTagsAndKeepsADraggedBorder()
        {
            Open("AllTypes");
            TimeScale.HTimeScale ts = Cmp<TimeScale.HTimeScale>("ts1");
            // BorderValues 1 Jan, 1 Mar, 1 Jun 2024 at BorderPixels 0, 200, 400 from Left 230.
            Assert.Equal(new[] { 400, 630, 42 }, new[] { ts.Width, ts.Right, ts.Height });
            Assert.Equal(2, ts.Intervals.Length);
            TimeScale.Interval jan = ts.Intervals[0];
            Assert.Equal(new[] { 230, 430 }, new[] { jan.fromPx, jan.toPx });
            Assert.Equal(new[] { new DateTime(2024, 1, 1), new DateTime(2024, 2, 1), new DateTime(2024, 3, 1) }, jan.topTags.Select(t => t.dt));
            // 31 of 60 days at 200/60 pixels a day.
            Assert.Equal(230 + 103, jan.topTags[1].pixel);
            Assert.Equal(new[] { 3, 4, 5, 6 }, ts.Intervals[1].topTags.Select(t => t.dt.Month));
            Assert.Equal(333, ts.HPos(new DateTime(2024, 2, 1)));

            // The middle border is Init, so dragging it moves BorderPixels[1], also after a refresh.
            TimeScale.DragableBorder border = jan.dragableBorder;
            border.MouseDown(null, new MouseEventArgs(MouseButtons.Left, 1, 430, 180, 0));
            border.MouseMove(null, new MouseEventArgs(MouseButtons.Left, 0, 480, 180, 0));
            Assert.Equal(250, ts.borderPixels[1]);
            Assert.Equal(480, ts.Intervals[0].toPx);
            border.MouseUp(null, new MouseEventArgs(MouseButtons.Left, 1, 480, 180, 0));
            VisEngine.FormRefresh(form);
            ts = Cmp<TimeScale.HTimeScale>("ts1");
            Assert.Equal(new[] { 0, 250, 400 }, ts.BorderPixels);

            // A drag inside Jan-Feb moves its right border value; Escape undoes it, also after a refresh.
            ts.MouseMove(null, new MouseEventArgs(MouseButtons.None, 0, 420, 180, 0));
            ts.MouseDown(null, new MouseEventArgs(MouseButtons.Left, 1, 420, 180, 0));
            ts.MouseMove(null, new MouseEventArgs(MouseButtons.Left, 0, 440, 180, 0));
            Assert.NotEqual(new DateTime(2024, 3, 1), ts.borderValues[1]);
            ts.MouseUp(null, new MouseEventArgs(MouseButtons.Left, 1, 440, 180, 0));
            ts.KeyUp(null, new KeyEventArgs(Keys.Escape));
            Assert.Equal(new DateTime(2024, 3, 1), ts.borderValues[1]);
            VisEngine.FormRefresh(form);
            ts = Cmp<TimeScale.HTimeScale>("ts1");
            Assert.Equal(new DateTime(2024, 3, 1), ts.BorderValues[1]);

            // Zoomed 1.5 times, Jan-Feb (230 to 480) is filled gray from 345 to 720.
            float zoom = SystemItems.Zoom;
            SystemItems.Zoom = 1.5f;
            try
            {
                Bitmap bmp = Paint(ts);
                Assert.Equal(Color.LightGray.ToArgb(), bmp.GetPixel(700, 242).ToArgb());
            }
            finally { SystemItems.Zoom = zoom; }
        }

        [Fact]
        public void PanelGridSizesItsCellsAndCanvasesHoldTheirChildren()
        {
            Open("AllTypes");
            PanelGrid.PanelGrid grid = Cmp<PanelGrid.PanelGrid>("grid1");
            // ColumnWidths 100, 150 and RowHeights 50, 60 with the default border 3.
            Assert.Equal(new[] { 253, 113 }, new[] { grid.Width, grid.Height });
            PanelGrid.PanelCell cell = grid.panelCells[1, 0];
            Assert.Equal(new[] { 113, 290, 150, 50 }, new[] { cell.left, cell.top, cell.width, cell.height });
            Assert.Equal(new[] { 10, 343, 100, 60 }, new[] { grid.panelCells[0, 1].left, grid.panelCells[0, 1].top, grid.panelCells[0, 1].width, grid.panelCells[0, 1].height });
            // A drag that starts on the border strip and runs off it still widens the column: the
            // form hands the moves to the pressed strip.
            Control formGui = form.RowBundle.Instances[0].cmp.GuiInstance;
            Mouse(formGui, "OnMouseMove", 110, 320);
            Mouse(formGui, "OnMouseDown", 110, 320);
            Mouse(formGui, "OnMouseMove", 125, 320);
            Mouse(formGui, "OnMouseMove", 140, 320);
            Mouse(formGui, "OnMouseUp", 140, 320);
            Assert.Equal(new[] { 130, 150 }, grid.columnWidths);
            Assert.Equal(143, cell.left);
            Label inCell = Cmp<Label>("lblInCell");
            Assert.Same(cell, inCell.canvas);
            Assert.Equal(5, inCell.RelativeX(inCell.left));

            // A component below the canvas' height makes the canvas scroll: virtual size + padding.
            Canvas cnv = Cmp<Canvas>("cnv1");
            Box inCanvas = Cmp<Box>("boxInCanvas");
            Assert.Same(cnv, inCanvas.canvas);
            cnv.UpdateScrollAndOrder();
            ScrollableControl panel = (ScrollableControl)cnv.GuiInstance;
            Assert.Equal(150 + 30 + 2 + cnv.paddingBottom, panel.AutoScrollMinSize.Height);
            Assert.Equal(new Point(10, 150), panel.Location);
        }
    }
}

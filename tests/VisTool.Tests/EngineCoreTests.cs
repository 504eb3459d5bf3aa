using System;
using System.IO;
using System.Linq;
using VisTool;
using Xunit;

namespace VisTool.Tests
{
    public class EngineCoreTests
    {
        [Fact]
        public void ParserChainsTokensWithTheirKindsAndSpaces()
        {
            Parser p = new Parser(new StringReader("Width: a.b + 12.5 & \"x\"\nNext: 3"), false);
            string text = "";
            var kinds = new System.Collections.Generic.List<Parser.TkKind>();
            for (p.Get(); !p.token.EOF; p.Get())
            {
                text += p.token.space + p.token.val;
                kinds.Add(p.token.kind);
            }
            // space + val of the chain gives the text back; the line break before "Next:" is an EOL token.
            Assert.Equal("Width: a.b + 12.5 & \"x\"\nNext: 3", text.Replace("\r", ""));
            Assert.Equal(Parser.TkKind.Ident, kinds[0]);
            Assert.Contains(Parser.TkKind.Double, kinds);
            Assert.Contains(Parser.TkKind.String, kinds);
            Assert.Contains(Parser.TkKind.EOL, kinds);
        }

        [Fact]
        public void StateOrderIsTheCalculationOrder()
        {
            // A property starts Old, waits as Visited, counts as computed from New on, and
            // Initialized survives the "state < Updated" step of a refresh.
            Assert.True(State.Old < State.Visited && State.Visited < State.New);
            Assert.True(State.New <= State.Init && State.Init <= State.Updated && State.Updated < State.Initialized);
            Assert.Equal(State.Old, default(State));
        }
    }

    /// <summary>
    /// The engine's calculation and events on small forms of Data/Formulas (EngineCore.vis,
    /// RowCycle.vis), each test on a fresh copy as FormulaTests makes it.
    /// </summary>
    [Collection("Engine")]
    public class EngineFormTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "vistool7-" + Guid.NewGuid().ToString("N")) + "/";

        public EngineFormTests()
        {
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(typeof(EngineFormTests).Assembly.Location) + "/Data/Formulas").Where(f => !f.EndsWith(".db")))
                File.Copy(file, folder + Path.GetFileName(file));
            Assert.True(Parser.OpenMapFile(folder + "Shop.vism"));
        }

        public void Dispose()
        {
            VisEngine.CloseAllForms();
            Directory.Delete(folder, true);
        }

        static FormTemplate Open(string form)
        {
            ErrorLog.ClearAllErrors(form);
            int clone;
            FormTemplate f = VisEngine.OpenForm(form, null, out clone);
            Assert.NotNull(f);
            return f;
        }

        static VisComponent Cmp(FormTemplate f, string template)
        {
            return f.Templates[template].RowBundle.Instances[0].cmp;
        }

        static object Prop(VisComponent c, string name)
        {
            bool exists;
            object value = VisEngine.GetValue(c, name, out exists);
            Assert.True(exists, name);
            return value;
        }

        [Fact]
        public void ClickEndsAtTheLabelsHandlerAndEachCopyKeepsItsOwnHandlers()
        {
            FormTemplate first = Open("EngineCore");
            VisComponent a = Cmp(first, "lblA");
            a.Click(null, EventArgs.Empty);
            Assert.Equal(1, Prop(a, "Clicks"));
            Assert.Equal("hit", Prop(Cmp(first, "lblB"), "Text"));
            // The form, lblA's canvas, has a Click handler too; a mouse event counts as handled
            // once a handler has run.
            Assert.Equal(0, Prop(Cmp(first, "EngineCore"), "Clicks"));
            Cmp(first, "EngineCore").Click(null, EventArgs.Empty);
            Assert.Equal(1, Prop(Cmp(first, "EngineCore"), "Clicks"));

            // A second copy: the first copy's lblA still sets its own lblB, the copy's its own.
            FormTemplate second = Open("EngineCore");
            Assert.NotSame(first, second);
            a.Click(null, EventArgs.Empty);
            Assert.Equal(2, Prop(a, "Clicks"));
            Assert.Equal("b", Prop(Cmp(second, "lblB"), "Text"));
            Cmp(second, "lblA").Click(null, EventArgs.Empty);
            Assert.Equal("hit", Prop(Cmp(second, "lblB"), "Text"));
            Assert.Empty(ErrorLog.Errors.Where(e => e.formName == "EngineCore"));
        }

        [Fact]
        public void PropertyIsFoundInTheOpenCopyWhenTheFirstIsClosed()
        {
            FormTemplate first = Open("EngineCore");
            FormTemplate second = Open("EngineCore");
            ((System.Windows.Forms.Form)Cmp(first, "EngineCore").GuiInstance).Close();
            Assert.False(first.open);
            TplProperty text = VisEngine.GetProperty("EngineCore", "lblA", "Text");
            Assert.NotNull(text);
            Assert.Same(second.Templates["lblA"], text.tpl);
        }

        [Fact]
        public void MovingAComponentKeepsOneInitInItsFormula()
        {
            FormTemplate f = Open("EngineCore");
            Template a = f.Templates["lblA"];
            Assert.True(VisComponent.SetLeftFormula(a.Info, a, a, 25, 0));
            Assert.Equal("Init 25 + Index * 5", a.propLeft.Formula);
            // A canvas that is not there gives the default.
            Assert.Null(Cmp(f, "lblA").toCanvas(null, null));
        }

        [Fact]
        public void RowsThatWaitForEachOtherAreReportedAsACircle()
        {
            FormTemplate f = Open("RowCycle");
            // lblC/lblD wait through a property, lblE/lblF through their Rows formulas alone.
            foreach (string tpl in new[] { "lblC", "lblE" })
                Assert.Contains(ErrorLog.Errors, e => e.formName == "RowCycle" && e.templateName == tpl && e.ErrorMessage.StartsWith("Circle point"));
            Assert.True(f.open);
        }
    }
}

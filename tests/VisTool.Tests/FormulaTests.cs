using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using VisTool;
using Xunit;

namespace VisTool.Tests
{
    /// <summary>
    /// The formula language against a database: each test opens a form of Data/Formulas (the map
    /// Shop.vism, its database script Shop.sql) through VisEngine.OpenForm and checks what the
    /// formulas computed against the database.
    /// </summary>
    [Collection("Engine")]
    public class FormulaTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "vistool6-" + Guid.NewGuid().ToString("N")) + "/";

        /// <summary>A fresh copy of Data/Formulas (.vis, .vism, .sql): its database is made from Shop.sql.</summary>
        public FormulaTests()
        {
            Directory.CreateDirectory(folder);
            // Absolute: opening a form makes the map's folder the working folder. A Shop.db left
            // there by a run is not copied.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(typeof(FormulaTests).Assembly.Location) + "/Data/Formulas").Where(f => !f.EndsWith(".db")))
                File.Copy(file, folder + Path.GetFileName(file));
            Assert.True(Parser.OpenMapFile(folder + "Shop.vism"));
        }

        public void Dispose()
        {
            VisEngine.CloseAllForms();
            Directory.Delete(folder, true);
        }

        static FormTemplate Open(string form, params Expression[] parameters)
        {
            ErrorLog.ClearAllErrors(form);
            int clone;
            FormTemplate f = VisEngine.OpenForm(form, parameters.Length == 0 ? null : parameters, out clone);
            Assert.NotNull(f);
            return f;
        }

        static List<VisComponent> Rows(FormTemplate f, string template)
        {
            return f.Templates[template].RowBundle.Instances.Where(i => i != null).Select(i => i.cmp).ToList();
        }

        static object Prop(VisComponent c, string name)
        {
            bool exists;
            object value = VisEngine.GetValue(c, name, out exists);
            Assert.True(exists, name);
            return value;
        }

        static List<object> Values(FormTemplate f, string template, string name = "Text")
        {
            return Rows(f, template).Select(c => Prop(c, name)).ToList();
        }

        List<string> Query(string sql)
        {
            using (SqliteConnection c = new SqliteConnection("Data Source=" + folder + "Shop.db"))
            {
                c.Open();
                using (SqliteDataReader r = new SqliteCommand(sql, c).ExecuteReader())
                {
                    List<string> rows = new List<string>();
                    while (r.Read())
                        rows.Add(string.Join(" ", Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? "" : r[i].ToString())));
                    return rows;
                }
            }
        }

        /// <summary>The ErrorLog file, still open for writing.</summary>
        static string TraceLog()
        {
            using (StreamReader r = new StreamReader(new FileStream(ErrorLog.traceLog.Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return r.ReadToEnd();
        }

        /// <summary>The user types text into the textbox and leaves it.</summary>
        static void Edit(VisComponent textbox, string text)
        {
            textbox.GuiInstance.Text = text;
            ((Textbox)textbox).lostFocus(null, EventArgs.Empty);
        }

        static List<Error> Errors(string form)
        {
            return ErrorLog.Errors.Where(e => e.formName == form).ToList();
        }

        [Fact]
        public void RowsComeFromTablesRelationsCreateTopAndOtherTemplates()
        {
            FormTemplate f = Open("Queries");
            Assert.Equal(Query("SELECT Name || '/' || City FROM Customer ORDER BY Name DESC"), Values(f, "lblCust"));
            // Customer -< Orders Where Amount > 6: a field with the relation prefix and one without.
            Assert.Equal(Query("SELECT C.Name || ':', O.Amount FROM Customer C JOIN Orders O ON C.CustID = O.CustID WHERE O.Amount > 6 ORDER BY O.Amount")
                .Select(r => r.Replace(": ", ":")), Values(f, "lblOrd"));
            Assert.Equal(Query("SELECT Amount FROM Orders ORDER BY Amount DESC LIMIT 2"), Values(f, "lblTop"));
            // Orders >- Customer: the m:1 relation joins one customer to each order.
            Assert.Equal(Query("SELECT C.Name || '#' || O.OrderID FROM Orders O LEFT JOIN Customer C ON O.CustID = C.CustID ORDER BY O.OrderID"), Values(f, "lblOne"));
            // =< and >= are the inner joins: Cai, who has no orders, is left out.
            Assert.Equal(Query("SELECT C.Name || '#' || O.OrderID FROM Customer C JOIN Orders O ON C.CustID = O.CustID ORDER BY O.OrderID"), Values(f, "lblInner"));
            Assert.Equal(Query("SELECT O.OrderID || '@' || C.City FROM Orders O JOIN Customer C ON O.CustID = C.CustID WHERE C.City = 'Odense' ORDER BY O.OrderID"),
                Values(f, "lblInnerOne"));
            Assert.Equal(Query("SELECT Name FROM Customer ORDER BY Name DESC"), Values(f, "lblShared"));
            Assert.Equal(new object[] { "0", "1", "2" }, Values(f, "lblCreate"));
            Assert.Empty(Errors("Queries"));
        }

        [Fact]
        public void AggregatesComeFromGroupByAndHaving()
        {
            FormTemplate f = Open("Aggregates");
            // A customer without orders gives Null sums (shown empty) and a zero count.
            Assert.Equal(Query("SELECT C.Name, Sum(O.Amount), Count(O.OrderID), Max(O.Amount), Min(O.Amount), Avg(O.Amount) " +
                "FROM Customer C LEFT JOIN Orders O ON C.CustID = O.CustID GROUP BY C.Name ORDER BY C.Name"), Values(f, "lblGroup"));
            Assert.Equal(Query("SELECT C.City, Sum(O.Amount) FROM Customer C LEFT JOIN Orders O ON C.CustID = O.CustID " +
                "GROUP BY C.City HAVING Sum(O.Amount) > 20 ORDER BY C.City"), Values(f, "lblHaving"));
            // Access's First, Var and StDevP, which SQLite lacks: Aarhus has 10.5 and 20 (and a Null).
            Assert.Equal(new object[] { "Aarhus 45.125 4.75" }, Values(f, "lblSpread"));
            Assert.Equal(Query("SELECT C.City, Sum(O.Amount * 2) FROM Customer C LEFT JOIN Orders O ON C.CustID = O.CustID GROUP BY C.City ORDER BY C.City"), Values(f, "lblScaled"));
            Assert.Empty(Errors("Aggregates"));
        }

        [Fact]
        public void GroupByFieldReachedThroughAnAliasedRelation()
        {
            FormTemplate f = Open("Aggregates");
            // Orders >- Buyer Group By Buyer.City: the group field has the relation's name, not its table's.
            Assert.Equal(Query("SELECT C.City, Count(O.OrderID) FROM Orders O LEFT JOIN Customer C ON O.CustID = C.CustID GROUP BY C.City ORDER BY C.City"),
                Values(f, "lblBuyer"));
            Assert.Empty(Errors("Aggregates"));
        }

        [Fact]
        public void PrefixesParametersAndFindReachTheirComponents()
        {
            Open("Queries");
            FormTemplate f = Open("CustOrders", new Constant<int>(2));
            Assert.Equal("Orders of 2", Values(f, "CustOrders").Single());
            Assert.Equal(Query("SELECT C.Name, O.Amount FROM Orders O JOIN Customer C ON O.CustID = C.CustID WHERE O.CustID = 2 ORDER BY O.OrderID"),
                Values(f, "lblOrd"));
            Assert.All(Values(f, "lblOrd", "FormText"), v => Assert.Equal("Orders of 2", v));
            Assert.Equal(new object[] { 0, 1, 2 }, Values(f, "lblOrd", "MeIdx"));
            Assert.All(Values(f, "lblOrd", "Lst"), v => Assert.Equal(2, v));
            // Find lblFind On CustID = Orders.CustID: the customer row of each order.
            Assert.All(Values(f, "lblOrd", "CustName"), v => Assert.Equal("Bo", v));
            Assert.All(Values(f, "lblOrd", "CustTpl"), v => Assert.Equal("lblFind", v));
            // Rows: lblOrd shares the rows; Main is lblOrd's component of the same row.
            Assert.Equal(Values(f, "lblOrd").Select(t => t + "!"), Values(f, "lblTwin"));
            Assert.All(Values(f, "lblTwin", "First"), v => Assert.Equal(Values(f, "lblOrd")[0], v));
            Assert.Equal(Query("SELECT Name FROM Customer WHERE City = 'Aarhus' ORDER BY CustID"), Values(f, "lblMap"));
            VisComponent map = Rows(f, "lblMap")[0];
            Assert.Equal("Queries", Prop(map, "Other"));
            Assert.Equal(2 * Math.PI, Prop(map, "Pi2"));
            Assert.Equal(Color.Blue, Prop(map, "ColorV"));
            Assert.Empty(Errors("CustOrders"));
        }

        [Fact]
        public void BangAfterATablePrefixReadsTheField()
        {
            FormTemplate f = Open("Queries");
            // Orders!Amount in the query text and Orders!OrderID in a property.
            Assert.Equal(Query("SELECT OrderID, Amount FROM Orders WHERE Amount > 6 ORDER BY OrderID"), Values(f, "lblBang"));
            Assert.Empty(Errors("Queries"));
        }

        [Fact]
        public void TemplatesPathGivesTheFormulaOfItsOwnTemplate()
        {
            VisComponent map = Rows(Open("CustOrders", new Constant<int>(2)), "lblMap")[0];
            // lblMap's own Left is 10, and it has no CustName.
            Assert.Equal("210", Prop(map, "FindLeft"));
            Assert.Equal("Cust.Text", Prop(map, "OrdCust"));
        }

        [Fact]
        public void TextboxTextIsComputedOnceTheValueItNeedsIs()
        {
            FormTemplate f = Open("CustOrders", new Constant<int>(2));
            // V of the same template, and txtLast further down the form, come after the texts that need them.
            Assert.Equal("R15:2", Values(f, "txtV").Single());
            Assert.Equal("R16:R17", Values(f, "txtRef").Single());
            // The text is measured once computed: "R15:2" is wider than "R17".
            Assert.True((float)Prop(Rows(f, "txtV")[0], "TextWidth") > (float)Prop(Rows(f, "txtLast")[0], "TextWidth"));
        }

        [Fact]
        public void AnInitTextThatWaitsOnALaterTemplateGetsItsValue()
        {
            // txtLast comes after txtInit on the form; Init computes the text only once it can.
            Assert.Equal("R18:R17", Values(Open("CustOrders", new Constant<int>(2)), "txtInit").Single());
        }

        [Fact]
        public void OperatorsGiveTheirTypesAndNulls()
        {
            FormTemplate f = Open("Exprs");
            VisComponent ops = Rows(f, "lblOps")[0];
            var expected = new Dictionary<string, object>
            {
                { "Add", 3.5 }, { "Cat", "a" }, { "AddNull", null }, { "DateAdd", new DateTime(2020, 2, 2, 12, 0, 0) }, { "DateSub", 1.5 },
                { "Mul", 12 }, { "MulD", 1.5 }, { "Pow", 512.0 }, { "Neg", -4.0 }, { "Pos", 4.0 }, { "IntDiv", 4 }, { "ModOp", 1 }, { "Div", 3.5 },
                { "EqStr", true }, { "EqNum", true }, { "EqNull", true }, { "NeqNull", true }, { "GtNull", null }, { "LtStr", true },
                { "LikeOp", true }, { "AndNull", false }, { "OrShort", true }, { "XorOp", false }, { "XorNull", null }, { "NotNull", null },
                { "NotOp", true }, { "Conc", "1" }, { "Cond", "n" }, { "Dflt", 5 },
                { "EqBool", true }, { "NeqBool", false }, { "NegStr", -2.5 }, { "NegLng", -3000000000L },
            };
            foreach (var kv in expected)
                Assert.True(Equals(kv.Value, Prop(ops, kv.Key)), kv.Key + " = " + Prop(ops, kv.Key));
            // A currency field is a decimal, -2.5: it takes part as a double.
            VisComponent fee = Rows(f, "lblFee")[0];
            Assert.Equal(2.5, Prop(fee, "NegFee"));
            Assert.Equal(-1.5, Prop(fee, "AddFee"));
            Error zero = Errors("Exprs").Single();
            Assert.Equal("DivZero", zero.propertyName);
            Assert.Equal("Trying to divide by zero", zero.ErrorMessage);
        }

        [Fact]
        public void SystemFunctionsByFamily()
        {
            FormTemplate f = Open("Exprs");
            VisComponent fns = Rows(f, "lblFns")[0];
            var expected = new Dictionary<string, object>
            {
                // conversions
                { "CIntF", 43 }, { "CDblF", 2.5 }, { "CStrF", "12" }, { "FormatF", "3.14" }, { "IsNullF", true }, { "IsBlankF", true }, { "IsIntF", true },
                // strings
                { "LenF", 4 }, { "LeftF", "ab" }, { "RightF", "ef" }, { "MidF", "bcd" }, { "TrimF", "x" }, { "UcaseF", "AB" }, { "ChrF", "A" },
                // choices: only the chosen argument is evaluated
                { "IifF", "no" }, { "ChooseF", "b" },
                // dates
                { "DayF", 15 }, { "MonthF", 2 }, { "HourF", 10 }, { "DateAddF", new DateTime(2020, 3, 15, 10, 30, 0) },
                // maths
                { "SqrF", 4.0 }, { "LogF", 2.0 }, { "AbsF", 3 }, { "AbsLng", 3000000000L }, { "HexF", "ff" }, { "MaxValF", 7 }, { "SysPi", Math.PI },
                // colours
                { "RGBF", Color.FromArgb(255, 0, 0) }, { "ColorF", Color.Red },
            };
            foreach (var kv in expected)
                Assert.True(Equals(kv.Value, Prop(fns, kv.Key)), kv.Key + " = " + Prop(fns, kv.Key));
            Assert.Equal(2.5m, Prop(Rows(f, "lblFee")[0], "AbsFee"));
            Assert.Empty(Errors("Exprs").Where(e => e.templateName == "lblFns" || e.templateName == "lblFee"));
        }

        [Fact]
        public void EventStatementsAssignLoopBranchReturnAndCallSystemFunctions()
        {
            FormTemplate f = Open("Events");
            VisComponent go = Rows(f, "lblGo")[0];
            go.Click(null, EventArgs.Empty);
            Assert.Equal(3, Prop(go, "Total"));
            Assert.Equal("small", Prop(go, "Text"));
            go.Click(null, EventArgs.Empty);
            Assert.Equal(6, Prop(go, "Total"));
            Assert.Equal("big", Prop(go, "Text"));
            Assert.Contains("clicked 6", TraceLog());

            // OpenForm("CustOrders", lblGo.Total \ 5) passes 1 as Param[0].
            Rows(f, "btnOpen")[0].Click(null, EventArgs.Empty);
            int clone = 0;
            FormTemplate orders = VisEngine.GetFormTemplate("CustOrders", ref clone);
            Assert.Equal("Orders of 1", Values(orders, "CustOrders").Single());
            Assert.Equal(Query("SELECT C.Name, O.Amount FROM Orders O JOIN Customer C ON O.CustID = C.CustID WHERE O.CustID = 1 ORDER BY O.OrderID"),
                Values(orders, "lblOrd"));

            go.DoubleClick(null, EventArgs.Empty);
            Assert.Equal(0, Prop(go, "Total"));
            Assert.Equal("big!", Prop(go, "Text"));
            // If (Total = 0) Return: the statements after it do not run.
            go.DoubleClick(null, EventArgs.Empty);
            Assert.Equal("big!", Prop(go, "Text"));
            Assert.Empty(Errors("Events"));
        }

        [Fact]
        public void TextboxEditIsInTheDatabaseAfterCommitForm()
        {
            FormTemplate f = Open("Updates");
            // Validate blocks "no" with System.Handled, and turns other text to upper case.
            Edit(Rows(f, "txtNote")[1], "no");
            Assert.False(SystemItems.IsDirty(f));
            Edit(Rows(f, "txtNote")[1], "edited");
            Assert.True(SystemItems.IsDirty(f));
            Assert.Equal(new[] { "" }, Query("SELECT Note FROM Orders WHERE OrderID = 2"));
            Rows(f, "btnSave")[0].Click(null, EventArgs.Empty);
            Assert.False(SystemItems.IsDirty(f));
            Assert.Equal(new[] { "EDITED" }, Query("SELECT Note FROM Orders WHERE OrderID = 2"));
            Assert.Empty(Errors("Updates"));
        }

        [Fact]
        public void CreateRowReadsBackItsKeyAndDeleteRowRemovesTheRow()
        {
            FormTemplate f = Open("Updates");
            // CreateRow(lblNew); its fields assigned; CommitOne(lblNew).
            Rows(f, "btnAdd")[0].Click(null, EventArgs.Empty);
            Assert.Equal(new[] { "6 2 9" }, Query("SELECT OrderID, CustID, Amount FROM Orders WHERE OrderID > 5"));
            Assert.Equal("6:9", Prop(Rows(f, "lblNew").Last(), "Text"));
            // DeleteRow(txtNote[0]), then CommitForm.
            Rows(f, "btnDrop")[0].Click(null, EventArgs.Empty);
            Assert.Single(Rows(f, "txtNote"));
            Assert.True(SystemItems.IsDirty(f));
            Rows(f, "btnSave")[0].Click(null, EventArgs.Empty);
            Assert.Empty(Query("SELECT * FROM Orders WHERE OrderID = 1"));
            Assert.Empty(Errors("Updates"));
        }

        [Fact]
        public void CancelUpdatesLeavesTheDatabaseAsItWas()
        {
            FormTemplate f = Open("Updates");
            Edit(Rows(f, "txtNote")[0], "changed");
            SystemItems.CancelUpdates(f);
            Assert.False(SystemItems.IsDirty(f));
            VisEngine.FormRefresh(f);
            Assert.Equal("first", Prop(Rows(f, "txtNote")[0], "Text"));
            // A later commit of another edit does not write the cancelled one.
            Edit(Rows(f, "txtNote")[1], "other");
            SystemItems.CommitForm(f);
            Assert.Equal(new[] { "first", "OTHER" }, Query("SELECT Note FROM Orders WHERE CustID = 1 ORDER BY OrderID"));
        }

        [Fact]
        public void ErrorsAreLoggedWithTheirPlaceAndTheFormStillOpens()
        {
            FormTemplate f = Open("Errors");
            Assert.Equal("still here", Values(f, "lblOk").Single());
            var errors = Errors("Errors").Select(e => e.mode + " " + e.templateName + "." + e.propertyName + " line " + e.token.line + " col " + e.token.col + ": " + e.ErrorMessage.Split('\n')[0].Trim());
            Assert.Equal(new[]
            {
                "CompileTime lblBad.Text line 4 col 5: Expects an operand (field, property, 123, \"abc\") or a unary operator (-, Not)",
                "CompileTime lblUnknown.Text line 7 col 7: Expects a field, property, table, function, etc.",
                "RunTime lblQuery.Rows line 10 col 1: Cannot load the rows: SQLite error",
                "RunTime lblRun.Text line 14 col 10: Trying to divide by zero",
            }, errors);
            Assert.Contains("Error: Errors.lblUnknown! Text (pos 6, line 7, col 7, token Nosuch) Expects a field", TraceLog());
        }

        [Fact]
        public void AssignmentsReachTheComponentThatAFindOrAPropertyGives()
        {
            FormTemplate f = Open("CustOrders", new Constant<int>(2));
            // Click: Cust!Mark = 5; Pick!Mark = 7. Cust finds Bo's lblFind, Pick is lblFind[0]:
            // neither has lblOrd's template.
            Rows(f, "lblOrd")[0].Click(null, EventArgs.Empty);
            Assert.Equal(new object[] { 7, 5, 0 }, Values(f, "lblFind", "Mark"));
            Assert.Empty(Errors("CustOrders"));
        }

        [Fact]
        public void ClickEndsAtTheLabelsHandlerAndEachCopyKeepsItsOwnHandlers()
        {
            FormTemplate first = Open("EngineCore");
            VisComponent a = Rows(first, "lblA")[0];
            a.Click(null, EventArgs.Empty);
            Assert.Equal(1, Prop(a, "Clicks"));
            Assert.Equal("hit", Prop(Rows(first, "lblB")[0], "Text"));
            // The form, lblA's canvas, has a Click handler too; a mouse event counts as handled
            // once a handler has run.
            Assert.Equal(0, Prop(Rows(first, "EngineCore")[0], "Clicks"));
            Rows(first, "EngineCore")[0].Click(null, EventArgs.Empty);
            Assert.Equal(1, Prop(Rows(first, "EngineCore")[0], "Clicks"));

            // A second copy: the first copy's lblA still sets its own lblB, the copy's its own.
            FormTemplate second = Open("EngineCore");
            Assert.NotSame(first, second);
            a.Click(null, EventArgs.Empty);
            Assert.Equal(2, Prop(a, "Clicks"));
            Assert.Equal("b", Prop(Rows(second, "lblB")[0], "Text"));
            Rows(second, "lblA")[0].Click(null, EventArgs.Empty);
            Assert.Equal("hit", Prop(Rows(second, "lblB")[0], "Text"));
            Assert.Empty(Errors("EngineCore"));
        }

        [Fact]
        public void PropertyIsFoundInTheOpenCopyWhenTheFirstIsClosed()
        {
            FormTemplate first = Open("EngineCore");
            FormTemplate second = Open("EngineCore");
            ((System.Windows.Forms.Form)Rows(first, "EngineCore")[0].GuiInstance).Close();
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
            Assert.Null(Rows(f, "lblA")[0].toCanvas(null, null));
        }

        [Fact]
        public void RowsThatWaitForEachOtherAreReportedAsACircle()
        {
            FormTemplate f = Open("RowCycle");
            // lblC/lblD wait through a property, lblE/lblF through their Rows formulas alone.
            foreach (string tpl in new[] { "lblC", "lblE" })
                Assert.Contains(Errors("RowCycle"), e => e.templateName == tpl && e.ErrorMessage.StartsWith("Circle point"));
            Assert.True(f.open);
        }
    }
}

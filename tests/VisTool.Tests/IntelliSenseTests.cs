using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisTool;
using Xunit;

namespace VisTool.Tests
{
    /// <summary>
    /// The formula editor's suggestions on the forms of Data/IntelliSense (tables Orders and
    /// Customer, relations Buyer and Purchases), computed as the designer's PropertyGridLine does:
    /// the text before the cursor is parsed in cut mode and GetSuggestions reads the PathInfo the
    /// parser leaves at the cut.
    /// </summary>
    [Collection("Engine")]
    public class IntelliSenseTests : IDisposable
    {
        static readonly string workDir = Path.GetDirectoryName(typeof(IntelliSenseTests).Assembly.Location);
        static FormTemplate form;

        /// <summary>The forms of this application are not left for the next test's map.</summary>
        public void Dispose() { VisEngine.Forms.Clear(); }

        static FormTemplate Form()
        {
            VisEngine.Forms.Clear();
            Assert.True(Parser.OpenMapFile(Path.Combine(workDir, "Data", "IntelliSense", "Shop.vism")));
            form = VisEngine.LoadForm("OrderList");
            Assert.NotNull(form);
            VisEngine.CompileRows(form);
            return form;
        }

        /// <summary>The lower-case names offered for the formula typed so far, kept as the editor keeps them: those starting with the name at the cursor.</summary>
        static List<string> Suggest(string template, string property, string beforeCursor)
        {
            Template tpl = Form().Templates[template];
            TplProperty tplProp = VisEngine.CreateOrSetTemplateProperty(tpl, property, beforeCursor);
            Parser p = new Parser(tpl, new StringReader(beforeCursor), tplProp, true);
            try { p.Formula(tplProp); }
            catch (CutException) { }
            PathInfo pi = Parser.pi;
            Assert.True(pi.la.cutToken);
            VisIntelliSense.match = pi.la.kind == Parser.TkKind.Ident ? pi.la.val.ToLower() : "";
            return VisIntelliSense.GetSuggestions(pi, tpl, tplProp, beforeCursor).Keys.Where(k => k.StartsWith(VisIntelliSense.match)).ToList();
        }

        [Fact]
        public void AfterATableOrRelationPrefixComeItsFields()
        {
            List<string> buyer = Suggest("txtOrder", "Text", "Amount & Buyer.");
            Assert.Equal(new[] { "customerid", "custname", "city" }, buyer);
            Assert.Equal(new[] { "amount" }, Suggest("txtOrder", "Text", "Orders.Am"));
        }

        [Fact]
        public void AfterSystemComeTheSystemFunctionsAndFields()
        {
            List<string> names = Suggest("lblTotal", "Text", "System.");
            Assert.Contains("colorrgb", names);
            Assert.Contains("mousex", names);
            Assert.Contains("color", names);
            // Statements only stand in event formulas; templates and properties are not System's.
            Assert.DoesNotContain("requery", names);
            Assert.DoesNotContain("txtorder", names);
            Assert.DoesNotContain("text", names);
        }

        [Fact]
        public void AfterATemplateComeItsProperties()
        {
            List<string> names = Suggest("lblTotal", "Text", "txtOrder.");
            Assert.Contains("text", names);
            Assert.Contains("top", names);
            Assert.DoesNotContain("colorrgb", names);
        }

        [Fact]
        public void AnOperandStartsWithFieldsTemplatesPropertiesOrSystemItems()
        {
            List<string> names = Suggest("txtOrder", "Text", "1 + ");
            Assert.Contains("amount", names);
            Assert.Contains("buyer", names);
            Assert.Contains("lbltotal", names);
            Assert.Contains("visible", names);
            Assert.Contains("colorrgb", names);
            Assert.Contains("system", names);
            Assert.DoesNotContain("customer", names);
            Assert.Equal(new[] { "city", "cint" }, Suggest("txtOrder", "Text", "Ci"));
        }

        [Fact]
        public void RowsOfferTablesThenRelationsOfTheLastTableThenFields()
        {
            Assert.Equal(new[] { "customer" }, Suggest("lblTotal", "Rows", "Cu"));
            List<string> relations = Suggest("txtOrder", "Rows", "Customer -< ");
            Assert.Equal(new[] { "purchases" }, relations);
            List<string> after = Suggest("txtOrder", "Rows", "Orders ");
            Assert.Contains("buyer", after);
            Assert.Contains("where", after);
            // In the query's clauses, the fields of its tables.
            Assert.Equal(new[] { "amount" }, Suggest("txtOrder", "Rows", "Orders Where Am"));
        }

        [Fact]
        public void AfterACompleteOperandComeOperators()
        {
            List<string> names = Suggest("txtOrder", "Text", "Amount ");
            Assert.Contains("&", names);
            Assert.Contains("and", names);
            Assert.DoesNotContain("amount", names);
        }
    }
}

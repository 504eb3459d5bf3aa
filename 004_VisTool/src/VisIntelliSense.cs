/*
 * GetSuggestions is the entry point: it replaces possibleNames, switches on pi.state, and calls
 * helpers (Fields, Columns, Relations, Templates, Properties, SystemItems) that all end in Add,
 * which builds a Suggestion and relies on its registering itself. Several cases chain with goto,
 * so a broader state adds everything a narrower one does. Tables and relations come only from the
 * first data map. All state is static, so each call replaces what the previous call returned.
 */
using System.Collections.Generic;
using System.Linq;

namespace VisTool
{
    /// <summary>
    /// What the formula editor suggests: the parser leaves the symbol it expected at the cut
    /// point in expectedSymbol, and every Suggestion registers itself in possibleNames.
    /// </summary>
    public static class VisIntelliSense
    {
        public static string expectedSymbol;
        public static Dictionary<string, List<Suggestion>> possibleNames = new Dictionary<string, List<Suggestion>>();
        /// <summary>The lower-case start of the name being typed; the editor keeps the suggestions that contain it.</summary>
        public static string match = "";

        /// <summary>
        /// Each operator's index in this array becomes its position in the default case.
        /// </summary>
        static readonly string[] binaryOperators = { "+", "-", "*", "/", "\\", "^", "&", "=", "<>", "<", ">", "<=", ">=", "Mod", "And", "Or", "Xor", "Like" };

        /// <summary>
        /// The names that may stand at the cut point, from the state the parser left in pi:
        /// possibleNames is emptied, filled again and returned, keyed by the lower-case name.
        /// Names that follow a complete name with no dot typed yet get the dot as dotOperator.
        /// </summary>
        public static Dictionary<string, List<Suggestion>> GetSuggestions(PathInfo pi, Template tpl, TplProperty tplProp, string formula)
        {
            // A new dictionary rather than Clear, so a dictionary returned by an earlier call is
            // left unchanged.
            possibleNames = new Dictionary<string, List<Suggestion>>();
            // Example: after "Me" with no dot typed and the cut past it, ident is "Me", not the
            // cut token, and dot is null, so names get "." as their dotOperator; once "Me." is
            // typed, pi.dot is set and they get none.
            string dot = (pi.ident != null && !pi.ident.cutToken && pi.dot == null) ? "." : null;
            RecordSetExpr rs = pi.leftNode as RecordSetExpr;
            switch (pi.state)
            {
                case PathState.FreeText:
                    break;
                // The chain: Init adds Init, Not, "-" and the primary names; Not starts one step
                // later; Unary adds "-" and the primary names.
                case PathState.Init:
                    Add("Init", "Keyword", "Computed once, when the component is made");
                    goto case PathState.Not;
                case PathState.Not:
                    Add("Not", "Operator", null);
                    goto case PathState.Unary;
                case PathState.Unary:
                    Add("-", "Operator", null);
                    goto case PathState.ExpectStatement;
                case PathState.ExpectStatement:
                case PathState.ExpectPrimary:
                case PathState.Unknown:
                    // Only ExpectStatement adds If, For and the statement items; ExpectPrimary and
                    // Unknown start at the prefixes.
                    if (pi.state == PathState.ExpectStatement)
                    {
                        foreach (string s in new[] { "If", "For" }) Add(s, "Keyword", null);
                        SystemItems(null, VisSystemAtt.ItemType.Statement);
                    }
                    foreach (string s in new[] { "Me", "Main", "Form", "Forms", "Templates", "System" }) Add(s, "Prefix", null);
                    foreach (string s in new[] { "True", "False", "Null" }) Add(s, "Keyword", null);
                    Fields(pi.RowTpl == null ? null : pi.RowTpl.RowsExpr);
                    Templates(tpl.FormTpl, null);
                    // The template from the path wins over the template being edited.
                    Properties(pi.Tpl ?? tpl, null);
                    SystemItems(null, VisSystemAtt.ItemType.SystemMethod);
                    break;
                case PathState.Rows:
                    Add("Main", "Prefix", null);
                    Add("Map", "Prefix", null);
                    Add("Create", "Keyword", null);
                    Templates(tpl.FormTpl, null);
                    // Rows adds its prefixes and templates, then falls into Map for the tables.
                    goto case PathState.Map;
                case PathState.Map:
                    // With no data map, no tables are offered.
                    if (VisEngine.DataMaps.Count > 0)
                        foreach (Table t in VisEngine.DataMaps[0].Tables.Values) Add(t.Name, "Table", null, null, dot);
                    break;
                case PathState.Forms:
                case PathState.Templates:
                    foreach (string f in VisEngine.Forms.Keys) Add(f, "Form", null, null, dot);
                    break;
                case PathState.FormTpl:
                    Templates(OpenForm(pi.foreignForm), dot);
                    break;
                case PathState.Template:
                    Properties(pi.Tpl, dot);
                    break;
                case PathState.Control:
                    // With a foreign form, that form's templates are offered and no properties.
                    if (pi.foreignForm != null) { Templates(OpenForm(pi.foreignForm), dot); break; }
                    // A template reference names its own target; otherwise the path's template is
                    // used.
                    Template target = pi.leftNode is TemplateRefExpr ? (pi.leftNode as TemplateRefExpr).targetTpl : pi.Tpl;
                    if (target == null) break;
                    Properties(target, dot);
                    // A form also offers the templates on it, after its own properties.
                    if (target is FormTemplate) Templates((FormTemplate)target, dot);
                    Fields(target.RowTpl == null ? null : target.RowTpl.RowsExpr);
                    break;
                case PathState.System:
                    SystemItems(dot, VisSystemAtt.ItemType.SystemMethod);
                    break;
                case PathState.Enum:
                    SystemMethodInfo m;
                    // The names are read back from parms[1] after the setter is invoked
                    // statically; anything other than a List<string> there adds nothing.
                    if (pi.ident == null || !VisEngine.SystemMethodByName.TryGetValue(pi.ident.val, out m)) break;
                    object[] parms = { null, null };
                    m.PropertySetter.Invoke(null, parms);
                    if (parms[1] is List<string>)
                        foreach (string s in (List<string>)parms[1]) Add(s, "Enum", null);
                    break;
                case PathState.RecordSet:
                    // Without a record set on the left, the row template's query is used.
                    if (rs == null) rs = pi.RowTpl == null ? null : pi.RowTpl.RowsExpr;
                    Table last = rs == null ? null : TableOf(rs.lastTable);
                    // Clause keywords and the arrows on relations are offered only while no dot
                    // has been typed.
                    if (pi.dot == null)
                        foreach (string s in new[] { "Where", "Group By", "Having", "Order By" }) Add(s, "SQLkeyword", null);
                    if (last != null) Relations(last, pi.dot == null);
                    break;
                case PathState.RelationPrefix:
                    if (rs == null || pi.tblPrefix == null) break;
                    // Join prefixes are matched case-insensitively.
                    Join jn = rs.joinList.Find(j => j.prefix.ToUpper() == pi.tblPrefix.val.ToUpper());
                    if (jn != null) Relations(jn.table, false);
                    break;
                case PathState.FieldPrefix:
                    Columns(TableOf(pi.toTableName), null, dot);
                    break;
                case PathState.Record:
                    // The fields come from the target table of the last one-side join on the path.
                    if (pi.JoinOne.Count > 0) Columns(pi.JoinOne.Last().ToTable, null, dot);
                    break;
                case PathState.AscDesc:
                    Add("Asc", "SQLkeyword", null);
                    Add("Desc", "SQLkeyword", null);
                    break;
                case PathState.ExpectSymbol:
                    // expectedSymbol is whatever the parser left at the cut point; null offers
                    // nothing.
                    if (expectedSymbol != null) Add(expectedSymbol, "Keyword", null);
                    break;
                case PathState.Find:
                case PathState.FindTpl:
                case PathState.BundleSource:
                    Templates(tpl.FormTpl, null);
                    break;
                case PathState.Function:
                    Add("( )", "Operator", null);
                    break;
                default:
                    // After a complete operand (Value, Field, Property, Aggregate, EndStatement...).
                    for (int i = 0; i < binaryOperators.Length; i++) Add(binaryOperators[i], "Operator", null, null, null, i);
                    break;
            }
            return possibleNames;
        }

        static void Add(string name, string category, string help, string tblPrefix = null, string dotOperator = null, int position = 0, string[] parameters = null)
        {
            // The Suggestion is not kept here; help is passed twice, and the suggestion lands in
            // possibleNames through its constructor.
            new Suggestion(name, null, tblPrefix, dotOperator, category, help, help, position, null, parameters);
        }

        static Table TableOf(string name)
        {
            Table t = null;
            // Null for a null name, no data map or an unknown table; every caller skips a null
            // table.
            if (name != null && VisEngine.DataMaps.Count > 0) VisEngine.DataMaps[0].Tables.TryGetValue(name, out t);
            return t;
        }

        static FormTemplate OpenForm(string name)
        {
            // The cloneID that comes back is discarded.
            int cloneID = 0;
            return name == null ? null : VisEngine.GetFormTemplate(name, ref cloneID);
        }

        /// <summary>The fields of every table in the query, each with its prefix (table or relation name).</summary>
        static void Fields(RecordSetExpr rs)
        {
            if (rs == null) return;
            foreach (Join jn in rs.joinList)
            {
                // Each field carries the join's prefix and a dot, and the prefix itself is offered
                // as a Table or Relation.
                Columns(jn.table, jn.prefix, ".");
                Add(jn.prefix, jn.relation == null ? "Table" : "Relation", null);
            }
            // Aggregate functions are offered only when the query has a Group By.
            if (rs.exprGroupby.Count > 0)
                foreach (KeyValuePair<string, Parser.KeyType> kv in Parser.Keywords)
                    if (kv.Value == Parser.KeyType.Aggregate) Add(kv.Key, "Aggregate", null);
        }

        static void Columns(Table t, string tblPrefix, string dotOperator)
        {
            if (t == null) return;
            int i = 0;
            // Fields are numbered in the order of the table's Columns.
            foreach (Column c in t.Columns.Values) Add(c.Name, "Field", c.ReadableType, tblPrefix, dotOperator, i++);
        }

        /// <summary>The relations from a table; with withOperator, each carries the arrow its cardinality takes.</summary>
        static void Relations(Table t, bool withOperator)
        {
            foreach (Relationship r in t.Relationships.Values)
                Add(r.RelationName, "Relation", r.FromTableName + " to " + r.ToTableName, null,
                    withOperator ? (r.Cardinality == CardinalityType.onemany ? "-<" : ">-") : null);
        }

        static void Templates(FormTemplate frm, string dotOperator)
        {
            if (frm == null) return;
            foreach (Template t in frm.Templates.Values)
                if (!t.Ignore && t != frm) Add(t.Name, "Template", t.Info.Type.Name, null, dotOperator);
        }

        static void Properties(Template t, string dotOperator)
        {
            if (t == null) return;
            foreach (PropInfo p in t.Info.PropertyByName.Values)
            {
                VisPropAtt a = p.VisAttribute;
                // Only exposed properties shown in the popup are offered; designer properties are
                // always added.
                if (a.Exposed && a.InPopup)
                    Add(p.Name, a.PropertyCategory, a.LongHelp ?? a.ShortHelp, null, dotOperator, a.Position, a.Parameters);
            }
            foreach (string name in t.DesignProperties.Keys) Add(name, "Designer", null, null, dotOperator);
        }

        /// <summary>System functions, fields and enums (or, for Statement, the statements only).</summary>
        static void SystemItems(string dotOperator, VisSystemAtt.ItemType kind)
        {
            foreach (SystemMethodInfo m in VisEngine.SystemMethodByName.Values)
            {
                VisSystemAtt a = m.attr;
                // The two sides agree only when both are statements or neither is: with kind
                // Statement only statements pass, with SystemMethod every exposed non-statement
                // item passes.
                if (!a.Exposed || (a.itemType == VisSystemAtt.ItemType.Statement) != (kind == VisSystemAtt.ItemType.Statement)) continue;
                Add(m.Name, a.itemType == VisSystemAtt.ItemType.UvisEnum ? "Enum" : "System", a.LongHelp, null, dotOperator, a.Position, a.Parameters);
            }
            // Statements get no system fields.
            if (kind == VisSystemAtt.ItemType.Statement) return;
            foreach (SystemFieldInfo f in VisEngine.SystemFieldByName.Values)
                if (f.attr.Exposed) Add(f.Name, "System", f.attr.LongHelp, null, dotOperator, f.attr.Position);
        }
    }
}

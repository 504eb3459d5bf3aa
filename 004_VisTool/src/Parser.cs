/*
 * Tokenizes text into a linked Token chain and parses it three ways: property formulas into
 * Expression trees, a map file into VisEngine modes, a DataMap and relations, and a .vis file into
 * a FormTemplate of Templates. Get reads tokens via NextToken and Peek looks ahead; a stored
 * startChain lets a formula be parsed again without a reader. Expressions use recursive descent
 * from defaultExpr to Path, sharing path state through PathInfo pi, and MakeSnippet rebuilds SQL
 * clauses as text. In cut mode the end of partial input throws CutException with pi.la set; errors
 * are logged, many then raised as LoggedException.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using System.Linq;
using System.Threading;

namespace VisTool
{
    /// <summary>
    /// Holds the token cursor, the template and property being compiled, and parse flags. The
    /// static fields (pi, cutToken, forStack, frmName, tplName, propName) are shared by every
    /// instance. The template constructor resets pi, PathInfo.brackets and the static names, so a
    /// Parser created during another parse, as CompileTarget does, replaces them.
    /// </summary>
    public class Parser
    {
        /// <summary>
        /// Each value is a distinct power of two, so one keyword can carry several roles. Code
        /// tests a role with (keyType &amp; flag) &gt; 0; for example Top is Sql | Property = 4 +
        /// 128 = 132 and passes both the Sql test in queryTail and a Property test.
        /// </summary>
        public enum KeyType
        {
            None = 0, Constant = 1, Operator = 2, Sql = 4, By = 8, AscDesc = 16, Aggregate = 32, Init = 64, Property = 128, Prefix = 256, StatementOnly = 512, AutoChange = 1024
        }

        /// <summary>
        /// EOL marks a line end; the token that ends the input is also EOL, with EOF set. Long and
        /// Double tokens carry an Int32 or a Double in obj, Time a DateTime, and String the
        /// unquoted text.
        /// </summary>
        public enum TkKind
        {
            Ident, Long, Double, String, Time, Operator, EOL
        }

        /// <summary>
        /// When true, the reader flags the token at the end of the partial input as cutToken, and
        /// La, Get and Expect throw CutException on reaching it instead of parsing past it.
        /// </summary>
        static bool cutToken = false;
        /// <summary>
        /// Path state shared by all parsing methods: the current step state, the template and row
        /// template a path points at, the node built so far and whether SQL text is being
        /// collected. subscript and functionCall swap in a fresh PathInfo and restore this one
        /// afterwards.
        /// </summary>
        public static PathInfo pi;

        /// <summary>
        /// First token of the SQL text not yet copied into tail; moved past each runtime value that
        /// is spliced into a query clause.
        /// </summary>
        Token startSnippet;
        /// <summary>
        /// First token of the current Path, so the SQL text ending just before a path that becomes
        /// a runtime value can be cut off there.
        /// </summary>
        Token startPath;
        /// <summary>
        /// SQL text for the query clause being read, built as Constant&lt;string&gt; pieces of
        /// source text joined by SQLConcatExpr with the runtime values between them; queryTailExpr
        /// resets it to null for each clause.
        /// </summary>
        Expression tail = null;
        /// <summary>
        /// DataBaseSpec sets this to 0 after putting a fresh DataMap in VisEngine.DataMaps;
        /// RelationSpec and CheckField index DataMaps with it.
        /// </summary>
        int currentDataMapIndex = -1;
        /// <summary>
        /// Text after the last '=' of the connection string, passed to TableSpec and ReadTable as
        /// the name used in error reports.
        /// </summary>
        string CurrentDBName = "";
        /// <summary>
        /// Cardinality parsed from the current relation line; RelationSpec sets it before each
        /// Relationship is created.
        /// </summary>
        CardinalityType cardinality = CardinalityType.onemany;

        Token chainStart;
        string fromTableName;
        string relationName;
        string toTableName;
        /// <summary>
        /// Key field names of the source table and of the joined table that CheckField collects
        /// from a relation's On condition; both lists are cleared at the start of each RelationSpec
        /// and hold each name only once, compared without case.
        /// </summary>
        List<string> fromKeyNames = new List<string>(0);
        List<string> toKeyNames = new List<string>(0);
        /// <summary>
        /// First token after a Database header; Reset rewinds the cursor here so the second
        /// map-file pass reads the table sections again.
        /// </summary>
        Token startTableSpecs = null;
        /// <summary>
        /// First token after the joined table name in a relation line; the join condition text is
        /// rebuilt from here to the end of the line.
        /// </summary>
        Token startJoinSnippet;

        /// <summary>
        /// Incremented by Read as it moves past each newline; every new Token is stamped with it.
        /// </summary>
        public int lineCount = 1;
        /// <summary>
        /// Last consumed token; error messages and new expression nodes are attached to it.
        /// </summary>
        public Token token;
        /// <summary>
        /// Lookahead token. Reading la directly skips the cut-token check that the La property
        /// makes.
        /// </summary>
        public Token la;
        /// <summary>
        /// tokens is the position Get advanced to (equal to la), from which ResetPeek restarts; pt
        /// is the Peek cursor that walks ahead without consuming.
        /// </summary>
        Token tokens, pt;
        public static string frmName, tplName, propName;
        FormTemplate frm;
        public Template tpl;
        public TplProperty tplProp;
        /// <summary>
        /// True only while an event handler is parsed; IsSystemFunction rejects Statement-type
        /// system methods when it is false.
        /// </summary>
        bool IsStatement = false;
        /// <summary>
        /// Set to true by any failed Expect or recovered path error and never set back to false, so
        /// once a formula has an error every later check in this Parser sees it.
        /// </summary>
        bool formulaError = false;

        /// <summary>
        /// Names of the loop variables of the enclosing For statements, outermost first; a
        /// variable's position in this list is the index its LoopVariable node reads.
        /// </summary>
        public static List<string> forStack = new List<string>();

        /// <summary>
        /// Lookup is case-insensitive. ReadToken copies the entry's KeyType into each identifier
        /// token, and identifiers not listed keep KeyType.None. A word can carry several flags,
        /// such as Main with Prefix and Property.
        /// </summary>
        public static Dictionary<string, KeyType> Keywords = new Dictionary<string, KeyType>(StringComparer.OrdinalIgnoreCase)
        {
            { "True", KeyType.Constant },
            { "False", KeyType.Constant },
            { "Null", KeyType.Constant },
            { "Mod", KeyType.Operator },
            { "Not", KeyType.Operator },
            { "And", KeyType.Operator },
            { "Or", KeyType.Operator },
            { "Xor", KeyType.Operator },
            { "Eqv", KeyType.Operator },
            { "Imp", KeyType.Operator },
            {"Like", KeyType.Operator },
            {"Default", KeyType.Operator },

            { "Create", KeyType.Sql },
            { "Top", KeyType.Sql | KeyType.Property },
            { "Where", KeyType.Sql },
            { "Having", KeyType.Sql },
            { "Group", KeyType.Sql },
            { "By", KeyType.By },
            { "Order", KeyType.Sql },
            { "In", KeyType.Sql },
            { "Asc", KeyType.AscDesc },
            { "Desc", KeyType.AscDesc },

            { "Sum", KeyType.Aggregate },
            { "Avg", KeyType.Aggregate },
            { "Max", KeyType.Aggregate },
            { "Min", KeyType.Aggregate },
            { "Var", KeyType.Aggregate },
            { "VarP", KeyType.Aggregate },
            { "StDev", KeyType.Aggregate },
            { "StDevP", KeyType.Aggregate },
            { "Count", KeyType.Aggregate },
            { "First", KeyType.Aggregate },

            { "Init", KeyType.Init },

            { "Main", KeyType.Prefix | KeyType.Property },
            { "Me", KeyType.Prefix },
            { "Form", KeyType.Prefix },
            { "Forms", KeyType.Prefix },
            { "Templates", KeyType.Prefix },
            { "Map", KeyType.Prefix },
            { "System", KeyType.Prefix },

            { "Index", KeyType.Property },
            { "Last", KeyType.Property },
            { "Height", KeyType.Property },
            { "Bottom", KeyType.Property },
            { "Left", KeyType.Property },
            { "Width", KeyType.Property },
            { "Right", KeyType.Property },
            { "Name", KeyType.Property },
            { "Rows", KeyType.Property },
            { "zOrder", KeyType.Property },
            { "Canvas", KeyType.Property },
            { "Visible", KeyType.Property },
            { "Param", KeyType.Property },
            { "Style", KeyType.Property },

            {"If", KeyType.StatementOnly },
            {"Else", KeyType.StatementOnly },
            {"For", KeyType.StatementOnly }
        };

        public static string[] Operators = new string[]
        {"^", "+", "-", "*", "/", "\\", "&", "=", "<", ">", "<>", "<=", ">=", "=<", "-<", ">-", "@", "( )", "[ ]", "#24-12-2012 10:55#", "\"abc\"", "123.45", "1234.5E-1"};

        #region Formula

        /// <summary>
        /// Source of the characters; the template constructor leaves it null when the property
        /// already has a token chain to reuse.
        /// </summary>
        TextReader rd;
        /// <summary>
        /// Character just read by Read.
        /// </summary>
        char c;
        /// <summary>
        /// Next character, taken with rd.Peek so the tokenizer can decide on two-character tokens
        /// such as "&lt;=" and on where a number ends.
        /// </summary>
        char p;
        /// <summary>
        /// Raw int values behind c and p; a negative value marks the end of the input, which the
        /// char values cannot show.
        /// </summary>
        int cInt, pInt;

        /// <summary>
        /// Prepares to parse one formula of a template property, reusing its token chain when it
        /// has one.
        /// </summary>
        public Parser(Template tpl, TextReader r, TplProperty p, bool cut)
        {
            cutToken = cut;
            tplProp = p;
            propName = p.Name;
            tplName = tpl.Name;
            this.tpl = tpl;

            if ((p.startChain != null))
            {
                // This property has already been analyzed
                pt = tokens = la = p.startChain;
            }
            else
            {
                // The first token is stored as p.startChain, so the next Parser for the same
                // property follows the linked tokens and does not need a reader.
                rd = r;
                pt = tokens = la = NextToken();
                p.startChain = la;
            }
            // pi and PathInfo.brackets are static and are replaced here, which discards the path
            // state of any parse already in progress.
            pi = new PathInfo(tpl, PathState.Init);
            PathInfo.brackets = new Stack<String>();
        }
        
        /// <summary>
        /// Compiles one property formula into tplProp.expr. Event properties become statement
        /// lists, the Rows property a record set, a formula starting with Find a FindExpr, and
        /// anything else one expression or a comma list, each item optionally prefixed by Init.
        /// After an error expr is null; CutException alone escapes to the caller.
        /// </summary>
        public void Formula(TplProperty tplProp)
        {
            pi.Tpl = tpl;
            pi.RowTpl = tpl.RowTpl;

            tplProp.findProp = false;
            Expression e = null;
            bool init = false;

            tplProp.expr = null;
            IsStatement = false;

            try
            {
                // Event formulas are statements, not expressions, so they are parsed by
                // EventHandler with IsStatement set.
                if (tplProp is TplPropEvent)
                {
                    pi.state = PathState.ExpectStatement;
                    // An empty formula leaves expr null and returns without Expect(EOL); a
                    // comment-only line switches the state to FreeText.
                    if (La.EOF)
                    {
                        if (la.comment) pi.state = PathState.FreeText;
                        return;
                    }
                    EventHandler(tplProp);
                }
                else if (tplProp == tpl.propRows)
                    rowsFormula(tplProp);

                else if (La.val.ToUpper() == "FIND")
                    findFormula(tplProp);

                else
                {
                    if (la.EOF)
                    {
                        if (la.comment) pi.state = PathState.FreeText;
                        return;
                    }

                    // Init is consumed before the expression; for example "Init 5" yields a
                    // Constant whose Init flag is set at the end of this branch.
                    if (La.val.ToUpper() == "INIT") { Get(); init = true; }
                    pi.state = PathState.Not;
                    // Pushing "," makes Bracket add ", ," to the hints in error messages, since a
                    // comma may follow the first value.
                    PathInfo.brackets.Push(",");
                    defaultExpr(ref e);
                    // A line end right after the first value means a single expression; anything
                    // else must be a comma, checked by the Expect below.
                    if (la.kind == TkKind.EOL)
                    {                        // It is not a comma separated list:
                        tplProp.expr = e;
                    }
                    else
                    {                        // It is a comma separated list
                        Expect(",");
                        // In a list each element keeps its own Init flag; for "Init 1, 2" the
                        // first element has Init set and the second does not.
                        if (e != null) e.Init = init;
                        tplProp.expr = new ExpressionList();
                        (tplProp.expr as ExpressionList).Add(e);

                        while (true)
                        {
                            // After each comma an operand must follow; a line end here logs the
                            // message, and the defaultExpr below then fails on the same line end
                            // and raises LoggedException.
                            pi.state = PathState.Init;
                            init = false;
                            if (La.kind == TkKind.EOL) error("Expects an operand (field, property, 123, \"abc\") or a unary operator (Init, -, Not)", la);

                            if (la.val.ToUpper() == "INIT") { Get(); init = true; }
                            pi.state = PathState.Not;
                            defaultExpr(ref e);
                            if (e != null) e.Init = init;

                            (tplProp.expr as ExpressionList).Add(e);
                            // The loop ends at the first token that is not a comma; the
                            // Expect(EOL) after the branch rejects anything left on the line.
                            if (La.val != ",") break;
                            Get();
                        }
                        // init is cleared after a list so the ExpressionList itself gets Init
                        // false, while a single expression gets the flag read before it.
                        init = false;
                    }
                    if (tplProp.expr != null) { tplProp.expr.Init = init; }
                }

                // Errors that Path or queryTail logged and recovered from still void the whole
                // formula here.
                if (formulaError) throw new LoggedException();
                Expect(TkKind.EOL);
            }
            catch (LoggedException)
            {
                tplProp.expr = null;
            }
            catch (Exception e2)
            {
                // CutException is passed on so the caller that asked for the partial parse
                // receives pi.la; any other exception is logged against this property and discards
                // its expression.
                if (e2 is CutException) throw e2;
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, tpl, tplProp, e2.Message, token, 0);
                tplProp.expr = null;
            }
            // pi.la records the lookahead where parsing stopped, for the caller to read.
            if (la.comment) pi.state = PathState.FreeText;
            pi.la = La;
        }
        private void expression(ref Expression e)
        {
            defaultExpr(ref e);
            queryTail(ref e);
        }
        /// <summary>
        /// Compiles the Rows formula of a template. "Create expr" gives CreateRows; a path to
        /// another template borrows that template's rows after compiling them; Form uses the form's
        /// rows; anything else must be a table path with optional query clauses. RowsCompiled is
        /// set at the end even after errors, so the formula is not compiled again.
        /// </summary>
        public void rowsFormula(TplProperty tplProp)
        {
            tpl.RowsExpr = null;
            // RowTpl points at this template before parsing, so IsSet stores the new record set in
            // this template's RowsExpr and field lookups in the clauses find it.
            tpl.RowTpl = tpl;
            pi.Tpl = tpl;

            Expression e = null;
            tpl.RowsExpr = null;
            tplProp.expr = null;
            tpl.RowTpl = tpl;
            pi.state = PathState.Rows;

            // An empty Rows formula counts as compiled and leaves the template without RowsExpr.
            if (La.EOF)
            {
                if (la.comment) pi.state = PathState.FreeText;
                tpl.RowsCompiled = true;
                return;
            }

            try
            {
                // Create takes a single expression and the formula then ends; query clauses are
                // not read in this branch.
                if (La.val.ToUpper() == "CREATE")
                {
                    Expression eCreate = null;
                    Get();
                    defaultExpr(ref eCreate);
                    tplProp.expr = tpl.RowsExpr = new CreateRows(eCreate, tpl);
                }
                else
                {
                    pi.state = PathState.Rows;
                    // In Rows state CheckStep accepts a table name, which starts a record set, or
                    // a template name, which must end the formula.
                    Path(out e);
                    TemplateRefExpr tpr = e as TemplateRefExpr;
                    FrmCtrlExpr fc = e as FrmCtrlExpr;
                    if (tpr != null)
                    {
                        Template t = tpr.targetTpl;
                        // The target template is compiled first, so its propRows.expr can be
                        // checked on the next line.
                        if (!t.RowsCompiled) { CompileTarget(t); }
                        // Only a template whose own Rows formula is a RecordSetExpr or CreateRows
                        // can lend its rows.
                        if (!(t.propRows.expr is RecordSetExpr) && !(t.propRows.expr is CreateRows)) error("Doesn't refer to a template with rows", this.token);
                        else tpl.RowTpl = t;
                    }
                    else if (fc != null)
                    {
                        tpl.RowTpl = tpl.FormTpl;
                    }
                    else
                    {
                        // Reads Where, Group By, Having, Order By, Top and Create clauses after
                        // the table path; queryTail does nothing unless e is a RecordSetExpr.
                        queryTail(ref e);
                        RecordSetExpr re = (RecordSetExpr)e;
                        // Without Group By, the key fields of every join are added to the selected
                        // fields through AddKeyFields, the same call HandleFieldAssignment uses to
                        // check that a table has a primary key.
                        if (re != null && re.exprGroupby.Count == 0)
                        {
                            foreach (Join jn in re.joinList)
                                re.AddKeyFields(jn);
                        }
                        tplProp.expr = tpl.RowsExpr = re;
                        if (formulaError) throw new LoggedException();
                        Expect(TkKind.EOL);
                    }
                }
            }
            catch (CutException) { throw new CutException(); }
            catch (LoggedException) { }

            // Reached after LoggedException too, so a failed Rows formula is not compiled again on
            // the next request.
            tpl.RowsCompiled = true;
        }

        /// <summary>
        /// Compiles "Find Tpl [On a = b And c = d ...] [Order By x [Desc], ...]" into a FindExpr
        /// stored in tplProp.expr. The named template must be an active template of this form, and
        /// the property is registered once in that template's findProperties. Errors in the clauses
        /// are swallowed after logging, so expr keeps what was read.
        /// </summary>
        private void findFormula(TplProperty tplProp)
        {
            Template fTpl;
            Expression e = null;
            Expression k = null;
            List<Expression> fromKeyExpr = new List<Expression>(4);
            List<Expression> toKeyExpr = new List<Expression>(4);

            List<Expression> orderBy = null;
            List<int> asc = new List<int>(4);

            Get();
            pi.state = PathState.Find;

            // Ignored templates cannot be a Find target; the formula then has no expression.
            if (!tpl.FormTpl.Templates.TryGetValue(La.val, out fTpl) || fTpl.Ignore)
            {
                error("Expects a template name", la);
                return;
            }
            Get();
            // The FindExpr is created before the clauses and shares the same key lists, so key
            // pairs added by the On loop are visible in it; orderBy is still null here and is
            // assigned after the clauses.
            FindExpr fe = new FindExpr(tplProp, fTpl, fromKeyExpr, toKeyExpr, orderBy, asc, tplProp.startChain);
            tplProp.expr = fe;
            tplProp.findProp = true;
            try
            {
                // Sets the completion state that follows the target name, where On or Order may
                // come next.
                pi.state = PathState.FindTpl;
                if (La.val.ToUpper() == "ON")
                {
                    Get();
                    pi.state = PathState.Not;
                    while (true)
                    {
                        // The left side of each "=" is read against the found template, with
                        // pi.block set to this template so IsTemplate reports a reference to it on
                        // the wrong side.
                        pi.RowTpl = fTpl.RowTpl;
                        pi.Tpl = fTpl;
                        pi.block = tpl;
                        pi.state = PathState.Not;
                        Add(out e);
                        Expect("=");
                        // The right side is read against this template, and pi.block now holds the
                        // found template for the same side check.
                        pi.RowTpl = tpl.RowTpl;
                        pi.Tpl = tpl;
                        pi.block = fTpl;
                        pi.state = PathState.Not;
                        Add(out k);
                        pi.block = null;

                        fromKeyExpr.Add(e);
                        toKeyExpr.Add(k);
                        // Key pairs are joined only by And; any other token ends the On clause.
                        if (La.val.ToUpper() != "AND") break;
                        Get();
                    }
                    pi.state = PathState.FindOn;
                    fe.toKeyExpr = fromKeyExpr;
                    fe.fromKeyExpr = toKeyExpr;
                }
                if (La.val.ToUpper() == "ORDER")
                {
                    Get();
                    pi.state = PathState.ExpectSymbol;
                    Expect("By");
                    orderBy = new List<Expression>(4);
                    while (true)
                    {
                        // a is the sort direction: 1 for ascending, the default, and -1 after
                        // Desc; Asc is accepted and changes nothing.
                        int a = 1;
                        pi.RowTpl = tpl;
                        pi.state = PathState.Not;
                        defaultExpr(ref e);
                        orderBy.Add(e);

                        // The state is saved and set to AscDesc only while checking for Asc or
                        // Desc, so a cut at that point offers those words, and then restored.
                        PathState psTemp = pi.state;
                        pi.state = PathState.AscDesc;
                        if (La.val.ToUpper() == "DESC")
                        {
                            a = -1;
                            Get();
                        }
                        else if (La.val.ToUpper() == "ASC") Get(); // allowed but unnecessary
                        pi.state = psTemp;
                        asc.Add(a);
                        if (La.val != ",") break;
                        Get();
                    }
                }
                fe.orderBy = orderBy;
                fe.asc = asc;
            }
            catch (Exception) { }

            // The property is added to the target's findProperties only once, even when the
            // formula is compiled again.
            int ind = fTpl.findProperties.IndexOf(tplProp);
            if (ind < 0) fTpl.findProperties.Add(tplProp);
        }

        /// <summary>
        /// Parses an event formula as a statement list that must fill the whole line.
        /// </summary>
        private void EventHandler(TplProperty p)
        {
            IsStatement = true;
            // Loop variables are numbered from 0 for each handler, so a stack left from an earlier
            // handler is cleared first.
            forStack.Clear();
            p.expr = null;
            StatementList(ref p.expr, p);
            Expect(TkKind.EOL);
        }

        /// <summary>
        /// Parses statements separated by ";" into a new StatementList; empty statements are not
        /// added. It stops before "}", leaving it for the caller's Expect, or at the line end.
        /// </summary>
        private void StatementList(ref Expression stmt, TplProperty tplProp)
        {
            Expression st = null;

            Statement(ref st, tplProp);
            stmt = new StatementList(tplProp);
            if (st != null) (stmt as StatementList).Add(st);

            // A closing brace right after the first statement ends a block such as "{ a = 1 }".
            if (La.val == "}") return;

            // Also continues when the last consumed token is "}", so a statement can follow a
            // block without ";": in "{ a = 1 } b = 2" the inner list ends at "}", Statement
            // consumes it, and b = 2 is read next.
            while (la.val == ";" || token.val == "}")
            {
                if (la.val == ";") Get();
                pi.state = PathState.ExpectStatement;
                if (La.kind == TkKind.EOL) return;

                Statement(ref st, tplProp);

                if (st != null) (stmt as StatementList).Add(st);
                if (La.val == "}") return;
            }
        }

        /// <summary>
        /// Parses one statement: empty, Return, a { } block, For, If, an assignment or a function
        /// call, optionally followed by "Default statement". The ";" pushed on PathInfo.brackets is
        /// popped at the end, so every path through the method keeps the stack balanced.
        /// </summary>
        private void Statement(ref Expression stmt, TplProperty tplProp)
        {
            stmt = null;
            pi.state = PathState.ExpectStatement;
            // An empty statement leaves stmt null and returns before anything is pushed.
            if (La.kind == TkKind.EOL || la.val == ";" || la.val == "}") return;

            // Return takes no value and also returns before the push.
            if (la.val.ToUpper() == "RETURN")
            {
                stmt = new ReturnExpr(la);
                pi.state = PathState.EndStatement;
                Get();
                return;
            }

            // The ";" on the bracket stack makes error hints offer ";" as what may follow.
            PathInfo.brackets.Push(";");

            if (la.val == "{")
            {
                Get();
                // Inside a block the hint becomes "; }", either of which may follow a statement
                // there.
                PathInfo.brackets.Push("; }");
                    StatementList(ref stmt, tplProp);
                Expect("}");

                PathInfo.brackets.Pop();
            }
            else if (la.val.ToUpper() == "FOR")
            {
                // Syntax: For ( var = start ; step ; var = test ) statement. The variable must be
                // repeated before the test.
                pi.state = PathState.ExpectSymbol;
                Get();
                Expect("(");

                PathInfo.brackets.Push(";");
                Token start;
                Expression i, incr = null;
                Expression test = null, statements = null;

                // The loop variable must be a plain identifier; start keeps its token for the
                // repeat check and for the ForLoop node.
                Expect(TkKind.Ident);
                start = token;

                // Nested loops cannot reuse a variable name, compared without case, because
                // IsLoopVariable returns the first match in forStack.
                for (int j = 0; j < forStack.Count; j++)
                    if (token.val.ToUpper() == forStack[j].ToUpper())
                    {
                        error("Loop variable " + token.val + " is used already", token);
                        throw new LoggedException();
                    }

                // The initial value is read before the variable is pushed on forStack, so the
                // start expression cannot refer to it while the step, the test and the body can.
                Expect("=");

                pi.state = PathState.Unknown;
                conditionalExpr(out i);
                Expect(";");
                forStack.Add(start.val);
                pi.state = PathState.Not;
                defaultExpr(ref incr);
                Expect(";");
                pi.state = PathState.ExpectSymbol;
                // The same variable name must come again before the test expression, as in "k = k
                // < 10".
                Expect(start.val);
                Expect("=");

                // While the test is read the bracket hint changes from ";" to ")".
                PathInfo.brackets.Pop();
                PathInfo.brackets.Push(")");

                pi.state = PathState.Not;
                defaultExpr(ref test);
                Expect(")");

                PathInfo.brackets.Pop();

                Statement(ref statements, tplProp);
                // The variable is popped after the body, so the count passed to ForLoop equals
                // this loop's index; for an outer loop, with one name on the stack, the count
                // after the pop is 0.
                if (!formulaError) forStack.RemoveAt(forStack.Count - 1);
                stmt = new ForLoop(i, incr, test, statements, forStack.Count, start);
            }
            else if (la.val.ToUpper() == "IF")
            {
                // Syntax: If ( condition ) statement [Else statement]; the condition is a full
                // expression with Default allowed.
                pi.state = PathState.ExpectSymbol;
                Get();
                Expect("(");

                PathInfo.brackets.Push(")");
                Expression cond = null, then = null, elsePath = null;

                pi.state = PathState.Not;
                defaultExpr(ref cond);
                Expect(")");
                PathInfo.brackets.Pop();
                Statement(ref then, tplProp);
                // The Else state lets completion offer Else right after the then-statement.
                pi.state = PathState.Else;

                if (La.val.ToUpper() == "ELSE")
                {
                    Get();
                    pi.state = PathState.ExpectStatement;
                    Statement(ref elsePath, tplProp);
                }
                // The node is tied to la, the token after the whole If statement.
                stmt = new IfThen(cond, then, elsePath, la);
            }
            else if (La.kind != TkKind.EOL)
            {
                Expression le = null, re = null;

                // In Unknown state CheckStep tries every kind of name, so an assignment target can
                // be a field, property, template or system item.
                pi.state = PathState.Unknown;
                Path(out le);

                // A node is assignable when its runtime type overrides Assign: reflection finds
                // the method and compares the declaring type with Expression, which holds the base
                // version.
                if (le != null && le.GetType().GetMethod("Assign").DeclaringType != typeof(Expression))
                {
                    pi.state = PathState.ExpectSymbol;
                    Expect("=");
                    Token s = token;
                    pi.state = PathState.Not;
                    conditionalExpr(out re);
                    // A field target must belong to this form and to a table with a primary key;
                    // HandleFieldAssignment raises LoggedException otherwise.
                    HandleFieldAssignment(le, s);
                    stmt = new Assignment(tplProp, le, re, s);
                }
                else if (le is FunctionCallExpr)
                {
                    stmt = le;
                }
                else
                {
                    // A following "=" means an assignment to something that cannot be assigned,
                    // which gets its own message instead of "Unexpected symbol".
                    if (La.val == "=")
                    {
                        ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, tplProp.tpl, tplProp.Name, "Cannot assign to this", token, 0);
                        throw new LoggedException();
                    }
                    ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, tplProp.tpl, tplProp.Name, "Unexpected symbol", token, 0);
                    throw new LoggedException();
                }
            }

            pi.state = PathState.EndStatement;
            // "stmt Default stmt2" wraps both into a DefaultExpr tied to the Default token.
            if (la.val.ToUpper() == "DEFAULT")
            {
                Expression elseExpr = null;
                Token opTok = la;
                Get();
                Statement(ref elseExpr, tplProp);
                stmt = new DefaultExpr(stmt, elseExpr, opTok);
            }

            pi.state = PathState.EndStatement;

            // Pops the ";" pushed near the start of this method.
            PathInfo.brackets.Pop();
        }

        /// <summary>
        /// A loop variable hides any field, property or template of the same name, because Path
        /// checks for it before any other lookup; the match is case-insensitive and the index is
        /// the variable's position in forStack.
        /// </summary>
        bool IsLoopVariable(ref Expression e)
        {
            for (int i = 0; i < forStack.Count; i++)
                if (forStack[i].ToUpper() == La.val.ToUpper())
                {
                    Get();
                    e = new LoopVariable(i);
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Parses a path of steps separated by dot operators (".", "!", "-&lt;", "=&lt;", "&gt;-",
        /// and "&gt;=" in RecordSet state), starting with a name or a prefix keyword such as Me,
        /// Main, Form, Forms, Templates, System or Map. CheckStep resolves each step according to
        /// pi.state and builds pi.leftNode. On a normal exit pi.Tpl, RowTpl, foreignForm and
        /// inTailExpr are restored, so a path's navigation does not leak into the rest of the
        /// expression.
        /// </summary>
        private void Path(out Expression result)
        {
            pi.dot = pi.ident = null;
            pi.leftNode = result = null;

            // Saved so they can be restored at the end, since steps such as Forms or a template
            // reference change them.
            bool inTail = pi.inTailExpr;
            Template storeTpl = pi.Tpl;
            string foreignForm = pi.foreignForm;

            if (IsLoopVariable(ref result))
            {
                pi.state = PathState.Value;
                return;
            }

            // The Rows state is kept so the first step of a Rows formula can be a table or
            // template; every other path starts in Unknown.
            if (pi.state != PathState.Rows) { pi.state = PathState.Unknown; }
            startPath = La;

            try
            {
                if (la.kind == TkKind.Ident)
                {
                    pi.ident = la;
                    pi.dot = null;
                    bool expectDot = false;

                    switch (la.val.ToUpper())
                    {
                        // Me, Main and Form are complete first steps, so they jump to Bracket and
                        // skip the identifier check below.
                        case "ME":
                            Get();
                            pi.state = PathState.Control;
                            pi.leftNode = new MeExpr(token);
                            subscript();
                            goto Bracket;
                        case "MAIN":
                            Get();
                            pi.state = PathState.Control;
                            pi.leftNode = new MainExpr(token);
                            // Main makes later steps resolve against this template's row template.
                            pi.Tpl = pi.RowTpl = tpl.RowTpl;
                            subscript();
                            goto Bracket;
                        // Form moves the path to the form template and its rows.
                        case "FORM":
                            Get();
                            pi.state = PathState.Control;
                            pi.leftNode = new FrmCtrlExpr(token);
                            pi.Tpl = tpl.FormTpl;
                            pi.RowTpl = pi.Tpl.RowTpl;
                            subscript();
                            goto Bracket;
                        // Forms, Templates, System and Map need a dot and a name; the name is then
                        // checked by CheckStep in the state set here.
                        case "FORMS":
                            Get();
                            pi.state = PathState.Forms;
                            expectDot = true;
                            break;
                        case "TEMPLATES":
                            Get();
                            pi.state = PathState.Templates;
                            expectDot = true;
                            break;
                        case "SYSTEM":
                            Get();
                            pi.state = PathState.System;
                            expectDot = true;
                            break;
                        case "MAP":
                            // Map outside the Rows property is only warned about, and parsing goes
                            // on.
                            if (tplProp.Name.ToUpper() != "ROWS") error("Use the Rows property to access tables", token, true);
                            Get();
                            pi.state = PathState.Map;
                            expectDot = true;
                            break;
                    }
                    if (expectDot && !dotOps())
                    {
                        error("Dot-operator expected", la);
                        throw new LoggedException();
                    }
                }
                else
                {
                    // A path may start with a dot operator, such as "!Text" or ".Price", relative
                    // to the current template.
                    if (checkDotOps())
                    {
                        pi.state = PathState.Control;
                        goto Bracket;
                    }

                    // Not a command or identifier => return nothing;
                    return;
                }

                // The first name of an ordinary path, or the name after a prefix keyword and its
                // dot.
                Expect(TkKind.Ident);
                pi.ident = token;
                if (!CheckStep()) { error(ExpectText(), token); throw new LoggedException(); }
                subscript();
            // Inside a query clause, a path that is not a field, an aggregate or an SQL-capable
            // function is evaluated at runtime. For "Where Qty > Me!Limit", Qty stays in the SQL
            // text, while the text from startSnippet up to Me becomes a literal here and the value
            // of Me!Limit is appended after the path.
            Bracket:

                if (pi.inTailExpr && pi.state != PathState.Field && pi.state != PathState.Aggregate && !((pi.leftNode is FunctionCallExpr) && ((pi.leftNode as FunctionCallExpr).SQLsupport)))
                {
                    // Leave the path string path in tail
                    Expression tExpr = new Constant<string>(MakeSnippet(startSnippet, startPath));
                    // The first piece starts tail; later pieces are joined on with SQLConcatExpr.
                    if (tail == null) tail = tExpr;
                    else tail = new SQLConcatExpr(tail, tExpr);

                    pi.inTailExpr = false;
                    pi.RowTpl = pi.Tpl;
                }
                
                // Each further step needs a dot operator followed by an identifier that CheckStep
                // accepts in the current state.
                while (dotOps())
                {
                    Expect(TkKind.Ident);
                    pi.ident = token;

                    if (!CheckStep()) { error(ExpectText(), token); throw new LoggedException(); }
                    subscript();
                }

                // In Record state the finished path is the record reference kept in
                // pi.tempRecordRefExpr.
                if (pi.state == PathState.Record) pi.leftNode = pi.tempRecordRefExpr;
                result = pi.leftNode;
                // Aggregate paths return here, before the tail handling and before the restore at
                // the end of this method; Primary reads the aggregate argument that follows.
                if (pi.state == PathState.Aggregate) return;

                // If we are inside a tail-string
                if (inTail && !pi.inTailExpr)
                {
                    // inTail was saved at entry and cleared when the text was cut, so this runs
                    // only for a path that split the SQL text; its value joins the tail and the
                    // next snippet starts after it.
                    if (tail == null) tail = new SQLcontrolProperty(result);
                    else tail = new SQLConcatExpr(tail, new SQLcontrolProperty(result));

                    startSnippet = La;
                }
            }
            catch (LoggedException)
            {
                // After a failed step the remaining dot steps are skipped, so parsing resumes
                // after the broken path, which returns with the part built so far.
                formulaError = true;
                while (dotOps())
                {
                    if (La.kind == TkKind.Ident) Get();
                    else break;
                }
                result = pi.leftNode;
            }

            // The row template is taken from the restored template, not from a saved value.
            pi.Tpl = storeTpl;
            pi.RowTpl = storeTpl.RowTpl;
            pi.foreignForm = foreignForm;
            pi.inTailExpr = inTail;
        }

        /// <summary>
        /// Parses an optional "[expr]" after a step and wraps pi.leftNode in a Subscript node.
        /// </summary>
        private void subscript()
        {
            if (la.val == "[")
            {
                PathInfo.brackets.Push("]");
                Get();

                // The index is parsed with a fresh PathInfo, so paths inside the brackets do not
                // change the outer path's state; the aggregate name and left node are carried
                // over.
                PathInfo b = pi;
                pi = new PathInfo(tpl, PathState.ExpectPrimary);
                pi.aggregateName = b.aggregateName;
                pi.leftNode = b.leftNode;

                Expression idx = null;
                defaultExpr(ref idx);

                // The outer path state is restored before "]" is checked.
                pi = b;

                Expect("]");
                PathInfo.brackets.Pop();
                pi.leftNode = new Subscript(pi.leftNode, idx, token);
                // After an index the path is a value, except that controls and properties stay
                // open for further steps, as in a control list followed by "!Text".
                if (pi.state != PathState.Control && pi.state != PathState.Property) { pi.state = PathState.Value; }
            }
        }

        /// <summary>
        /// Parses the argument list of a call to targetMethod and matches the arguments to its
        /// parameters. A parameter of type object[] or Expression[] collects all remaining
        /// arguments into one ParamArrayExpr. The result replaces pi.leftNode with a
        /// FunctionCallExpr whose target is the old left node.
        /// </summary>
        private void functionCall(MethodInfo targetMethod, bool SQLsupport)
        {
            List<Expression> theParams = new List<Expression> (8);
            Token opTok = token;
            PathInfo storePi = pi;

            // Arguments are parsed with a fresh PathInfo so they cannot change the calling path's
            // state; the caller's is restored after ")".
            pi = new PathInfo(tpl, PathState.Not);
            Expect("(");

            // A method without parameters still needs "()", and the ExpectSymbol state set below
            // makes the error hint name the missing symbol.
            if (targetMethod.GetParameters().Length != 0)
            {
                pi.aggregateName = storePi.aggregateName;
                // An SQL-capable function called inside a query clause keeps its arguments in the
                // SQL text.
                if (SQLsupport && storePi.inTailExpr) pi.inTailExpr = true;

                PathInfo.brackets.Push(", )");
                Expression e = null;

                if (La.val != ")")
                {
                    pi.state = PathState.Not;
                    defaultExpr(ref e);
                    theParams.Add(e);
                    while (La.val == ",")
                    {
                        Get();
                        pi.state = PathState.Not;
                        defaultExpr(ref e);
                        theParams.Add(e);
                    }
                }
                PathInfo.brackets.Pop();
            }
            else
            {
                pi.state = PathState.ExpectSymbol;
            }
            Expect(")");

            pi = storePi;
            pi.state = PathState.Value;
            // A function that returns a VisComponent can be followed by further control steps.
            if (targetMethod.ReturnType == typeof(VisComponent)) pi.state = PathState.Control;

            ParameterInfo[] parInfo = targetMethod.GetParameters();
            List<Expression> paramList = theParams;
            int paramCount = paramList.Count;

            // For a method (string, object[]) called with four arguments, i = 0 matches the
            // string, and at i = 1 arguments 1 to 3 go into one ParamArrayExpr, giving two
            // parameters. With one argument the array is empty and the call is accepted.
            for (int i = 0; i < parInfo.Length; i++)
            {
                Type paramType = parInfo[i].ParameterType;
                if (paramType == typeof(object[]) || paramType == typeof(Expression[]))
                {
                    List<Expression> pe = new List<Expression>();
                    for (int j = i; j < paramCount; j++)
                    {
                        pe.Add(paramList[j]);
                    }
                    List<Expression> pl = new List<Expression>();
                    for (int j = 0; j < i; j++)
                    {
                        pl.Add(paramList[j]);
                    }
                    pl.Add(new ParamArrayExpr(pe, opTok));
                    paramList = pl;
                    paramCount = parInfo.Length;
                    break;
                }
                // Without a parameter array, fewer arguments than parameters is an error, reported
                // at the first missing one.
                if (i >= paramCount)
                {
                    error("Only " + paramCount.ToString() + " parameters. Expects " + parInfo.Length.ToString() + " parameters.", la);
                    throw new LoggedException();
                }
            }
            // Extra arguments are an error unless a parameter array collected them.
            if (paramCount > parInfo.Length)
            {
                error("Too many parameters. Expects " + parInfo.Length.ToString() + " parameters.", la);
                throw new LoggedException();
            }
            pi.leftNode = new FunctionCallExpr(pi.leftNode, targetMethod, paramList, SQLsupport, opTok);
        }

        /// <summary>If this is a Find-statement, it requires the prior construction of one template at runtime</summary>
        private void sourceBundle(MethodInfo targetMethod)
        {
            // Parses "(Tpl.Prop)" or "(Tpl!Prop)" after Bundle: the template must be an active
            // template of this form, and the property a designer property or a value property of
            // it. The resulting property reference is the only argument of the FunctionCallExpr.
            Token opTok = token;
            pi.state = PathState.BundleSource;
            Expect("(");

            PathInfo.brackets.Push(", )");

            Template trg;
            // Ignored templates are rejected like unknown names; both errors are warnings followed
            // by LoggedException.
            if (!pi.Tpl.FormTpl.Templates.TryGetValue(La.val, out trg) || trg.Ignore)
            {
                error(la.val + " is not a template in the Form.", la, true);
                throw new LoggedException();
            }

            pi.Tpl = trg;
            pi.RowTpl = trg.RowTpl;
            Get();

            // Only "." or "!" may separate the template from its property inside Bundle.
            if (!IsDot(la, ".", "!"))
            {
                error("Expects . or !.", la, true);
                throw new LoggedException();
            }
            Get();

            TplPropDesigner dp;
            ValueInfo p;
            PropertyInfo pInfo;
            Expression expr;

            // Designer properties are looked up before value properties, so a designer property
            // hides a value property of the same name.
            if (trg.DesignProperties.TryGetValue(La.val, out dp))
            {
                expr = new DesignPropRef(pi.leftNode, dp.cmpPropIndex, dp, token);
            }
            else
            {
                if (trg.Info.ValuePropertyByName.TryGetValue(la.val, out p))
                {
                    pInfo = p.PropertySetter;
                    expr = new ValPropertyRef(pi.leftNode, p.propIndex, pInfo, trg.valPropArray[p.propIndex], token);
                }
                else
                {
                    error(la.val + " is not a property in " + trg.Name, la, true);
                    throw new LoggedException();
                }
            }
            
            Get();
            Expect(")");

            PathInfo.brackets.Pop();

            List<Expression> theParams = new List<Expression>(1);
            theParams.Add(expr);

            pi.leftNode = new FunctionCallExpr(pi.leftNode, targetMethod, theParams, false, opTok);
        }

        /// <summary>
        /// Parses "a Default b Default c", left to right, into DefaultExpr(DefaultExpr(a, b), c).
        /// Inside a query clause Default is rejected, since SQL has no such operator.
        /// </summary>
        private void defaultExpr(ref Expression e)
        {
            Expression e2 = null;

            conditionalExpr(out e);
            while (La.val.ToUpper() == "DEFAULT")
            {
                // The check comes before the operand is read, so the error is reported at the
                // Default keyword.
                if (pi.inTailExpr) { error("Default is not accepted by the database.", la, true); throw new LoggedException (); }

                Get();
                Token opTok = token;
                pi.state = PathState.Not;
                conditionalExpr(out e2);
                // The Default token is kept in the node for error positions at runtime.
                e = new DefaultExpr(e, e2, opTok);

                if (pi.inTailExpr) error("The operator is not allowed in the database. Try: IsNull(a)", opTok);
            }
        }
        
        /// <summary>
        /// Parses "c ? x : y" and then an optional "@ primary". The condition and the then-branch
        /// are read with simpleExpr, so a nested ?: there needs parentheses, while the else-branch
        /// recurses: "a ? b : c ? d : e" is a ? b : (c ? d : e).
        /// </summary>
        private void conditionalExpr(out Expression e)
        {
            Expression e1 = null, e2 = null;

            pi.state = PathState.Not;
            simpleExpr(out e);
            // The check on "?" goes through La, so a cut at this point throws CutException.
            while (La.val == "?")
            {
                if (pi.inTailExpr) { error("? : is not accepted by the database. Use iif(a, b, c) instead.", la, true); throw new LoggedException(); }
                Get();
                // The ":" on the bracket stack makes error hints inside the then-branch offer ":".
                PathInfo.brackets.Push(":");

                Token opTok = token;
                pi.state = PathState.Not;
                simpleExpr(out e1);
                Expect(":");
                PathInfo.brackets.Pop();

                opTok = token;
                pi.state = PathState.Not;
                // The recursion consumes any further "?" of the else-branch, so the loop does not
                // run a second time on ordinary input.
                conditionalExpr(out e2);
                e = new CondExpr(e, e1, e2, opTok);
            }
            // In a query clause "@" splices the value of the next primary into the SQL text: the
            // text up to and including "@"'s leading space becomes a literal, and the value is
            // evaluated at runtime as SQL_inject.
            if (La.val == "@")
            {
                bool inTail = pi.inTailExpr;

                if (pi.inTailExpr)
                {
                    // Leave the code preceding the @ in the tail-string
                    Expression tExpr = new Constant<string>(MakeSnippet(startSnippet, la) + la.space);
                    if (tail == null) tail = tExpr;
                    else tail = new SQLConcatExpr(tail, tExpr);
                    pi.inTailExpr = false;
                }
                // The "@" is consumed before the primary, with inTailExpr cleared, so the primary
                // itself is not copied as SQL text.
                Get();
                Expression t;
                Primary(out t);
                e = new SQL_inject(t);

                // Text collection resumes after the injected value, starting at the next
                // lookahead.
                pi.inTailExpr = inTail;
                if (pi.inTailExpr)
                {
                    tail = new SQLConcatExpr(tail, e);
                    startSnippet = La;
                }
                pi.state = PathState.Unknown;
            }
        }

        /// <summary>
        /// Xor binds least among the binary operators. The levels below are Or, And, Not,
        /// comparisons, + - &amp;, * / \ Mod, unary - +, and ^, so "a Or b And c" parses as a Or (b
        /// And c).
        /// </summary>
        private void simpleExpr(out Expression e)
        {
            Expression e2 = null;

            Or(out e);
            // Left-associative: "a Xor b Xor c" is (a Xor b) Xor c.
            while (La.val.ToUpper() == "XOR")
            {
                Get();
                Token opTok = token;
                pi.state = PathState.Not;
                Or(out e2);
                e = new BinOp(Operator.Xor, e, e2, opTok);
            }
        }

        /// <summary>
        /// Left-associative chain of Or over And operands.
        /// </summary>
        private void Or(out Expression e)
        {
            Expression e2;

            And(out e);
            while (La.val.ToUpper() == "OR")
            {
                Get();
                Token opTok = token;
                pi.state = PathState.Not;
                And(out e2);
                e = new BinOp(Operator.Or, e, e2, opTok);
            }
        }

        /// <summary>
        /// Left-associative chain of And over Not operands.
        /// </summary>
        private void And(out Expression e)
        {
            Expression e2;

            Not(out e);
            while (La.val.ToUpper() == "AND")
            {
                Get();
                Token opTok = token;
                pi.state = PathState.Not;
                Not(out e2);
                e = new BinOp(Operator.And, e, e2, opTok);
            }
        }

        /// <summary>
        /// Only one leading Not is read, and it applies to a whole comparison: "Not a = b" is Not
        /// (a = b), while "Not Not a" is rejected by Compare.
        /// </summary>
        private void Not(out Expression e)
        {
            bool n = false;
            Token opTok = null;
            if (La.val.ToUpper() == "NOT")
            {
                Get();
                opTok = token;
                n = true;
                pi.state = PathState.Unary;
            }
            // The Unary state set above makes the error hint list "-" as allowed after Not.
            Compare(out e);
            if (n)
            {
                e = new UnOp(Operator.Not, e, opTok);
            }
        }

        /// <summary>
        /// Parses comparisons and Like, left to right: "a &lt; b = c" is (a &lt; b) = c. An
        /// operator token that is not a comparison ends the loop and is left for the caller.
        /// </summary>
        private void Compare(out Expression e)
        {
            Expression e2 = null;
            Operator opType = Operator.Unknown;

            Add(out e);
            while (true)
            {
                // The operator token is taken before Get, so the node points at the comparison
                // symbol.
                Token opTok = La;
                if (la.kind == TkKind.Operator)
                {
                    switch (la.val.ToUpper())
                    {
                        case "=": Get(); opType = Operator.Eq; break;
                        case "<>": Get(); opType = Operator.Neq; break;
                        case "<": Get(); opType = Operator.Lt; break;
                        case ">": Get(); opType = Operator.Gt; break;
                        case "<=": Get(); opType = Operator.Le; break;
                        case ">=": Get(); opType = Operator.Ge; break;
                        default: return;
                    }
                }
                else if (la.val.ToUpper() == "LIKE") { Get(); opType = Operator.Like; }
                else return;

                pi.state = PathState.Not;
                Add(out e2);
                // Inside a query clause a comparison with the Null literal, the only source of
                // Constant<object> in constant, draws a warning because SQL comparisons with null
                // give null.
                e = new BinOp(opType, e, e2, opTok);
                if (pi.inTailExpr && (e is Constant<object> || e2 is Constant<object>))
                    error("Null works differently in the database. Comparing with Null will always give null. Try: IsNull(a).", opTok, true);
            }
        }

        /// <summary>
        /// Left-associative: "a - b + c" is (a - b) + c; string concatenation with &amp; has the
        /// same precedence as + and -.
        /// </summary>
        private void Add(out Expression e)
        {
            Expression e2 = null;
            Operator t = Operator.Unknown;

            Mult(out e);
            while (true)
            {
                Token tk = La;
                // Only "-", "+" and "&" continue the sum; any other token returns with the sum
                // built so far.
                if (la.val == "-") { Get(); t = Operator.Sub; }
                else if (la.val == "+") { Get(); t = Operator.Add; }
                else if (la.val == "&") { Get(); t = Operator.StrConcat; }

                else return;
                pi.state = PathState.Not;
                Mult(out e2);
                e = new BinOp(t, e, e2, tk);
            }
        }

        /// <summary>
        /// Left-associative products: "/", "*", "\" for integer division and the keyword Mod.
        /// </summary>
        private void Mult(out Expression e)
        {
            Expression e2 = null;
            Operator t = Operator.Unknown;

            Unary(out e);
            while (true)
            {
                if (La.val == "/") { Get(); t = Operator.Div; }
                else if (la.val == "*") { Get(); t = Operator.Mul; }
                else if (la.val == "\\") { Get(); t = Operator.IntDiv; }
                else if (la.val.ToUpper() == "MOD") { Get(); t = Operator.Mod; }
                else return;

                // The operator token has already been consumed here, so token is the operator.
                Token tk = token;
                pi.state = PathState.Not;
                Unary(out e2);
                e = new BinOp(t, e, e2, tk);
            }
        }

        /// <summary>
        /// A leading "-" wraps the operand in a Neg node; a leading "+" is consumed without a node.
        /// The sign applies after exponentiation, so "-2^2" is -(2^2) = -4.
        /// </summary>
        private void Unary(out Expression e)
        {
            bool n = false, p = false;
            Token opTok = La;
            if (la.val == "-")
            {
                Get();
                n = true;
                pi.state = PathState.ExpectPrimary;
            }
            else if (la.val == "+")
            {
                Get();
                p = true;
                pi.state = PathState.ExpectPrimary;
            }

            // The ExpectPrimary state set above makes the error hint say an operand must follow
            // the sign.
            Exponent(out e);
            if (n)
            {
                e = new UnOp(Operator.Neg, e, opTok);
            }
        }

        /// <summary>
        /// Parses "a ^ b"; the right side is read by Unary, which reaches Exponent again, so powers
        /// group to the right: "2^3^2" is 2^(3^2) = 512, and "2^-1" is accepted.
        /// </summary>
        private void Exponent(out Expression e)
        {
            Expression e2 = null;

            Primary(out e);
            while (La.val == "^")
            {
                Get();
                pi.state = PathState.Not;
                Token t = token;
                Unary(out e2);
                e = new BinOp(Operator.Exp, e, e2, t);
            }
        }

        /// <summary>
        /// Parses an operand: a literal, "( expr )", "@ value", or a path, which may be followed by
        /// "( argument )" for an aggregate such as Sum(Price). Any other token logs the state's
        /// hint and raises LoggedException.
        /// </summary>
        private void Primary(out Expression e)
        {
            e = null;
            pi.ident = pi.dot = null;

            // Literals are tried first, so True, False and Null are constants even where a path
            // could start.
            if (constant(out e)) return;

            // Bracket around expression: ( )
            if (La.val == "(")
            {
                // ")" on the bracket stack lets error hints inside the parentheses offer ")".
                PathInfo.brackets.Push(")");
                Get();
                defaultExpr(ref e);
                Expect(")");
                PathInfo.brackets.Pop();
            }
            else if (La.val == "@")
            {
                // Same splice as in conditionalExpr, reached when "@" starts an operand.
                bool inTail = pi.inTailExpr;

                if (pi.inTailExpr)
                {
                    // Leave the code preceding the @ in the tail-string
                    Expression tExpr = new Constant<string>(MakeSnippet(startSnippet, la) + la.space);
                    if (tail == null) tail = tExpr;
                    else tail = new SQLConcatExpr(tail, tExpr);
                    pi.inTailExpr = false;
                }
                Get();
                Expression t;
                Primary(out t);
                e = new SQL_inject(t);

                pi.inTailExpr = inTail;
                if (pi.inTailExpr)
                {
                    tail = new SQLConcatExpr(tail, e);
                    startSnippet = La;
                }
                pi.state = PathState.Unknown;
            }
            else if (la.kind == TkKind.Ident || checkDotOps())
            {
                // Function calls were already consumed by CheckStep, so a "(" still following the
                // path belongs to an aggregate.
                Path(out e);

                if (la.val == "(")
                {
                    PathInfo.brackets.Push(")");
                    Get();
                    pi.state = PathState.ExpectPrimary;
                    Expression subscr = null;
                    // Outside a query clause the argument goes through queryTailExpr, so it
                    // becomes SQL text for the aggregate; inside a clause the text is already
                    // being collected.
                    if (pi.inTailExpr) defaultExpr(ref subscr);
                    else queryTailExpr(ref subscr);
                    Expect(")");
                    PathInfo.brackets.Pop();
                    pi.state = PathState.Value;
                    // Outside a query clause the aggregate is registered as a field of the row
                    // template's record set. Its name "Aggr" plus count + 1 matches the name the
                    // AggregateCall got in IsAggregate, since both read the count before this
                    // field is added; the third aggregate becomes Aggr3.
                    if (pi.aggregateName != null && !pi.inTailExpr)
                    {
                        AggregateField aggField = new AggregateField(pi.aggregateName, "Aggr" + (pi.RowTpl.RowsExpr.aggregateFields.Count + 1).ToString(), subscr, la);
                        pi.aggregateName = null;
                        pi.RowTpl.RowsExpr.AddAggregateField(aggField);
                    }
                }
            }
            else
            {
                // The message depends on pi.state, for example the operand list after an operator.
                error(ExpectText(), la);
                throw new LoggedException();
            }
        }

        /// <summary>
        /// Turns a literal lookahead into a Constant and consumes it, returning false for any other
        /// token. The value comes from the token's obj, which ReadToken filled: Int32 for Long,
        /// Double, DateTime or the unquoted string.
        /// </summary>
        private bool constant(out Expression e)
        {
            e = null;
            if (La.kind == TkKind.Long)
                e = new Constant<int>((int)la.obj, la);

            else if (La.kind == TkKind.Double)
                e = new Constant<double>((double)la.obj, la);

            else if (La.kind == TkKind.String)
                e = new Constant<string>((string)la.obj, la);

            else if (La.kind == TkKind.Time)
                e = new Constant<DateTime>((DateTime)la.obj, la);

            else if (La.val.ToUpper() == "TRUE")
                e = new Constant<bool>(true, la);

            else if (La.val.ToUpper() == "FALSE")
                e = new Constant<bool>(false, la);

            else if (La.val.ToUpper() == "NULL")
                e = new Constant<object>(null, la);

            else return false;
            // After a literal only an operator or the end may follow, which the Value state's hint
            // says.
            pi.state = PathState.Value;

            // A literal with a tokenizer error, such as a number too large for Int32 or an
            // unterminated string, is reported here; at the cut token the error is skipped so
            // completion can still run.
            if (La.error == null || la.cutToken) Get();
            else { error(la.error, la); throw new LoggedException(); }
            return true;
        }

        /// <summary>
        /// Tells whether the lookahead can separate path steps, without consuming it.
        /// </summary>
        private bool checkDotOps()
        {
            switch (La.val)
            {
                case ".": return true;
                case "!": return true;
                case "=<": return true;
                case "-<": return true;
                case ">-": return true;
                // ">=" is a relation arrow only directly after a record set; everywhere else it is
                // the comparison operator.
                case ">=": if (pi.state == PathState.RecordSet) return true; else return false;
                default: return false;
            }
        }

        /// <summary>
        /// Consumes a separator and stores it in pi.dot; otherwise pi.dot becomes null. Identifiers
        /// are rejected first, since checkDotOps compares text only.
        /// </summary>
        private bool dotOps()
        {
            if (la.kind != TkKind.Operator) return false;

            if (checkDotOps())
            {
                Get();
                pi.dot = token;
                return true;
            }
            pi.dot = null;
            return false;
        }

        /// <summary>
        /// Reads the SQL clauses after a record set: Create, Top, Where, Group By, Having and Order
        /// By, each at most once, with Where before Group By and Group By before Having and Order
        /// By. Where, Having and Order By are stored as SQL text built by queryTailExpr; any error
        /// ends all clauses and marks the formula as failed.
        /// </summary>
        private void queryTail(ref Expression e)
        {
            RecordSetExpr r = e as RecordSetExpr;
            // Any other expression has no clauses; the lookahead is left for the caller.
            if (r == null) return;
            // The record set becomes this template's rows, so field names in the clauses resolve
            // against its joins.
            tpl.RowsExpr = r;
            pi.RowTpl = tpl;

            try
            {
                // Sql-keywords must be starting the next snippet.
                pi.allowSQLkeyword = true;

                // Only keywords flagged Sql start a clause; any other token ends the loop and is
                // left for Expect(EOL).
                while ((La.keyType & KeyType.Sql) > 0)
                {
                    Get();
                    switch (token.val.ToUpper())
                    {
                        case "CREATE":
                            // Create and Top are ordinary expressions evaluated at runtime, not
                            // SQL text.
                            if (r.exprCreate != null) { error("Create occurs twice", token); throw new LoggedException(); }
                            pi.state = PathState.Not;
                            defaultExpr(ref r.exprCreate);
                            break;
                        case "TOP":
                            if (r.exprTop != null) { error("Top occurs twice", token); throw new LoggedException(); }
                            pi.state = PathState.Not;
                            defaultExpr(ref r.exprTop);
                            break;
                        case "WHERE":
                            if (r.exprWhere != null) { error("Where occurs twice", token); throw new LoggedException(); }
                            // Checked when Where is reached, so Where after Group By is rejected.
                            if (r.exprGroupby.Count > 0) { error("Where must be before Group By", token); throw new LoggedException(); }

                            pi.state = PathState.Not;
                            queryTailExpr(ref r.exprWhere);
                            // An error in the Where clause limits the result to one row through
                            // Top 1, in addition to the logged error.
                            if (formulaError)
                            {
                                r.exprTop = new Constant<int>(1);
                                error("Showing one row as default, since the Where clause has an error", La);
                            }
                            break;
                        case "GROUP":
                            // Group By must be followed by the word By; each element is one
                            // expression, and elements are separated by commas.
                            if (r.exprGroupby.Count > 0) { error("Group By occurs twice", token); throw new LoggedException(); }
                            pi.state = PathState.ExpectSymbol;
                            Expect("By");
                            List<Expression> groupList = new List<Expression>(10);
                            Expression ex = null;
                            FieldExpr fe;
                            pi.state = PathState.Not;

                            // A plain field is stored as its FieldExpr; any other expression is
                            // stored as its SQL text.
                            fe = queryTailExpr(ref ex) as FieldExpr;
                            groupList.Add(fe == null ? ex : fe);

                            while (La.val == ",")
                            {
                                Get();
                                pi.state = PathState.Not;
                                fe = queryTailExpr(ref ex) as FieldExpr;
                                groupList.Add(fe == null ? ex : fe);
                            }
                            r.exprGroupby = groupList;
                            // Checked after the list is read, so a Group By after Having or Order
                            // By is rejected.
                            if (r.exprHaving != null) { error("Group By cannot occur after Having", token); throw new LoggedException(); }
                            if (r.exprOrderby != null) { error("Group By cannot occur after Order By", token); throw new LoggedException(); }
                            break;
                        case "HAVING":
                            if (r.exprHaving != null) { error("Having occurs twice", token); throw new LoggedException(); }
                            pi.state = PathState.Not;
                            queryTailExpr(ref r.exprHaving);
                            if (formulaError)
                            {
                                r.exprTop = new Constant<int>(1);
                                error("Showing one row as default, since the Having clause has an error", token);
                            }
                            break;
                        case "ORDER":
                            // Order By is kept as one SQL text: elements joined with "," and an
                            // optional Asc or Desc appended after each one, such as "Price Desc,
                            // Name".
                            if (r.exprOrderby != null) { error("Order By occurs twice", token); throw new LoggedException(); }
                            pi.state = PathState.ExpectSymbol;
                            Expect("By");
                            Expression t = null;
                            pi.state = PathState.Not;
                            queryTailExpr(ref t);

                            PathState psTemp = pi.state;
                            pi.state = PathState.AscDesc;
                            // The completion state is AscDesc only for this check; the previous
                            // state is restored right after.
                            if ((La.keyType & KeyType.AscDesc) > 0)
                            {
                                Get();
                                t = new SQLConcatExpr(t, new Constant<string>(" " + token.val, token));
                            }
                            pi.state = psTemp;

                            while (La.val == ",")
                            {
                                Get();
                                pi.state = PathState.Not;
                                t = new SQLConcatExpr(t, new Constant<string>(","));

                                Expression e2 = null;
                                queryTailExpr(ref e2);
                                t = new SQLConcatExpr(t, e2);

                                if ((la.keyType & KeyType.AscDesc) > 0)
                                {
                                    Get();
                                    t = new SQLConcatExpr(t, new Constant<string>(" " + token.val, token));
                                }
                            }
                            // After an error the Order By text is dropped.
                            if (!formulaError) r.exprOrderby = t;
                            break;
                        default:
                            error("Unexpected keyword", la);
                            throw new LoggedException();
                    }
                    if (formulaError) throw new LoggedException();
                    pi.allowSQLkeyword = true;
                }
            }
            catch (LoggedException)
            {
                // tail is cleared and inTailExpr left set after a failed clause; the caller sees
                // the failure through formulaError.
                formulaError = true;
                tail = null;
                pi.inTailExpr = true;
            }
        }

        /// <summary>
        /// Parses one clause element as usual while collecting its source text as SQL. Paths and
        /// "@" values add their pieces to tail during the parse; the text left after the last piece
        /// is appended at the end. The assembled text goes to tailElement, or null after an error,
        /// and the parsed expression is returned.
        /// </summary>
        private Expression queryTailExpr(ref Expression tailElement)
        {
            bool inTail = pi.inTailExpr;

            // Collection starts at the current lookahead, and tail is reset, so each element
            // builds its own text.
            startSnippet = La;
            pi.inTailExpr = true;
            tail = null;
            Expression e = null;
            defaultExpr(ref e);

            // Leave the last bit of code in the tail-string
            Expression tExpr = new Constant<string>(MakeSnippet(startSnippet, La));
            if (tail == null) tail = tExpr;
            else tail = new SQLConcatExpr(tail, tExpr);

            // tailElement receives the text, while the return value is the parsed tree, which
            // Group By uses to detect plain fields.
            tailElement = tail;
            if (formulaError) tailElement = null;
            pi.inTailExpr = inTail;

            return e;
        }

        /// <summary>
        /// Joins the tokens from start up to but not including top, each with its leading
        /// whitespace. A token flagged for SQL brackets gets "[" before it and "] " after it, so a
        /// plain field Qty is written as "[Qty] ".
        /// </summary>
        string MakeSnippet(Token start, Token top)
        {
            Token t = start;
            StringBuilder sb = new StringBuilder();

            // top must be reached by following next links from start, since the loop ends only on
            // identity.
            while (t != top)
            {
                if (t.space != null) sb.Append(t.space);
                if ((t.sqlBracket & Token.SqlBracket.left) > 0) sb.Append("[");
                sb.Append(t.val);
                if ((t.sqlBracket & Token.SqlBracket.right) > 0) sb.Append("] ");
                t = t.next;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Checks that a field used as an assignment target can be written: other node types pass
        /// unchanged.
        /// </summary>
        private void HandleFieldAssignment(Expression e, Token t)
        {
            FieldExpr lf = e as FieldExpr;
            if (lf == null) return;

            // Fields reached through another form cannot be assigned.
            if (pi.foreignForm != null)
            {
                error("Cannot assign to a field in another form", t);
                throw new LoggedException();
            }

            // AddKeyFields adds the key fields of the field's join to the row template's record
            // set and returns how many it added; 0 means the table has no primary key, so a row
            // could not be identified.
            if (lf.rowTpl.RowTpl.RowsExpr.AddKeyFields(lf.join) == 0)
            {
                error("Cannot address the field because it is in a table without a primary key", t);
                throw new LoggedException();
            }
        }

        /// <summary>
        /// Resolves pi.ident, the step just read, according to pi.state and the dot before it. Each
        /// state tries a fixed order of lookups, and the first that succeeds builds pi.leftNode and
        /// sets the next state. A false result makes Path log the state's hint.
        /// </summary>
        private bool CheckStep()
        {
            // Guarantees that lookups have a template to start from.
            if (pi.Tpl == null) pi.Tpl = tpl;

            switch (pi.state)
            {
                // The first step of a Rows formula: a template name, which must end the line, or a
                // table name, which starts a record set.
                case PathState.Rows:
                    if (IsTemplate()) { Expect(TkKind.EOL); return true; }
                    if (IsSet()) { pi.state = PathState.RecordSet; return true; }
                    break;
                // After Forms the name must be a form, reached with "." or "!"; its templates are
                // then reached as controls.
                case PathState.Forms:
                    if (IsDot(pi.dot, ".", "!") && IsForm()) { pi.state = PathState.Control; return true; }
                    break;

                // The dot decides which kind of name wins when both exist. With a field and a
                // property both called X, "!X" resolves to the property and "X" or ".X" to the
                // field. WarnIfTableName returns false and only warns.
                case PathState.Unknown:
                    if (IsDot(pi.dot, "!")) return IsSystemFunction() || IsTemplateOrProperty() || IsFieldOrAggregate() || WarnIfTableName() || IsEnum() || isSystemVariable();
                    return IsSystemFunction() || IsFieldOrAggregate() || IsTemplateOrProperty() || WarnIfTableName() || IsEnum() || isSystemVariable();

                // After a control step, a name is a template, property, field or aggregate; "!"
                // again prefers templates and properties.
                case PathState.Control:
                    if (IsDot(pi.dot, "!")) return IsTemplateOrProperty() || IsFieldOrAggregate();
                    return IsFieldOrAggregate() || IsTemplateOrProperty();

                // After a property, a further "." or "!" step is resolved at runtime by
                // IsIndirect.
                case PathState.Property:
                    if (IsDot(pi.dot, ".", "!") && IsIndirect()) return true; break;

                // After Map a table name starts a record set.
                case PathState.Map:
                    if (IsDot(pi.dot, ".", "!") && IsSet()) { pi.state = PathState.RecordSet; return true; }
                    break;

                // After a record set only relation steps follow; IsRelation checks the arrow and
                // the name.
                case PathState.RecordSet:
                    return IsRelation();

                // After a record reached through join-one relations, the name must be a field of
                // the last relation's table.
                case PathState.Record:
                    if (IsRelationField()) { pi.state = PathState.Field; return true; }
                    break;

                // After Templates the name must be a form; its templates are then looked up by
                // name below.
                case PathState.Templates:
                    if (IsDot(pi.dot, ".", "!") && IsForm()) { pi.state = PathState.FormTpl; return true; }
                    break;

                case PathState.FormTpl:
                    // The template is looked up in the named form, so its properties are found below.
                    int cloneID = 0;
                    // cloneID is passed by reference and its returned value is not used here.
                    FormTemplate form = VisEngine.GetFormTemplate(pi.foreignForm, ref cloneID);
                    Template named;
                    if (form != null && form.Templates.TryGetValue(pi.ident.val, out named)) pi.Tpl = named;
                    // A template name moves on to the Template state, where its property is named
                    // next; anything else falls through and is read as a property of the current
                    // template.
                    if (IsDot(pi.dot, ".", "!") && IsTemplate()) { pi.state = PathState.Template; return true; }
                    goto case PathState.Template;

                // Refers to a property formula by form, template and property name, together with
                // the formula text when the property exists. The path becomes a value and takes no
                // further steps.
                case PathState.Template:
                    TplProperty prop = null;
                    ComponentInfo info = pi.Tpl.Info;
                    string f = null;

                    // A property name here needs a preceding "." or "!"; otherwise the step fails.
                    if (!IsDot(pi.dot, ".", "!")) break;
                    PropInfo p;
                    prop = TplProperty.GetTemplateProperty(pi.Tpl, pi.ident.val, out p);
                    if (prop != null) { f = prop.Formula; }

                    pi.leftNode = new FormulaExpr(pi.Tpl.FormTpl.Name, pi.Tpl.Name, pi.ident.val, f);
                    pi.state = PathState.Value;
                    return true;

                // After System only a system function, enum or system variable is accepted.
                case PathState.System:
                    return IsDot(pi.dot, ".", "!") && (IsSystemFunction() || IsEnum() || isSystemVariable());
            }
            return false;
        }

        /// <summary>
        /// Compiles the Rows formula of another template when it has one and it is not compiled
        /// yet, so its RowsExpr is available to the current path.
        /// </summary>
        private void CompileTarget(Template target)
            {
                if (target.RowsCompiled || target.propRows.Formula == null) return;
                // Marked first, so Rows formulas that refer to each other are not compiled endlessly.
                target.RowsCompiled = true;
                // A separate Parser over the formula text is used; its constructor reuses the
                // property's stored token chain when there is one, and it replaces the shared pi.
                Parser p = new Parser(target, new StringReader(target.propRows.Formula), target.propRows, false);
                p.rowsFormula(target.propRows);
                // pi here is the one the nested Parser created.
                pi.Tpl.RowsCompiled = true;
            }

        #region HandleName

        /// <summary>
        /// A field is tried before an aggregate; the state chosen tells Path and ExpectText what
        /// may follow.
        /// </summary>
        private bool IsFieldOrAggregate()
        {
            if (IsField()) { pi.state = PathState.Field; return true; }
            if (IsAggregate()) { pi.state = PathState.Aggregate; return true; }
            return false;
        }

        /// <summary>
        /// A template name is tried before a property; a template step leaves the path in Control
        /// state for further steps.
        /// </summary>
        private bool IsTemplateOrProperty()
        {
            if (IsTemplate()) { pi.state = PathState.Control; return true; }

            Type resultType;
            if (IsProperty(out resultType)) return true;

            return false;
        }

        /// <summary>
        /// Returns false in every case so CheckStep moves on; a table name used outside Rows only
        /// gets a warning.
        /// </summary>
        private bool WarnIfTableName()
        {
            if (IsTableName(pi.ident.val) != null) error("Use the Rows property to access tables", token, true);
            return false;
        }

        /// <summary>
        /// System variables are found by name in VisEngine.SystemFieldByName and read at runtime
        /// through their property.
        /// </summary>
        private bool isSystemVariable()
        {
            SystemFieldInfo sFi;
            if (VisEngine.SystemFieldByName.TryGetValue(pi.ident.val, out sFi))
            {
                pi.leftNode = new SystemVariableExpr(sFi.PropertySetter);
                pi.state = PathState.Value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resolves "EnumName.Member" for a system method flagged as an enum. The member is found
        /// by invoking the method with the member name and null; a null result is an error. Once
        /// the enum name matches, true is returned even after an error, so no other lookup is
        /// tried.
        /// </summary>
        private bool IsEnum()
        {
            SystemMethodInfo m;
            if (!VisEngine.SystemMethodByName.TryGetValue(pi.ident.val, out m)) return false;
            if (m.attr.itemType != VisSystemAtt.ItemType.UvisEnum) return false;

            pi.state = PathState.Enum;

            // pi.ident has been consumed, so the token after it is the dot that la now holds.
            if (pi.ident.next == null || (pi.ident.next.val != "." && pi.ident.next.val != "!"))
            {
                error("Expects a dot", la);
                return true;
            }
            Get();
            pi.dot = token;

            if (La.kind != TkKind.Ident)
            {
                error("Expects an identifier", la);
                return true;
            }

            // The enum method receives the member name as its first argument and null as its
            // second; the object it returns becomes the constant value.
            object[] parms = new object[2];
            parms[0] = la.val;
            parms[1] = null;

            object o = m.PropertySetter.Invoke(null, parms);

            if (o == null)
            {
                error(la.val + " is not a possible " + pi.ident.val, la);
                return true;
            }

            pi.state = PathState.Value;
            pi.leftNode = new EnumExpr(o);
            Get();
            return true;
        }

        /// <summary>
        /// Starts a record set from a table name of the first data map. The new RecordSetExpr is
        /// named after the form, clone and template: form Shop, clone 0 and template lst give
        /// "Shop_0_lst". Table paths are not allowed inside a query clause.
        /// </summary>
        private bool IsSet()
        {
            if (pi.inTailExpr) return false;

            Table t = IsTableName(pi.ident.val);
            if (t != null)
            {
                TableExpr tExpr = new TableExpr(pi.ident.val, t);
                RecordSetExpr ex = new RecordSetExpr(tpl.FormTpl.Name + "_" + tpl.FormTpl.cloneID.ToString() + "_" + tpl.Name, tpl);

                ex.JoinChain = tExpr;
                // The join list starts with the table itself, so its fields are found before any
                // relation is joined.
                Join jn = new Join(t.Name, t, null, true);
                ex.joinList.Add(jn);
                ex.primaryTable = ex.lastTable = pi.ident.val;

                pi.leftNode = ex;
                // Stored as the row template's rows at once, so later steps and clauses of the
                // same formula resolve fields against it.
                pi.RowTpl.RowsExpr = ex;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles a call to a system method. With a known name but no "(" after it, the state
        /// becomes Function and false is returned, so other lookups can still match and the hint
        /// says "Expects ( )". Statement-type methods are allowed only in event handlers.
        /// </summary>
        private bool IsSystemFunction()
        {
            string str = pi.ident.val;
            SystemMethodInfo m = null;

            if (VisEngine.SystemMethodByName.TryGetValue(str, out m))
            {
                pi.state = PathState.Function;

                if (La.val != "(") return false;

                if (!IsStatement && m.attr.itemType == VisSystemAtt.ItemType.Statement)
                {
                    error("Cannot be used in expressions", pi.ident);
                    throw new LoggedException();
                }

                if (m.attr.itemType == VisSystemAtt.ItemType.SystemMethod || m.attr.itemType == VisSystemAtt.ItemType.Statement)
                {
                    // The MethodInfo comes from SystemItems by the registered name, and its SQL
                    // flag decides whether the call may stay in a query clause.
                    MethodInfo mi = typeof(SystemItems).GetMethod(m.Name);

                    functionCall(mi, m.attr.SQL);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds an indirect reference after a property step, resolved at runtime: "prefix.name"
        /// becomes IndirectPrefixedField, "prefix!name" and a plain name become
        /// IndirectPropOrField. Peek starts from the lookahead, so the first Peek returns the name
        /// after the dot.
        /// </summary>
        private bool IsIndirect()
        {
            ResetPeek();
            Token peekTkn = Peek();
            string prefix = pi.ident.val;
            string name = peekTkn.val;
            pi.tblPrefix = null;

            // A "." after the name marks it as a table prefix, as with fields.
            if (IsDot(la, "."))
            {
                pi.tblPrefix = pi.ident;
                pi.toTableName = pi.ident.val;
                dotOps();
                Expect(TkKind.Ident);
                pi.leftNode = new IndirectPrefixedField(pi.leftNode, prefix, name, peekTkn);
                pi.state = PathState.Value;
            }
            else if (IsDot(la, "!"))
            {
                // After "!" the state is left unchanged, so another property step may follow.
                dotOps();
                Expect(TkKind.Ident);
                pi.leftNode = new IndirectPropOrField(pi.leftNode, pi.dot.val, prefix, name, pi.ident);
            }
            else
            {
                // A plain name carries no prefix, and the dot before it is passed so the runtime
                // lookup can tell "." from "!".
                pi.leftNode = new IndirectPropOrField(pi.leftNode, pi.dot.val, null, prefix, pi.ident);
                pi.state = PathState.Value;
            }
            return true;
        }

        /// <summary>
        /// Resolves a field either as "prefix.field", where prefix names a join of the record set,
        /// or as a bare field name that must occur in exactly one join. The field is added to the
        /// row template's selected fields unless it is inside a query clause, an aggregate or
        /// another form, and must be grouped when the rows use Group By.
        /// </summary>
        private bool IsField()
        {
            if (pi.RowTpl == null) return false;

            // A path through another template needs that template's rows, so they are compiled
            // first, with pi swapped so the compilation does not change this path's state.
            if (pi.leftNode is TemplateRefExpr)
            {
                PathInfo storePi = pi;
                pi = new PathInfo(pi.RowTpl, PathState.Rows);
                CompileTarget(pi.RowTpl);
                pi = storePi;
            }

            // Only "." and "!", or no dot at all, can come before a field.
            Token firstDot = pi.dot;
            if (firstDot != null && !IsDot(firstDot, ".", "!")) return false;
            ResetPeek();
            Token peekTkn = Peek();
            string prefix = pi.ident.val;
            Join join = null;
            string name = peekTkn.val;
            Template target = pi.Tpl;
            pi.tblPrefix = null;

            // The prefix is looked up first in the record set built by this path and then in the
            // row template's rows.
            if (IsDot(la, ".", "!"))
            {
                if (!(pi.leftNode is RecordSetExpr) || !(pi.leftNode as RecordSetExpr).HasPrefix(prefix, out join, pi))
                    if (target.RowTpl.RowsExpr != null) target.RowTpl.RowsExpr.HasPrefix(prefix, out join, pi);
            }

            if (join != null)
            {
                pi.tblPrefix = pi.ident;
                pi.state = PathState.FieldPrefix;
                // To target the relation by name (and not by query table name) we need an explicit relationExpression here in the If-test
                pi.toTableName = (join.relation == null ? join.prefix : join.relation.ToTableName);
                // Inside SQL text a field must be written without a leading dot, since the text is
                // copied to the database as is.
                if (pi.inTailExpr && pi.dot != null) { error("Inside queries, a field cannot start with dot or bang", pi.ident); throw new LoggedException(); }

                // "!" after the prefix is stored as ".", as "!" before a field is below.
                if (la.val == "!") la.val = ".";
                Expect(".");
                pi.dot = token;
                Expect(TkKind.Ident);
                pi.ident = token;
                pi.dot = null;
                // The field must exist in the table of the matched join.
                if (!IsFieldName(join.table, name)) { error(name + " is not a field in " + prefix, token); throw new LoggedException(); }
                // Inside SQL text the prefix gets "[" and the field "]", so MakeSnippet brackets
                // the whole prefixed name.
                if (pi.inTailExpr) { pi.tblPrefix.sqlBracket = Token.SqlBracket.left; token.sqlBracket = Token.SqlBracket.right; }
            }
            else
            {
                name = prefix;
                peekTkn = pi.ident;
                target = pi.Tpl;
                int numberOfJoins = 0;

                // numberOfJoins is how many joins contain the name; with Name in both a customer
                // and a product table it is 2, which is rejected as ambiguous.
                if (!(pi.leftNode is RecordSetExpr) || (numberOfJoins = (pi.leftNode as RecordSetExpr).HasField(name, out join)) == 0)
                    if (target.RowTpl.RowsExpr != null) { numberOfJoins = target.RowTpl.RowsExpr.HasField(name, out join); }
                if (numberOfJoins == 0) return false;
                if (numberOfJoins > 1) { error("Field name occurs in more than one table", token); throw new LoggedException(); }

                // A bare field takes the prefix of the join it was found in.
                prefix = join.prefix;
                if (pi.inTailExpr && pi.dot != null) { error("Inside queries, a field cannot start with dot or bang", pi.ident); throw new LoggedException(); }
                // A bare field inside SQL text gets brackets on both sides.
                if (pi.inTailExpr) pi.ident.sqlBracket = Token.SqlBracket.left | Token.SqlBracket.right;
            }
            // A leading "!" is rewritten to "." in the token, so the formula text shows the dot.
            if (firstDot != null) firstDot.val = ".";

            Field f = new Field { fieldName = name, prefix = prefix, tableName = join.table.Name };
            // Fields of another form or inside an aggregate are not added to this template's
            // selected fields.
            if (pi.foreignForm == null)
            {
                if (pi.aggregateName == null)
                {
                    // With Group By, a field that is neither grouped nor inside an aggregate
                    // cannot be shown.
                    if (target.RowTpl.RowsExpr.NeedsGroupBy(f))
                    {
                        error("Field " + peekTkn.val + " must be Group By, First( ), etc.", peekTkn);
                        throw new LoggedException();
                    }
                    // Inside a query clause the field is part of the SQL text and is not selected
                    // separately.
                    if (!pi.inTailExpr)
                        target.RowTpl.RowsExpr.AddField(f);
                }
            }

            // target is the template whose rows hold the field; it stays the path's template for
            // bare names.
            pi.leftNode = new FieldExpr(pi.leftNode, join, name, target, 0, token);
            return true;
        }

        /// <summary>
        /// Resolves a field reached through join-one relations, taken from the table of the last
        /// relation in pi.JoinOne. Each relation in that chain is made part of the row template's
        /// joins, reusing a join with the same prefix and marking it as a left join, or adding a
        /// new one.
        /// </summary>
        private bool IsRelationField()
        {
            string name = pi.ident.val;
            if (!IsDot(pi.dot, ".", "!")) return false;

            Join join;
            string prefix;

            Relationship relation = pi.JoinOne.Last();
            prefix = relation.RelationName;

            if (!IsFieldName(relation.ToTable, name)) { error(name + " is not a field in " + relation.RelationName, token); throw new LoggedException(); }
            if (pi.foreignForm != null) { error(name + " is in another Form. It cannot be referenced through a join-one relation", token); throw new LoggedException(); }
            // The dot before the field is stored as ".".
            pi.dot.val = ".";

            join = null;
            // Prefixes are compared without case; a relation missing from the join list extends
            // the join chain with a join-one relation step.
            foreach (Relationship r in pi.JoinOne)
            {
                join = null;
                foreach (Join jn in pi.RowTpl.RowsExpr.joinList)
                    if (jn.prefix.ToUpper() == r.RelationName.ToUpper())
                    {
                        join = jn;
                        jn.leftJoin = true;
                        break;
                    }
                if (join == null)
                {
                    pi.RowTpl.RowsExpr.JoinChain = new RelationExpr(pi.RowTpl.RowsExpr.JoinChain, Operator.JO, r, token);
                    join = new Join(r.RelationName, r.ToTable, r, true);
                    pi.RowTpl.RowsExpr.joinList.Add(join);
                }
            }
            // The field is selected under the last relation's name as prefix.
            Field f = new Field { fieldName = name, prefix = prefix, tableName = join.table.Name };
            pi.RowTpl.RowsExpr.AddField(f);
            if (pi.RowTpl.RowsExpr.RecordSet != null && pi.RowTpl.RowsExpr.exprGroupby.Count > 0)
            {
                error("IsRelationField - should be Group By: " + pi.RowTpl.Name + "!" + VisEngine.curTplProp.Name + " ." + name, token);
                throw new LoggedException();
            }

            pi.leftNode = new FieldExpr(pi.leftNode, join, name, pi.RowTpl, 0, token);
            return true;
        }

        /// <summary>
        /// Resolves a relation step such as "Orders -&lt; Lines" into a join on the path's record
        /// set. The relation is found either after a join prefix ("prefix.relation") or by name
        /// alone, which must be unique. The arrow is corrected to match the relation's cardinality
        /// and decides between left and inner join.
        /// </summary>
        private bool IsRelation()
        {
            if (pi.inTailExpr) return false;
            // Only the four relation arrows can come before a relation; relations are not allowed
            // inside SQL text.
            if (!IsDot(pi.dot, "-<", "=<", ">-", ">=")) return false;
            Token firstDot = pi.dot;
            ResetPeek();
            Token peekTkn = Peek();
            string prefix = pi.ident.val;
            string name = peekTkn.val;
            Join join = null;
            Relationship relation = null;
            pi.tblPrefix = null;

            // As in IsField, a prefix is looked up in this path's record set first, then in the
            // row template's rows.
            if (!(pi.leftNode is RecordSetExpr) || !(pi.leftNode as RecordSetExpr).HasPrefix(prefix, out join, pi))
            {
                if (pi.RowTpl != null && pi.RowTpl.RowsExpr != null) pi.RowTpl.RowsExpr.HasPrefix(prefix, out join, pi);
            }

            if (join != null)
            {
                pi.tblPrefix = pi.ident;
                pi.state = PathState.RelationPrefix;

                // A name that is already a join prefix must be followed by "." and the relation
                // name.
                Expect(".", pi.tblPrefix.val + " is already a relation in the path");
                pi.dot = token;
                Expect(TkKind.Ident);
                pi.ident = token;
                pi.dot = null;
                if (!IsRelationName(name, prefix, out relation))
                    { error(name + " is not a relation in " + prefix, token); throw new LoggedException(); }
            }
            else
            {
                // Without a prefix the step's own name is the relation; it is searched in this
                // path's record set, then in the row template's rows.
                name = prefix;
                int numberOfJoins = 0;

                if (pi.leftNode is RecordSetExpr) numberOfJoins = (pi.leftNode as RecordSetExpr).HasRelation(name, out relation);
                if (numberOfJoins > 1) { error("Relation name occurs in more than one table", token); return false; }

                if (numberOfJoins == 0 && pi.RowTpl != null)
                    numberOfJoins = pi.RowTpl.RowsExpr.HasRelation(name, out relation);
                if (numberOfJoins > 1) { error("Relation name occurs in more than one table", token); return false; }
                if (numberOfJoins == 0) return false;

            }

            // "-<" and ">-" give left joins, "=<" and ">=" inner joins.
            string arrow = firstDot.val;
            CardinalityType c = relation.Cardinality;
            Operator jType = Operator.LJ;
            bool allreadyLeftJoin = true;

            // Each arrow is flipped to the other direction when the relation's cardinality does
            // not fit: for example "-<" on a relation that is not one-to-many becomes ">-".
            switch (arrow)
            {
                case "-<"://manyJoinInner:
                    if (c != CardinalityType.onemany) arrow = ">-";
                    break;
                case "=<"://oneJoinInner:
                    if (c != CardinalityType.onemany) arrow = ">=";
                    jType = Operator.IJ;
                    allreadyLeftJoin = false;
                    break;
                case ">-"://oneJoinLeft
                    if (c != CardinalityType.manyone) arrow = "-<";
                    break;
                case ">="://manyJoinLeft
                    if (c != CardinalityType.manyone) arrow = "=<";
                    jType = Operator.IJ;
                    allreadyLeftJoin = false;
                    break;
            }
            // The corrected arrow is written back into the token, so the formula text shows it.
            firstDot.val = arrow;

            Expression oldjcExpr = null;

            RecordSetExpr rs = pi.leftNode as RecordSetExpr;
            if (rs == null)
                rs = new RecordSetExpr(tpl.FormTpl.Name + "_" + tpl.FormTpl.cloneID.ToString() + "_" + tpl.Name, tpl);
            else
                oldjcExpr = rs.JoinChain;

            if (!(pi.leftNode is RecordSetExpr))
            {
                error("Cannot join with the left side", token);
                throw new LoggedException();
            }

            // The new join step wraps the previous join chain, so the chain lists the relations in
            // path order.
            RelationExpr jcExpr = new RelationExpr(oldjcExpr, jType, relation, token);

            // lastTable always moves to the joined table; primaryTable moves only along a
            // one-to-many relation, where the joined side has the many rows.
            rs.lastTable = relation.ToTableName;
            if (c == CardinalityType.onemany) rs.primaryTable = relation.ToTableName;

            rs.JoinChain = jcExpr;
            // The join's left-join flag is true for "-<" and ">-" and false for the inner-join
            // arrows.
            Join jn = new Join(relation.RelationName, relation.ToTable, relation, allreadyLeftJoin);

            rs.joinList.Add(jn);

            pi.leftNode = rs;
            pi.state = PathState.RecordSet;
            pi.dot = null;
            pi.toTableName = relation.ToTableName;
            return true;
        }

        /// <summary>
        /// A field name counts when the table's Columns dictionary contains it.
        /// </summary>
        private bool IsFieldName(Table tbl, string fieldName)
        {
            return tbl.Columns.ContainsKey(fieldName);
        }

        /// <summary>
        /// Accepts an aggregate keyword such as Sum or Count, with no dot or with "." or "!" before
        /// it. The row template must have rows with Group By. Aggregates over another form are
        /// rejected, and a nested aggregate is reported and refused.
        /// </summary>
        private bool IsAggregate()
        {
            // The keyword flags come from the Keywords table through the token's keyType.
            if ((pi.dot == null || IsDot(pi.dot, "!", ".")) && ((pi.ident.keyType & KeyType.Aggregate) > 0))
            {
                if (pi.foreignForm != null)
                {
                    error("Not possible to aggregate data from another form. Use a Designer property in the other form.", token);
                    throw new LoggedException();
                }
                if (pi.aggregateName != null) { error("Not possible to have nested aggregate functions.", token); return false; }
                if (pi.RowTpl == null || !(pi.RowTpl.RowsExpr != null) || pi.RowTpl.RowsExpr.exprGroupby.Count == 0) { error(pi.ident.val + " needs Rows and Group By", token); throw new LoggedException(); }

                pi.aggregateName = pi.ident.val;
                // Inside a query clause the aggregate stays SQL text, so only its name is
                // recorded.
                if (pi.inTailExpr) return true;

                // Outside a clause the AggregateCall is named "Aggr" plus count + 1, the name
                // Primary gives the field it adds for the argument, so the first aggregate is
                // Aggr1.
                pi.leftNode = new AggregateCall(pi.leftNode, "Aggr" + (pi.RowTpl.RowsExpr.aggregateFields.Count + 1).ToString(), token);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Relations are looked up in the first data map only.
        /// </summary>
        private bool IsRelationName(string relationName, string prefix, out Relationship relation)
        {
            relation = VisEngine.DataMaps[0].getRelationship(relationName, prefix);
            return relation != null;
        }

        /// <summary>
        /// Resolves a template property or a built-in one. Index, Last, Name and Param are handled
        /// first, then template functions, then designer and value properties. A property whose
        /// formula is a Find continues into the found template, optionally followed by "!Bundle",
        /// and moves the path to Control state.
        /// </summary>
        private bool IsProperty(out Type resultType)
        {
            resultType = null;
            if (pi.dot != null && !IsDot(pi.dot, "!", ".")) return false;

            // After a control step the property belongs to the template the path reached;
            // otherwise to this template.
            Template useTemplate = tpl;
            if (pi.state == PathState.Control) useTemplate = pi.Tpl;

            string ident = pi.ident.val.ToUpperInvariant();

            // Parameters ...
            switch (ident)
            {
                // Index, Last and Name are read at runtime from the node on the left and end as
                // values.
                case "INDEX":
                    pi.leftNode = new IndexExpr(pi.leftNode, token);
                    pi.state = PathState.Value;
                    return true;
                case "LAST":
                    pi.leftNode = new LastExpr(pi.leftNode, token);
                    pi.state = PathState.Value;
                    return true;
                case "NAME":
                    pi.leftNode = new NameExpr(pi.leftNode, token);
                    pi.state = PathState.Value;
                    return true;
                // Param takes an optional "[expr]" and a further subscript, and stays in Property
                // state for indirect steps.
                case "PARAM":
                    Expression ex = null;
                    pi.state = PathState.Property;
                    if (La.val == "[")
                    {
                        PathInfo.brackets.Push("]");
                        Get();
                        defaultExpr(ref ex);
                        Expect("]");
                        PathInfo.brackets.Pop();
                        pi.state = PathState.Property;
                    }
                    pi.leftNode = new ParamExpr(pi.leftNode, ex, token);
                    subscript();
                    return true;
            }

            // A template function is only a match when "(" follows; otherwise the name is tried as
            // a property below.
            MethodInfo mi = IsFuncPropName(useTemplate, pi.ident.val);
            if (mi != null)
            {
                resultType = mi.ReturnType;
                pi.state = PathState.Function;
                if (La.val == "(")
                {
                    // Bundle takes a template property reference instead of ordinary arguments.
                    if (pi.ident.val.ToUpper() == "BUNDLE") sourceBundle(mi);
                    else functionCall(mi, false);

                    // A call returning a component or a BundleRef can be followed by further
                    // control steps.
                    if (resultType == typeof(VisComponent) || resultType == typeof(BundleRef)) pi.state = PathState.Control;
                    else pi.state = PathState.Value;
                    return true;
                }
            }

            PropInfo p;
            TplProperty prop = TplProperty.GetTemplateProperty(useTemplate, pi.ident.val, out p);
            if (prop == null) return false;

            // A designer property has no PropInfo; it is referenced by its component property
            // index and has type object.
            if (p == null)
            {
                int cmpPropIndex = useTemplate.DesignProperties[pi.ident.val].cmpPropIndex;
                pi.leftNode = new DesignPropRef(pi.leftNode, cmpPropIndex, prop, token);
                resultType = typeof(object);
            }
            else if (p is ValueInfo)
            {
                PropertyInfo setter = (p as ValueInfo).PropertySetter;
                pi.leftNode = new ValPropertyRef(pi.leftNode, p.propIndex, setter, prop, token);
                resultType = setter.PropertyType;
            }

            // An ordinary property ends here in Property state, which lets IsIndirect handle
            // further "." and "!" steps.
            if (!prop.findProp)
            {
                pi.state = PathState.Property;
                return true;
            }

            // From here on we only have: [ ], !, . , Find-prop

            Template oldTpl = pi.Tpl;
            Template newTpl = null;
            // The Find property is recorded for later steps of this path.
            pi.tplProp = prop;

            // If the template property has a subscript, we won't know at compile time which Find-template it refers to.
            subscript();

            newTpl = prop.getTargetTpl();
            if (newTpl == null)
            {
                error(prop.Name + " doesn't refer to a template.", la);
                return false;
            }

            // Later steps resolve against the template the Find formula targets.
            pi.Tpl = newTpl;
            // Peek starts from the lookahead, so the first Peek below returns the name after the
            // dot and the second the token after that name.
            ResetPeek();

            // Is the result of the Find-prop a record, i.e. not Bundle(A ! B)
            if (IsDot(la, ".", "!") && Peek().val.ToUpper() == "BUNDLE" && Peek().val != "(")
            {
                if (!prop.findProp)
                    error("The target property must have a Find formula.", la);

                if (pi.leftNode is Subscript)
                    error("Bundle cannot be used with a subscripted Find-property. Use " + prop.Name + "[i] ! Bundle(A ! B) instead.", la);

                pi.Tpl = oldTpl;

                // Consumes the dot and Bundle; the path stays on the property's own template.
                Get(); Get();
                pi.leftNode = new BundleExpr(pi.leftNode, token);
                pi.state = PathState.Control;
            }
            else if (prop.findProp)
                pi.state = PathState.Control;
            else
                pi.state = PathState.Value;

            return true;
        }
        #endregion HandleName

        /// <summary>
        /// Returns the setter MethodInfo of a template function by name, or null when the template
        /// type has none.
        /// </summary>
        public MethodInfo IsFuncPropName(Template tpl, string propName)
        {
            FunctInfo fnf;
            if (tpl.Info.FunctionByName.TryGetValue(propName, out fnf))
            {
                return fnf.PropertySetter;
            }
            return null;
        }

        /// <summary>
        /// Accepts a form name after Forms, with an optional "( expr )" argument, and makes it the
        /// path's foreign form. The name is replaced by its registered spelling. Later steps then
        /// build foreign references, and fields, aggregates and assignments into that form are
        /// refused.
        /// </summary>
        private bool IsForm()
        {
            String frmName = pi.ident.val;
            if (!IsFormName(ref frmName)) return false;

            Expression es = null;
            // The argument is read inside parentheses with ")" on the bracket stack for error
            // hints.
            if (La.val == "(")
            {
                PathInfo.brackets.Push(")");
                Get();
                defaultExpr(ref es);
                Expect(")");
                PathInfo.brackets.Pop();
            }
            pi.leftNode = new FormsExpr(frmName, es, token);
            // foreignForm makes IsTemplate return a ForeignTplOrPropRef for the next name.
            pi.foreignForm = frmName;
            return true;
        }

        /// <summary>
        /// Accepts a template name, with no dot or "." or "!" before it. In another form the name
        /// is kept as a reference resolved at runtime; in this form it must name an active
        /// template, whose rows become the path's rows.
        /// </summary>
        private bool IsTemplate()
        {
            if (pi.dot != null && !IsDot(pi.dot, ".", "!")) return false;

            // Templates of another form are not checked at compile time.
            if (pi.foreignForm != null)
            {
                pi.leftNode = new ForeignTplOrPropRef(pi.leftNode, pi.ident.val, token);
                return true;
            }

            Template tp;
            if (pi.Tpl.FormTpl.Templates.TryGetValue(pi.ident.val, out tp) && !tp.Ignore)
            {
                // In a Find On clause each side must refer to its own template; pi.block names the
                // template that belongs on the other side of "=".
                if (pi.block == tp && pi.Tpl != tp) error("A reference to " + tp.Name + " must be on the other side of =", token);

                pi.Tpl = tp;
                pi.RowTpl = tp.RowTpl;
                pi.leftNode = new TemplateRefExpr(pi.leftNode, pi.Tpl, token);
                // In a Rows formula a template reference must be the whole formula.
                if (pi.state == PathState.Rows) { Expect(TkKind.EOL); }
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when t is an operator token whose text equals one of the given strings; null and
        /// non-operator tokens give false.
        /// </summary>
        private bool IsDot(Token t, params string[] dot)
        {
            if (t == null || t.kind != TkKind.Operator) return false;
            foreach (string s in dot)
                if (t.val == s)
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the table of that name from the first data map, or null.
        /// </summary>
        private Table IsTableName(string tableName)
        {
            Table t = null;
            VisEngine.DataMaps[0].Tables.TryGetValue(tableName, out t);
            return t;
        }

        /// <summary>
        /// Tells whether a form of that name is registered in VisEngine.Forms and, when it is,
        /// replaces frmName through VisEngine.FormNames.
        /// </summary>
        public static bool IsFormName(ref string frmName)
        {
            List<FormTemplate> forms = null;
            if (!VisEngine.Forms.TryGetValue(frmName, out forms)) return false;
            VisEngine.FormNames.TryGetValue(frmName, out frmName);
            return true;
        }

        #endregion Formula

        #region VisFiles

        /// <summary>
        /// Reads a map file in two passes over one token chain. The first pass reads the modes, the
        /// database header and the table headers, creating the DataMap and registering aliases;
        /// Reset then rewinds to the first table and the second pass reads each table with its
        /// relations, so a relation can join a table declared further down. Any exception is shown
        /// in a message box and gives false.
        /// </summary>
        public static bool OpenMapFile(string path)
        {
            StreamReader rd = null;
            // Numbers and dates in the file are converted with codeCulture, the culture set on
            // this thread here.
            Thread.CurrentThread.CurrentCulture = VisEngine.codeCulture;
            try
            {
                FileInfo fi = new FileInfo(path);
                string fullName = fi.FullName;
                rd = new StreamReader(fullName);
                // This constructor leaves pi alone and reads ahead at once from the reader.
                Parser vp = new Parser(rd, false);

                // For example, "C:\app\demo.map" gives ApplicationDirectory "C:\app\" and MapFile
                // "demo". The folder ends at the last backslash or slash; a dot must follow it.
                int ind = path.LastIndexOfAny(new[] { '\\', '/' }) + 1;
                VisEngine.ApplicationDirectory = path.Substring(0, ind);
                VisEngine.MapFile = path.Substring(ind, path.LastIndexOf(".") - ind);

                // First pass: modes, database header and table headers.
                vp.ReadAllExceptRelations();
                // Rewinds to the token after the database header; the tokens already read stay
                // linked in memory.
                vp.Reset();
                // Second pass: tables and their relations.
                vp.ReadTablesAndRelations();
                rd.Close();
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("Map file \"" + path + "\" " + e.Message);
                if (rd != null) rd.Close();
                return false;
            }
        }

        /// <summary>
        /// Sets all three cursors back to startTableSpecs, so Get and Peek follow the existing
        /// links instead of reading again.
        /// </summary>
        private void Reset()
        {
            pt = tokens = la = startTableSpecs;
        }

        /// <summary>
        /// First map-file pass: skips leading blank lines, reads the mode lines, then for each
        /// Database section reads table headers up to the next Database keyword or the end.
        /// </summary>
        private void ReadAllExceptRelations()
        {
            while (la.kind == TkKind.EOL) Get();

            try
            {
                Modes();
                while (!la.EOF)
                {
                    // A malformed Database header stops the pass.
                    if (!DataBaseSpec()) break;
                    // Remembered so Reset can return here for the second pass.
                    startTableSpecs = la;
                    while (la.val.ToUpper() != "DATABASE" && !la.EOF)
                    {
                        string tbl_name;
                        TableSpec(out tbl_name, CurrentDBName);
                        // Relation lines are skipped in this pass, up to and including the next
                        // separator line.
                        JumpSeparatorLine();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Reads lines of the form "Mode: values" until a line starting with "--". Each mode sets
        /// VisEngine or SystemItems values; any error logs a message and skips the rest of that
        /// line through the Return label, and reading goes on with the next line. The separator
        /// line is consumed at the end.
        /// </summary>
        private void Modes()
        {
            while (la.val != "--" && !la.EOF)
            {
                chainStart = la;
                if (!VismExpect(TkKind.Ident))
                {
                    ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, null, null, "Expected a mode name", la);
                }
                else
                {
                    string modeKey = token.val.ToUpper();
                    string modeName = token.val;
                    float zoom;
                    // Every mode name must be followed by a colon.
                    if (!VismExpect(":"))
                    {
                        ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected a colon", la);
                        goto Return;
                    }
                    switch (modeKey)
                    {
                        // LimitedRows: true or false, a comma, and a whole number.
                        case "LIMITEDROWS":
                            if (!VismExpect(TkKind.Ident))
                            {
                                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected \"true\" or \"false\"", la); goto Return;
                            }
                            if (token.val.ToUpper() == "TRUE") VisEngine.LimitedRows = true;
                            else if (token.val.ToUpper() == "FALSE") VisEngine.LimitedRows = false;
                            else { ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected \"true\" or \"false\"", token); goto Return; }

                            if (!VismExpect(","))
                            {
                                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected a comma", la);
                                goto Return;
                            }
                            if (!VismExpect(TkKind.Long))
                            {
                                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected a number", la);
                                goto Return;
                            }
                            // Negative counts are made positive: -50 gives MaxRows 50.
                            VisEngine.MaxRows = Math.Abs((int)(token.obj));
                            break;

                        // InteractionMode: one of four mode names, compared without case against
                        // the enum's member names; an unknown name is logged and the line still
                        // needs its end.
                        case "INTERACTIONMODE":
                            if (!VismExpect(TkKind.Ident))
                            {
                                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected \"AsDesigner\", \"AsEndUser\", ...", la);
                                goto Return;
                            }

                            if (token.val.ToUpper() == VisEngine.interactionMode.AsDesigner.ToString().ToUpper())
                                VisEngine.InteractionMode = VisEngine.interactionMode.AsDesigner;
                            else if (token.val.ToUpper() == VisEngine.interactionMode.AsEndUser.ToString().ToUpper())
                                VisEngine.InteractionMode = VisEngine.interactionMode.AsEndUser;
                            else if (token.val.ToUpper() == VisEngine.interactionMode.DesignWithAlt.ToString().ToUpper())
                                VisEngine.InteractionMode = VisEngine.interactionMode.DesignWithAlt;
                            else if (token.val.ToUpper() == VisEngine.interactionMode.DesignWithControl.ToString().ToUpper())
                                VisEngine.InteractionMode = VisEngine.interactionMode.DesignWithControl;

                            else ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected \"AsDesigner\", \"AsEndUser\", ...", token);
                            break;

                        // SimulatedTime: true or false, a comma, a #date time# literal, and an
                        // optional comma with a number.
                        case "SIMULATEDTIME":
                            if (!VismExpect(TkKind.Ident))
                            {
                                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected \"true\" or \"false\"", la);
                                goto Return;
                            }
                            if (token.val.ToUpper() == "TRUE") VisEngine.simulatedTime = true;
                            else if (token.val.ToUpper() == "FALSE") VisEngine.simulatedTime = false;
                            else { ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected \"true\" or \"false\"", token); goto Return; }

                            if (!VismExpect(","))
                            {
                                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected a comma", la);
                                goto Return;
                            }
                            // The time must be a Time token, which ReadToken builds from text
                            // between "#" characters.
                            if (!VismExpect(TkKind.Time))
                            {
                                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected a datetime of the form: #28-02-2011 14:38:00#", la);
                                goto Return;
                            }
                            VisEngine.simulatedDateTime = (DateTime)token.obj;
                            // The increment is 0 unless a third value is given.
                            VisEngine.simulatedTimeIncrement = 0;

                            if (la.kind == TkKind.EOL) break;
                            if (!VismExpect(","))
                            {
                                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected a comma", la);
                                goto Return;
                            }
                            // The increment may be a whole or a decimal number; it is consumed
                            // here because the line end is checked after the switch.
                            if (la.kind == TkKind.Long) VisEngine.simulatedTimeIncrement = (int)(la.obj);
                            else if (la.kind == TkKind.Double) VisEngine.simulatedTimeIncrement = (double)(la.obj);
                            else { ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected a number", la); goto Return; }
                            Get();

                            break;
                        case "SIMULATEDUPDATE":
                            if (!VismExpect(TkKind.Ident))
                            {
                                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected \"true\" or \"false\"", la);
                                goto Return;
                            }
                            if (token.val.ToUpper() == "TRUE") VisEngine.simulatedUpdate = true;
                            else if (token.val.ToUpper() == "FALSE") VisEngine.simulatedUpdate = false;
                            else { ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected \"true\" or \"false\"", token); goto Return; }
                            break;

                        // Zoom needs a Double token, so "1.5" is accepted while "2" is a Long
                        // token and is rejected.
                        case "ZOOM":
                            if (!VismExpect(TkKind.Double)) { ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected a number", la); goto Return; }
                            zoom = (float)(double)(token.obj);
                            // Zero or negative values are accepted by the syntax but do not change
                            // the zoom.
                            if (zoom > 0)
                                SystemItems.Zoom = zoom;
                            break;

                        // ScreenSize: width, a comma and height, both whole numbers.
                        case "SCREENSIZE":
                            if (!VismExpect(TkKind.Long)) { ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected a number", la); goto Return; }
                            VisEngine.screenWidth = (int)(token.obj);
                            if (!VismExpect(",")) { ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected a comma", la); goto Return; }
                            if (!VismExpect(TkKind.Long)) { ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected a number", la); goto Return; }
                            VisEngine.screenHeight = (int)(token.obj);

                            break;

                        // StartUpForm: a bare form name; a quoted name is reported, and text after
                        // the name only gets a warning.
                        case "STARTUPFORM":
                            VisEngine.startUpForm = null;
                            if (VismExpect(TkKind.Ident))
                            {
                                VisEngine.startUpForm = token.val;
                                if (!(la.kind == TkKind.EOL)) ErrorLog.Log(ErrorMode.CompileTime, Priority.Warning, VisEngine.MapFile, modeName, null, "Expected the name of a form followed by end-of-line", la);
                            }
                            else
                                if (VismExpect(TkKind.String)) ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Write the form name without quotes", la);
                                else ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected the name of a form followed by end-of-line", la);
                            // Every StartUpForm line ends through Return, which skips what is left
                            // of the line including its end.
                            goto Return;
                        default:
                            {
                                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected a mode name, e.g. \"LimitedRows\", \"InteractionMode\", ...", token);
                                goto Return;
                            }
                    }
                    // After a complete mode the line must end; the block below runs only when it
                    // does not.
                    if (VismExpect(TkKind.EOL)) continue;
                    {
                        ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, modeName, null, "Expected end-of-line", la);
                        goto Return;
                    }
                }

            // Error exit for one mode line: the rest of the line is skipped and the loop goes on
            // with the next one.
            Return:
                SkipLine();
            }

            // The line of dashes that closes the mode section.
            SkipSeparatorLine();
        }

        /// <summary>
        /// Reads "Database: connection string", replaces VisEngine.DataMaps with one new DataMap
        /// holding that connection string, and derives CurrentDBName. Returns false on a malformed
        /// header after skipping its line, which ends the first pass.
        /// </summary>
        private bool DataBaseSpec()    // Returns true if another DB coming
        {
            chainStart = la;
            if (!VismExpect("Database"))
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.MsgBox, VisEngine.MapFile, null, null, "Expected \"Database:\"", la);
                SkipLine();
                return false;
            }
            else if (!VismExpect(":"))
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.MsgBox, VisEngine.MapFile, "Database", null, "Expected a colon", la);
                SkipLine();
                return false;
            }
            else if (!VismExpect(TkKind.Ident))
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.MsgBox, VisEngine.MapFile, "Database", null, "Expected a connection string", la);
                SkipLine();
                return false;
            }
            // The connection string is the first identifier plus every later token up to the line
            // end, each with its leading whitespace, so its spacing is kept.
            string connectionString = token.val;
            while (!(la.kind == TkKind.EOL))
            {
                Get();
                connectionString += token.space + token.val;
            }

            // Consumes the line end; a separator line must follow the header.
            Get();
            if (la.val != "--" && la.val != "-")
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, "Database", null, "Expected a separator line (----)", la);
                SkipLine();
            }
            else SkipSeparatorLine();

            // The connection of an earlier data map is disposed before the list is cleared, so
            // only one data map exists afterwards.
            if (VisEngine.DataMaps.Count > 0) VisEngine.DataMaps[0].Connection.Dispose();
            VisEngine.DataMaps.Clear();
            VisEngine.DataMaps.Add(new DataMap());
            currentDataMapIndex = 0;

            VisEngine.DataMaps[currentDataMapIndex].ConnectionString = connectionString;
            // The name starts after the last '=': for "Provider=X;Data Source=shop.db" begIndex is
            // 23, the backward search for a backslash from there finds none and gives -1, so
            // indexStart becomes 23 and CurrentDBName is "shop.db".
            int begIndex = connectionString.LastIndexOf("=") + 1;
            int indexStart = connectionString.LastIndexOf("\\", begIndex);
            if (indexStart < begIndex) indexStart = begIndex;
            int indexLen = connectionString.Length - indexStart;
            CurrentDBName = connectionString.Substring(indexStart, indexLen);
            return true;
        }

        /// <summary>
        /// Reads a table header "Table: Name [AS Alias]" in the first pass. The table must exist in
        /// the database, and an alias different from the name, compared without case, is registered
        /// with the data map. tbl_name returns the alias when one is given, or "" after a malformed
        /// header whose line is skipped.
        /// </summary>
        private void TableSpec(out String tbl_name, String db_name)
        {
            String aliasName = "";
            chainStart = la;

            if (!VismExpect("Table"))
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, db_name, null, "Expected \"Table\"", la);
            }
            else if (!VismExpect(":"))
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, db_name, null, "Expected a colon", la);
            }
            else if (!VismExpect(TkKind.Ident))
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, db_name, null, "Expected a table name", la);
            }
            else
            {
                tbl_name = token.val;
                aliasName = tbl_name;

                // A missing table is logged but the header is still read.
                if (!VisEngine.DataMaps[0].TableExists(tbl_name))
                    ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, db_name, "table " + tbl_name, "The table does not exist in the database", token);

                // "AS" without a following identifier leaves tbl_name as the table name.
                if (VismExpect("AS") &&
                VismExpect(TkKind.Ident))
                {
                    tbl_name = token.val;
                    if (aliasName.ToUpper() != tbl_name.ToUpper())
                        VisEngine.DataMaps[0].SetTableAliasName(tbl_name, aliasName);
                }
                if (!VismExpect(TkKind.EOL))
                {
                    ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, db_name, "table " + tbl_name, "Expected end-of-line", la);
                }
                return;
            }

            // Reached only when the header was malformed.
            SkipLine();
            tbl_name = "";
        }

        /// <summary>
        /// Second map-file pass: for each table header, reads relation lines until the next
        /// separator. After a broken header the table's lines are skipped up to its separator.
        /// Exceptions are logged through error.
        /// </summary>
        private void ReadTablesAndRelations()
        {
            try
            {
                while (!la.EOF)
                {
                    while (la.val.ToUpper() != "DATABASE" && !la.EOF)
                    {
                        ReadTable(out fromTableName, CurrentDBName);
                        // ReadTable returns "" after a malformed header.
                        if (fromTableName == "")             // If error occurred
                        {
                            while (la.val != "--" && !la.EOF) Get();
                            SkipSeparatorLine();
                        }
                        else
                        {
                            // Every line up to the separator is read as a relation of this table.
                            while (la.val != "--" && !la.EOF)
                                RelationSpec(fromTableName, CurrentDBName);

                            if (!la.EOF) SkipSeparatorLine(); else break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // error logs against tpl and tplProp, which are not set while a map file is read.
                error(e.Message, token);
            }
        }

        /// <summary>
        /// Reads a table header in the second pass. The table's name for its relations is the alias
        /// when "AS" is given, and "" after a malformed header whose line is skipped. Existence and
        /// aliases were already handled in the first pass.
        /// </summary>
        private void ReadTable(out String tbl_name, String db_name)
        {
            chainStart = la;
            if (!VismExpect("Table"))
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, db_name, null, "Expected \"Table\"", la);
            }
            else if (!VismExpect(":"))
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, db_name, null, "Expected a colon", la);
            }
            else if (!VismExpect(TkKind.Ident))
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, "Database " + db_name, null, null, "Expected a table name", la);
            }
            else
            {
                tbl_name = token.val;
                // The alias replaces the table name, so relations are attached under the alias.
                if (VismExpect("AS") && VismExpect(TkKind.Ident)) tbl_name = token.val;

                if (!VismExpect(TkKind.EOL))
                {
                    ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, db_name, "table " + tbl_name, "Expected end-of-line", la);
                }
                return;
            }

            SkipLine();
            tbl_name = "";
        }

        /// <summary>
        /// Reads one relation line: "Name: cardinality, join Table [AS Name] on condition". The
        /// relation name must be new for the source table, the target table must equal the relation
        /// name unless "AS Name" repeats it, and each "Prefix.Field" in the condition is checked by
        /// CheckField. A Relationship is created with the join text and key lists; errors skip the
        /// rest of the line.
        /// </summary>
        private void RelationSpec(String fromTableName, String db_name)
        {
            chainStart = la;
            // The key lists are shared fields, so they are emptied for each relation.
            fromKeyNames.Clear();
            toKeyNames.Clear();

            if (!VismExpect(TkKind.Ident))
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, db_name, "table " + fromTableName, "Expected a relation name", la);
                SkipLine();
                return;
            }
            relationName = token.val;

            if (!VismExpect(":"))
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, "table " + fromTableName, "relation " + relationName, "Expected a colon", la);
                SkipLine();
                return;
            }

            // A second relation of the same name on the same table is rejected.
            if (VisEngine.DataMaps[currentDataMapIndex].GetRelation(fromTableName, relationName) != null)
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, "table " + fromTableName, "relation " + relationName,
                    "This relation exists already in table " + fromTableName, token);
                SkipLine();
                return;
            }

            // The cardinality is the text of all tokens up to the comma: "1:m" arrives as "1", ":"
            // and "m" and is joined back to "1:m".
            string cardinalityText = "";
            while (la.val != "," && la.kind != TkKind.EOL)
            {
                Get();
                cardinalityText += token.val;
            }

            // "one" and "m:1" give many-to-one, "many" and "1:m" one-to-many, "1:1" one-to-one and
            // "m:m" many-to-many; matching is case-sensitive.
            switch (cardinalityText)
            {
                case "one":
                    cardinality = CardinalityType.manyone;
                    break;
                case "many":
                    cardinality = CardinalityType.onemany;
                    break;
                case "1:1":
                    cardinality = CardinalityType.oneone;
                    break;
                case "1:m":
                    cardinality = CardinalityType.onemany;
                    break;
                case "m:1":
                    cardinality = CardinalityType.manyone;
                    break;
                case "m:m":
                    cardinality = CardinalityType.manymany;
                    break;
                default:
                    ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, "table " + fromTableName, "relation " + relationName, "Expected 1:m, m:m, 1:1 or m:1", token);
                    SkipLine();
                    return;
            }
            // Consumes the comma after the cardinality.
            Get();
            if (!VismExpect("join"))
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, "table " + fromTableName, "relation " + relationName, "Expected \"join\"", la);
                SkipLine();
                return;
            }

            if (!VismExpect(TkKind.Ident))
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, "table " + fromTableName, "relation " + relationName, "Expected a table name", la);
                SkipLine();
                return;
            }
            toTableName = token.val;

            startJoinSnippet = la;

            // "AS" must be followed by the relation name itself, compared without case.
            if (la.val.ToUpper() == "AS")
            {
                Get();
                if (!VismExpect(TkKind.Ident) || token.val.ToUpper() != relationName.ToUpper())
                {
                    ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, "table " + fromTableName, "relation " + relationName, "Expected the relation name", la);
                    SkipLine();
                    return;
                }
            }
            else if (toTableName.ToUpper() != relationName.ToUpper())
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, "table " + fromTableName, "relation " + relationName,
                        "Unknown table name. Use \"AS " + toTableName + "\" to rename the table", token);
                SkipLine();
                return;
            }

            if (!VismExpect("on"))
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, "table " + fromTableName, relationName, "Expected \"on\"", la);
                SkipLine();
                return;
            }

            // Every identifier directly followed by "." is a field reference, so "Orders.Id" is
            // checked and its field recorded as a key.
            while (!(la.kind == TkKind.EOL))
            {
                Get();
                if (token.kind == TkKind.Ident && la.val == ".")
                    CheckField();
            }
            // The join text starts with the bracketed target table and continues with the source
            // tokens after its name: "Lines: 1:m, join OrderLine AS Lines on Orders.Id =
            // Lines.OrderId" gives "join [OrderLine] AS Lines on Orders.Id = Lines.OrderId".
            string joinCondition = "join [" + toTableName + "]";
            Token start = startJoinSnippet;
            while (start != la)
            {
                joinCondition += start.space + start.val;
                start = start.next;
            }

            // A condition that uses no field of one side is logged, and the Relationship is still
            // created.
            if (fromKeyNames.Count == 0)
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, "table " + fromTableName, "relation " + relationName,
                    "No fields in " + fromTableName + " are used for the join", token);

            if (toKeyNames.Count == 0)
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, "table " + fromTableName, "relation " + relationName,
                    "No fields in " + relationName + " are used for the join", token);

            // The key lists are passed to the new Relationship as they stand after this line.
            Relationship rel = new Relationship(relationName, fromTableName, toTableName, cardinality, joinCondition, fromKeyNames, toKeyNames, VisEngine.DataMaps[currentDataMapIndex]);

            if (!VismExpect(TkKind.EOL))
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, "table " + fromTableName, "relation " + relationName, "Expected end-of-line", la);
                SkipLine();
            }
        }

        /// <summary>
        /// Checks a "Prefix.Field" reference in a join condition, with the prefix in token and "."
        /// in la. The prefix must be the source table or the relation name, and the field must
        /// exist in the matching table. The field name is added to that side's key list once,
        /// compared without case.
        /// </summary>
        private bool CheckField()
        {
            string fromOrTo = token.val;
            // Consumes the "." between prefix and field.
            Get();

            if (!VismExpect(TkKind.Ident))
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, "table " + fromTableName, "relation " + relationName, "Expected a field name", la);
                return false;
            }
            string fieldName = token.val;

            // The source table is matched by name; a field of the joined table is written with the
            // relation name as prefix.
            if (fromOrTo.ToUpper() == fromTableName.ToUpper())
            {
                if (!VisEngine.DataMaps[currentDataMapIndex].FieldExists(fromOrTo, fieldName))
                {
                    ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, "table " + fromTableName, "relation " + relationName, fieldName + " is not a field in " + fromOrTo, la);
                    return false;
                }
                // Duplicates are ignored, so "Orders.Id" used twice yields one key.
                if (!fromKeyNames.Contains(fieldName, StringComparer.OrdinalIgnoreCase)) fromKeyNames.Add(fieldName);
            }
            else if (fromOrTo.ToUpper() == relationName.ToUpper())
            {
                if (!VisEngine.DataMaps[currentDataMapIndex].FieldExists(toTableName, fieldName))
                {
                    ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, "table " + fromTableName, "relation " + relationName, fieldName + " is not a field in " + toTableName, la);
                    return false;
                }
                if (!toKeyNames.Contains(fieldName, StringComparer.OrdinalIgnoreCase)) toKeyNames.Add(fieldName);
            }
            else
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, "table " + fromTableName, "relation " + relationName,
                    "Expected " + fromTableName + " or " + relationName + " as table name", la);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Skips to the next line starting with dashes, over those dashes and the line end after
        /// them. The tokenizer reads "-----" as "--", "--" and "-", so both texts count as
        /// separator parts. Each loop stops at the end of input.
        /// </summary>
        private void JumpSeparatorLine()        // Is used for jumping from table to table
        {
            chainStart = la;
            // Everything before the separator, such as relation lines in the first pass, is
            // skipped unread.
            while (la.val != "--" && la.val != "-")
            {
                if (la.EOF) return;
                Get();
            }
            // The second loop also stops at a line end, which the final Get consumes.
            while ((la.val == "--" || la.val == "-") && !(la.kind == TkKind.EOL))
            {
                if (la.EOF) return;
                Get();
            }
            if (la.EOF) return;
            Get();
        }

        /// <summary>
        /// Consumes a line of dashes and its line end; any other text on the line is logged and
        /// skipped.
        /// </summary>
        private void SkipSeparatorLine()   // Is used for jumping from database to database
        {
            chainStart = la;
            while (la.val == "--" || la.val == "-") Get();
            // Only dashes may appear on a separator line.
            if (!(la.kind == TkKind.EOL))
            {
                ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, VisEngine.MapFile, null, null, "Expected a separator line (----)", la);
                while (!(la.kind == TkKind.EOL)) Get();
            }
            Get();
        }

        /// <summary>
        /// Skips the rest of the current line and consumes its line end.
        /// </summary>
        private void SkipLine()
        {
            while (!(la.kind == TkKind.EOL)) Get();
            Get();
        }

        /// <summary>
        /// Consumes the lookahead when its text equals s without case and returns true; otherwise
        /// consumes nothing and logs nothing, leaving the report to the caller.
        /// </summary>
        private bool VismExpect(String s)
        {
            if (s.ToUpper() != la.val.ToUpper()) return false;
            Get();
            return true;
        }

        /// <summary>
        /// Consumes the lookahead when it has the given kind.
        /// </summary>
        private bool VismExpect(TkKind n)
        {
            if (!(la.kind == n)) return false;
            Get();
            return true;
        }

        /// <summary>
        /// Needs both the kind and the text; s must already be upper case, since only the token
        /// text is converted.
        /// </summary>
        private bool VismExpect(TkKind n, string s)
        {
            if ((la.kind == n) && (s == la.val.ToUpper()))
            {
                Get();
                return true;
            }
            return false;
        }

        /// <summary>Opens the Vis file and reads all templates into VisEngine's Form["frmName"].Template["TplName"]</summary>
        static public FormTemplate OpenVisFile(string formName)
        {
            // The file is opened as "Name.vis" relative to the application directory set by
            // OpenMapFile.
            Directory.SetCurrentDirectory(VisEngine.ApplicationDirectory);
            if (!IsFormName(ref formName)) return null;

            // Unknown form names return null before any file is opened.
            using (StreamReader r = new StreamReader(formName + ".vis"))
            {
                Parser p = new Parser(r, false);
                // The static template and form names are set to the form name before reading;
                // error reports use them.
                tplName = frmName = formName;
                p.tpl = p.frm = new FormTemplate(frmName);
                p.tplProp = null;
                p.ReadVisFile();
                r.Close();

                return p.frm;
            }
        }

        /// <summary>
        /// Reads a .vis file into frm: the first line names the form and may carry a comment, the
        /// form's properties follow up to a line of dashes, then each template has a header "Type:
        /// name [Ignore]" and its properties up to the next dashes. A broken header still produces
        /// a template, a yellow Label, so the rest of the file can be read. Exceptions are logged,
        /// and isDirty is cleared in both cases.
        /// </summary>
        private void ReadVisFile()
        {
            string headerText = null;
            // The form's Name property holds the form name as its formula.
            tplProp = tpl.valPropArray[VisComponent.NameID];
            tplProp.Formula = frmName.TrimEnd();

            // Text before the first line break is held as the leading whitespace of that line-end
            // token; when it is not blank it becomes the form's comment and part of the Name
            // formula.
            if (la.kind == TkKind.EOL)
            {
                if (!String.IsNullOrWhiteSpace(la.space))
                {
                    tplProp.startChain = null;
                    frm.Comment = la.space.TrimEnd();
                    tplProp.Formula = frmName + " " + frm.Comment;
                }
                Get();
            }

            try
            {
                // The form's own properties come first, up to its separator line.
                TemplateSpec(frm);
                while (!la.EOF)
                {
                    string tplType = null;
                    string tplName = "Dummy";
                    string error = null;
                    Token newStartChain = la;

                    // bOut starts collecting at the header's first token, so the header text can
                    // be kept as written.
                    StartOut(la); headerText = token.space.Trim();
                    #region Header
                    PropInfo p;
                    if (la.kind != TkKind.Ident)
                    {
                        error = "Expects a component type";
                    }
                    else
                    {
                        tplType = la.val;
                        Get();
                        if (la.val != ":")
                        {
                            error = "Expects colon";
                        }
                        else
                        {
                            Get();
                            if (la.kind != TkKind.Ident)
                            {
                                error = "Expects name";
                            }
                            else
                            {
                                tplName = la.val;
                                // A template name must differ from other templates and from form
                                // property names.
                                if (frm.Templates.ContainsKey(tplName)) error = "Template name \"" + tplName + "\" used already";
                                else if (TplProperty.GetTemplateProperty(frm, tplName, out p) != null)
                                    error = "Template name \"" + tplName + "\" is also a Form property";
                            }
                        }
                    }
                    #endregion

                    // Prevent multiple Templates with the same name
                    if (error != null)
                    {
                        // An erroneous header gets a free name by appending _1, _2 and so on; for
                        // a duplicate "lbl" the name becomes "lbl_1" if that is free. A header
                        // that gave no name uses "Dummy".
                        int j = 0;
                        string baseName = tplName;
                        while (frm.Templates.ContainsKey(tplName) || TplProperty.GetTemplateProperty(frm, tplName, out p) != null)
                        {
                            tplName = baseName + "_" + ++j;
                        }
                    }

                    tpl = null;
                    // A form cannot contain another form.
                    if (tplType != null && tplType.ToUpper() == "VISFORM") error = "A VisForm cannot be on a Form";
                    else
                    {
                        tpl = CreateTemplate(tplType == null ? "Label" : tplType, tplName, frm);
                        if (tpl == null) error = "Component type \"" + tplType + "\" not found";
                    }

                    // Any header that could not produce a template becomes a yellow Label whose
                    // Text shows the header's first token followed by " ?".
                    if (tpl == null || tplType == null)
                    {
                        tpl = CreateTemplate("Label", tplName, frm);
                        VisEngine.CreateOrSetTemplatePropertyNoLock(tpl, "BackColor", "Color.Yellow");
                        VisEngine.CreateOrSetTemplatePropertyNoLock(tpl, "Text", "\"" + newStartChain.val + " ?\"");
                    }
                    tpl.Comment = headerText;

                    // The header line is skipped and the template's Name chain is rebuilt as a
                    // name token followed by the line's last token, whose text is replaced with "'
                    // Was: " and the original header, so the Name formula reads like "lbl_1 ' Was:
                    // Label: lbl".
                    if (error != null)
                    {
                        while (!(la.kind == TkKind.EOL)) Get();
                        Get();
                        // The name token is new and links to the consumed token, whose text is
                        // replaced below.
                        newStartChain = new Token(lineCount);
                        newStartChain.next = token;
                        newStartChain.kind = TkKind.Ident;
                        newStartChain.space = "";
                        newStartChain.val = tplName;
                        token.space = " ' Was: ";
                        token.val = bOut.ToString().Trim();
                        headerText = tplName + " ' Was: " + bOut.ToString().Trim();
                    }
                    else
                    {
                        // bOut now collects from the name token, so the Name formula holds the
                        // name and any trailing words of the line.
                        StartOut(La); newStartChain = la;
                        Get();
                        // Ignore marks the template as inactive; lookups such as IsTemplate and
                        // findFormula skip it.
                        if (la.val.ToUpper() == "IGNORE") { tpl.Ignore = true; Get(); }

                        // Anything else after the name is logged but kept in the formula.
                        if (!(la.kind == TkKind.EOL))
                            this.error("Unexpected symbol", la);

                        while (!(la.kind == TkKind.EOL)) Get();
                        Get();

                        headerText = bOut.ToString();
                    }

                    // The Name property gets the header text as its formula and the header tokens
                    // as its chain, so it can be parsed again from there.
                    tplProp = tpl.valPropArray[VisComponent.NameID];
                    tplProp.Formula = headerText.Trim();
                    tplProp.startChain = newStartChain;
                    // The consumed line end links to itself, ending the Name chain; reading goes
                    // on because Get advances from tokens, which already points past it.
                    token.next = token;

                    if (error != null)
                    {
                        this.error(error, newStartChain.next);
                    }

                    // An entry with the same name is replaced.
                    frm.Templates[tpl.Name] = tpl;
                    tpl.FormTpl = frm;
                    // The template's properties follow its header up to the next separator line.
                    TemplateSpec(tpl);
                }
                frm.FormTpl.isDirty = false;
            }
            catch (Exception e)
            {
                frm.FormTpl.isDirty = false;
                error(e.Message, token);
            }

            return;
        }

        /// <summary>
        /// a template spec occurs in a VisForm file
        /// after the template start or the form start. It may start with comments
        /// </summary>
        private void TemplateSpec(Template tplOrFrm)
        {
            PropInfo p = null;
            // Reads "Property: formula" lines until a line of dashes. Rejected names become
            // ErrorProperty_1, ErrorProperty_2 and so on, holding the original line as "' Was:
            // ..." so nothing is lost. Each property keeps its formula text and a token chain that
            // ends with an EOF token at its line end.
            while (!(la.val == "--") && !la.EOF)
            {
                string propName = "Dummy";
                string error = null;
                Token propStart = la;
                // bOut collects from the property name, so a rejected line can be reproduced.
                StartOut(la);
                TplProperty prop;
                string formulaText;
                if (la.kind != TkKind.Ident)
                {
                    error = "Expects property name";
                }
                else
                {
                    propName = la.val;
                    Get();
                    if (la.val != ":")
                    {
                        error = "Expects colon";
                    }
                    else
                    {
                        Get();

                        // Looked up before the checks, so duplicates and read-only properties can
                        // be detected.
                        prop = TplProperty.GetTemplateProperty(tplOrFrm, propName, out p);

                        // Name, Index and Last cannot be set in a property line, and Form cannot
                        // be set on the form. A property with a formula already, or a designer
                        // property without PropInfo, counts as used; a read-only property may
                        // appear only with an empty formula.
                        if (propName.ToUpper() == "NAME") { error = "The template name must be defined in this way: Label: lblName"; }
                        else if (propName.ToUpper() == "INDEX") { error = "Index is read-only"; }
                        else if (propName.ToUpper() == "LAST") { error = "Last is read-only"; }
                        else if (tplOrFrm == frm && propName.ToUpper() == "FORM") { error = "The Form name is not a property. It is the form's file name"; }
                        else if (prop != null && (prop.Formula != null || p == null))
                        {
                            string s = "";
                            if (propName == "BackColor" || propName == "Text") s = " (maybe to indicate an error)";
                            error = "Property name \"" + propName + "\" used already" + s;
                        }
                        else if (p != null && p.VisAttribute.ReadOnly && !(la.kind == TkKind.EOL)) { error = "Property name \"" + propName + "\" is read-only"; }
                    }
                }

                // Prevent empty or illegal property names. Has to be a property name because we want to preceed a formula with it
                if (error != null)
                {
                    // The first free ErrorProperty_n name is taken; with two repeated "Text:"
                    // lines the second becomes ErrorProperty_1.
                    int j = 1;
                    string backup = "ErrorProperty_" + j;
                    while ((TplProperty.GetTemplateProperty((tplOrFrm), backup, out p) != null))
                    {
                        backup = "ErrorProperty_" + ++j;
                    }
                    propName = backup;
                    prop = VisEngine.CreateOrSetTemplatePropertyNoLock(tplOrFrm, propName, null);

                    while (!(la.kind == TkKind.EOL)) Get();
                    Get();
                    // The chain of the error property starts at the consumed line end, whose text
                    // becomes the "' Was:" comment.
                    prop.startChain = propStart = token;
                    token.space = " ' Was: ";
                    token.val = bOut.ToString().Trim();
                    token.lines = 0;
                    formulaText = " ' Was: " + bOut.ToString().Trim();

                    this.error(error, token);
                }
                else
                {
                    // The property is created or reused on the template, and its formula chain
                    // starts at the first token after the colon.
                    prop = VisEngine.CreateOrSetTemplatePropertyNoLock(tplOrFrm, propName, null);
                    prop.startChain = propStart = la;
                    StartOut(la);

                    // One leading space is removed, so "Text: 5" stores the formula "5".
                    if (la.space.StartsWith(" ")) la.space = la.space.Remove(0, 1);

                    while (!(la.kind == TkKind.EOL))
                    {
                        Get();
                        // Tokenizer errors in the formula, such as a bad number, are logged while
                        // the text is still kept.
                        if (token.error != null) this.error(token.error, token);
                    }

                    // A formula whose first token is Find is flagged at load time, before it is
                    // compiled.
                    if (prop.startChain.val.ToUpper() == "FIND") prop.findProp = true;
                    Get();

                    formulaText = bOut.ToString();
                }
                // Trailing whitespace is removed from the stored formula.
                prop.Formula = formulaText.TrimEnd();

                // The line end becomes a self-linked EOF token, so parsing this property from its
                // startChain stops at its own line.
                token.next = token;
                token.EOF = true;
            }

            // The separator line is read after the last property; its first token is kept for the
            // error position.
            Token t = token;
            while (la.val == "--" || la.val == "-") Get();

            if (!(la.kind == TkKind.EOL))
            {
                error("A separator line must consist of only --- (minuses)", t);
                while (!(la.kind == TkKind.EOL)) Get();
            }
            // An error on the token after the separator line is reported too.
            if (la.error != null) error(la.error, la);

            Get();
        }

        /// <summary>
        /// Creates a template of a registered component type, or returns null when
        /// VisEngine.ComponentByName has no such type.
        /// </summary>
        public static Template CreateTemplate(string tplType, string tplName, FormTemplate frmTpl)
            {
                ComponentInfo type;
                if (VisEngine.ComponentByName.TryGetValue(tplType, out type))
                    return new Template(tplName, (type), frmTpl);
                return null;
            }
        #endregion

        #region CreateTokens

        /// <summary>
        /// Parser for map and .vis files: it reads the first token and peeks one ahead, so the next
        /// token is already linked for Get.
        /// </summary>
        public Parser(TextReader r, bool cut)
        {
            cutToken = cut;
            rd = r;
            pt = tokens = la = NextToken();
            Peek();
        }

        /// <summary>
        /// The lookahead, checked against the end of partial input: a comment token switches to
        /// FreeText, and a cut token sets pi.la and throws CutException instead of being returned.
        /// Code uses La where a cut must stop parsing and la where the token is read again.
        /// </summary>
        public Token La
        {
            get
            {
                if (la.comment) pi.state = PathState.FreeText;
                if (!la.cutToken)
                    return la;

                // A cut token with a tokenizer error, such as an unterminated string, is treated
                // as a value for completion.
                if (la.error != null) pi.state = PathState.Value;
                pi.la = la;
                throw new CutException();
            }
            set { la = value; }
        }

        #region Error
        /// <summary>
        /// Logs an error at the given token.
        /// </summary>
        public void error(string message, Token t)
        {
            error(message, t, Priority.Error);
        }
        public void error(string message, Token t, bool Warning)
        {
            error(message, t, Warning ? Priority.Warning : Priority.Error);
        }

        /// <summary>
        /// Logs a compile-time error against the current template and property. In cut mode an
        /// error at the lookahead is moved to the token after it and dropped when that token is the
        /// end of input; an error while la is the cut token only changes la's kind to Operator and
        /// logs nothing.
        /// </summary>
        public void error(string message, Token t, Priority p)
        {
            if (cutToken)
            {
                if (la == t)
                {
                    ResetPeek();
                    t = Peek();
                    if (t.EOF) return;//Expressions will throw a LoggedException
                }
                // Changing the kind keeps the cut token from being parsed as the kind it had,
                // without logging an error for incomplete input.
                if (la.cutToken)
                {                    // Don't use 'error(message, la)' else there will be a new cut
                    la.kind = TkKind.Operator;
                    return;
                }
            }
            ErrorLog.Log(ErrorMode.CompileTime, Priority.Error, tpl, tplProp, message, t, 0);
        }

        #endregion Error

        /// <summary>
        /// Reads one character into c and peeks the next into p. The line counters go up when the
        /// character being left behind is a newline, so a token that spans lines counts them in
        /// t.lines.
        /// </summary>
        private char Read(Token t)
        {
            if (c == '\n') { lineCount++; t.lines++; }
            cInt = rd.Read(); c = (char)cInt;
            pInt = rd.Peek(); p = (char)pInt;
            return c;
        }
        /// <summary>
        /// Reads one token, with its leading whitespace, line breaks and comments collected in
        /// t.space. A line break ends in an EOL token unless only blank or comment lines follow
        /// before more input. Identifiers, numbers, #date# literals, quoted strings and one- or
        /// two-character operators follow; conversion errors are stored in t.error instead of
        /// thrown.
        /// </summary>
        private Token ReadToken()
        {
            Token t = new Token(lineCount);
            // bSpace holds the leading text, bVal the token as written, and bStr the content of a
            // string.
            StringBuilder bSpace = new StringBuilder();
            StringBuilder bVal = new StringBuilder();
            StringBuilder bStr = new StringBuilder();

            while (true)
            {
                // In cut mode, when the input ends before another character, the token is the cut
                // point and carries an empty text.
                if ((pInt < 0) && cutToken) { t.cutToken = true; t.EOF = true; goto Return; }
                // A newline switches to the Comment section, which decides whether a line end
                // token is produced.
                if (Read(t) == '\n') { bSpace.Append(c); goto Comment; }
                // The end of input gives an EOL token marked EOF.
                if (cInt < 0) { t.kind = TkKind.EOL; t.EOF = true; if (cutToken) { t.cutToken = true; } goto Return; }
                if (!Char.IsWhiteSpace(c)) break;
                bSpace.Append(c);
            }

            // A quote character starts a comment that runs to the end of the line and becomes part
            // of t.space.
            if ((c == '\'')) { bSpace.Append(c); goto FindNewLine; }
            goto Literal;

        // After a line break, further whitespace and whole comment lines are absorbed into
        // t.space; the first character of real text ends the token as an EOL. So blank and comment
        // lines collapse into one EOL token.
        Comment:
            while (true)
            {
                if ((p == '\n') || Char.IsWhiteSpace(p))
                {
                    Read(t);
                    bSpace.Append(c);
                }
                else
                {
                    // The end of input after a line break ends the EOL token as EOF.
                    if (pInt < 0)
                    {
                        Read(t); t.kind = TkKind.EOL; t.EOF = true;
                        if (cutToken) { t.cutToken = true; }
                        goto Return;
                    }
                    else if (p == '\'')
                    {
                        // A comment line after the break is absorbed, starting with its quote
                        // character.
                        Read(t); bSpace.Append(c);
                        break;
                    }
                    else
                    {
                        // Real text follows, so the token is an EOL that ends before that text,
                        // which starts the next token.
                        t.kind = TkKind.EOL;
                        goto Return;
                    }
                }
            }

        // The comment flag stays set when the comment reaches the end of input with no newline, so
        // a cut inside it gives the FreeText state.
        FindNewLine:
            t.comment = true;

            while ((Read(t) != '\n') && !(cInt < 0))
                bSpace.Append(c);
            // A newline closes the comment, and the Comment section then checks the next line.
            if (c == '\n') { bSpace.Append(c); t.comment = false; }

            goto Comment;

        // Identifiers start with a letter and go on with letters, digits or underscores.
        Literal:
            if (Char.IsLetter(c))
            {
                t.kind = TkKind.Ident;
                bVal.Append(c);

                while (Char.IsLetterOrDigit(p) || p == '_')
                {
                    Read(t);
                    bVal.Append(c);
                }
                // In cut mode an identifier that ends the input is itself the cut token, so
                // completion can extend it.
                if ((pInt < 0) && cutToken) { t.cutToken = true; }
            }
            else if (Char.IsDigit(c))
            {
                // Numbers start as Long and become Double on a "." or an exponent; "12.5E-3" is
                // read in full, with a sign allowed right after E.
                t.kind = TkKind.Long;
                bVal.Append(c);
                while (Char.IsDigit(p) || p == '.' || p == 'E' || p == 'e')
                {
                    Read(t);
                    bVal.Append(c);
                    if (c == 'E' || c == 'e')
                    {
                        t.kind = TkKind.Double;

                        if (p == '-' || p == '+')
                        {
                            Read(t);
                            bVal.Append(c);
                        }
                    }
                    if (c == '.') t.kind = TkKind.Double;
                }
                t.val = bVal.ToString();

                try
                {
                    // Whole numbers go through Convert.ToInt32 and decimals through codeCulture. A
                    // value that fails, such as "3000000000" as Int32 or "1.2.3" as Double, gets
                    // obj 1 or 1.0 and the error "Not a number".
                    t.obj = t.kind == TkKind.Double ? t.obj = Convert.ToDouble(t.val, VisEngine.codeCulture) : t.obj = Convert.ToInt32(t.val);
                }
                catch
                {
                    if (t.kind == TkKind.Double) t.obj = 1.0;
                    else t.obj = 1;
                    t.error = "Not a number";
                }
            }
            else if (c == '#')									// Time
            {
                // A Time token runs from "#" to the next "#" on the same line; the text between is
                // converted with codeCulture.
                t.kind = TkKind.Time;
                bVal.Append(c);
                while (p != '#')
                {
                    // A missing closing "#" on the line sets an error and ends the token before
                    // the line break.
                    if ((p == '\n') || (pInt < 0))
                    {
                        t.obj = new DateTime(1990, 1, 1);
                        t.error = "DateTime cannot continue across line break";
                        goto Return;
                    }

                    Read(t);
                    bVal.Append(c);
                }
                Read(t);
                bVal.Append(c);
                t.val = bVal.ToString();
                try
                {
                    t.obj = Convert.ToDateTime(t.val.Substring(1, t.val.Length - 2), VisEngine.codeCulture);
                }
                catch
                {
                    t.obj = new DateTime(1990, 1, 1);
                    t.error = "Wrong DateTime format";
                }
            }

            else if (c == '"')
            {
                // val keeps the quotes as written, while obj holds the content with each doubled
                // quote reduced to one: "a""b" has the content a"b.
                t.kind = TkKind.String;
                bVal.Append(c);

                while (true)
                {
                    if ((p == '\n') || (pInt < 0))
                    {
                        if (cutToken) t.cutToken = true;
                        t.error = "Text cannot continue across line break";
                        break;
                    }
                    Read(t);
                    bVal.Append(c);

                    // A doubled quote is an escaped quote and the loop goes on; a single quote
                    // ends the string.
                    if (c == '"')
                        if (p != '"') break; else { Read(t); bVal.Append(c); }

                    bStr.Append(c);
                }

                // An unterminated string keeps the content read up to the line end and carries the
                // error.
                t.obj = bStr.ToString();
            }

            else
            {
                // Every other character is a one-character operator, or one of the pairs "--",
                // "-<", "-=", "=<", ">-", ">=", "<=" and "<>".
                t.kind = TkKind.Operator;
                bVal.Append(c);
                if (c == '-' && (p == '-' || p == '<' || p == '=') || c == '=' && p == '<' || c == '>' && (p == '-' || p == '=') || c == '<' && (p == '=' || p == '>'))
                {
                    Read(t); bVal.Append(c);
                }
            }

        Return:

            t.val = bVal.ToString();
            t.space = bSpace.ToString();
            // Identifiers get their keyword flags; TryGetValue leaves None for other words.
            if (t.kind == TkKind.Ident) Keywords.TryGetValue(t.val, out t.keyType);

            return t;
        }

        /// <summary>
        /// Returns the next token, dropping a line end when the next line continues the formula.
        /// The EOL is kept before "--", at the end of input, and before "Name :", which starts a
        /// property or header line. Otherwise the next token is returned with the line break text
        /// prepended to its space, so "a +" followed by "b" on the next line forms one formula.
        /// </summary>
        private Token NextToken()
        {
            Token t = ReadToken();

            if (t.kind != TkKind.EOL)
                return t;

            Token tEOL = t;
            // The tokens read ahead here are linked to the EOL through next, so Get and Peek
            // follow them instead of reading again.
            Token tMin = t.next = ReadToken();
            String s = tMin.val;

            if (s == "--" || tMin.EOF) return t;
            // An identifier followed by ":" starts a new property or template header, so the line
            // end stays.
            if (tMin.kind == TkKind.Ident)
            {
                tMin.next = ReadToken();
                if (tMin.next.val == ":") return t;
            }

            // The line break text moves into the next token's space, so formula text rebuilt from
            // tokens keeps it.
            tMin.space = tEOL.space + tMin.space;

            return tMin;
        }

        /// <summary>
        /// True when s starts with a letter and contains only letters, digits and underscores;
        /// "a_1" passes, while "1a" and the empty string fail.
        /// </summary>
        public static bool IsIdent(string s)
        {
            if (s.Length == 0) return false;
            char[] sIn = s.ToCharArray();
            if (!Char.IsLetter(sIn[0])) return false;

            for (Int32 i = 1; i < sIn.Length; i++)
            {
                if (!Char.IsLetter(sIn[i]) && !Char.IsDigit(sIn[i]) && sIn[i] != '_') return false;
            }
            return true;
        }

        /// <summary>
        /// Source text collected by Get from the token at startOut on, with the original spacing.
        /// </summary>
        StringBuilder bOut = new StringBuilder();
        /// <summary>
        /// When la reaches this token, Get restarts bOut with the token's leading space.
        /// </summary>
        Token startOut = null;

        /// <summary>
        /// Consumes the lookahead: token becomes la, and la moves to the linked next token or reads
        /// a new one. bOut grows by the consumed token's text and the next token's leading space.
        /// On a cut token CutException is thrown with pi.la set; an EOF token is consumed but la
        /// does not advance past it.
        /// </summary>
        public void Get()
        {
            if (token != null)
            {
                // Reaching startOut begins a fresh collection with only its leading space.
                if (la == startOut)
                {
                    bOut = new StringBuilder();
                    bOut.Append(la.space);
                }
                else
                {
                    bOut.Append(token.val);
                    bOut.Append(la.space);
                }
            }
            // The cut token is never consumed, which stops parsing at the end of the partial
            // input.
            if (la.cutToken) { if (la.comment) pi.state = PathState.FreeText; pi.la = la; throw new CutException(); }
            token = la;
            // At EOF la and token are the same token from here on.
            if (token.EOF) return;

            // A new token is read only when no token is linked yet; re-parsed chains and peeked
            // tokens are followed.
            if (tokens.next == null)
            {
                Token t0 = tokens;
                pt = tokens = la = NextToken();
                t0.next = la;
            }
            else
                pt = tokens = la = tokens.next;
        }

        /// <summary>
        /// Marks the token at which bOut starts collecting the next time Get reaches it.
        /// </summary>
        public void StartOut(Token t)
        {
            startOut = t;
        }

        /// <summary>
        /// Consumes a token of kind n or fails. At the cut token the expected kind is handed to
        /// VisIntelliSense and CutException is thrown; otherwise the state's hint is logged and
        /// LoggedException thrown.
        /// </summary>
        public void Expect(TkKind n)
        {
            if (la.kind == n)
                Get();
            else
            {
                // The expected kind is what completion offers at the cut point.
                if (la.cutToken)
                {
                    VisIntelliSense.expectedSymbol = n.ToString();
                    formulaError = true;
                    if (la.comment) pi.state = PathState.FreeText; pi.la = la;
                    throw new CutException();
                }
                error(ExpectText(), la);
                formulaError = true;
                throw new LoggedException();
            }
        }

        /// <summary>
        /// Consumes the text s without case or fails with the given message. At the cut token it
        /// throws CutException, naming s as the expected symbol unless the cut is inside a comment.
        /// </summary>
        private void Expect(String s, String message)
        {
            if (la.cutToken)
            {
                if (la.comment) pi.state = PathState.FreeText; else VisIntelliSense.expectedSymbol = s; pi.la = la;
                throw new CutException();
            }
            if (s.ToUpper() == la.val.ToUpper())
                Get();
            else
            {
                if (la.cutToken)
                {
                    formulaError = true;
                    throw new LoggedException();
                }
                error(message, la);
                formulaError = true;
                throw new LoggedException();
            }
        }
        /// <summary>
        /// Consumes the text s without case or logs "Expects s" and throws LoggedException.
        /// </summary>
        private void Expect(String s)
        {
            // At the cut token the expected symbol is recorded for completion before the
            // comparison.
            if (la.cutToken) { if (la.comment) pi.state = PathState.FreeText; else VisIntelliSense.expectedSymbol = s; }
            if (s.ToUpper() == la.val.ToUpper())
                Get();
            else
            {
                error("Expects " + s, la);
                formulaError = true;
                throw new LoggedException();
            }
        }

        /// <summary>
        /// Builds the "expected" message for the current pi.state; for the Rows property the
        /// Unknown and Control states name tables and relations.
        /// </summary>
        string ExpectText()
        {
            switch (pi.state)
            {
                case PathState.Init:
                    return "Expects an operand (field, property, 123, \"abc\") or a unary operator (Init, -, Not)";
                case PathState.Not:
                    return "Expects an operand (field, property, 123, \"abc\") or a unary operator (-, Not)";
                case PathState.Unary:
                    return "Expects an operand (field, property, 123, \"abc\") or - ";
                case PathState.ExpectPrimary:
                    return "Expects  an operand, e.g. field, property, 123, \"abc\"";
                case PathState.Unknown:
                    // In the Rows formula, outside query clauses, the first step can only be a
                    // table or Main.
                    if (!pi.inTailExpr && tplProp.Name.ToUpper() == "ROWS") return "Expects a table or \"Main\"";
                    return "Expects a field, property, table, function, etc.";
                case PathState.Forms:
                    return "Expects a Form name (a short file name)";
                case PathState.Control:
                    if (!pi.inTailExpr && tplProp.Name.ToUpper() == "ROWS") return "Expects a relation name";
                    return "Expects a field, property, relation, function or [ ]";
                case PathState.Property:
                    return "Expects [ ], property, or an operator, e.g. =, +, &, And" + Bracket();
                case PathState.Function:
                    return "Expects ( )";
                case PathState.Map:
                    return "Expects a table";
                case PathState.RecordSet:
                    return "Expects a relation name or Where, Group By . . .";
                case PathState.Record:
                    return "Expects a field name or relation";
                case PathState.Field:
                    return "Expects an operator, e.g. =, +, &, And" + Bracket();
                case PathState.Aggregate:
                    return "Expects (field)";
                case PathState.Templates:
                    return "Expects a Form name";
                case PathState.FormTpl:
                    return "Expects a property name or template name";
                case PathState.Template:
                    return "Expects a property name";
                case PathState.System:
                    return "Expects a function, e.g. Refresh or Sin";
                case PathState.Value:
                    return "Expects an operator, e.g. =, +, &, And" + Bracket();
                case PathState.ExpectSymbol:
                    return "Expects " + VisIntelliSense.expectedSymbol;
                default:
                    return "Unexpected symbol";
            }
        }

        /// <summary>
        /// Appends the innermost bracket or separator that may close the current construct: inside
        /// "( )" the hint gains ", )".
        /// </summary>
        string Bracket()
        {
            if (PathInfo.brackets.Count == 0) return ""; else return ", " + PathInfo.brackets.Peek();
        }

        /// <summary>
        /// Moves the peek cursor one token ahead of its last position, reading and linking a new
        /// token when none is linked yet. The first call after ResetPeek returns the token after
        /// la.
        /// </summary>
        public Token Peek()
        {
            if (pt.next == null)
            {
                pt = pt.next = NextToken();
            }
            else
                pt = pt.next;


            return pt;
        }
        /// <summary>
        /// Sets the peek cursor back to the lookahead.
        /// </summary>
        public void ResetPeek()
        {
            pt = tokens;
        }
        #endregion CreateTokens

        /// <summary>
        /// Rebuilds source text from a token chain, each token with its leading whitespace. It
        /// stops after the first EOF token or at a null link, so a property chain gives its formula
        /// text up to its own line end.
        /// </summary>
        public static string GetFormulaFromTokens(Token t)
        {
            StringBuilder bValue = new StringBuilder(200);

            while (t != null)
            {
                bValue.Append(t.space);
                bValue.Append(t.val);
                // The EOF token's text is included before the loop ends.
                if (t.EOF) break;
                t = t.next;
            }
            return bValue.ToString();
        }
    }
}

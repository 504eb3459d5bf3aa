/*
 * Expression nodes that the vis engine interpreter evaluates to resolve references to other
 * templates, bundles, parents and joins, to call functions through reflection, and to build SQL
 * text. Most Eval methods first write the static VisEngine.curComponent, curExprToken or
 * curTemplate fields, which later logging and nested evaluations read as the current position. A
 * function call is evaluated in two steps: the left node (FunctionProperty or SystemFunction)
 * yields a MethodObject that pairs a MethodInfo with a target, and FunctionCall then binds the
 * arguments and invokes it. The SQL nodes take a StringBuilder from their left node and append one
 * clause (WHERE, GROUP BY, HAVING, ORDER BY), while ParentJoin builds a whole aliased sub-select.
 */
namespace VisTool
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using System.Linq;



    /// <summary>
    /// Links a Join to the template it targets and holds the key fields used on each side, plus a
    /// relation name built from the form, clone and join.
    /// </summary>
    public class ControlJoin
    {
        public string TargetFormName;

        public string ADORelationID;

        public Template TargetTpl;

        public Join join;

        public List<Field> sourceFields;
        public List<Field> targetFields;

        public ControlJoin(string formName, Template targetTpl, Join join)
        {
            TargetFormName = formName;

            TargetTpl = targetTpl;
            this.join = join;

            // The name is built by joining four parts with underscores. For example, form "F1",
            // cloneID 2, template "T" and join prefix "j" give "F1_2_T_j".
            ADORelationID = TargetFormName + "_" + TargetTpl.FormTpl.cloneID + "_" + TargetTpl.Name + "_" + join.prefix;
            // With an explicit relation, the source and target keys come from its From and To key
            // lists. Otherwise both fields point at the same KeyList of the joined table.
            if (join.relation != null)
            {
                sourceFields = join.relation.FromKeyFields;
                targetFields = join.relation.ToKeyFields;
            }
            else sourceFields = targetFields = join.table.KeyList;
        }
    }

    /// <summary>
    /// Accessing a foreign Template
    /// the syntax would be Form_<formName>_Template_<tplName>
    /// 
    /// This AST Node is for internal use by the Interpreter (vis engine)
    /// 
    /// </summary>
    public class ForeignTemplateRef : Expression
    {
        private Expression leftNode;

        private string targetTplName;

        public ForeignTemplateRef(Expression e, string tplName, Token t)
        {
            this.leftNode = e;
            this.targetTplName = tplName;
            this.token = t;
        }

        /// <summary>
        /// Finds the component of another template in the same form that corresponds to the
        /// component reached through the left node.
        /// </summary>
        public override object Eval(VisComponent context, Template tpl)
        {
            VisEngine.curComponent = context;
            VisEngine.curExprToken = token;

            // The left node must evaluate to a VisComponent. Its bundle's template supplies the
            // form that is searched for the target template name.
            VisComponent currContext = (VisComponent)leftNode.Eval(context, tpl);
            FormTemplate targetForm = currContext.Bundle.template.FormTpl;


            Template targetTemplate;
            // An unknown name and a template marked Exclude both count as not found.
            if (targetForm.Templates.TryGetValue(targetTplName, out targetTemplate) == false || targetTemplate.Exclude == true)
            {
                throw new Exception("Cannot locate " + targetTplName + " in form " + targetForm.Name);
            }
            // Instances are created on demand, so the target template has components to match
            // against before the search starts.
            if (targetTemplate.Updated == false)
            {
                VisEngine.CreateInstances(targetTemplate);
            }
            // go backwards to find the corresponding control to the current one

            while (currContext != null)
            {
                Template currTemplate = currContext.Bundle.template;
                // Tries the current component and then each parent bundle in turn. The first match
                // wins, and reaching a null parent means no match, which raises the exception
                // below.
                var cmpnt = TemplateRefExpr.FindTargetControl(currContext, targetTemplate);
                if (cmpnt != null)
                {
                    return cmpnt;
                }
                currContext = currContext.Bundle.Parent;
            }

            throw new Exception(targetTplName + " has no components");

        }
    }

    /// <summary>
    /// Accessing a Bundle
    /// </summary>
    public class FindBundle : Expression
    {
        private int targetCount;

        public Expression leftNode;

        public FindBundle(Expression e, int targetCount, Token t)
        {
            this.targetCount = targetCount;
            this.leftNode = e;
            this.token = t;
        }

        public override object Eval(VisComponent context, Template tpl)
        {

            var cmp = leftNode.Eval(context, tpl) as VisComponent;
            if (cmp == null) return null;

            // Returns the entry at the fixed index targetCount in the component's FindRefs. A left
            // value that is not a VisComponent gives null, with no indexing.
            return cmp.FindRefs[targetCount];

        }
    }

    /// <summary>
    /// To access a ParentBundle
    /// 
    /// This class is for internal use only
    /// The notation for Parent in the syntax is 
    ///  FORM_<FORM_NAME>.TEMPLATE_<TEMPLATE_NAME>.PARENT_PROPERTY_<TEMPLATE_NAME>_<JOIN_NAME>_PROP_<PROPERTY>
    /// </summary>
    public class ParentExpr : Expression
    {
        public ParentExpr(Token t)
        {
            this.token = t;
        }
        public override object Eval(VisComponent context, Template tpl)
        {
            // Yields the parent bundle of the calling component's own bundle. The token is kept
            // only for error reporting.
            return context.Bundle.Parent;

        }
    }

    /// <summary>
    /// To access a parent property from the immediate Bundle's ParentBundle property
    /// A call to ParentBundle in a Join of a Template will return null, since the outcome is a BundlePropValue(which doesn't exist at level of join)
    /// Use the ParentProperty method instead
    /// 
    /// Syntax as follows:
    /// FORM_<FORM_NAME>.TEMPLATE_<TEMPLATE_NAME>.PARENT_PROPERTY_<TEMPLATE_NAME>_<JOIN_NAME>_PROP_<PROPERTY>
    /// 
    /// </summary>
    public class ParentPropertyExpr : Expression
    {
        private Expression leftNodeInst;

        public ParentPropertyExpr(Expression left, Token t)
        {
            this.leftNodeInst = left;
            this.token = t;
        }
        public override object Eval(VisComponent context, Template tpl)
        {
            VisEngine.curComponent = context;

            // The left node is expected to yield a VisComponent. Its template's instances are
            // created first if not yet updated, and only then is the bundle's Parent read.
            var cmp = (leftNodeInst.Eval(context, tpl) as VisComponent);
            if (!cmp.Bundle.template.Updated)
            {
                VisEngine.CreateInstances(cmp.Bundle.template);
            }
            return cmp.Bundle.Parent;


        }
    }

    /// <summary>
    /// This class is to invoke a function on a particular Bundle
    /// </summary>
    public class FunctionProperty : Expression
    {
        public MethodInfo MethodInfo;
        public Expression exp;
        public bool SQLsupport = false;

        public FunctionProperty(Expression e, MethodInfo method, Token t)
        {
            this.exp = e;
            MethodInfo = method;
            this.token = t;
        }

        protected FunctionProperty()
        {
        }

        /// <summary>
        /// Resolves the target that the method is bound to, but does not call it. FunctionCall does
        /// the invoking.
        /// </summary>
        public override object Eval(VisComponent context, Template tpl)
        {
            VisEngine.curComponent = context;
            VisEngine.curExprToken = token;

            var o = this.exp.Eval(context, tpl);

            // When the left side is a single component, the method is bound directly to it.
            if (o is VisComponent)
            {
                return new MethodObject { Method = MethodInfo, Instance = (VisComponent)o };
            }
            else
            {
                // Any other value is treated as a Template. The method is bound to the first
                // instance of the first bundle that has instances, and the result is null when no
                // bundle has any.
                var tpl1 = o as Template;
                for(int i=0; i <tpl1.bundles.Count; i++)
                {
                    if (tpl1.bundles[i].Instances.Count > 0)
                    {
                        return new MethodObject { Method = MethodInfo, Instance = tpl1.bundles[i].Instances[0] };
                    }
                }
                return null;
            }

        }
    }

    /// <summary>
    /// Pairs a reflected method with the object it is invoked on. A null Instance means the method
    /// is called without a target.
    /// </summary>
    class MethodObject
    {
        public System.Reflection.MethodInfo Method;
        public object Instance;
    }

    /// <summary>
    /// For invoking a system .NET function
    /// </summary>
    public class SystemFunction : FunctionProperty
    {
        public SystemFunction(MethodInfo methodInfo, bool SQLsupport, Token t)
        {
            MethodInfo = methodInfo;
            this.SQLsupport = SQLsupport;
        }
        public override object Eval(VisComponent context, Template tpl)
        {
            // Always returns a MethodObject with a null instance, and reflection accepts a null
            // target only for static methods.
            return new MethodObject { Method = MethodInfo, Instance = null };
        }
    }

    /// <summary>
    /// The function syntax is <complext_name>::<function_name>(param1, param2, ...),
    /// where complext_name can be a form_name, template_name or join_name
    /// This class handles both the internal and external functions
    /// </summary>
    public class FunctionCall : Expression
    {
        public Expression leftNode;

        public List<Expression> actualParams;

        public FunctionCall(Expression e, List<Expression> parameters, Token tk)
        {
            this.leftNode = e;
            this.actualParams = parameters;
            this.token = tk;
        }

        /// <summary>
        /// Evaluates the left node to a MethodObject, builds the argument array according to the
        /// method's declared parameter types, and invokes it.
        /// </summary>
        public override object Eval(VisComponent context, Template tpl)
        {
            VisEngine.curTemplate = tpl;

            VisEngine.curComponent = context;

            VisEngine.curExprToken = this.token;

            var methodObj = leftNode.Eval(context, tpl) as MethodObject;

            // A left node that does not yield a MethodObject is logged as a runtime error, and the
            // call evaluates to null.
            if (methodObj == null)
            {
                ErrorLogging.Log(ErrorMode.RunTime, Priority.Error, tpl, VisEngine.curTplProp,
                    "There is no component to carry out the function", this.token, 0);
                return null;
            }

            var method = methodObj.Method;
            var paramInfo = method.GetParameters();

            object[] objArray = new object[this.actualParams.Count];
            for (int i = 0; i < this.actualParams.Count; i++)
            {

                // Arguments are matched to parameters by position. A parameter typed Expression[]
                // receives the unevaluated array of a ParamArrayExpr, a parameter typed Expression
                // receives the node itself so the method can evaluate it later, and any other
                // parameter receives the evaluated value.
                var t = paramInfo[i].ParameterType;
                if (t == typeof(Expression[]))
                {
                    objArray[i] = (this.actualParams[i] as ParamArrayExpr).exprArray;
                }
                else if (t == typeof(Expression))
                {
                    objArray[i] = this.actualParams[i];
                }
                else
                {
                    objArray[i] = this.actualParams[i].Eval(context, tpl);
                }

                // Evaluating an argument can run nested expressions that overwrite the shared
                // engine fields, so they are restored after each argument.
                VisEngine.curTemplate = tpl;

                VisEngine.curComponent = context;

                VisEngine.curExprToken = this.token;

            }


            try
            {

                // MethodInfo.Invoke wraps exceptions thrown by the called method in a
                // TargetInvocationException. The catch rethrows the inner exception when there is
                // one, so callers see the method's own exception.
                return method.Invoke(methodObj.Instance, objArray);
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                    throw ex.InnerException;
                else
                    throw ex;
            }


        }

    }

    /// <summary>
    /// This is for accessing a Join of a particular Template
    /// Returns one of the expose fields from the clause JOIN ex1 expose(ex2.Supplier_Name)
    /// </summary>
    public class ControlJoinExpr : Expression
    {
        private Expression leftNode;

        private string ADOrelationID;

        private string targetForm;

        private string targetTemplate;


        public ControlJoinExpr(Expression e, string relationID, string frmName, string tplName, Token t)
        {
            this.leftNode = e;
            this.ADOrelationID = relationID;
            this.targetForm = frmName;
            this.targetTemplate = tplName;
            this.token = t;

        }
        /// <summary>
        /// Reads a value exposed by a join, following the named ADO.NET DataRelation from the
        /// component's current row to its parent row.
        /// </summary>
        public override object Eval(VisComponent context, Template tpl)
        {
            VisEngine.curComponent = context;

            var control = this.leftNode.Eval(context, tpl);

            VisEngine.curExprToken = this.token;

            DataRow row = null;
            var visCtl = control as VisComponent;
            if (visCtl.Row == null)
            {
                throw new Exception("There is no data row to access");
            }
            // Only the first parent row is used, and having no parent row gives null. The value
            // returned is the one in the last column of that row's table.
            DataRow[] parentRows = visCtl.Row.GetParentRows(ADOrelationID);
            if (parentRows == null || parentRows.Length == 0) return null;
            row = parentRows[0];
            return row[row.Table.Columns.Count - 1];

        }

    }


    /// <summary>
    /// Evaluating a parent sub-expression
    /// </summary>
    public class ParentJoin : Expression
    {
        /// <summary>
        /// Matches aliases such as "AS parent2 " in generated SQL and captures the number. The
        /// trailing whitespace is required for a match.
        /// </summary>
        static Regex regexNestedQuery = new Regex(@"AS\s+parent(?<generation>\d+)\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        static Regex regexSpace = new Regex(@"\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private Template tpl;

        Relationship relationShip;

        public ParentJoin(Template RowTpl, Relationship r, Token t)
        {
            tpl = RowTpl;

            relationShip = r;
            this.token = t;
        }


        /// <summary>
        /// Returns a StringBuilder holding "(SELECT [TOP n ]key1, key2 FROM joins [WHERE ..][GROUP
        /// BY ..][HAVING ..]) AS parentN " for the relationship's From key fields.
        /// </summary>
        public override object Eval(VisComponent context, Template childTemplate)
        {
            // The loop below assigns to the tpl field itself. After the first evaluation it points
            // at the first ancestor template with a Rows definition, and later evaluations start
            // from there.
            VisEngine.curExprToken = this.token;

            // Go back up until a Template which has control specified:
            while (tpl != null && tpl.Rows == null)
            {
                tpl = tpl.ParentTemplate;
            }

            StringBuilder strBuilder = new StringBuilder(250);

            // The default alias is used when the sub-query body contains no parentN alias of its
            // own.
            string parentName = "parent1";

            // if there is a parent sub-expression, then it has to have been resolved into a string
            strBuilder.Append("(SELECT ");

            try
            {
                // Supports the Top keyword for a template
                if (tpl.Rows.strTop != null)
                {
                    // The TOP text is inserted exactly as it is stored on the template's Rows.
                    strBuilder.Append("TOP " + tpl.Rows.strTop + " ");
                }

                bool firstField = true;
                // Each key field is written as prefix.fieldName, separated by commas.
                foreach (Field f in relationShip.FromKeyFields)
                {
                    if (!firstField)
                    {
                        strBuilder.Append(", ");
                    }
                    else firstField = false;
                    strBuilder.Append(f.prefix + "." + f.fieldName);
                }

                strBuilder.Append(" FROM ");

                {
                    // create the body of the subquery
                    StringBuilder subselectStrBuilder = new StringBuilder(250);
                    // join clause
                    subselectStrBuilder.Append(tpl.Rows.JoinChain.Eval(context, tpl).ToString());
                    // where clause
                    if (tpl.Rows.exprWhere != null)
                        subselectStrBuilder.Append(" WHERE " + tpl.Rows.exprWhere.Eval(context, tpl).ToString());
                    // group by clause
                    if (tpl.Rows.exprGroupby.Count > 0)
                        subselectStrBuilder.Append(" GROUP BY " + tpl.Rows.CalculateGroupBy(context, tpl));
                    // having clause
                    if (tpl.Rows.exprHaving != null)
                        subselectStrBuilder.Append(" HAVING " + tpl.Rows.exprHaving.Eval(context, tpl).ToString());

                   

                    // The body is built separately so it can be scanned for aliases before being
                    // appended.
                    string sql = subselectStrBuilder.ToString();

                    // Check the query for nested parentX aliases and pick the next generation.
                    
                    if (regexNestedQuery.IsMatch(sql))
                    {
                        // The new alias is one higher than the largest number found in the body.
                        // For example, a body containing "AS parent1 " and "AS parent3 " gives the
                        // alias "parent4".
                        var generations = regexNestedQuery.Matches(sql)
                                                    .OfType<Match>()
                                                        .Select(s => Convert.ToInt32(s.Groups["generation"].Value));
                        int maxGeneration = generations.Max();

                        parentName = "parent" + (maxGeneration + 1);
                    }

                    strBuilder.Append(sql);
                    strBuilder.Append(") AS " + parentName + " ");
                }
             
            }
            catch (Exception ex)
            {
                // Any failure while building is logged, not thrown, and the partly built text is
                // still returned.
                ErrorLogging.Log(ErrorMode.RunTime, Priority.Error, tpl, VisEngine.curTplProp, ex.Message, VisEngine.curExprToken, 0);
            }

            // The result is a StringBuilder, which is the type the WHERE, GROUP BY, HAVING and
            // ORDER BY nodes cast their left operand to.
            return strBuilder;


        }
    }

 

    /// <summary>
    /// This queryBuilder is to construct a valid SQL statement
    /// </summary>
    public class WhereExpr : Expression
    {

        public Expression eLeft, eRight;

        public WhereExpr(Expression left, Expression right)
        {
            this.eLeft = left;
            this.eRight = right;
        }
        /// <summary>
        /// Appends a WHERE clause to the SQL text built by the left node. The left node must yield
        /// a StringBuilder.
        /// </summary>
        public override object Eval(VisComponent context, Template tpl)
        {
            VisEngine.curComponent = context;
            var leftStr = eLeft.Eval(context, tpl) as StringBuilder;
            // The left text is copied into a new builder with trailing whitespace removed, so the
            // builder returned by the left node is not changed. For example, "SELECT a FROM t "
            // becomes "SELECT a FROM t WHERE " followed by the right side, whose text is not
            // trimmed.
            leftStr = new StringBuilder(leftStr.ToString().TrimEnd());
            leftStr.Append(" WHERE ");
            leftStr.Append(eRight.Eval(context, tpl).ToString());

            return leftStr;

        }

    }

    /// <summary>
    /// This queryBuilder is to construct a valid SQL statement
    /// </summary>
    public class GroupbyExpr : Expression
    {

        public Expression exp, tails;

        public GroupbyExpr(Expression e, Expression expTails)
        {
            this.exp = e;
            this.tails = expTails;
        }
        /// <summary>
        /// Appends a GROUP BY clause built from the tails expression to the trimmed copy of the
        /// left SQL.
        /// </summary>
        public override object Eval(VisComponent context, Template tpl)
        {
            VisEngine.curComponent = context;
            var leftStr = this.exp.Eval(context, tpl) as StringBuilder;
            leftStr = new StringBuilder(leftStr.ToString().TrimEnd());
            // Unlike the WHERE node, the tails text is trimmed on both ends before it is appended.
            leftStr.Append(" GROUP BY " + this.tails.Eval(context, tpl).ToString().Trim());

            return leftStr;
        }

    }

    /// <summary>
    /// This queryBuilder is to construct a valid SQL statement
    /// </summary>
    public class HavingExpr : Expression
    {

        public Expression exp, tails;

        public HavingExpr(Expression e, Expression expTails)
        {
            this.exp = e;
            this.tails = expTails;
        }
        /// <summary>
        /// Appends a HAVING clause to a trimmed copy of the left node's StringBuilder, in the same
        /// way as the GROUP BY node.
        /// </summary>
        public override object Eval(VisComponent context, Template tpl)
        {
            VisEngine.curComponent = context;
            var leftStr = exp.Eval(context, tpl) as StringBuilder;
            leftStr = new StringBuilder(leftStr.ToString().TrimEnd());
            leftStr.Append(" HAVING " + this.tails.Eval(context, tpl).ToString().Trim());

            return leftStr;

        }

    }

    /// <summary>
    /// 
    /// This queryBuilder is to construct a valid SQL statement
    /// </summary>
    public class OrderbyExpr : Expression
    {

        public Expression exp, tails;

        public OrderbyExpr(Expression e, Expression expTails)
        {
            this.exp = e;
            this.tails = expTails;
        }
        /// <summary>
        /// Appends an ORDER BY clause to a trimmed copy of the left node's StringBuilder, with the
        /// sort terms from the tails expression trimmed.
        /// </summary>
        public override object Eval(VisComponent context, Template tpl)
        {
            VisEngine.curComponent = context;
            var leftStr = exp.Eval(context, tpl) as StringBuilder;
            leftStr = new StringBuilder(leftStr.ToString().TrimEnd());
            leftStr.Append(" ORDER BY " + this.tails.Eval(context, tpl).ToString().Trim());

            return leftStr;

        }

    }


    /// <summary>
    /// used by TemplateProperty and ControlProperty to cache instance values in its instance cache
    /// </summary>
    public class InstanceProp
    {
        /// <summary>
        /// Holds the cached value for one instance, next to the template property it belongs to.
        /// </summary>
        public object Value;

        public TplProperty TplProp;

       
        /// <summary>
        /// A status for the cached value, of type State.
        /// </summary>
        public State state;


        /// <summary>
        /// Only the property is set here. Value and state keep their defaults until assigned.
        /// </summary>
        public InstanceProp(TplProperty tplProp)
        {
            this.TplProp = tplProp;
        }


    }

    /// <summary>
    /// Three named values: none, function, or aggregate.
    /// </summary>
    public enum PathAggrOrFunction
    {
        None = 0,
        Func = 1,
        Aggr = 2,
    }

}

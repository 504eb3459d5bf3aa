/*
 * Node types of the formula syntax tree. Each node evaluates against a component context and its
 * template, and nodes that can be assignment targets also override Assign. Statement nodes
 * (Assignment, IfThen, ForLoop, StatementList) run their children for effect and return true.
 * Reference nodes resolve forms, form parameters, template instances and properties of other
 * components. Evaluation can be suspended: when a referenced template's component property is not
 * yet Updated, a node stores a CrossRef in VisEngine.ExitNow and returns null. Callers check
 * ExitNow after each child and stop early. FindExpr builds keyed bundles linking source rows to
 * target instances and sorts them when order-by keys are given.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Data;
namespace VisTool
{
    public class RecordRef
    {					// A 'soft' reference to a record. Is converted into a pointer directly before using the record
        public Relationship relation;		// The relation used to establish the reference
        public DataRow Row = null;			// Resulting row to which this refers to 
        public RecordRef(DataRow row, Relationship relation)
        {
            Row = row;
            this.relation = relation;
        }
    }

    /// <summary>
    /// The base node returns null from Eval and refuses Assign. The grid borders check Init before
    /// allowing a row or column to be resized.
    /// </summary>
    public class Expression
    {
        public bool Init = false;
        public Token token;
        public virtual object Eval(VisComponent context, Template tpl) { return null; }
        public virtual bool Assign(VisComponent context, Template tpl, object newValue, out object setValue) { setValue = null; return false; }
    }

    public class Assignment : Expression
    {
        public readonly Expression lhs;
        public readonly Expression rhs;
        public readonly TplProperty tplProp;

        public Assignment(TplProperty tplProp, Expression lhs, Expression rhs, Token t)
        {
            this.lhs = lhs;
            this.rhs = rhs;
            token = t;
            this.tplProp = tplProp;
        }

        /// <summary>
        /// Evaluates the right side first, then hands the value to the left side's Assign. It
        /// returns true, not the assigned value, and throws when the target refuses the assignment.
        /// </summary>
        public override object Eval(VisComponent context, Template tpl)
        {
			VisEngine.curExprToken = token;
            object r = rhs.Eval(context, tpl);
            object setValue;
            if (!lhs.Assign(context, tpl, r, out setValue))
                throw new Exception("Cannot assign to this.");
            return true;
        }
    }

    public class ForLoop : Expression
    {
        public readonly Expression initExpr;
        public readonly Expression conditionExpr;
        public readonly Expression stepExpr;
        public readonly Expression loopStatement;
        public int level;

        public ForLoop(Expression initExpr, Expression conditionExpr, Expression stepExpr, Expression loopStatement, int level, Token t)
        {
            this.initExpr = initExpr;
            this.conditionExpr = conditionExpr;
            this.stepExpr = stepExpr;
            this.loopStatement = loopStatement;
            this.level = level;
            // loopVariables is shared and indexed by nesting level. Only one slot is added, so
            // this relies on level being no greater than the current count.
            if (level >= VisEngine.loopVariables.Count)
                VisEngine.loopVariables.Add(0);
            token = t;
        }

        public override object Eval(VisComponent context, Template tpl)
        {
            // The body may run repeatedly until limit drops below zero. The throw happens after
            // the 10,001st pass, when limit reaches -1.
            int limit = 10000;
            // The results of init and step must be boxed ints. The step's value becomes the new
            // loop variable, so a step formula such as i+1 returns the next value rather than
            // assigning it.
            VisEngine.loopVariables[level] = (int)initExpr.Eval(context, tpl);
            while ((Convert.ToBoolean(conditionExpr.Eval(context, tpl))) == true)
            {
                loopStatement.Eval(context, tpl);
                // The body runs before the step, so the condition is checked again only after the
                // variable has been advanced.
                VisEngine.loopVariables[level] = (int)stepExpr.Eval(context, tpl);
                limit--;
                if (limit < 0) throw new Exception(token.val + " has looped 10,000 times. Loop interrupted");
            }
            return true;
        }
    }

    /// <summary>
    /// Reads the shared slot for its nesting level, so a variable of an inner loop at level 1 reads
    /// loopVariables[1].
    /// </summary>
    public class LoopVariable : Expression
    {
        int level;
        public LoopVariable(int level)
        {
            this.level = level;
        }
        public override object Eval(VisComponent context, Template tpl)
        {
            return VisEngine.loopVariables[level];
        }
    }

    public class IfThen : Expression
    {
        public readonly Expression ifExpr;
        public readonly Expression thenStatement;
        public readonly Expression elseStatement;

        public IfThen(Expression ifExpr, Expression thenStatement, Expression elseStatement, Token t)
        {
            this.ifExpr = ifExpr;
            this.thenStatement = thenStatement;
            this.elseStatement = elseStatement;
            token = t;
        }

        public override object Eval(VisComponent context, Template tpl)
        {
            object val = ifExpr.Eval(context, tpl);
            // Convert.ToBoolean turns null into false and any nonzero number into true. A string
            // other than "True" or "False" throws.
            if (Convert.ToBoolean(val))
                thenStatement.Eval(context, tpl);
            else if (elseStatement != null)
                elseStatement.Eval(context, tpl);
            return true;
        }
    }

    public class ReturnExpr : Expression
    {
        public ReturnExpr(Token t)
        {
            token = t;
        }
        public override object Eval(VisComponent context, Template tpl)
        {
            // Return is carried out by throwing LoggedException, which unwinds through enclosing
            // statement lists.
            throw new LoggedException();
        }
    }

    public class ExpressionList : Expression
    {
        public List<Expression> expressions = new List<Expression>();
        public ExpressionList()
        {
        }
        public void Add(Expression e)
        {
            expressions.Add(e);
        }
        public override object Eval(VisComponent context, Template tpl)
        {
            // Children are evaluated in order into an array of the same length.
            object[] r = new object[expressions.Count];
            for (int i = 0; i < r.Length; i++)
                r[i] = expressions[i].Eval(context, tpl);
            return r;
        }
    }

    public class StatementList : Expression
    {
        public List<Expression> expressions = new List<Expression>();		// List of expressions computing the component property with tag {tag}
        private TplProperty tplProp;
        public StatementList(TplProperty p) { tplProp = p; }
        public void Add(Expression e) { expressions.Add(e); }
        public override object Eval(VisComponent context, Template tpl)
        {
            try
            {
                // Null entries are skipped. Only LoggedException is caught and rethrown, and other
                // exceptions pass through unchanged.
                for (int i = 0; i < expressions.Count; i++)
                    if (expressions[i] != null)
                        expressions[i].Eval(context, tpl);
            }
            catch (LoggedException e) { throw new LoggedException(); }
            return true;
        }

    }

    public class Constant<T> : Expression
    {
        public T Value;

        public Constant(T value)
        {
            Value = value;
        }

        public Constant(T value, Token t)
        {
            Value = value;
            token = t;
        }

        public override object Eval(VisComponent context, Template tpl)
        {
            return Value;
        }
    }

    public class SystemVariableExpr : Expression
    {
        private FieldInfo fieldInfo = null;
        public SystemVariableExpr(FieldInfo fieldInfo)
        {
            this.fieldInfo = fieldInfo;
        }
        /// <summary>
        /// Writes a static field through reflection. For a float field, r must be a boxed double,
        /// because unboxing requires the exact type before the narrowing cast.
        /// </summary>
        public override bool Assign(VisComponent context, Template tpl, object r, out object setValue)
        {
            setValue = null;
            if (fieldInfo == null)
                return false;
            else
            {
                if (fieldInfo.FieldType == typeof(float))
                    fieldInfo.SetValue(null, (float)(double)r);
                else
                    fieldInfo.SetValue(null, r);
                setValue = r;
                return true;
            }
        }
        /// <summary>
        /// Reads the static field on every evaluation, so changes made by Assign show up
        /// immediately.
        /// </summary>
        public override object Eval(VisComponent context, Template tpl)
        {
            if (fieldInfo != null)
                return fieldInfo.GetValue(null);
            else
                return null;
        }
    }

    public class EnumExpr : Expression
    {
        private object value = null;
        public EnumExpr() { }
        /// <summary>
        /// Looks up a public static property or field case-insensitively once, at construction. A
        /// property wins over a field, and if neither exists the value stays null.
        /// </summary>
        public EnumExpr(Type Type, string propName)
        {
            PropertyInfo propertyInfo = Type.GetProperty(propName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Static);
            FieldInfo staticMember = Type.GetField(propName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Static);
            if (propertyInfo != null) value = propertyInfo.GetValue(null, null);
            else if (staticMember != null) value = staticMember.GetValue(null);
        }
        public EnumExpr(object value)
        {
            this.value = value;
        }
        public override object Eval(VisComponent context, Template tpl)
        {
            return this.value;
        }
    }

    public class FormsExpr : Expression
    {
        public string FormName;
        Expression cloneIDexpr;
        public FormsExpr(string formName, Expression cloneIDexpr, Token t)
        {
            FormName = formName;
            this.cloneIDexpr = cloneIDexpr;
            token = t;
        }
        public override object Eval(VisComponent context, Template tpl)
        {
			VisEngine.curExprToken = token;
			// Clone 0 is the default; a clone expression that yields a non-int is ignored.
			int clone = 0;
            if (cloneIDexpr != null)
            {
                object cloneObj = cloneIDexpr.Eval(context, tpl);
                if (VisEngine.ExitNow != null) return null;
                if (cloneObj is int)
                    clone = (int)cloneObj;
            }
            int cloneResult = clone;
            // GetFormTemplate may change cloneResult. A negative result means there is no form
            // file, and any other change means the requested clone is missing.
            FormTemplate formTemplate = VisEngine.GetFormTemplate(FormName, ref cloneResult);
            if (cloneResult < 0) throw new Exception("Form " + FormName + " doesn't exist as a file");
			// If no form template is returned, the form is at the edit load response point, and form components cannot exist
            if (formTemplate == null)
				return FormName;
            if (clone != cloneResult)
            {
                throw new Exception("Clone " + clone + " of " + FormName + " doesn't exist");
            }
            else
                return formTemplate.RowBundle.Instances[0].cmp as VisForm;
        }
    }

    public class ParamExpr : Expression
    {
        private Expression indexExpr;
        private Expression leftCmp;

        public ParamExpr(Expression left, Expression index, Token t)
        {
            leftCmp = left;
            indexExpr = index;
            token = t;
        }

        public override object Eval(VisComponent context, Template tpl)
        {
			VisEngine.curExprToken = token;
            // With no left side, the parameters belong to the context component's own form.
            VisComponent cmp = leftCmp == null ? context : leftCmp.Eval(context, tpl) as VisComponent;
            if (VisEngine.ExitNow != null) return null;
            int index = indexExpr == null ? 0 : (int)indexExpr.Eval(context, tpl);
            if (VisEngine.ExitNow != null) return null;
            FormTemplate cfTpl = cmp.tpl.FormTpl;
            // Reading from a form with no parameters gives null, while Assign throws in the same
            // case.
            if (cfTpl.parameters == null || cfTpl.parameters.Length == 0) return null;
            if (index < 0 || index >= cfTpl.parameters.Length)
                throw new Exception("Index " + index + " is out of range 0:" + (cfTpl.parameters.Length - 1));
            return cfTpl.parameters[index];
        }
        public override bool Assign(VisComponent context, Template tpl, object r, out object setValue)
        {
			VisEngine.curExprToken = token;
			VisComponent cmp = leftCmp == null ? context : leftCmp.Eval(context, tpl) as VisComponent;
            int index = indexExpr == null ? 0 : (int)indexExpr.Eval(context, tpl);
            FormTemplate cfTpl = cmp.tpl.FormTpl;
            if (cfTpl.parameters == null || cfTpl.parameters.Length == 0)
                throw new Exception("The form has no parameters");
            if (index < 0 || index >= cfTpl.parameters.Length)
                throw new Exception("Index " + index + " is out of range 0:" + (cfTpl.parameters.Length - 1));
            // Writes through to the expression that supplied the parameter, evaluated in the
            // calling component's context. So assigning parameter 0 changes the caller's value.
            VisComponent callingContext = cfTpl.callingContext;
            bool ok = cfTpl.exprParameters[index].Assign(callingContext, callingContext.tpl, r, out setValue);
			if (ok) return true;
            throw new Exception("Cannot assign to this parameter");
        }
    }

    public class TemplateRefExpr : Expression
    {
        private Expression leftSideExpr;
        public Template targetTpl;

        public TemplateRefExpr(Expression e, Template tpl, Token t)
        {
            leftSideExpr = e;
            targetTpl = tpl;
            token = t;
        }

        public override object Eval(VisComponent context, Template tpl)
        {

            // With no left side, the context itself is the starting component.
            object r = leftSideExpr == null ? context : leftSideExpr.Eval(context, tpl);
            if (VisEngine.ExitNow != null) return null;
			VisEngine.curExprToken = token;
			VisComponent cmp = VisComponent.GetComp(r);

            // Target components are not ready yet, so a CrossRef is recorded in ExitNow and null
            // is returned for the caller to detect.
            if (targetTpl.cmpProp.state < State.Updated)
            {
                VisEngine.ExitNow = new VisEngine.CrossRef(null, targetTpl.cmpProp, -1, token);
                return null;
            }
            if (cmp == null || targetTpl.RowBundle.Instances.Count == 0) return null;
            int index = 0;
            // When both share a row template, the instance in the same row is returned. Example:
            // the third row's component gets the third target instance. Otherwise the first
            // instance is used.
            if (cmp.tpl.RowTpl == targetTpl.RowTpl)
                index = cmp.Index();
            return targetTpl.RowBundle.Instances[index].cmp;
        }

    }

	// Compute a reference to a property or a template that may belong to another component than the current subject
    public class ForeignTplOrPropRef : Expression
    {
        Expression leftNode;
        string targetName;

        public ForeignTplOrPropRef(Expression e, string targetName, Token t)
        {
            leftNode = e;
            this.targetName = targetName;
            token = t;
        }

        public override object Eval(VisComponent context, Template tpl)
        {
			VisEngine.curExprToken = token;
            VisComponent cmp = leftNode == null ? context : leftNode.Eval(context, tpl) as VisComponent;
            if (VisEngine.ExitNow != null) return null;
            if (cmp == null) return null;

            bool exists;
			// Return value if it is a property
            object val = VisEngine.GetValue(cmp, targetName, out exists);
            if (VisEngine.ExitNow != null) return null;
            if (exists)
                return val;
            else
            {
                // or a reference to another template's instance
                FormTemplate formTemplate = cmp.tpl.FormTpl;
                Template t;
                // Templates marked Ignore are treated as absent.
                if (!formTemplate.Templates.TryGetValue(targetName, out t) || t.Ignore)
                    throw new Exception("Cannot locate " + targetName + " in form " + formTemplate.Name);

                if (t.cmpProp.state < State.Updated)
                {
                    VisEngine.ExitNow = new VisEngine.CrossRef(null, t.cmpProp, -1, token);
                    return null;
                }
                if (t.RowBundle.Instances.Count == 0) return null;

                int index = 0;
                if (cmp.tpl.RowTpl == t.RowTpl)
                    index = cmp.Index();
                return t.RowBundle.Instances[index].cmp;
            }
        }

        public override bool Assign(VisComponent context, Template tpl, object newVal, out object setValue)
        {
			VisEngine.curExprToken = token;
			VisComponent cmp = leftNode == null ? context : leftNode.Eval(context, tpl) as VisComponent;
            setValue = null;
            if (cmp == null) return false;
            Template targetTpl = cmp.tpl;
            PropInfo pInfo;
            // A ValueInfo property is set through its setter. A null pInfo means a designer
            // property stored in designerPropValues. Any other kind throws.
            TplProperty propTmpl = TplProperty.GetTemplateProperty(targetTpl, targetName, out pInfo);
            if (propTmpl == null) throw new Exception("Cannot assign to " + targetTpl.Name + "!" + targetName + ", " + targetName + " doesn't exist");
            if (pInfo is ValueInfo)
            {
                (pInfo as ValueInfo).PropertySetter.SetValue(cmp, newVal, null);
                setValue = newVal;
                return true;
            }
            else if (pInfo == null)
            {
                cmp.designerPropValues[propTmpl.cmpPropIndex].Value = newVal;
                setValue = newVal;
                return true;
            }
            else throw new Exception("Cannot assign to " + targetTpl.Name + "!" + targetName);
        }
    }

    /// <summary>
    /// Connects each source row to the target instance whose To key equals the row's From key. Each
    /// target owns a Bundle listing the source properties that point to it. FindBundles, stored on
    /// tplProp, is built once by InitFind. Rows are then resolved either one at a time by Eval or
    /// all together by EvalAndOrder, which also sorts when order-by keys exist. targetIx and
    /// sourceIx are resume positions, so an interruption by ExitNow continues where it stopped.
    /// found and missing track which source rows are resolved.
    /// </summary>
    public class FindExpr : Expression
    {
        public TplProperty tplProp;
        public Template targetTpl;
        public List<Expression> toKeyExpr;
        public List<Expression> fromKeyExpr;
        public List<Expression> orderBy = null;
        public List<int> asc;
        int targetIx = 0, missing;
        private Dictionary<List<object>, Bundle> TempFindBundles = null;
        private int sourceIx = 0;
        private bool sorted = true;
        private int targetTplIndex = 0;
        private bool[] found = null;

        public FindExpr(TplProperty tplProp, Template targetTpl, List<Expression> toKeyExpr, List<Expression> fromKeyExpr, List<Expression> orderExpr, List<int> asc, Token t)
        {
            this.tplProp = tplProp;
            this.targetTpl = targetTpl;
            this.toKeyExpr = toKeyExpr;
            this.fromKeyExpr = fromKeyExpr;
            this.orderBy = orderExpr;
            this.asc = asc;
            token = t;
        }

        public override object Eval(VisComponent context, Template tpl)
        {
            // A null FindBundles means initialisation has not finished, possibly because an
            // earlier attempt was interrupted.
            if (tplProp.FindBundles == null)
            {
                InitFind(context, tpl);
                if (VisEngine.ExitNow != null) return null;
            }

            CmpProp rproperty;		            // Remember this as a property result
            VisComponent cmp = context;			// Look up the 'FROM' value to find the object			
            if (tplProp is TplPropDesigner)
                rproperty = cmp.designerPropValues[tplProp.cmpPropIndex];
            else
                rproperty = cmp.propertyValues[tplProp.cmpPropIndex];

            // Each source row is resolved once. Later calls return the stored property value.
            if (!found[cmp.Index()])
            {
                List<object> key = new List<object>(fromKeyExpr.Count);
                Bundle resultBundle;
                BundleRef oldBundleRef = VisEngine.leftBundleRef;
                // leftBundleRef is switched to the row's own bundle while the From keys are
                // evaluated and restored on every exit path.
                VisEngine.leftBundleRef = cmp.rowsBundleRef();		// Set no reference value for "From" lookup
                for (int i = 0; i < fromKeyExpr.Count; i++)
                {
                    key.Add(fromKeyExpr[i].Eval(cmp, tpl));
                    if (VisEngine.ExitNow != null)
                    {
                        VisEngine.leftBundleRef = oldBundleRef;
                        return null;
                    }
                }
                VisEngine.leftBundleRef = oldBundleRef;

                // The lookup compares the key lists with CmpEqualityComparer. A row without a
                // matching target gets null.
                if (!tplProp.FindBundles.TryGetValue(key, out resultBundle))
                {			// If key doesn't exist, no property instance
                    rproperty.Value = null;
                }
                else
                {
                    object[] orderExprValues = null;
                    if (orderBy != null)
                    {		// If order by are specified, new property instance componentInstance will be added at the sort position, in which case the insertion index is the current number of instances in the target bundle
                        orderExprValues = new object[orderBy.Count];
                        for (int i = 0; i < orderBy.Count; i++)
                        {
                            object value = orderBy[i].Eval(cmp, tpl);
                            if (VisEngine.ExitNow != null)
                            {
                                VisEngine.leftBundleRef = oldBundleRef;
                                return null;
                            }
                            orderExprValues[i] = value;
                        }
                    }
                    // Keeps the tag of any earlier BundleRef, so resolving again does not lose it.
                    BundleRef br = rproperty.Value as BundleRef;
                    object tag = null;
                    if (br != null)
                        tag = br.tag;
                    // The index is the bundle's current count because this property is appended
                    // next. Sort renumbers it later.
                    rproperty.Value = new BundleRef(resultBundle, false, resultBundle.Instances.Count, orderExprValues, this);
                    ((BundleRef)rproperty.Value).tag = tag;
                    resultBundle.Instances.Add(rproperty);
                }
                found[cmp.Index()] = true;
                missing--;
            }
            return rproperty.Value;
        }

        public void InitFind(VisComponent context, Template tpl)
        {
            if (tplProp.FindBundles == null)
            {
                // The target instances must be up to date first. Otherwise a CrossRef is recorded
                // and initialisation stops.
                if (targetTpl.cmpProp.state < State.Updated)
                {
                    VisEngine.ExitNow = new VisEngine.CrossRef(null, targetTpl.cmpProp, -1, token);
                    return;
                }
                if (TempFindBundles == null)
                {	// Init indexed find
                    // found is sized to the number of source rows present at this point.
                    missing = tpl.RowBundle.Instances.Count;
                    found = new bool[missing];
                    for (int i = 0; i < missing; i++) found[i] = false;
                    // This Find's position among the target's find properties selects the
                    // childBundles slot each target uses.
                    targetTplIndex = targetTpl.findProperties.IndexOf(tplProp);
                    if (targetTplIndex < 0)
                    {
                        ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, VisEngine.curTplProp, "Uvis Error: Compiled targets and Find formulas don't match", token, context.Index());
                        return;
                    }
                    targetIx = 0;
                    sourceIx = 0;
                    if (orderBy != null)
                        sorted = false;
                    TempFindBundles = new Dictionary<List<object>, Bundle>(targetTpl.RowBundle.Instances.Count, new CmpEqualityComparer());
                }
            }

            // The loop resumes at targetIx. If ExitNow interrupts it, TempFindBundles is kept, so
            // the next call skips the setup above and continues with the same target.
            for (; targetIx < targetTpl.RowBundle.Instances.Count; targetIx++)
            {		// For all bundles to be visited
                VisComponent cmp = targetTpl.RowBundle.Instances[targetIx].cmp;
                BundleRef oldBundleRef = VisEngine.leftBundleRef;
                VisEngine.leftBundleRef = cmp.rowsBundleRef();	// Define no reference value when evaluating 'To:'
                if (cmp.childBundles == null)
                    cmp.childBundles = new Bundle[targetTpl.findProperties.Count];
                List<object> key = new List<object>(toKeyExpr.Count);
                for (int i = 0; i < toKeyExpr.Count; i++)
                {
                    key.Add(toKeyExpr[i].Eval(cmp, targetTpl));
                    if (VisEngine.ExitNow != null)
                    {
                        VisEngine.leftBundleRef = oldBundleRef;
                        return;
                    }
                }
                VisEngine.leftBundleRef = oldBundleRef;
                // Skip next steps if error occurred 
                if (toKeyExpr.Count != 0 && TempFindBundles.ContainsKey(key))
                {
                    ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, VisEngine.curTplProp, "Target key is not unique ", token, context.Index());
                    continue;
                }
                Bundle resultBundle = new Bundle(16, cmp, tplProp);
                // With no To keys every key is the empty list. Only the first target is entered,
                // so every source row maps to it, while later targets still get their own child
                // bundle.
                if (toKeyExpr.Count != 0 || targetIx == 0)
                    TempFindBundles.Add(key, resultBundle);
                cmp.childBundles[targetTplIndex] = resultBundle;
            }
            // Publishing FindBundles marks initialisation complete and frees the temporary
            // dictionary.
            tplProp.FindBundles = TempFindBundles;
            TempFindBundles = null;
        }

        /// <summary>
        /// Resolves every source row not yet found, then sorts all result bundles once. It always
        /// returns null.
        /// </summary>
        public object EvalAndOrder(VisComponent context, Template tpl)
        {
            // The template passed in is replaced by the Find property's own template.
            tpl = tplProp.tpl;				// Always use child Tpl 
            if (tplProp.FindBundles == null)
                InitFind(context, tpl);
            if (missing > 0)
            {		// If unsatisfied rows a left, resolve new references
                // Resumes at sourceIx and skips rows that Eval already resolved.
                while (sourceIx < tpl.RowBundle.Instances.Count)
                {	// For all bundles to be visited
                    if (found[sourceIx])
                    {
                        sourceIx++;
                        continue;
                    }
                    VisComponent cmp = tpl.RowBundle.Instances[sourceIx].cmp;
                    // Locate the bundle with content that is referenced from fromKeyExpr
                    List<object> key = new List<object>(fromKeyExpr.Count);
                    CmpProp rproperty;		            // Remember this as a property result
                    Bundle resultBundle;
                    BundleRef oldBundleRef = VisEngine.leftBundleRef;
                    VisEngine.leftBundleRef = cmp.rowsBundleRef();		// Set no reference value for "From" lookup
                    for (int i = 0; i < fromKeyExpr.Count; i++)
                    {
                        key.Add(fromKeyExpr[i].Eval(cmp, tpl));
                        if (VisEngine.ExitNow != null)
                        {
                            VisEngine.leftBundleRef = oldBundleRef;
                            return null;
                        }
                    }
                    if (tplProp is TplPropDesigner)
                        rproperty = cmp.designerPropValues[tplProp.cmpPropIndex];
                    else
                        rproperty = cmp.propertyValues[tplProp.cmpPropIndex];
                    VisEngine.leftBundleRef = oldBundleRef;
                    if (!tplProp.FindBundles.TryGetValue(key, out resultBundle))
                    {			// If key doesn't exist, no property instance
                        rproperty.Value = null;
                    }
                    else
                    {
                        object[] orderExprValues = null;
                        if (orderBy != null)
                        {		// If order by are specified, new property instance componentInstance will be added at the sort position, in which case the insertion index is the current number of instances in the target bundle
                            orderExprValues = new object[orderBy.Count];
                            for (int i = 0; i < orderBy.Count; i++)
                            {
                                object value = orderBy[i].Eval(cmp, tpl);
                                if (VisEngine.ExitNow != null)
                                {
                                    VisEngine.leftBundleRef = oldBundleRef;
                                    return null;
                                }
                                orderExprValues[i] = value;
                            }
                        }
                        BundleRef br = rproperty.Value as BundleRef;
                        object tag = null;
                        if (br != null)
                            tag = br.tag;
                        rproperty.Value = new BundleRef(resultBundle, false, resultBundle.Instances.Count, orderExprValues, this);
                        ((BundleRef)rproperty.Value).tag = tag;
						resultBundle.Instances.Add(rproperty);
                    }
                    found[sourceIx] = true;
                    missing--;
                    sourceIx++;
                }
            }
            // Sorting happens once, after all rows are in place; sorted is false only when
            // order-by keys exist.
            if (!sorted)
            {
                foreach (KeyValuePair<List<object>, Bundle> kvp in tplProp.FindBundles)
                {
                    Bundle resultBundle = kvp.Value;
                    Sort(resultBundle);
                }
                sorted = true;
            }
            return null;
        }

        /// <summary>
        /// Orders the bundle with the asc flags of the bundle's own FindExpr. It then rewrites each
        /// BundleRef index so it matches the entry's new position.
        /// </summary>
        private void Sort(Bundle bdl)
        {
            FindExpr expr = bdl.tplProp.expr as FindExpr;
            if (expr.orderBy == null) return;
            bdl.Instances.Sort(new CmpComparer(expr.asc));
            for (int i = 0; i < bdl.Instances.Count; i++)
            {
                BundleRef br = bdl.Instances[i].Value as BundleRef;
                if (br != null) br.index = i;		// Make sure index is new
            }
        }
    }
}

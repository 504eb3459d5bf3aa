/*
 * Operator, property-reference and bundle nodes of the expression evaluator. Each Eval first
 * evaluates its operands and returns null or false as soon as VisEngine.ExitNow is set.
 * ValPropertyRef and DesignPropRef are the nodes here that set it: when a target property has not
 * reached State.Updated, they store a CrossRef naming that component and property and return null,
 * and every enclosing node then unwinds through its own ExitNow check. BinOp sorts its operands
 * into a few TypeCodes and then picks a branch by operator; a null operand mostly gives a null
 * result.
 */
using System;

namespace VisTool
{
    public class BinOp : Expression
    {
        public readonly Operator op;
        public readonly Expression eLeft;
        public readonly Expression eRight;

        public BinOp(Operator op, Expression e1, Expression e2, Token t)
        {
            this.op = op; eLeft = e1; eRight = e2; token = t;
        }

        public override object Eval(VisComponent context, Template tpl)
        {
            object valLeft = eLeft.Eval(context, tpl);
            if (VisEngine.ExitNow != null) return null;

            object valRight = null;
            // The placeholder false is not null, so the null checks in the And and Or cases test
            // only the left operand.
            if (op == Operator.And || op == Operator.Or)
                valRight = false; // we want to not evaluate right if the left decides
            else
            {
                valRight = eRight.Eval(context, tpl);
                if (VisEngine.ExitNow != null) return null;
            }
            // These component lookups are used only by Eq and Neq, to compare components by
            // reference.
            VisComponent compLeft = VisComponent.GetComp(valLeft);
            VisComponent compRight = VisComponent.GetComp(valRight); 
            VisEngine.curExprToken = token;
            // Any value not matched below, such as a long, a byte, a component or null, stays
            // Object and reaches the numeric branches only when the other side is classified.
            TypeCode tLeft = TypeCode.Object, tRight = TypeCode.Object;
            // short is classed with int, and float and decimal with double, so later Convert calls
            // widen them.
            if (valLeft is int || valLeft is short) tLeft = TypeCode.Int32;
            else if (valLeft is double || valLeft is float || valLeft is decimal) tLeft = TypeCode.Double;
            else if (valLeft is string) tLeft = TypeCode.String;
            else if (valLeft is DateTime) tLeft = TypeCode.DateTime;
            else if (valLeft is bool) tLeft = TypeCode.Boolean;

            if (valRight is int || valRight is short) tRight = TypeCode.Int32;
            else if (valRight is double || valRight is float || valRight is decimal) tRight = TypeCode.Double;
            else if (valRight is string) tRight = TypeCode.String;
            else if (valRight is DateTime) tRight = TypeCode.DateTime;
            else if (valRight is bool) tRight = TypeCode.Boolean;

            switch (op)
            {
                case Operator.Add:
                    // A string on either side makes Add concatenate, with null as empty: 1 + "2"
                    // gives "12" and "a" + null gives "a".
                    if (tLeft == TypeCode.String || tRight == TypeCode.String)
                        return (valLeft == null ? "" : valLeft.ToString()) + (valRight == null ? "" : valRight.ToString());
                    if (valLeft == null || valRight == null) return null;
                    // A date plus a number adds that many days in either order, so date + 1.5
                    // moves 36 hours later.
                    if (tLeft == TypeCode.DateTime) return ((DateTime)valLeft).AddDays(Convert.ToDouble(valRight));
                    if (tRight == TypeCode.DateTime) return ((DateTime)valRight).AddDays(Convert.ToDouble(valLeft));
                    // Double takes precedence over Int32: 2 + 0.5 gives the double 2.5, while 2 +
                    // 3 stays an int 5.
                    if (tLeft == TypeCode.Double || tRight == TypeCode.Double) return Convert.ToDouble(valLeft) + Convert.ToDouble(valRight);
                    if (tLeft == TypeCode.Int32 || tRight == TypeCode.Int32)
                        return Convert.ToInt32(valLeft) + Convert.ToInt32(valRight);
                    throw new Exception("Cannot combine these types");
                case Operator.Sub:
                    if (valLeft == null || valRight == null) return null;
                    // Two dates give their difference in days as a double, so a gap of 3 days and
                    // 12 hours gives 3.5; a date minus a number subtracts days.
                    if (tLeft == TypeCode.DateTime)
                    {
                        if (tRight == TypeCode.DateTime)
                            return ((DateTime)valLeft - (DateTime)valRight).TotalDays;
                        else return ((DateTime)valLeft).AddDays(-Convert.ToDouble(valRight));
                    }
                    if (tLeft == TypeCode.Double || tRight == TypeCode.Double) return Convert.ToDouble(valLeft) - Convert.ToDouble(valRight);
                    if (tLeft == TypeCode.Int32 || tRight == TypeCode.Int32)
                        return Convert.ToInt32(valLeft) - Convert.ToInt32(valRight);
                    throw new Exception("Cannot combine these types");
                case Operator.Exp:
                    if (valLeft == null || valRight == null) return null;
                    // Exp always yields a double: 2 and 10 give 1024.0.
                    return Math.Pow(Convert.ToDouble(valLeft), Convert.ToDouble(valRight));
                case Operator.Mul:
                    if (valLeft == null || valRight == null) return null;
                    // The result stays int only when both sides are Int32: 3 * 4 gives 12, but 3 *
                    // 0.5 gives 1.5.
                    if (tLeft == TypeCode.Int32 && tRight == TypeCode.Int32) return Convert.ToInt32(valLeft) * Convert.ToInt32(valRight);
                    return Convert.ToDouble(valLeft) * Convert.ToDouble(valRight);
                case Operator.And:
                    if (valLeft == null || valRight == null)return null;
                    bool f = Convert.ToBoolean(valLeft);
                    // A false left side decides And without evaluating the right side; otherwise
                    // the right side is evaluated only now, and Convert.ToBoolean turns a null
                    // result into false.
                    if (!f) return false;
                    return Convert.ToBoolean(eRight.Eval(context, tpl));
                case Operator.Or:
                    if (valLeft == null || valRight == null) return null;
                    bool t = Convert.ToBoolean(valLeft);
                    // Mirrors And: a true left side decides the result, so the right side is
                    // evaluated only when the left is false.
                    if (t) return true;
                    return Convert.ToBoolean(eRight.Eval(context, tpl));
                case Operator.Xor:
                    if (valLeft == null || valRight == null) return null;
                    return Convert.ToBoolean(valLeft) ^ Convert.ToBoolean(valRight);
                case Operator.Div: // real division
                    if (valLeft == null || valRight == null) return null;
                    // A zero divisor is rejected explicitly instead of giving infinity; otherwise
                    // 7 / 2 gives 3.5.
                    if(Convert.ToDouble(valRight)==0)
                    {
                        throw new Exception("Trying to divide by zero");
                    }
                    return Convert.ToDouble(valLeft) / Convert.ToDouble(valRight);
                case Operator.IntDiv: // integer division
                    if (valLeft == null || valRight == null) return null;
                    // Both sides go through Convert.ToInt32, which rounds halves to even (2.5
                    // becomes 2, 3.5 becomes 4), and the division then truncates toward zero, so 7
                    // and 2 give 3.
                    return Convert.ToInt32(valLeft) / Convert.ToInt32(valRight);
                case Operator.Mod:
                    if (valLeft == null || valRight == null) return null;
                    // The remainder takes the sign of the dividend: -7 and 3 give -1.
                    return Convert.ToInt32(valLeft) % Convert.ToInt32(valRight);
                case Operator.Eq:
                    // With a null side this is a reference test: null equals only null. Numeric
                    // checks run before the string check, so 1 and "1" compare equal through
                    // Convert.ToInt32("1").
                    if (valLeft == null || valRight == null) return valLeft == valRight;
                    if (tLeft == TypeCode.Double || tRight == TypeCode.Double) return Convert.ToDouble(valLeft) == Convert.ToDouble(valRight);
                    if (tLeft == TypeCode.Int32 || tRight == TypeCode.Int32) return Convert.ToInt32(valLeft) == Convert.ToInt32(valRight);
                    if (tLeft == TypeCode.DateTime || tRight == TypeCode.DateTime) return Convert.ToDateTime(valLeft) == Convert.ToDateTime(valRight);
                    // Two strings compare without regard to case, so "abc" equals "ABC".
                    if (tLeft == TypeCode.String && tRight == TypeCode.String) return String.Compare(valLeft.ToString(), valRight.ToString(), true) == 0;
                    // When a component is on either side, the components are compared by
                    // reference. Other values, such as two Booleans, are compared by value.
                    if (compLeft != null || compRight != null) return compLeft == compRight;
                    else return Equals(valLeft, valRight);
                case Operator.Neq:
                    // Mirrors Eq case by case, so a null side compares unequal to anything but
                    // null.
                    if (valLeft == null || valRight == null) return (valLeft != valRight);
                    if (tLeft == TypeCode.Double || tRight == TypeCode.Double) return Convert.ToDouble(valLeft) != Convert.ToDouble(valRight);
                    if (tLeft == TypeCode.Int32 || tRight == TypeCode.Int32) return Convert.ToInt32(valLeft) != Convert.ToInt32(valRight);
                    if (tLeft == TypeCode.DateTime || tRight == TypeCode.DateTime) return Convert.ToDateTime(valLeft) != Convert.ToDateTime(valRight);
                    if (tLeft == TypeCode.String && tRight == TypeCode.String) return 0 != String.Compare(valLeft.ToString(), valRight.ToString(), true);
                    if (compLeft != null || compRight != null) return compLeft != compRight;
                    return !Equals(valLeft, valRight);
                case Operator.Gt:
                    // Ordering comparisons return null for a null side and use the same order of
                    // checks as Eq; booleans, components and other unclassified pairs throw.
                    if (valLeft == null || valRight == null) return null;
                    if (tLeft == TypeCode.Double || tRight == TypeCode.Double) return Convert.ToDouble(valLeft) > Convert.ToDouble(valRight);
                    if (tLeft == TypeCode.Int32 || tRight == TypeCode.Int32) return Convert.ToInt32(valLeft) > Convert.ToInt32(valRight);
                    if (tLeft == TypeCode.DateTime || tRight == TypeCode.DateTime) return Convert.ToDateTime(valLeft) > Convert.ToDateTime(valRight);
                    // String order ignores case, so "apple" < "Banana" is true.
                    if (tLeft == TypeCode.String && tRight == TypeCode.String) return String.Compare(valLeft.ToString(), valRight.ToString(), true) > 0;
                    throw new Exception("Cannot combine these types");
                case Operator.Ge:
                    if (valLeft == null || valRight == null) return null;
                    if (tLeft == TypeCode.Double || tRight == TypeCode.Double) return Convert.ToDouble(valLeft) >= Convert.ToDouble(valRight);
                    if (tLeft == TypeCode.Int32 || tRight == TypeCode.Int32) return Convert.ToInt32(valLeft) >= Convert.ToInt32(valRight);
                    if (tLeft == TypeCode.DateTime || tRight == TypeCode.DateTime) return Convert.ToDateTime(valLeft) >= Convert.ToDateTime(valRight);
                    if (tLeft == TypeCode.String && tRight == TypeCode.String) return String.Compare(valLeft.ToString(), valRight.ToString(), true) >= 0;
                    throw new Exception("Cannot combine these types");
                case Operator.Lt:
                    if (valLeft == null || valRight == null) return null;
                    if (tLeft == TypeCode.Double || tRight == TypeCode.Double) return Convert.ToDouble(valLeft) < Convert.ToDouble(valRight);
                    if (tLeft == TypeCode.Int32 || tRight == TypeCode.Int32) return Convert.ToInt32(valLeft) < Convert.ToInt32(valRight);
                    if (tLeft == TypeCode.DateTime || tRight == TypeCode.DateTime) return Convert.ToDateTime(valLeft) < Convert.ToDateTime(valRight);
                    if (tLeft == TypeCode.String && tRight == TypeCode.String) return String.Compare(valLeft.ToString(), valRight.ToString(), true) < 0;
                    throw new Exception("Cannot combine these types");
                case Operator.Le:
                    if (valLeft == null || valRight == null) return null;
                    if (tLeft == TypeCode.Double || tRight == TypeCode.Double) return Convert.ToDouble(valLeft) <= Convert.ToDouble(valRight);
                    if (tLeft == TypeCode.Int32 || tRight == TypeCode.Int32) return Convert.ToInt32(valLeft) <= Convert.ToInt32(valRight);
                    if (tLeft == TypeCode.DateTime || tRight == TypeCode.DateTime) return Convert.ToDateTime(valLeft) <= Convert.ToDateTime(valRight);
                    if (tLeft == TypeCode.String && tRight == TypeCode.String) return String.Compare(valLeft.ToString(), valRight.ToString(), true) <= 0;
                    throw new Exception("Cannot combine these types");
                case Operator.StrConcat:
                    // Unlike Add, StrConcat always returns a string and never null, even when both
                    // sides are null.
                    return (valLeft == null ? "" : valLeft.ToString()) + (valRight == null ? "" : valRight.ToString()); 
                case Operator.Like:
                    if (valLeft == null || valRight == null) return null;
                    // SQL-style wildcards are mapped to vbLike ones: % becomes * and _ becomes ?,
                    // so "A%_" is matched as "A*?".
                    string pattern = valRight.ToString();
                    string starPattern = pattern.Replace('%', '*');
                    string likePattern = starPattern.Replace('_', '?');
                    return vbSystemFunctions.vbFunctions.vbLike(valLeft.ToString(), likePattern);
                default:
                    throw new Exception("Unknown operator: " + op.ToString());
            }            
        }
    }

    /// <summary>
    /// Applies Not or Neg to one operand; a null operand gives null for both.
    /// </summary>
    public class UnOp : Expression
    {
        public readonly Operator op;
        public readonly Expression e1;
        public UnOp(Operator op, Expression e1, Token t)
        {
            this.op = op; this.e1 = e1; token = t;
        }

        public override object Eval(VisComponent context, Template tpl)
        {
            object val1 = e1.Eval(context, tpl);
            if (VisEngine.ExitNow != null) return null;            
            VisEngine.curExprToken = token;
            if (val1 == null) return null;
            switch (op)
            {
                case Operator.Not:
                    // Convert.ToBoolean takes any nonzero number as true and parses "true" or
                    // "false" text.
                    return !Convert.ToBoolean(val1);
                case Operator.Neg:
                    // As in the binary operators, float, decimal and strings are taken as double,
                    // so -2.5f gives -2.5. A 64-bit integer stays 64-bit; other types go through Int32.
                    TypeCode t = Type.GetTypeCode(val1.GetType());
                    switch (t)
                    {
                        case TypeCode.Double: case TypeCode.Single: case TypeCode.Decimal: case TypeCode.String: return -Convert.ToDouble(val1);
                        case TypeCode.Int64: return -Convert.ToInt64(val1);
                        // Other types, Int32, Int16 and Boolean among them, are negated as Int32,
                        // so -true gives -1.
                        default: return -Convert.ToInt32(val1);
                    }
                default:
                    throw new Exception("Unknown unary operator");
            }            
        }
    }

    /// <summary>
    /// Reads and writes a component's runtime property through reflection, and lets a read go ahead
    /// only once the matching CmpProp has reached State.Updated.
    /// </summary>
    public class ValPropertyRef : Expression
    {
        public System.Reflection.PropertyInfo propGUI;
        public Expression leftSideExpr;
        /// <summary>
        /// Index into the target component's propertyValues, matching propGUI.
        /// </summary>
        public int propIndex = -1;
        public TplProperty tplProp;
        public ValPropertyRef(Expression leftSideExpr, int propIndex, System.Reflection.PropertyInfo propGUI, TplProperty tplProp, Token t)
        {
            this.propGUI = propGUI; this.leftSideExpr = leftSideExpr; this.propIndex = propIndex;
            this.tplProp = tplProp; token = t;
        }

        public override object Eval(VisComponent context, Template tpl)
        {
            object targetCtrl = leftSideExpr == null ? context : leftSideExpr.Eval(context, tpl);
            if (VisEngine.ExitNow != null) return null;
            VisEngine.curExprToken = token;
            VisComponent targetCmp = VisComponent.GetComp(targetCtrl);
            if (targetCmp == null) return null;
            CmpProp cp = targetCmp.propertyValues[propIndex];
            // An array of CmpProp is handed back as it is, whatever its state.
            if (cp.Value is CmpProp[]) return cp.Value;
            // A property that is not yet Updated cannot be read: the CrossRef in ExitNow makes
            // every enclosing node return early, and the caller can resolve the property before
            // evaluating again.
            if (cp.state < State.Updated)
            { // generate a request
                VisEngine.ExitNow = new VisEngine.CrossRef(targetCmp, cp, -1, token);
                return null;
            }
            // Once updated, the value comes from the reflected property on the component, not from
            // cp.Value.
            return propGUI.GetValue(targetCmp, null);
        }

        public override bool Assign(VisComponent context, Template tpl, object r, out object setValue)
        {
            setValue = null;
            object targetCtrl = leftSideExpr == null ? context : leftSideExpr.Eval(context, tpl);
            if (VisEngine.ExitNow != null) return false;
            VisEngine.curExprToken = token;
            VisComponent targetCmp = VisComponent.GetComp(targetCtrl);
            if (targetCmp == null) return false;

            // Assignment is refused only when the template property has an expression that is not
            // marked Init; without a tplProp or expression it goes ahead.
            if (tplProp != null && tplProp.expr != null && (!tplProp.expr.Init)) 
                throw new Exception("Cannot assign to " + tplProp.Name + ". It must be \"Init\"");
            // The value goes through the reflected setter, and the CmpProp state is not changed
            // here.
            propGUI.SetValue(targetCmp, r, null);
            setValue = r;
            return true;
        }

        /// <summary>
        /// Reads the reflected property directly, without the state check or CrossRef that Eval
        /// performs.
        /// </summary>
        public virtual object GetValue(object targetCtrl, Template targetTpl)
        {
            return propGUI.GetValue(targetCtrl , null);
        }

    } // class

    /// <summary>
    /// Reads and writes designer property values, which live in CmpProp.Value and not in a
    /// reflected property.
    /// </summary>
    public class DesignPropRef : Expression
    {
        public Expression leftSideExpr;
        public int propIndex;
        public TplProperty tplProp;
        public DesignPropRef(Expression e, int propIndex, TplProperty tplProp, Token t)
        {
            this.propIndex = propIndex; leftSideExpr = e; this.tplProp = tplProp; token = t;
        }

        public override object Eval(VisComponent context, Template tpl)
        {
            object targetCtrl = leftSideExpr == null ? context : leftSideExpr.Eval(context, tpl);
            if (VisEngine.ExitNow != null) return null;
            VisEngine.curExprToken = token;
            VisComponent targetCmp = VisComponent.GetComp(targetCtrl);
            if (targetCmp == null) return null;
            CmpProp cp = targetCmp.designerPropValues[propIndex];
            // The stored value is returned once Updated, or at once when it is an array of
            // CmpProp; otherwise a CrossRef pauses evaluation as in ValPropertyRef.
            if (cp.state >= State.Updated || cp.Value is CmpProp[])
            {
                return cp.Value;
            }
            VisEngine.ExitNow = new VisEngine.CrossRef(targetCmp, cp, -1, token);
            return null;
        }
                
        public override bool Assign(VisComponent context, Template tpl, object r, out object setValue)
        {
            // As in Eval, the target goes through GetComp, and a paused left side stops here.
            object targetCtrl = leftSideExpr == null ? context : leftSideExpr.Eval(context, tpl);
            setValue = null;
            if (VisEngine.ExitNow != null) return false;
            VisComponent targetCmp = VisComponent.GetComp(targetCtrl);
            if (targetCmp == null) return false;
            // The value is written straight into the CmpProp, with no Init check and no state
            // change.
            targetCmp.designerPropValues[propIndex].Value = r;
            setValue = r;
            return true;
        }
    } // class

    /// <summary>
    /// Evaluates a bundle reference, runs its find step again in the current context and returns a
    /// new BundleRef over the same bundle.
    /// </summary>
    public class BundleExpr : Expression
    {
        public Expression leftNode;
        public BundleExpr(Expression leftNode,  Token tk)
        {
            this.leftNode = leftNode;           
            token = tk;
        }

        public override object Eval(VisComponent context, Template tpl)
        {
            // Set before the left node runs, so any error in it points at this bundle expression.
            VisEngine.curTemplate = tpl;
            VisEngine.curExprToken = token;

            BundleRef bRef = leftNode.Eval(context, tpl) as BundleRef;
            if (VisEngine.ExitNow != null) return null;
            if (bRef == null) return null;
            // The find step is evaluated and ordered for this context and may set ExitNow, which
            // is checked next.
            bRef.find.EvalAndOrder(context, tpl);
            if (VisEngine.ExitNow != null) return null;
            // A new BundleRef is built from the bundle, index, order keys and find of the
            // evaluated one.
            return new BundleRef(bRef.bundle, true, bRef.index , bRef.orderKeys, bRef.find);
        }
    } // class


} // namespace

/*
 * These expression nodes evaluate calls against components. FunctionCallExpr picks a target
 * component, prepares one argument per reflected parameter and invokes the method through
 * reflection. AggregateField builds a Field that names an aggregate column, and AggregateCall
 * reads a value stored in a parent component's Row under an alias. Every Eval checks
 * VisEngine.ExitNow right after its first sub-expression and returns early when it is set, then
 * records its own token in VisEngine.curExprToken.
 */
using System;
using System.Collections.Generic;

namespace VisTool
{
    public class FunctionCallExpr : Expression
    {
        /// <summary>
        /// Matched by position to fncMethod.GetParameters(), so the list must not be longer than
        /// the method's parameter list.
        /// </summary>
        public System.Collections.Generic.List<Expression> actualParams;
        public Expression leftSideExpr;
        public System.Reflection.MethodInfo fncMethod;
        public bool SQLsupport = false;
        public FunctionCallExpr(Expression leftNode, System.Reflection.MethodInfo fncMethod, List<Expression> actualParams, bool SQLsupport,  Token tk)
        {
            this.leftSideExpr = leftNode;
            this.fncMethod = fncMethod;
            this.actualParams = actualParams;
            this.SQLsupport = SQLsupport;
            token = tk;
        }

        public override object Eval(VisComponent context, Template tpl)
        {
            // With no left side, the method is called on the context component itself.
            object targetObj = leftSideExpr == null ? context : leftSideExpr.Eval(context, tpl);
            if (VisEngine.ExitNow != null) return null;
            VisEngine.curExprToken = token;

            VisComponent targetCtrl = VisComponent.GetComp(targetObj);
            // If the target is not a component, the call yields null and no argument is evaluated.
            if (targetCtrl == null) return null;

            System.Reflection.ParameterInfo[] parameters = fncMethod.GetParameters();
            object[] eAP = new object[actualParams.Count];
            for (int i = 0; i < actualParams.Count; i++)
            {
                System.Type paramType = parameters[i].ParameterType;
                // An Expression[] parameter gets the raw expressions of a ParamArrayExpr, and an
                // Expression parameter gets the node unevaluated, so the called method can
                // evaluate it itself; any other parameter gets the evaluated value.
                if (paramType == typeof(Expression[]))
                    eAP[i] = (actualParams[i] as ParamArrayExpr).exprArray;
                else if( paramType == typeof(Expression))
                    eAP[i] = actualParams[i];
                else
                {
                    eAP[i] = actualParams[i].Eval(context, tpl);
                    if (VisEngine.ExitNow != null) return null;
                }
                // Evaluating an argument can change these globals, so they are set back after each
                // argument and the invoked method sees this call's template and token.
                VisEngine.curTemplate = tpl;
                VisEngine.curExprToken = token;
            }

            try
            {
                return fncMethod.Invoke(targetCtrl, eAP);
            }
            catch (Exception ex)
            {
                // Invoke wraps the method's own exception in a TargetInvocationException, so the
                // inner one is thrown to surface the real error.
                if (ex.InnerException == null) throw ex; else throw ex.InnerException;
            }
        }
    }


    public class AggregateField : Expression
    {
        private Expression parameter ;
        private string aggregateName;
        private string strAlias;

        public AggregateField(string name, string alias, Expression param, Token t)
        {
            parameter = param;       
            aggregateName = name;
            strAlias = alias;
            token = t;
        }

        public  override  object Eval(VisComponent context, Template tpl)
        {
            // A paused parameter may return null. The exit check then returns an empty Field,
            // because the caller unboxes the result before it checks ExitNow itself.
            string param = Convert.ToString(parameter.Eval(context, tpl));
            if (VisEngine.ExitNow != null) return new Field();
            VisEngine.curExprToken = token;

            Field aField = new Field();
            aField.alias = this.strAlias;
            // For example, name "SUM" with a parameter that evaluates to "Price" gives fieldName
            // "SUM(Price)".
            aField.fieldName = aggregateName + "(" + param + ")";
            aField.isAggregate = true;
            return aField;
        }
    }// class

    public class AggregateCall : Expression
    {
        private string alias;
        private Expression leftNode;
        public AggregateCall(Expression e, string alias, Token t)
        {
            this.alias = alias;
            this.leftNode = e;
            token = t;
        }
        public override object Eval(VisComponent context, Template tpl)
        {
            VisComponent parent = leftNode == null ? context : leftNode.Eval(context, tpl) as VisComponent;
            if (VisEngine.ExitNow != null) return "";
            VisEngine.curExprToken = token;
            // A left node that evaluates to a non-component becomes null through the as cast,
            // which also yields "".
            if (parent == null) return "";

            object pValue = parent.Row[this.alias];
            // The && binds tighter than ||: a blank string and DBNull both map to null, so callers
            // see one kind of missing value.
            if (pValue is string && string.IsNullOrWhiteSpace(pValue as string) || pValue is System.DBNull)
                return null;
            else
                return pValue;
        }        
    }// class
}

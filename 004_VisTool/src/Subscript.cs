/*
 * Evaluates and assigns an indexed expression. If the left side is a component or a BundleRef,
 * Eval resolves a bundle and returns the component of the instance at that position. Otherwise the
 * left side must be an array. For a CmpProp array, Eval returns an element's value only once that
 * element is updated; if not, it sets VisEngine.ExitNow to a CrossRef so the engine can pause.
 * Assign writes only into CmpProp arrays, and it does so after its own left side and index have
 * been evaluated without a pause.
 */
using System;
using System.Windows.Forms;

namespace VisTool
{
    public class Subscript : Expression
    {
        public Expression leftNode;
        public Expression expInteger;

        public Subscript(Expression expLeft, Expression expInt, Token t)
        {
            leftNode = expLeft;
            expInteger = expInt;
            token = t;
        }


        public override object Eval(VisComponent context, Template tpl)
        {
            VisEngine.curExprToken = token;
            VisComponent cmpLeft;
            Bundle bndLeft = null;
            BundleRef bundleRefLeft;

            int i;

            object objLeft;
            if (leftNode == null)
                objLeft = context;
            else
                objLeft = leftNode.Eval(context, tpl);

            if (VisEngine.ExitNow != null) return null;
            if (objLeft == null)
                return null;


            cmpLeft = objLeft as VisComponent;
            bundleRefLeft = objLeft as BundleRef;

            // If sourceBundle is false, the reference points through bundle.Target, whose own rows
            // bundle is indexed. A missing target gives null.
            if (bundleRefLeft != null)
            {
                if (bundleRefLeft.sourceBundle)
                    bndLeft = bundleRefLeft.bundle;
                else
                {
                    if (bundleRefLeft.bundle.Target == null)
                        return null;
                    bndLeft = bundleRefLeft.bundle.Target.rowsBundleRef().bundle;
                }
            }
            else if (cmpLeft != null)
            {
                // A component without a row bundle has no instances to index, so the result is
                // null.
                if (cmpLeft.tpl.RowBundle == null)
                    return null;

                bundleRefLeft = cmpLeft.rowsBundleRef();
                bndLeft = bundleRefLeft.bundle;
            }

            if (bndLeft != null)
            {
                // While the index expression runs, VisEngine.leftBundleRef points at the bundle
                // being indexed, so the index can refer to it. The previous value is restored
                // afterwards, which allows nested subscripts.
                BundleRef bundleRefSave = VisEngine.leftBundleRef;
                VisEngine.leftBundleRef = bundleRefLeft;

                object res = expInteger.Eval(context, tpl);
                VisEngine.leftBundleRef = bundleRefSave;
                if (VisEngine.ExitNow != null) return null;
                VisEngine.curExprToken = token;

                // Convert.ToInt32 rounds to the nearest even integer. An index of 2.6 becomes 3
                // and 2.5 becomes 2. With three instances, 3 throws "Index 3 out of range 0:2".
                i = Convert.ToInt32(res);
                if (i >= 0 && bndLeft.Instances.Count > i)
                {
                    return bndLeft.Instances[i].cmp;
                }
                throw new Exception("Index " + i.ToString() + " out of range 0:" + (bndLeft.Instances.Count - 1).ToString());
            }

            if (!objLeft.GetType().IsArray)
            {

                throw new Exception("The left-hand side is not a component");
            }

            // dynamic lets the same Length and indexer code work for arrays of any element type.
            dynamic array = objLeft;

            object index = expInteger.Eval(context, tpl);
            if (VisEngine.ExitNow != null) return null;
            i = Convert.ToInt32(index);
            if (i < 0 || i >= array.Length)
                throw new Exception("Index " + i.ToString() + " is out of range 0:" + (array.Length - 1).ToString());


            CmpProp[] listProps = objLeft as CmpProp[];


            if (listProps == null)
            {
                return array[i];
            }

            // Element 0's cmp is used as the owning component for the cross-reference. The range
            // check above guarantees that the array is not empty.
            if (listProps[i].state >= State.Updated)
                return listProps[i].Value;
            VisEngine.ExitNow = new VisEngine.CrossRef(listProps[0].cmp, listProps[i], i, token);
            return null;
        }

        public override bool Assign(VisComponent context, Template tpl, object newValue, out object setValue)
        {
            VisEngine.curExprToken = token;
            setValue = null;
            dynamic objLeft;
            // Without a left expression there is nothing to index, so assignment reports failure.
            if (leftNode == null)
                return false;
            objLeft = leftNode.Eval(context, tpl);
            if (VisEngine.ExitNow != null) return false;

            CmpProp[] listProps = objLeft as CmpProp[];
            if (listProps == null)
            {
                throw new Exception("The left-hand side is not a list property");
            }
            // A paused index stops here, so no element is written.
            object index = expInteger.Eval(context, tpl);
            if (VisEngine.ExitNow != null) return false;
            int elementIndex = Convert.ToInt32(index);
            if (elementIndex < 0 || elementIndex >= listProps.Length)
                throw new Exception("Index " + elementIndex.ToString() + " is out of range 0:" + (listProps.Length - 1).ToString());
            // Any failure in the Value setter is replaced by a type-mismatch message, and the
            // original exception is dropped.
            try
            {
                listProps[elementIndex].Value = newValue;

                setValue = newValue;
                return true;
            }
            catch
            {
                throw new Exception("Cannot assign type " + newValue.GetType().ToString() +
                 " to type " + listProps[0].GetType().ToString());
            }

        }
    }
}

/*
 * Orders bundle references by their ordering keys, and compares lists of values element by element
 * for equality and hashing.
 */
using System;
using System.Collections.Generic;

namespace VisTool
{
	public class CmpEqualityComparer : IEqualityComparer<List<Object>>
	{
		public bool Equals(List<Object> c1, List<Object> c2)
		{
			// The loop runs over c1's count, and dynamic != uses the runtime operator of each
			// element's type.
			for (int i = 0; i < c1.Count; i++)
				if ((dynamic)c1[i] != (dynamic)c2[i])
					return false;
			return true;
		}
		public int GetHashCode(List<Object> c)
		{
			// Null elements are skipped and XOR ignores order, so [1,2] and [2,1] hash alike.
			int h = 0;
			for (int i = 0; i < c.Count; i++)
				if (c[i] != null)
					h = h ^ c[i].GetHashCode();
			return h;
		}
	}

	public class CmpComparer : IComparer<CmpProp>
	{
		private List<int> asc;
		public CmpComparer(List<int> asc)
		{
			this.asc = asc;
		}	
		
        /// <summary>
        /// Either side not being a BundleRef counts as equal; otherwise the first unequal key
        /// decides, scaled by asc[i], e.g. asc -1, x 3, y 5 gives a positive result.
        /// </summary>
        public int Compare(CmpProp xProp, CmpProp yProp)
        {
			BundleRef xBref = xProp.Value as BundleRef;
			if (xBref == null)
				return 0;
			object[] xKeys = xBref.orderKeys;
			
			BundleRef yBref = yProp.Value as BundleRef;
			if (yBref == null)
				return 0;
			object[] yKeys = yBref.orderKeys;
			
			for (int i = 0; i < xKeys.Length; i++)
			{
				dynamic x = xKeys[i];
				dynamic y = yKeys[i];
				// Any failure here, including a missing asc entry, is rethrown naming both key
				// types.
				try { int r = asc[i]; if (x == y) continue; return r * x.CompareTo(y); }
				catch { throw new Exception("Cannot compare type "+x.GetType().ToString()+" and "+y.GetType().ToString()); }
			}
			return 0;
		}
	}
}

using System;
using System.Collections.Generic;

namespace VisTool
{
    // Keep track of data about tables related with current path
    /// <exclude />
    public class PathInfo {
        /// <summary>
        /// Starts from the PathState given to the constructor; the constructor also copies the
        /// template's RowTpl, so tpl must not be null.
        /// </summary>
        public PathState state;
        public string foreignForm;
        public TplProperty tplProp;
        public Type operandType;
        public RecordRefExpr tempRecordRefExpr;
        public Template Tpl = null;
        public Template RowTpl = null, block = null;
        public Expression leftNode = null;
        public Token dot = null, la = null;
        public Token tblPrefix = null;
        public string toTableName = null;
        public Token ident;                  // The field name
        public bool inTailExpr = false;
        public bool allowSQLkeyword = false; // Referring to Table.keyword is OK
        public string aggregateName = null;  // This path is on property 'aggregateName'
        public List<Relationship> JoinOne = new List<Relationship>();
        public PathInfo(Template tpl, PathState init) { state = init; Tpl = tpl; RowTpl = tpl.RowTpl; }
        /// <summary>
        /// Static, so one stack is shared by every PathInfo and every parse; it is not reset here.
        /// </summary>
        public static Stack<string> brackets = new Stack<string>();

    }
}

namespace VisTool
{
    /// <summary>
    /// One token of a formula. The tokens of a formula form a chain through next; space holds the
    /// white space and comments before the token, so space + val of each token gives the text back.
    /// </summary>
    public class Token
    {
        [System.Flags]
        public enum SqlBracket { left = 1, right = 2 }

        public Token next;
        public string val = "";
        public string space = "";
        public Parser.TkKind kind;
        public Parser.KeyType keyType;
        public object obj;
        public string error;      // null: no error
        public bool EOF;
        public bool cutToken;     // the editor's cut point
        public bool comment;
        public int line;
        public int lines;         // line breaks the token consumed
        public int col;
        public int pos;
        public SqlBracket sqlBracket;

        public Token(int line)
        {
            this.line = line;
        }
    }
}

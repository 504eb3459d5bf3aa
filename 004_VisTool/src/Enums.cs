namespace VisTool
{
    /// <summary>
    /// The calculation state of a property value. The order counts: a CmpProp starts Old (not yet
    /// computed), is Visited while it waits on a cross reference, and is computed from New on;
    /// Initialized (Init formulas) stays above Updated so a refresh does not compute it again.
    /// </summary>
    public enum State { Old, Visited, New, Init, Updated, Initialized }

    public enum Priority { Error, Warning, MsgBox }

    public enum ErrorMode { CompileTime, RunTime, Vism }

    public enum PropertyKind { Value, Common, EventHandler, Designer }

    /// <summary>Glyph's shapes, with the numbers of its help text.</summary>
    public enum ShapeTypes { Line = 1, Ellipse, Triangle, Box, Pentagon, Hexagon, TopDownTriangle }

    public enum Operator
    {
        Unknown, Add, Sub, Mul, Div, IntDiv, Mod, Exp, StrConcat,
        Eq, Neq, Gt, Ge, Lt, Le, Like, And, Or, Xor, Not, Neg,
        LJ, IJ, JO // join kinds of a relation step
    }

    /// <summary>Where the parser is on a path; PathInfo keeps it for the editor's suggestions.</summary>
    public enum PathState
    {
        Init, Not, Unary, ExpectPrimary, Unknown, Forms, Control, Property, Function, Map, RecordSet,
        Record, Field, Aggregate, Templates, FormTpl, Template, System, Value, ExpectSymbol, FreeText,
        ExpectStatement, EndStatement, Else, Rows, Find, FindTpl, FindOn, AscDesc, Enum, FieldPrefix,
        RelationPrefix, BundleSource
    }

    /// <summary>Thrown after an error is logged, to unwind the compilation.</summary>
    public class LoggedException : System.Exception { }

    /// <summary>Thrown when the parser reaches the editor's cut point.</summary>
    public class CutException : System.Exception { }
}

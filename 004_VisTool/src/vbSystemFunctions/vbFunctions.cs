using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace vbSystemFunctions
{
    /// <summary>Visual Basic's Format and Like, as the formulas use them.</summary>
    public static class vbFunctions
    {
        public static string vbFormat(object value, string format)
        {
            return Strings.Format(value, format);
        }

        public static bool vbLike(string text, string pattern)
        {
            return LikeOperator.LikeString(text, pattern, CompareMethod.Text);
        }
    }
}

using System.Collections.Generic;

namespace VisTool
{
    /// <summary>
    /// What the formula editor suggests: the parser leaves the symbol it expected at the cut
    /// point in expectedSymbol, and every Suggestion registers itself in possibleNames.
    /// </summary>
    public static class VisIntelliSense
    {
        public static string expectedSymbol;
        public static Dictionary<string, List<Suggestion>> possibleNames = new Dictionary<string, List<Suggestion>>();
    }
}

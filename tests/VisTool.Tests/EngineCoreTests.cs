using System.IO;
using VisTool;
using Xunit;

namespace VisTool.Tests
{
    public class EngineCoreTests
    {
        [Fact]
        public void ParserChainsTokensWithTheirKindsAndSpaces()
        {
            Parser p = new Parser(new StringReader("Width: a.b + 12.5 & \"x\"\nNext: 3"), false);
            string text = "";
            var kinds = new System.Collections.Generic.List<Parser.TkKind>();
            for (p.Get(); !p.token.EOF; p.Get())
            {
                text += p.token.space + p.token.val;
                kinds.Add(p.token.kind);
            }
            // space + val of the chain gives the text back; the line break before "Next:" is an EOL token.
            Assert.Equal("Width: a.b + 12.5 & \"x\"\nNext: 3", text.Replace("\r", ""));
            Assert.Equal(Parser.TkKind.Ident, kinds[0]);
            Assert.Contains(Parser.TkKind.Double, kinds);
            Assert.Contains(Parser.TkKind.String, kinds);
            Assert.Contains(Parser.TkKind.EOL, kinds);
        }

        [Fact]
        public void StateOrderIsTheCalculationOrder()
        {
            // A property starts Old, waits as Visited, counts as computed from New on, and
            // Initialized survives the "state < Updated" step of a refresh.
            Assert.True(State.Old < State.Visited && State.Visited < State.New);
            Assert.True(State.New <= State.Init && State.Init <= State.Updated && State.Updated < State.Initialized);
            Assert.Equal(State.Old, default(State));
        }
    }
}

using System.Windows.Media;

namespace uVisStudio.VisPropertyBox
{
    /// <summary>
    /// One line of the formula editor's suggestion list (shown by its Name). insertPossible is
    /// false for the list's notes, such as "No suggestion"; with PrefixNeeded, Prefix is written
    /// before Name when the suggestion is inserted.
    /// </summary>
    public class NameItem
    {
        public ImageSource Image;
        public string dotOperator;
        public string Prefix;
        public bool PrefixNeeded;
        public string Name { get; set; }
        public bool insertPossible;
        public string LongHelp;
        public string ShortHelp;
        public int pos;

        public NameItem(ImageSource image, string dotOperator, string prefix, bool prefixNeeded, string name, bool insertPossible, string longHelp, string shortHelp, int pos)
        {
            Image = image;
            this.dotOperator = dotOperator;
            Prefix = prefix;
            PrefixNeeded = prefixNeeded;
            Name = name;
            this.insertPossible = insertPossible;
            LongHelp = longHelp;
            ShortHelp = shortHelp;
            this.pos = pos;
        }
    }
}

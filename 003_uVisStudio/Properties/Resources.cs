// The designer's 12 toolbar and tree bitmaps. They are blank placeholder images (the art is
// missing), embedded from Properties/Images/ instead of a .resx, which does not build on Linux.
using System.Drawing;

namespace uVisStudio.Properties
{
    internal static class Resources
    {
        internal static Bitmap openHS { get { return Load("openHS"); } }
        internal static Bitmap NewFolderHS { get { return Load("NewFolderHS"); } }
        internal static Bitmap openfolderHS { get { return Load("openfolderHS"); } }
        internal static Bitmap DocumentHS { get { return Load("DocumentHS"); } }
        internal static Bitmap Properties { get { return Load("Properties"); } }
        internal static Bitmap SortHS { get { return Load("SortHS"); } }
        internal static Bitmap Add { get { return Load("Add"); } }
        internal static Bitmap Remove { get { return Load("Remove"); } }
        internal static Bitmap selectImage { get { return Load("selectImage"); } }
        internal static Bitmap deleteImage { get { return Load("deleteImage"); } }
        internal static Bitmap treeview_collapse { get { return Load("treeview_collapse"); } }
        internal static Bitmap treeview_expand { get { return Load("treeview_expand"); } }

        private static Bitmap Load(string name)
        {
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("uVisStudio.Properties." + name + ".png"));
        }
    }
}

using VisTool;

namespace uVisStudio
{
    /// <summary>
    /// containing the <b>Global data</b> for the <b>uVisStudio</b> application
    /// </summary>
    public static class StudioBase {
        public static StudioWindow Studio;
        public static uVisStudio.VisExplorer.VisExplorer Explorer;
        public static uVisStudio.VisDatamap.VisualDatamapUC datamap;

        /// <summary>
        /// Shared flag for whether the formula editor has focus.
        /// </summary>
        public static bool formulaEditorFocus = false;
        /// <summary>
        /// Shared stopwatch available to any part of the studio.
        /// </summary>
        public static System.Diagnostics.Stopwatch sw1 = new System.Diagnostics.Stopwatch();
    }
}

/*
 * Holds the engine's process-wide settings and shared state as static fields of VisEngine, plus
 * the small types the calculator uses to halt and resume. The static constructor runs once before
 * first use, logs screen scale data, then reflects component types. Forms, CrossRefStack and
 * ExitNow are shared by every open form, so the form-opening, refresh and CalculateProp code all
 * read and write the same instances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace VisTool
{
    public partial class VisEngine
    {
// -----  Engine settings and state  ---------------------------------
        public static readonly string ProgramDirectory = Directory.GetCurrentDirectory();
        public static string ApplicationDirectory = "";
        public static string MapFile = null;
        public static interactionMode InteractionMode = interactionMode.AsEndUser;
        public static bool LimitedRows = false;
        public static int MaxRows;
        public static bool doubleBuffer = true;
        public static bool simulatedTime = false;
        public static DateTime simulatedDateTime;
        public static double simulatedTimeIncrement;
        public static bool simulatedUpdate = false;
        public static bool intellisensePopUpInitially = false;
        public static int screenWidth = 0;
        public static int screenHeight = 0;
        public static string startUpForm;
        /// <summary>
        /// Caps the cycle report in ReportCyclicalRef: with 6 and a 20-entry stack whose cycle
        /// starts at index 2, circle points 0 to 5 are logged, then entries 14 to 19 as points 12
        /// to 17.
        /// </summary>
        public static int maxCycleReport = 6;
        public static float Zoom;
        public static Dictionary<string, ComponentInfo> ComponentByName = new Dictionary<string, ComponentInfo>(30, StringComparer.OrdinalIgnoreCase);
        public static Dictionary<string, SystemMethodInfo> SystemMethodByName = new Dictionary<string, SystemMethodInfo>(100, StringComparer.OrdinalIgnoreCase);
        public static Dictionary<string, SystemFieldInfo> SystemFieldByName = new Dictionary<string, SystemFieldInfo>(30, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by form name without ".vis", ignoring case; each list is indexed by cloneID and
        /// may hold null slots for removed clones. GetFormTemplate rebuilds it from the directory
        /// when it is empty.
        /// </summary>
        public static Dictionary<string, List<FormTemplate>> Forms = new Dictionary<string, List<FormTemplate>>(100, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both stay null until UpdateFormDirectories first rebuilds them from Forms.
        /// </summary>
        public static List<KeyValuePair<string, List<FormTemplate>>> SortedForms;
        public static Dictionary<string, string> FormNames;
        /// <summary>
        /// CalculateProp pushes the waiting property here when it needs another one first, and pops
        /// the last entry when done, so it works as a LIFO stack.
        /// </summary>
        public static List<CrossRef> CrossRefStack = new List<CrossRef>(2000);
        /// <summary>
        /// Non-null stops the current evaluation; a CrossRef means a dependency to calculate first,
        /// and any other Exit is a plain halt. CalculateProp resets it on each pass.
        /// </summary>
        public static Exit ExitNow = null;
        public static CultureInfo codeCulture = new CultureInfo("en-gb");
        public static int ErrorCount = 0;
        public const int MaxErrors = 50;
        public static bool MaxErrorReported = false;
        /// <summary>
        /// Statistics counters, zeroed together at the end of refreshOne.
        /// </summary>
        public static int DefaultCount = 0;
        public static int BackTrackCount = 0;
        public static int CalcCount = 0;
        public static int maxStack = 0;
        public static List<DataMap> DataMaps = new List<DataMap>();
        public static Stopwatch sw1 = new Stopwatch();
        public static Stopwatch sw2 = new Stopwatch();
        public static long count1 = 0;
        public static long count2 = 0;
        public static long s1 = 0;
        public static long s2 = 0;
        public static long s3 = 0;
        public static long s4 = 0;
        public static long s5 = 0;
        public static long s6 = 0;
        public static List<int> loopVariables = new List<int>(10);

        static VisEngine()
        {
            ErrorLog.Log("Scale data: ");
            // The 1x1 bitmap only supplies a Graphics to read the DPI and measure a 10-point
            // Tahoma "A"; every GDI object is disposed afterwards.
            Bitmap bitmap = new Bitmap(1, 1);
            Graphics g = Graphics.FromImage(bitmap);
            Debug.Print("This screen has DpiX: " + g.DpiX.ToString() + ", DpiY: " + g.DpiY.ToString());
            StringFormat format = new StringFormat();
            FontFamily family = new FontFamily("Tahoma");
            Font font = new Font(family, 10f, FontStyle.Regular);
            SizeF size = g.MeasureString("A", font, 1000, format);
            Debug.Print("A 10 point A has this pixel size: Width: " + size.Width.ToString(codeCulture) + ", height: " + size.Height.ToString(codeCulture));
            font.Dispose();
            family.Dispose();
            format.Dispose();
            g.Dispose();
            bitmap.Dispose();
            ComponentInfo.ReflectDLLs();
        }

        /// <summary>
        /// Signals that a calculation has to stop.
        /// </summary>
        public class Exit
        {
        }

        /// <summary>
        /// A pending property calculation: the component, its property and the list index.
        /// </summary>
        public class CrossRef : Exit
        {
            public VisComponent cmp;
            public TplProperty tplProp;
            public CmpProp prop;
            /// <summary>
            /// -1 marks a plain property; CalculateProp treats 0 or more as an element of a list
            /// value.
            /// </summary>
            public int listIndex;
            public Token callerToken;

            public CrossRef(VisComponent cmp, CmpProp prop, int listIndex, Token callerToken)
            {
                this.cmp = cmp;
                // Taken from prop, so prop must not be null.
                tplProp = prop.tplProp;
                this.prop = prop;
                this.listIndex = listIndex;
                this.callerToken = callerToken;
            }
        }

        public enum interactionMode
        {
            AsEndUser,
            AsDesigner,
            DesignWithControl,
            DesignWithAlt
        }
    }
}

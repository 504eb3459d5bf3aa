/*
 * Supplies the static built-in library that script expressions call: conversion, string, date,
 * math and color functions, enumeration lookups, statements that refresh, open, close and commit
 * forms, and fields that hold the current mouse, keyboard and screen state. Members exposed to
 * scripts carry a VisSystemAtt attribute that gives their kind (method, statement, enum or field),
 * their help text and their position in lists. Many functions return null as soon as any argument
 * is null, so a null value passes through an expression instead of raising an error. The
 * statements work through shared VisEngine state: refreshMode, simulated time, the Forms table and
 * each FormTemplate's DirtyDataTemplates, which DeleteRow fills and CommitForm, CommitOne and
 * CancelUpdates empty. Apart from Zoom2, the event fields are only initialized and read here.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using System.Data;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using vbSystemFunctions;

namespace VisTool
{
    /// <summary>
    /// Every member is static, so the class is never instantiated; scripts reach members by name,
    /// which is how CheckVariable can find a field from a string.
    /// </summary>
    public class SystemItems   // Included only for documentation: functions and fields defined here are accessible as though inherited.
    {                            
        /// <summary>
        /// Only one popup exists at a time: ShowPopup disposes the previous one before creating the
        /// next, and ClosePopup closes it only for the component that opened it.
        /// </summary>
        public static PopupForm Popup = null;     // A Visual Components displayed in a Panel with actions triggered by mouse events.
        /// <summary>
        /// The component the current Popup was opened for; ClosePopup compares against it by
        /// reference.
        /// </summary>
        public static VisComponent PopupSource = null;

        /////////////////// Standard Interface Functions ///////////////////////

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, LongHelp = "(c) True if component c has keyboard focus (receives all keyboard events).",
            ShortHelp = "(c) True if component c has keyboard focus (receives all keyboard events).", Position = 29)]
        public static bool GotFocus(VisComponent component)
        {
            // Keyboard focus here means the engine's selected component, not the WinForms focus,
            // so a component without a GUI control still counts; SetFocus is what sets it.
            return (component == VisEngine.SelectedComponent);
        }

        /// <summary>
        /// Finds a public static field of this class by name, ignoring case, so "mousex" finds
        /// MouseX; it returns null for any unknown name and for properties such as Zoom2, which
        /// GetField does not see.
        /// </summary>
        public static System.Reflection.FieldInfo CheckVariable(string varName)
        {
            return typeof(SystemItems).GetField(varName, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase);
        }

        /// <summary> The current zoom factor. A negative zoom factor is reset to 1. The zoom factor expands or shrinks other controls and their spacing. </summary>
        /// Can make things fit the screen, and make screens less cluttered, e.g. draggability of controls points.
        public static float Zoom2       // We need a way to get Zoom
        {
            // Reading Zoom2 can write Zoom, so a script that stored a negative factor finds 1 here
            // and in Zoom afterwards; zero is not negative and is returned as it is.
            get
            {
                if (Zoom < 0) Zoom = 1.0F;  // Reset when user sets a negative zoom.
                return Zoom;
            }
        }

        /// <summary>
        /// One shared generator serves both Rnd and RndInt, so both draw from the same sequence.
        /// </summary>
        static Random r = new Random();

        #region Enums

        /// <summary>
        /// Each enum function below has two modes: with a name it returns the matching value, and
        /// with null it returns no value and fills Suggestions with the names that may be typed.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.UvisEnum, LongHelp = "List of predefined colors. Construct others with ColorRGB and ColorARGB", ShortHelp = "List of predefined colors. Construct others with ColorRGB and ColorARGB")]
        public static object Color(string colorName, out List<string> Suggestions)  // Create and store enums anywhere in SystemItems. Forms uses this.
        {
            // Stays null when the name is unknown or when only suggestions are wanted.
            object ans = null;
            // Suggestions is null when a name is given, so callers must not assume a list.
            Suggestions = null;
            Type c = typeof(Color);
            List<string> ss = new List<string>();
            // Null selects suggestion mode; any other string is checked against Color's own static
            // properties.
            if (colorName != null)
            {
                // Only names declared as static properties on Color count, so "red" or "RED" pass
                // while an unknown name returns null before FromName is reached.
                if (c.GetProperty(colorName, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.DeclaredOnly) == null) return null;
                ans = System.Drawing.Color.FromName(colorName);
            }
            else
            {
                // DeclaredOnly keeps inherited statics out, so the list holds only the predefined
                // colors, e.g. Red, AliceBlue, Transparent.
                PropertyInfo[] pis = c.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly);
                foreach (PropertyInfo pi in pis) ss.Add(pi.Name);
                Suggestions = ss;
            }
            return ans;
        }

        /// <summary>
        /// Unlike Color, a given font name is not checked at all: any non-null string comes back
        /// unchanged, even one no installed family has.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.UvisEnum, LongHelp = "List of text fonts", ShortHelp = "List of text fonts")]
        public static object Font(string fontName, out List<string> Suggestions)
        {
            // Suggestions is null when a name is given and otherwise lists every installed font
            // family by name.
            Suggestions = null;
            Type c = typeof(Color);
            List<string> ss = new List<string>();
            if (fontName != null)
            {
                return fontName;
            }
            else
            {
                // FontFamily.Families reflects the fonts installed on the machine, so the
                // suggestions vary between computers.
                FontFamily[] ids = FontFamily.Families;
                Suggestions = new List<string>(ids.Length);
                foreach (FontFamily x in ids) Suggestions.Add(x.Name);
                return null;
            }
        }

        /// <summary>
        /// Keys is a WinForms enum, so its members are public static fields; a name such as "enter"
        /// finds Keys.Enter ignoring case, and an unknown name returns null.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.UvisEnum, LongHelp = "List of keyboard Keys that may be down", ShortHelp = "List of keyboard Keys that may be down")]
        public static object Keys(string propName, out List<string> suggestions)
        {
            object ans = null;
            // Unlike Color and Font, suggestions is always a list here, empty when a name is
            // given.
            suggestions = new List<string>();
            if (propName != null)
            {
                // IgnoreCase lets scripts write key names in any case; the boxed enum value is
                // returned.
                FieldInfo fi = typeof(Keys).GetField(propName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Static);
                if (fi != null) ans = fi.GetValue(null);
            }
            else
            {
                // Lists every field name of Keys, including modifier names and aliases that share
                // a value.
                FieldInfo[] fis = typeof(Keys).GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Static);
                foreach (FieldInfo fi in fis) suggestions.Add(fi.Name);
            }
            return ans;
        }

        /// <summary>
        /// Same two-mode lookup as Keys, applied to the MouseButtons enum, e.g. "left" gives
        /// MouseButtons.Left.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.UvisEnum, LongHelp = "List of mouse buttons that may be down", ShortHelp = "List of mouse buttons that may be down")]
        public static object MouseButtons(string propName, out List<string> suggestions)
        {
            object ans = null;
            // Always a list, empty when a name is given, as in Keys.
            suggestions = new List<string>();
            if (propName != null)
            {
                // An unknown button name leaves ans null.
                FieldInfo fi = typeof(MouseButtons).GetField(propName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Static);
                if (fi != null) ans = fi.GetValue(null);
            }
            else
            {
                // Lists names such as None, Left, Right, Middle and the extra buttons.
                FieldInfo[] fis = typeof(MouseButtons).GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Static);
                foreach (FieldInfo fi in fis) suggestions.Add(fi.Name);
            }
            return ans;
        }

        #endregion

        #region Functions

        /// <summary>
        /// Each argument may be a number or numeric string; Convert.ToInt32 rounds fractions to the
        /// nearest even integer, and FromArgb throws ArgumentException for any value outside 0 to
        /// 255.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, LongHelp = "(a, r, g, b) Color with transparency (a), red (r), green (g), blue (b). Values 0-255.",
            ShortHelp = "(a, r, g, b) Color with transparency (a), red (r), green (g), blue (b).", Position = 40)]
        public static Color? ColorARGB(object alpha, object red, object green, object blue)
        {
            // Any null component gives a null color instead of a partly specified one.
            return (alpha == null || red == null || green == null || blue == null) ? null : (Color?)System.Drawing.Color.FromArgb(Convert.ToInt32(alpha), Convert.ToInt32(red), Convert.ToInt32(green), Convert.ToInt32(blue));
        }

        /// <summary>
        /// The alpha channel is fixed at 255, so the color is fully opaque.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, LongHelp = "(r, g, b) Color with red (r), green (g), blue (b). Values 0-255.",
            ShortHelp = "(r, g, b) Color with red (r), green (g), blue (b).", Position = 40)]
        public static Color? ColorRGB(object red, object green, object blue)
        {
            // As in ColorARGB, each value must end up between 0 and 255 after conversion, or
            // FromArgb throws.
            return (red == null || green == null || blue == null) ?  null : (Color?)System.Drawing.Color.FromArgb(255, Convert.ToInt32(red), Convert.ToInt32(green), Convert.ToInt32(blue));
        }

        /// <summary>
        /// Turns an index into a color by spreading its bits over the three channels, starting at
        /// the high bit of each, so consecutive numbers differ strongly. Number 0 gives (255, 255,
        /// 255), 1 gives (127, 255, 255), 2 gives (127, 127, 255).
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, ShortHelp = "(n) The n'th color in a sequence of colors as distinct as possible.", Position = 40)]
        public static Color? ColorByNumber(int number)
        {
            // Each channel starts at 0 and gains the current weight w for every cleared bit it is
            // handed.
            int r = 0;
            int g = 0;
            int b = 0;
            // This is the Gray code of number, so consecutive numbers differ in exactly one bit
            // and each step flips one channel bit. For 2 the result is 2 ^ 1 = 3.
            int v = number ^ (number >> 1);   // Shift bits to get monotonity
            // The first round fills the top bit (128) of each channel, the next round 64, down to
            // 1 after eight rounds.
            int w = 128;
            // Eight rounds consume 24 bits of v, three per round, in the order red, green, blue.
            for (int i = 0; i < 8; i++)
            {
                // A cleared bit adds the weight, so zero bits give bright channels; for number 0
                // every channel reaches 128+64+...+1 = 255.
                if (v % 2 == 0) r += w;
                v >>= 1;
                if (v % 2 == 0) g += w;
                v >>= 1;
                if (v % 2 == 0) b += w;
                v >>= 1;
                // Halving the weight moves the next round to the next lower bit of each channel.
                w >>= 1;
            }
            // Writes the computed channels to the debug output only; it has no effect on the
            // result.
            Debug.Print("Color " + number + ": " + r + ", " + g + ", " + b);
            // The sums cannot exceed 128+64+...+1 = 255, so the result is always an opaque color
            // with channels from 0 to 255.
            return System.Drawing.Color.FromArgb(255, r <= 255 ? r : 255, g <= 255 ? g : 255, b <= 255 ? b : 255);
        }

        /// <summary>
        /// Strings are parsed and fractions round to the nearest even integer; values outside 0 to
        /// 255, such as "300", throw OverflowException.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(n) Convert n (number or string) to byte (0-255).",
            ShortHelp = "(n) Convert n (number or string) to byte (0-255).", Position = 41)]
        public static Byte? CByte(object s)
        {
            // The cast to Byte? lets the conditional mix null with a byte.
            return s == null ? null : (Byte?)Convert.ToByte(s);
        }

        /// <summary>
        /// Conversion goes through Int16, so values outside -32768 to 32767 throw OverflowException
        /// even though the result type is int.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(n) Convert n (number or string) to short integer (16 bit).\nThe Access database calls this \"integer\".",
            ShortHelp = "(n) Convert n (number or string) to short integer (16 bit).", Position = 42)]
        public static int? CShort(object s)
        {
            // A value such as 2.5 rounds to the nearest even integer, giving 2.
            return s == null ? null : (int?)Convert.ToInt16(s);
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(n) Convert n (number or string) to integer (32 bit).\nThe Access database calls this \"long\".",
            ShortHelp = "(n) Convert n (number or string) to integer (32 bit).", Position = 43)]
        public static int? CInt(object s)
        {
            // Convert.ToInt32 rounds half to even: 2.5 gives 2 and 3.5 gives 4.
            return s == null ? null : (int?)Convert.ToInt32(s);
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, LongHelp = "(n) Convert n (number or string) to integer (64 bit).\nThe Access database doesn't support this integer.",
            ShortHelp = "(n) Convert n (number or string) to integer (64 bit).", Position = 44)]
        public static long? CLng(object s)   // C# «long» is 64 bit. Not supported by SQL
        {
            // Fractions round to the nearest even integer, as in CInt.
            return s == null ? null : (long?)Convert.ToInt64(s);
        }

        /// <summary>
        /// Math.Round without a mode rounds half to even, so Round(2.5) = 2 and Round(3.5) = 4; the
        /// result stays a double.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(n) Round n (number or string) to closest double-precision, floating-point integer.",
            ShortHelp = "(n) Round n (number or string) to closest double-precision, floating-point integer.", Position = 44)]
        public static double? Round(object s)
        {
            return s == null ? null : (double?)Math.Round(Convert.ToDouble(s));
        }

        /// <summary>
        /// Dates become day counts from the same base date CDate uses, so CDbl and CDate reverse
        /// each other.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(n) Convert n (number, string or date) to a double-precision, floating-point number.",
            ShortHelp = "(n) Convert n (number, string or date) to a double-precision, floating-point number.", Position = 45)]
        public static double? CDbl(object s)    // Not supported by SQL
        {
            if (s == null) return null;
            else if (s is DateTime)
            {
                // Whole days plus the time as a fraction: a DateTime a day and a half after the
                // base date gives 1.5, and one before it gives a negative count.
                return (((DateTime)s - new DateTime(1899, 12, 30, 0, 0, 0)).TotalDays);
            }
            else return Convert.ToDouble(s);
        }

        /// <summary>
        /// Accepts a DateTime unchanged, parses a string, and reads any other value as a day count
        /// from the same base date CDbl uses.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(s) Convert x (string or number), to DateTime.",
            ShortHelp = "(s) Convert x (string or number), to DateTime.", Position = 46)]
        public static DateTime? CDate(object s)
        {
            // A value that is already a DateTime needs no conversion and is returned as is.
            if (s == null) return null;
            else if (s is DateTime) return (DateTime?)s;
            else if (s is string) return Convert.ToDateTime(s);
            else
            {
                // Non-string, non-date values are taken as days; 1.5 gives the base date plus one
                // day and twelve hours, the reverse of CDbl.
                double d = Convert.ToDouble(s);
                return new DateTime(1899, 12, 30, 0, 0, 0).AddDays(d);
            }
        }

        /// <summary>
        /// Checks only for a missing value; an empty string is not null here, see IsBlank.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(a) True if a is null.",
            ShortHelp = "(a) True if a is null.", Position = 47)]
        public static bool IsNull(object e)
        {
            return e == null;
        }

        /// <summary>
        /// Blank means null, empty, or only white space; a value of any other type, such as the
        /// number 0, is never blank.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = false, LongHelp = "(a) True if a is null or a string of white space.",
            ShortHelp = "(a) True if a is null or a string of white space.", Position = 47)]
        public static bool IsBlank(object e)
        {
            if (e == null) return true;
            else return (e is string && string.IsNullOrWhiteSpace((string)e));
        }

        /// <summary>
        /// The check works by attempting the conversion and catching any exception, so it accepts
        /// what CInt would accept, including fractions like 2.5, which round.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(s) True if s can be converted to 32-bit integer.",
            ShortHelp = "(s) True if s can be converted to 32-bit integer.", Position = 47)]
        public static bool IsInt(object s)
        {
            // Convert.ToInt32 maps a null object to 0 without throwing, so IsInt(null) is true.
            try { Convert.ToInt32(s); } catch (Exception) { return false; }
            return true;
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(s) True if s can be converted to 64-bit integer.",
            ShortHelp = "(s) True if s can be converted to 64-bit integer.", Position = 47)]
        public static bool IsLng(object s)
        {
            // Same test as IsInt with the 64-bit range, so "3000000000" passes here but fails
            // IsInt.
            try { Convert.ToInt64(s); } catch (Exception) { return false; }
            return true;
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(s) True if s can be converted to a double-precision, floating point number.",
    ShortHelp = "(s) True if s can be converted to a double-precision, floating point number.", Position = 47)]
        public static bool IsDbl(object s)
        {
            // A null object converts to 0.0, so IsDbl(null) is true.
            try { Convert.ToDouble(s); } catch (Exception) { return false; }
            return true;
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(s) True if s can be converted to DateTime.",
    ShortHelp = "(s) True if s can be converted to DateTime.", Position = 47)]
        public static bool IsDate(object s)
        {
            // Convert.ToDateTime maps a null object to DateTime.MinValue, so IsDate(null) is true;
            // strings are parsed with the current culture.
            try { Convert.ToDateTime(s); } catch (Exception) { return false; }
            return true;
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(dtn) Convert dtn (DateTime or number) to string. Use Format(dtn, f) for advanced formatting.",
    ShortHelp = "(dtn) Convert dtn (DateTime or number) to string.", Position = 48)]
        public static string CStr(object o)
        {
            // Null stays null rather than becoming an empty string, so the null passes through to
            // the next function.
            return o == null ? null : o.ToString();  // Standard .Net formats the output, e.g. yyyy-M-d H:mm:ss for dates
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(dtn, f) Convert dtn (DateTime or number) to a string, using a format string, e.g. f=\"0.00\" or \"yyyy-MM-dd\"",
    ShortHelp = "(dtn, f) Convert dtn (DateTime or number) to a string, using a format string, e.g. f=\"0.00\" or \"yyyy-MM-dd\"", Position = 48)]
        public static string Format(object obj, string format)
        {
            // Returns null when either the value or the format is null; otherwise the formatting
            // is done by vbFormat.
            if (obj == null || format == null) return null;
            else return vbFunctions.vbFormat(obj, format);
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, Position = 50, ShortHelp = "(n) The n'th character in the alphabet as a string, e.g. Chr(65)=\"A\".\r\nChr(13)+Chr(10) is new line, but Chr(10) often works alone. Use NewLine() instead.")]
        public static string Chr(object i)
        {
            // Convert.ToChar takes a character code, e.g. 65 gives "A", or a string of exactly one
            // character; codes outside 0 to 65535 throw OverflowException.
            return i == null ? null : Convert.ToChar(i).ToString();
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(s) Number of characters in string s.",
            ShortHelp = "(s) Number of characters in string s.", Position = 51)]
        public static int? Len(object o)   // In the doc: "Only characters represented by precomposed Unicode normalized forms are supported. Characters represented by decomposed normalized forms are not supported, and may return inaccurate results."
        {
            // Any value is counted through its string form, so Len(123) = 3 and Len of a date is
            // the length of its default text.
            return o == null ? null : (int?)o.ToString().Length;  // Number of characters (C chars)
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(s, n) The first n characters of string s.",
            ShortHelp = "(s, n) The first n characters of string s.", Position = 52)]
        public static string Left(object o, object count)
        {
            // Null text or null count gives null.
            if (o == null || count == null) return null;
            string os = o.ToString();
            // The count goes through Int16, so counts above 32767 throw OverflowException, and a
            // negative count makes Substring throw.
            int c = Convert.ToInt16(count);
            // A count at or beyond the length returns the whole string: Left("abc", 5) = "abc",
            // Left("abcd", 2) = "ab".
            return (os.Length <= c) ? os : os.Substring(0, c);
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(s, n) The last n characters of string s.",
            ShortHelp = "(s, n) The last n characters of string s.", Position = 53)]
        public static string Right(object o, object count)
        {
            // Null text or null count gives null.
            if (o == null || count == null) return null;
            string os = o.ToString();
            // Same Int16 limit on the count as Left.
            int c = Convert.ToInt16(count);
            // Starts c characters before the end: Right("abcd", 3) takes Substring(1, 3) = "bcd";
            // a count at or above the length returns the whole string.
            return (os.Length <= c) ? os : os.Substring(os.Length - c, c);
        }

        /// <summary>
        /// Positions are 1-based as in the help text; Mid("abcd", 2, 1) = "b".
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(s, m, n) n characters of string s, starting with character m.\nMid(\"abcd\", 2, 1) = \"b\" ",
            ShortHelp = "(s, m, n) n characters of string s, starting with character m.", Position = 54)]
        public static string Mid(object o, object from, object count)
        {
            // Any null among the three arguments gives null.
            if (o == null || from == null || count == null) return null;
            string os = o.ToString();
            // Both position and count go through Int16, like Left and Right.
            int f = Convert.ToInt16(from);
            int c = Convert.ToInt16(count);
            // f - 1 turns the 1-based start into a 0-based index. When the requested span fits,
            // exactly c characters are taken; otherwise the rest of the string: Mid("abcd", 3, 5)
            // checks 4 >= 7, fails, and returns Substring(2) = "cd".
            return os.Length >= f - 1 + c ? os.Substring(f - 1, c) : os.Substring(f - 1);
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(s) String s without leading spaces.",
            ShortHelp = "(s) String s without leading spaces.", Position = 55)]
        public static string LTrim(object o)  
        {
            // TrimStart without arguments removes all leading white space, including tabs and line
            // breaks, not only spaces.
            return o == null ? null : o.ToString().TrimStart();
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(s) String s without trailing spaces.",
            ShortHelp = "(s) String s without trailing spaces.", Position = 56)]
        public static string RTrim(object o)
        {
            // TrimEnd without arguments removes all trailing white space, including tabs and line
            // breaks.
            return o == null ? null : o.ToString().TrimEnd();
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, LongHelp = "(s) String s without leading or trailing spaces.",
            ShortHelp = "(s) String s without leading or trailing spaces.", Position = 57)]
        public static string Trim(object o)
        {
            // Removes white space at both ends; inner spaces stay.
            return o == null ? null : o.ToString().Trim();
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(s) String s with all letters in lower case.",
            ShortHelp = "(s) String s with all letters in lower case.", Position = 58)]
        public static string Lcase(object o)   // C# ToLowerInvariant. Let's not use iso culture for now.
        {
            // Invariant casing gives the same result on every machine, whatever its culture.
            return o == null ? null : o.ToString().ToLowerInvariant();
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(s) String s with all letters in upper case.",
            ShortHelp = "(s) String s with all letters in upper case.", Position = 58)]
        public static string Ucase(object o)  
        {
            // Invariant casing, as in Lcase.
            return o == null ? null : o.ToString().ToUpperInvariant();
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(n) A string with n spaces.",
            ShortHelp = "(n) A string with n spaces.", Position = 60)]
        public static string Space(object count)
        {
            // Null count gives null.
            if (count == null) return null;
            // Int16 conversion limits the count to 32767; zero or a negative count gives the empty
            // string because the loop never runs.
            int c = Convert.ToInt16(count);
            string s = "";
            // Appends one space per pass, so Space(3) = "   ".
            for (int i = 0; i < c; i++) s += " ";
            return s;
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, Position = 60, ShortHelp = "( ) A string with a new-line character. Actually \\r\\n")]
        public static string NewLine()  // \n works, in most cases.
        {
            // Returns the Windows line break, carriage return followed by line feed.
            return "\r\n";
        }

        /// <summary>
        /// The branches arrive as unevaluated Expression objects, so only the chosen one runs, and
        /// a failing or costly expression in the other branch has no effect.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(b, c, d) When b is true, get c, otherwise get d (immediate if). UVis Evaluates only c or d.", 
           ShortHelp="(b, c, d) When b is true, get c, otherwise get d (immediate if). UVis Evaluates only c or d.", Position = 10)]
        public static object iif(object b, Expression e1, Expression e2)  // Evaluate e1 or e2 only.
        {
            // A null condition gives null without evaluating either branch.
            if (b == null) return null;
            // The chosen branch is evaluated in the engine's current component and template, the
            // same context the calling expression runs in; the condition is converted with
            // Convert.ToBoolean, so a nonzero number counts as true.
            return Convert.ToBoolean(b) ? e1.Eval(VisEngine.curCmp, VisEngine.curTemplate) : e2.Eval(VisEngine.curCmp, VisEngine.curTemplate);
        }

        /// <summary>
        /// Like iif, the alternatives are unevaluated Expressions and only the selected one is
        /// evaluated.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(n, v1, v2 ...) Get the n'th parameter. n from 1 and up.\nUVis Evaluates only the n'th parameter.",
    ShortHelp = "(n, v1, v2 ...) Get the n'th parameter. n from 1 and up.", Position = 10)]
        public static object Choose(object j, params Expression[] c)
        {
            // A null index gives null without evaluating any alternative.
            if (j == null) return null;
            int i = Convert.ToInt32(j);
            // Valid indexes run from 1 to the number of alternatives; Choose(3, a, b) is out of
            // range.
            if (i < 1 || i > c.Length)
            {
                Token op = VisEngine.curExprToken;
                // The error is logged against the current template, property, token and component
                // index before the exception unwinds the evaluation.
                ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, VisEngine.curTplProp, "Index is " + i + ". Must be between 1 and " + c.Length, op, VisEngine.curCmp.Index());
                // LoggedException signals that the error has already been logged.
                throw new LoggedException();
            }
            // The index is 1-based, so i - 1 selects the element: Choose(2, a, b, c) evaluates b.
            return c[i - 1].Eval(VisEngine.curCmp, VisEngine.curTemplate);
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, ShortHelp = "( ) Current date and time. Simulated time when in simulation mode.", Position = 79)]
        public static DateTime Now()
        {
            // All date and time functions read the clock through RealOrSimulatedDateTime, so
            // simulation mode affects each of them alike.
            return RealOrSimulatedDateTime();
        }

        /// <summary>
        /// The simulated time is stored even when simulation mode is off; it takes effect only once
        /// simulatedTime is true, which the return value reports.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, ShortHelp = "(dt) Sets simulated time to dt. Returns true when in simulation mode.", Position = 80)]
        public static bool SetNow(DateTime dt)
        {
            VisEngine.simulatedDateTime = dt;
            return VisEngine.simulatedTime;
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, LongHelp = "( ) Current date at 0:00. Simulated time when in simulation mode.",
            ShortHelp = "( ) Current date at 0:00. Simulated time when in simulation mode.", Position = 81)]
        public static DateTime Date()
        {
            // Date keeps the date and sets the time to midnight.
            return RealOrSimulatedDateTime().Date;
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, LongHelp = "( ) Current date at 0:00. Simulated time when in simulation mode.Same as Date().\nNot supported by SQL",
 ShortHelp = "( ) Current date at 0:00. Simulated time when in simulation mode.", Position = 81)]
        public static DateTime Today()
        {
            // Identical to Date.
            return RealOrSimulatedDateTime().Date;
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, LongHelp = "( ) Current time since midnight. Simulated time when in simulation mode. Same as Time().\nNot supported by SQL",     
            ShortHelp = "( ) Current time since midnight. Simulated time when in simulation mode. Same as Time().", Position = 82)]
        public static TimeSpan TimeOfDay()
        {
            // Returns the time since midnight as a TimeSpan, not a DateTime.
            return RealOrSimulatedDateTime().TimeOfDay;
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, LongHelp = "( ) Current time since midnight. Simulated time when in simulation mode.", 
           ShortHelp="( ) Current time since midnight. Simulated time when in simulation mode.", Position = 82)]
        public static TimeSpan Time()
        {
            // Identical to TimeOfDay.
            return RealOrSimulatedDateTime().TimeOfDay;
        }

        /// <summary>
        /// The single switch between the real clock and VisEngine.simulatedDateTime, which SetNow
        /// sets and UpdateTime advances.
        /// </summary>
        static DateTime RealOrSimulatedDateTime()
        {
            // In simulation mode the stored time is returned as it is; it advances only through
            // the statements that call UpdateTime.
            if (VisEngine.simulatedTime) return VisEngine.simulatedDateTime;
            return DateTime.Now;
        }

        /// <summary>
        /// The unit codes are case-sensitive single letters, with "n" for minutes because "m" is
        /// months.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, LongHelp = "(f, incr, dt) Add incr years (f=\"y\"), incr months (f=\"m\"), days (f=\"d\"), \nhours (f=\"h\"), minutes (f=\"n\") or seconds (f=\"s\") to DateTime dt.",
            ShortHelp = "(f, incr, dt) Add incr years (f=\"y\"), incr months (f=\"m\"), etc. to DateTime dt.", Position = 99)]
        public static DateTime? DateAdd(string format, object increment, object baseDate)
        {
            // Any null argument gives null.
            if (format == null || increment == null || baseDate == null) return null;
            // CDate accepts a DateTime, a date string or a day count, so baseDate can be any of
            // these.
            DateTime d = (DateTime)CDate(baseDate);
            // Read as a double so days, hours, minutes and seconds keep fractions.
            double incr = Convert.ToDouble(increment);
            switch (format)
            {
                case "y":
                    // The (int) cast drops the fraction toward zero, so 1.9 years adds 1 year and
                    // -1.9 subtracts 1.
                    d = d.AddYears((int)incr);
                    break;
                case "m":
                    // Same truncation as years; AddMonths keeps the day where it exists and
                    // otherwise uses the last day of the month.
                    d = d.AddMonths((int)incr);
                    break;
                case "d":
                    // Fractions count: 1.5 days adds 36 hours.
                    d = d.AddDays(incr);
                    break;
                case "h":
                    d = d.AddHours(incr);
                    break;
                case "n":
                    // DateAdd("n", 90, dt) adds 90 minutes, i.e. an hour and a half.
                    d = d.AddMinutes(incr);
                    break;
                case "s":
                    d = d.AddSeconds(incr);
                    break;
            }
            // An unknown unit code such as "Y" falls through the switch and returns the date
            // unchanged.
            return d;
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(dt) The day number of DateTime dt.",
                ShortHelp = "(dt) The day number of DateTime dt.", Position = 92)]
        public static int? Day(object d)  // Int always positive. Int32
        {
            // Convert.ToDateTime also parses strings, so Day("2/3") depends on the culture's date
            // order.
            return d == null ? null : (int?)Convert.ToDateTime(d).Day;
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(dt) The month number of DateTime dt.", 
        ShortHelp="(dt) The month number of DateTime dt.", Position = 91)]
        public static int? Month(object d)  // Int always positive. Int32
        {
            // Months run 1 to 12.
            return d == null ? null : (int?)Convert.ToDateTime(d).Month;
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(dt) The year of DateTime dt.",
                ShortHelp = "(dt) The year of DateTime dt.", Position = 90)]
        public static int? Year(object d)  // Int always positive. Int32
        {
            // Read from a DateTime or a parsed date string.
            return d == null ? null : (int?)Convert.ToDateTime(d).Year;
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(dt) The week-day number of DateTime dt. Sunday is 0.",
        ShortHelp="(dt) The week-day number of DateTime dt. Sunday is 0.", Position = 93)]
        public static int? WeekDay(object d)  // Int always positive. DayOfWeek in 0-6. Int32   
        {
            // DayOfWeek counts Sunday as 0 and Saturday as 6, so the cast gives that number
            // directly.
            return d == null ? null : (int?)Convert.ToDateTime(d).DayOfWeek;
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(dt) The hour of DateTime dt.",
        ShortHelp="(dt) The hour of DateTime dt.", Position = 94)]
        public static int? Hour(object d)  // Int always positive. Int32
        {
            // Hours run 0 to 23.
            return d == null ? null : (int?)Convert.ToDateTime(d).Hour;
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(dt) The minute of DateTime dt.",
        ShortHelp="(dt) The minute of DateTime dt.", Position = 95)]
        public static int? Minute(object d)  // Int always positive. Int32
        {
            // Minutes run 0 to 59.
            return d == null ? null : (int?)Convert.ToDateTime(d).Minute;
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(dt) The second of DateTime dt.",
                ShortHelp = "(dt) The second of DateTime dt.", Position = 96)]
        public static int? Second(object d)  // Int always positive. Int32
        {
            // Seconds run 0 to 59; fractions of a second are dropped.
            return d == null ? null : (int?)Convert.ToDateTime(d).Second;
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "( ) The name of the user who is logged in.",
        ShortHelp="( ) The name of the user who is logged in.", Position = 98)]
        public static string CurrentUserName()
        {
            // The account name of the process user, without the domain.
            return Environment.UserName;
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "( ) The domain name of the user who is logged in.",
            ShortHelp = "( ) The domain name of the user who is logged in.", Position = 99)]
        public static string CurrentUserDomainName()
        {
            // The domain, or the machine name for a local account.
            return Environment.UserDomainName;
        }

        /// <summary>
        /// Dates compare as dates, strings compare ignoring case, and two ints keep their type; any
        /// other pair is converted to double, so MaxVal(2, 3.5) gives 3.5 and MaxVal(2L, 3) gives
        /// 3.0.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, ShortHelp = "(x, y) The larger of x and y. May be number, dateTime or string.", Position = 103)]
        public static object MaxVal(object x, object y)
        {
            // A null on either side gives null, not the other value.
            if (x == null || y == null) return null;
            if (x is DateTime && y is DateTime) return (DateTime)x > (DateTime)y ? x : y;
            // Case-insensitive, so MaxVal("b", "A") gives "b", and for strings equal apart from
            // case y is returned.
            if (x is string && y is string) return String.Compare(x as string, y as string, true) > 0 ? x : y;
            // When the values are equal the second argument is returned.
            if (x is int && y is int) return (int)x > (int)y ? x : y;
            else return Math.Max(Convert.ToDouble(x), Convert.ToDouble(y));
        }

        /// <summary>
        /// Mirror of MaxVal with the comparisons reversed.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, ShortHelp = "(x, y) The smaller of x and y. May be number, dateTime or string.", Position = 103)]
        public static object MinVal(object x, object y)
        {
            // Null on either side gives null.
            if (x == null || y == null) return null;
            if (x is DateTime && y is DateTime) return (DateTime)x < (DateTime)y ? x : y;
            // Strings that compare equal ignoring case return y.
            if (x is string && y is string) return String.Compare(x as string, y as string, true) < 0 ? x : y;
            if (x is int && y is int) return (int)x < (int)y ? x : y;
            // Mixed or non-int numbers fall through to double; strings that look like numbers are
            // parsed, and an unparsable string throws FormatException.
            double z = Math.Min(Convert.ToDouble(x), Convert.ToDouble(y));
            return z;  // return .5 when x is int and y is double. Think of the static type!
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(x) The square root of x, e.g. Sqr(25) = 5.",
    ShortHelp = "(x) The square root of x.", Position = 121)]
        public static double? Sqr(object o)
        {
            // Math.Sqrt returns NaN for a negative argument instead of throwing.
            return o == null ? null : (double?)Math.Sqrt(Convert.ToDouble(o));
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(n, b) The logarithm of n with base b, e.g. Log(100, 10) = 2.",
    ShortHelp = "(n, b) The logarithm of n with base b, e.g. Log(100, 10) = 2.", Position = 122)]
        public static double? Log(object a, object newBase)
        {
            // The first argument is the number and the second the base: Log(8, 2) = 3. A base of 1
            // or a non-positive number gives NaN or an infinity rather than an error.
            return (a == null || newBase == null) ?  null : (double?)Math.Log(Convert.ToDouble(a), Convert.ToDouble(newBase));
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, LongHelp = "(x, y) x raised to the power of y, e.g. Pow(2, 10) = 1024.",
    ShortHelp = "(x, y) x raised to the power of y.", Position = 123)]
        public static double? Pow(object x, object y)
        {
            // Pow(2, 10) = 1024; fractional powers of negative numbers give NaN.
            return (x == null || y == null) ?  null : (double?)Math.Pow(Convert.ToDouble(x), Convert.ToDouble(y));
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(r) The sine of angle r (in radian). r = degrees*Pi/180.",
    ShortHelp = "(r) The sine of angle r (in radian). r = degrees*Pi/180.", Position = 125)]
        public static double? Sin(object d)
        {
            // The argument is in radians, so Sin(Pi / 2) = 1.
            return d == null ? null : (double?)Math.Sin(Convert.ToDouble(d));
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(x) The angle (in radian) whose sine is x.",
ShortHelp = "(x) The angle (in radian) whose sine is x.", Position = 126)]
        public static double? Asin(object d)
        {
            // Arguments outside -1 to 1 give NaN; results lie between -Pi/2 and Pi/2.
            return d == null ? null : (double?)Math.Asin(Convert.ToDouble(d));
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(r) The cosine of angle r (in radian). r = degrees*Pi/180.",
ShortHelp = "(r) The cosine of angle r (in radian). r = degrees*Pi/180.", Position = 127)]
        public static double? Cos(object d)
        {
            // Radians, so Cos(Pi) = -1.
            return d == null ? null : (double?)Math.Cos(Convert.ToDouble(d));
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(x) The angle (in radian) whose cosine is x.",
ShortHelp = "(x) The angle (in radian) whose cosine is x.", Position = 128)]
        public static double? Acos(object d)
        {
            // Arguments outside -1 to 1 give NaN; results lie between 0 and Pi.
            return d == null ? null : (double?)Math.Acos(Convert.ToDouble(d));
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(r) The tangent of angle r (in radian). r = degrees*Pi/180.",
    ShortHelp = "(r) The tangent of angle r (in radian).", Position = 129)]
        public static double? Tan(object d)
        {
            // Radians; near odd multiples of Pi/2 the result becomes very large instead of
            // failing.
            return d == null ? null : (double?)Math.Tan(Convert.ToDouble(d));
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(x) The angle (in radian) whose tangent is x.",
        ShortHelp="(x) The angle (in radian) whose tangent is x.", Position = 130)]
        public static double? Atn(object d)
        {
            // Results lie between -Pi/2 and Pi/2.
            return d == null ? null : (double?)Math.Atan(Convert.ToDouble(d));
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "( ) A random double-precision, floating number n (n >= 0 and n < 1).",
        ShortHelp="( ) A random double-precision, floating number n (n >= 0 and n < 1).", Position = 135)]
        public static double Rnd()   // Range of Math.random is [0, 1) See: http://msdn.microsoft.com/en-us/library/system.random.next.aspx
        {
            // Draws from the shared generator r.
            return r.NextDouble();
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, LongHelp = "(n, m) A random integer between n and m-1.",
        ShortHelp="(n, m) A random integer between n and m-1.", Position = 135)]
        public static int? RndInt(object min, object max)
        {
            // Random.Next treats max as exclusive, so RndInt(1, 7) gives 1 to 6; equal bounds give
            // min, and min greater than max throws ArgumentOutOfRangeException.
            return (min == null || max == null) ?  null : (int?)r.Next(Convert.ToInt32(min), Convert.ToInt32(max));
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(n) The absolute value of n.",
    ShortHelp = "(n) The absolute value of n.", Position = 140)]
        public static object Abs(object o)
        {
            // Null gives null.
            if (o == null) return null;
            // A Double, a decimal and a 64-bit integer keep their type, and a float is taken as a
            // double, so no fraction is lost. Every other numeric type goes through Int32.
            TypeCode tc = Type.GetTypeCode(o.GetType());
            // Decimal keeps its precision: Abs(-2.50m) gives 2.50m.
            if (tc == TypeCode.Decimal) return Math.Abs(Convert.ToDecimal(o));
            if (tc == TypeCode.Int64) return Math.Abs(Convert.ToInt64(o));
            // Integer types other than Int64 go through Int32, so Abs(-7) returns an int 7, while
            // Abs(-7.5) returns a double 7.5; a string such as "-3" also takes the Int32 path and
            // gives 3.
            return tc == TypeCode.Double || tc == TypeCode.Single ? (object)Math.Abs(Convert.ToDouble(o)) : Math.Abs(Convert.ToInt32(o));  // Don't use Type.GTC for nullable's. Doesn't crash, but not useful.
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(n) A string with the hexadecimal value of n.",
ShortHelp = "(n) A string with the hexadecimal value of n.", Position = 141)]
        public static string Hex(object i)
        {
            // The "x" format gives lowercase digits, e.g. Hex(255) = "ff"; negative numbers give
            // the 32-bit two's-complement form, so Hex(-1) = "ffffffff".
            return i == null ? null : Convert.ToInt32(i).ToString("x");  // VB6 Hex produces uppercase strings.  "X" also works
        }

        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, SQL = true, LongHelp = "(n) A string with the octal value of n.",
ShortHelp = "(n) A string with the octal value of n.", Position = 141)]
        public static string Oct(object n)
        {
            // Base 8 via Convert.ToString, e.g. Oct(8) = "10"; negatives give the 32-bit
            // two's-complement digits.
            return n == null ? null : Convert.ToString(Convert.ToInt32(n), 8);
        }

        #endregion

        #region Actions

        /// <summary>
        /// Called first by Refresh, RefreshForm, Requery and RequeryForm, so each such statement
        /// moves simulated time forward by simulatedTimeIncrement days, which may be a fraction.
        /// </summary>
        static void UpdateTime()  // Each time a statement is evaluated, update simulated time
        {
            // Outside simulation mode this does nothing, and the real clock is used.
            if (VisEngine.simulatedTime) VisEngine.simulatedDateTime = VisEngine.simulatedDateTime.AddDays(VisEngine.simulatedTimeIncrement);
        }

        /// <summary>
        /// Refreshes every open form with the engine's current refreshMode; unlike Requery it does
        /// not raise that mode, so only changed rows formulas are requeried.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Statement, Position = -20, ShortHelp = "( ) Recalculate the properties in all open forms and update the screen.\nRequery only where the rows formula has changed.")]
        public static bool Refresh()
        {
            // Time advances before the refresh, so the recalculated properties already see the new
            // simulated time.
            UpdateTime();
            VisEngine.MasterRefresh();
            return true;
        }

        /// <summary>
        /// Uses the lighter ValueChange mode; RequeryForm shares the same path with Requery.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Statement, Position = -20, ShortHelp = "(c) Recalculate the properties in component c's form and update the screen. Requery only where the rows formula has changed. \r\nc may be a form name. Then refresh all clones of the form. False when c is not an open form.")]
        public static bool RefreshForm(object frm)
        {
            // Delegates to the private overload that receives the mode.
            return RefreshForm(frm, VisEngine.RefreshMode.ValueChange);
        }

        /// <summary>
        /// Accepts either a component, whose own form is refreshed, or a form name, whose open
        /// clones are all refreshed. Returns false for null, an unknown name, or a name with no
        /// open clone.
        /// </summary>
        static bool RefreshForm(object frm, VisEngine.RefreshMode mode)
        {
            // Simulated time advances even when frm turns out to be null.
            UpdateTime();
            if (frm == null) return false;
            // refreshMode is only raised, never lowered, so a pending Requery is not weakened to
            // ValueChange by a later RefreshForm.
            if (VisEngine.refreshMode < mode) VisEngine.refreshMode = mode;
            VisComponent c = frm as VisComponent;
            if (c != null)
            {
                // A component refreshes the form template it belongs to, so any component inside a
                // form works as well as the form itself.
                VisEngine.FormRefresh(c.tpl.FormTpl);
                return true;
            }
            string frmName = frm as string;
            List<FormTemplate> fts = null;
            bool found = false;
            // The name maps to the list of clones of that form; a name not in Forms skips straight
            // to returning false.
            if (frmName != null && VisEngine.Forms.TryGetValue(frmName, out fts))    // Don't bother with undefined names.
            {
                // A known name with no clones returns false at once.
                if (fts.Count == 0) return false;
                for (int i = 0; i < fts.Count; i++)
                {
                    // Closed or null entries are skipped, so only clones currently on screen
                    // refresh.
                    if (fts[i] != null && fts[i].open)
                    {
                        // Raised again inside the loop, since each FormRefresh may have reset the
                        // mode after the previous clone.
                        if (VisEngine.refreshMode < mode) VisEngine.refreshMode = mode;
                        VisEngine.FormRefresh(fts[i]);
                        found = true;
                    }
                }
            }
            // True when at least one open clone was refreshed.
            return found;
        }

        /// <summary>
        /// Requery sets the mode outright before refreshing all forms, so every rows formula is
        /// reloaded.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Statement, Position = -20, ShortHelp = "( ) Requery the rows in all open forms. Recalculate the properties and update the screen.")]
        public static bool Requery()
        {
            UpdateTime();
            // Assigned instead of raised; Requery is the mode being asked for.
            VisEngine.refreshMode = VisEngine.RefreshMode.Requery;
            VisEngine.MasterRefresh();
            return true;
        }

        [VisSystemAtt(VisSystemAtt.ItemType.Statement, Position = -20, ShortHelp = "(c) Requery the rows in component c's form. Recalculate the properties in it and update the screen.\nFalse when c is not in an open form.")]
        public static bool RequeryForm(object frm)
        {
            // Same path as RefreshForm with the Requery mode, including the simulated time step.
            return RefreshForm(frm, VisEngine.RefreshMode.Requery);
        }

        /// <summary>
        /// Opens a single instance: all existing clones of the form are closed first, then a new
        /// one opens with the parameters. Returns -1 when no name is found or the form's file is
        /// missing.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Statement, Position = -19, ShortHelp = "(s, a, b ...) Open form s (\"name\" or Forms! name) and pass a, b ... to it as Param[0], Param[1] ... ",
    LongHelp="(s, a, b ...) Open form s (\"name\" or Forms! name) and pass a, b ... to it as Param[0], Param[1] ... \r\nResult: The cloneID of the form. Close other open clones of s.")]
        public static int OpenForm(object form, Expression[] frmParams)  
        {
            // The argument may be the form name or any component; a component stands for its own
            // form.
            string frmName = form as string;
            VisComponent c = form as VisComponent;
            if (c != null) frmName = c.Form().Name;
            // Any other argument type leaves the name null.
            if (frmName == null) return -1;
            int lid = 0;
            // lid is set by GetFormTemplate; a negative value means the form could not be found,
            // which is logged and reported as -1 below.
            FormTemplate ft = VisEngine.GetFormTemplate(frmName, ref lid);    // Make sure the file exists
            if (lid < 0)
            {
                Token op = VisEngine.curExprToken;
                // Logged with component index 0, since no component instance is involved.
                ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, VisEngine.curTplProp, "Form " + frmName + " doesn't exist as a file", op, 0);
                return -1;
            }
            // Closing before reopening guarantees that only the newly opened clone remains.
            VisEngine.CloseAllFormClones(frmName);
            // The clone id from OpenMulti becomes this statement's result.
            return OpenMulti(frmName, frmParams);  // Close and reopen.
        }

        /// <summary>
        /// Opens another clone even when the form is already open; the parameters become Param[0],
        /// Param[1] and so on in the new clone.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Statement, Position = -18, ShortHelp = "(s, a, b ...) Open form s (string name) and pass a, b ... to it as Param[0], Param[1] ... Can open multiple clones of the Form.",
           LongHelp= "(s, a, b ...) Open form s (string name) and pass a, b ... to it as Param[0], Param[1] ...\r\nResult: the cloneID of the form. If form s is open already, opens a new clone of it.")]
        public static int OpenMulti(object form, Expression[] parameters)
        {
            // Same name resolution as OpenForm: a string or a component's form.
            string frmName = form as string;
            VisComponent c = form as VisComponent;
            if (c != null) frmName = c.Form().Name;
            // -1 signals that no form name could be found.
            if (frmName == null) return -1;
            int lid;
            // The clone id comes back through lid; the template result is not used here.
            FormTemplate ft = VisEngine.OpenForm(frmName, parameters, out lid);
            return lid;
        }

        /// <summary>
        /// The result reflects whether closing was cancelled: per the Handled field's help, a
        /// FormClosing handler sets Handled to true to keep the form open.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Statement, Position = -17, ShortHelp = "(c) Close component c's Form. Usually c is the form. Return false if the form is still open, for instance because the user canceled the close.")]
        public static bool CloseForm(VisComponent cmp)
        {
            // Nothing to close counts as closed.
            if (cmp == null) return true;
            (cmp.Form().GuiInstance as System.Windows.Forms.Form).Close();
            // Form.Close runs the closing events before returning, so Handled already holds the
            // handlers' verdict when read here.
            return !SystemItems.Handled;
        }

        /// <summary>
        /// Closes every clone of the named form and reports cancellation through Handled, like
        /// CloseForm.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Statement, Position = -16, ShortHelp = "(s) Close all clones of Form s, e.g. CloseMulti(\"list1\"). Return false if some of the clones are still open, for instance because the user canceled the close.")]
        public static bool CloseMulti(string frmName)
        {
            // A null name has nothing to close and counts as closed.
            if (frmName == null) return true;
            VisEngine.CloseAllFormClones(frmName);
            // Handled holds the value left by the last closing handler to run.
            return !SystemItems.Handled;
        }

        /// <summary>
        /// The row exists only in memory until committed; CreateRow does not mark the form dirty,
        /// so IsDirty stays false until the row is changed and tracked by other means.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Statement, LongHelp = "(c) Create a row in component c's primary table in memory. Refresh() shows the related visual components.\nUse Commit() or CommitOne(c) to save the changes in the database.",
        ShortHelp="(c) Create a row in component c's primary table in memory.", Position = -15)]
        public static bool CreateRow(object comp)
        {
            // Accepts a template or a component; a component contributes its template.
            Template tpl = comp as Template;
            if (comp is VisComponent) { tpl = (comp as VisComponent).tpl; }
            // Without a rows expression there is no record set to add to, so the error is logged
            // and false returned.
            if (tpl == null || tpl.RowTpl.RowsExpr == null)
            {
                Token op = VisEngine.curExprToken;
                ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, VisEngine.curTplProp, tpl == null ? "Expects a template" : "The template has no Rows", op, 0);
                return false;
            }
            // The bundle that lists the template's row instances; the new component is registered
            // in it below.
            Bundle b = tpl.RowBundle;
            // NewRow gives the table's schema and defaults but is not yet in the table.
            DataRow newRow = tpl.RowTpl.RowsExpr.RecordSet.NewRow();
            // addedRows records rows that CommitTpl must insert; DeleteRow removes a row from here
            // when it is deleted before any commit.
            tpl.RowTpl.addedRows.Add(newRow);
            // Adding to the record set marks the row as Added.
            tpl.RowTpl.RowsExpr.RecordSet.Rows.Add(newRow);
            // The template's component type must offer a constructor taking an index, a DataRow
            // and a Template; the new component gets index 0.
            ConstructorInfo ci = tpl.Info.Type.GetConstructor(new Type[] { typeof(int), typeof(DataRow), typeof(Template) });
            VisComponent ans = ci.Invoke(new object[] { 0, newRow, tpl }) as VisComponent;
            // Tag links the control back to its component, so events on the control can find it.
            if (ans.GuiInstance != null) ans.GuiInstance.Tag = ans;
            // The component's rows property is set to point into the bundle.
            CmpProp p = ans.propertyValues[VisComponent.RowsID];  
            // The new reference's index is b.Instances.Count, the position the instance takes in
            // the next line; with three instances the new one gets index 3.
            p.Value = new BundleRef(b, true, b.Instances.Count, null, null);
            // Adding it lengthens the bundle, so the next refresh includes the new row.
            b.Instances.Add(p);  // Creates BundleRef # b.Instances.Count. Needed for source list length.
            return true;
        }

        /// <summary>
        /// Deletes in memory only; the template is recorded in its form's DirtyDataTemplates so
        /// CommitForm writes the deletion. A failure is logged and rethrown as LoggedException.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Statement, LongHelp = "(c) Delete component c's row from the primary table in memory.\nRefresh() deletes the corresponding visual components.\nUse Commit() to save the changes in the database.",
        ShortHelp="(c) Delete component c's row from the primary table in memory.", Position = -14)]
        public static bool DeleteRow(object comp)
        {
            // Only a component can be deleted, since the row belongs to a component instance;
            // anything else gives false.
            VisComponent vc = comp as VisComponent;
            if (vc == null) return false;
            try
            {
                Template t = vc.tpl;
                RecordSetExpr rows = t.RowTpl.RowsExpr;
                // Deletion needs the component's row, the template's rows expression and its
                // primary table; without them this error goes to the catch block.
                if (!(vc.Row != null && rows != null) || rows.primaryTable == null) throw new Exception("The row cannot be deleted because it has no primary table");

                // A row already deleted in this session is refused with false instead of being
                // deleted twice.
                if (vc.Row.RowState == DataRowState.Deleted)
                {
                    System.Diagnostics.Debug.Print("Trying to delete the row twice: " + t.Name);
                    return false;
                }
                // PrepareDeleteCommand on the primary table returns an error message, or null when
                // the delete may go ahead.
                string s = VisEngine.DataMaps[0].getTable(t.RowTpl.RowsExpr.primaryTable).PrepareDeleteCommand(vc.Row, t);
                if (s != null) throw new Exception(s);
                // A row created and deleted before any commit is dropped from addedRows, so it is
                // never inserted.
                t.RowTpl.addedRows.Remove(vc.Row);  // Never inserted, so no need to commit changes
                // For a row never committed, DataRow.Delete takes it out of the table; for a
                // stored row it marks it Deleted for the commit.
                vc.Row.Delete();
                FormTemplate ft = vc.tpl.FormTpl;
                // The template is recorded once per name, so repeated deletes in one template
                // leave one entry.
                if (!ft.DirtyDataTemplates.ContainsKey(t.Name)) ft.DirtyDataTemplates.Add(t.Name, t);
            }
            catch (Exception e)
            {
                Token op = VisEngine.curExprToken;
                // Logged with the component's index, so the error points at the row involved.
                ErrorLog.Log(ErrorMode.RunTime, Priority.Error, VisEngine.curTemplate, VisEngine.curTplProp, e.Message, op, vc.Index());
                throw new LoggedException();
            }
            // The component is disposed only after a successful delete, and its rows entry is then
            // taken out of the bundle so refreshes no longer show it.
            vc.Dispose();
            vc.tpl.RowBundle.Instances.Remove(vc.propertyValues[VisComponent.RowsID]);
            return true;
        }

        /// <summary>
        /// Commits every template listed as dirty in the form, then clears the list.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Statement, LongHelp="(c) Update the database according to changes in c's Form. Only CreateRow, DeleteRow and field changes\r\nin primary tables are committed. CommitForm does nothing in simulation mode.",
           ShortHelp="(c) Update the database according to changes in primary tables of c's Form. CommitForm does nothing in simulation mode.", Position = -13)]
        public static bool CommitForm(object comp)
        {
            // Accepts a template or a component, as CommitOne does.
            Template t = comp as Template;
            if (t == null) t = (comp as VisComponent).tpl;
            FormTemplate ft = t.FormTpl;
            // Each dirty template is committed in turn through CommitTpl.
            foreach (KeyValuePair<string /* tableID */, Template /* t */> kvp in ft.DirtyDataTemplates)
            {
                CommitTpl(kvp.Value);
            }
            // The list is cleared even in simulation mode, when CommitTpl writes nothing.
            ft.DirtyDataTemplates.Clear();
            return true;
        }

        /// <summary>
        /// Commits one template and removes only its own entry from the form's dirty list; other
        /// templates stay dirty.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Statement, LongHelp="(c) Update the database according to changes in c's template. Only CreateRow, DeleteRow and field changes\r\nin primary tables are committed. Next, retrieve automatic key fields and default values given by the database. Commit does nothing in simulation mode.",
        ShortHelp="(c) Update the database according to changes in c's primary table. Next, retrieve automatic key fields and default values.", Position = -13)]
        public static bool CommitOne(object comp)
        {
            Template t = comp as Template;
            if (t == null) t = (comp as VisComponent).tpl;
            // Writes first, then removes the entry, so a commit that throws leaves the template
            // listed as dirty.
            CommitTpl(t);
            FormTemplate ft = t.FormTpl;
            // Remove by name does nothing when the template was never dirty.
            ft.DirtyDataTemplates.Remove(t.Name);
            return true;
        }

        /// <summary>
        /// Writes one template's changes to its primary table in a fixed order: inserts of created
        /// rows, updates of modified rows, then deletes, and finally accepts all changes in memory.
        /// </summary>
        static void CommitTpl(Template tpl)
        {
            // Simulation mode keeps every change in memory only and writes nothing.
            if (VisEngine.simulatedUpdate) return;
            // Commit only when there is a primary table. Skip this step otherwise. 
            if (tpl.RowTpl.RowsExpr == null) return;
            // Looks up the primary table's mapping in the first data map; when none is found, no
            // commands run.
            Table tb = VisEngine.DataMaps[0].getTable(tpl.RowTpl.RowsExpr.primaryTable);
            // Modified rows are captured before the inserts, so rows inserted in this call are not
            // also sent as updates. GetChanges returns null when nothing was modified.
            DataTable modTable = tpl.RowTpl.RowsExpr.RecordSet.GetChanges(DataRowState.Modified);
            if (tb != null)
            {
                // Rows are inserted in creation order, each removed from addedRows before its
                // insert runs.
                while (tpl.RowTpl.addedRows.Count > 0)
                {
                    DataRow dr = tpl.RowTpl.addedRows[0];
                    tpl.RowTpl.addedRows.Remove(dr);
                    tb.FireInsertCommand(dr, tpl);
                }
                if (modTable != null)
                {
                    // Each modified row goes out as an update against the primary table's name.
                    foreach (DataRow dr in modTable.Rows) tb.FireUpdateCommand(dr, tpl, tb.Name);  // tb is defined by primaryTable, above
                }
            }
            // Deletes run last, after inserts and updates.
            if (tb != null) tb.FireDeleteCommands(tpl);
            // AcceptChanges makes the current values the new baseline, so later GetChanges calls
            // and IsDirty start from a clean state.
            tpl.RowTpl.RowsExpr.RecordSet.AcceptChanges();   // One call takes care of the deleted row, although not changed
        }

        /// <summary>
        /// Answers for the whole form: any template with uncommitted changes makes the result true.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.SystemMethod, Position = -12, ShortHelp = "(c) True if database data in c's Form have been changed, but not yet committed to the database.",
        LongHelp="(c) True if database data in c's Form have been changed, but not yet committed to the database.\r\nA created row doesn't make the database dirty until something is stored in the row.")]
        public static bool IsDirty(object comp)
        {
            // Accepts a template or a component.
            Template t = comp as Template;
            if (t == null) t = (comp as VisComponent).tpl;
            FormTemplate ft = t.FormTpl;
            // True when DeleteRow or other tracked changes have added entries that no commit or
            // cancel has removed yet.
            return ft.DirtyDataTemplates.Count > 0;
        }

        /// <summary>
        /// Undoes in-memory changes and drops uncommitted created rows for the given template, or
        /// for every dirty template when given the form itself.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Statement, ShortHelp = "(c) Cancel the changes in c's rows that have not yet been committed to the database.\nIf c is a Form, cancel changes in all its templates.", Position = -11)]
        public static bool CancelUpdates(object comp)
        {
            // Accepts a template or a component.
            Template t = comp as Template;
            if (t == null) t = (comp as VisComponent).tpl;
            FormTemplate ft = t.FormTpl;  // Just calling CancelUpdates from the script supports Form as well as Component
            // The rows' changes are undone and the created rows dropped, so no later commit writes
            // them. A form template clears all entries. Any other template removes only its own entry.
            foreach (Template dirty in ft.DirtyDataTemplates.Values)
                if (ft == t || dirty == t) { dirty.RowTpl.RowsExpr.RecordSet.RejectChanges(); dirty.RowTpl.addedRows.Clear(); }
            // A form clears all entries; any other template removes only its own, leaving sibling
            // templates dirty.
            if (ft == t) ft.DirtyDataTemplates.Clear();
            else ft.DirtyDataTemplates.Remove(t.Name);
            // Always true, even when nothing was dirty.
            return true;
        } 

        /// <summary>
        /// Sets the engine's selection as well as the control focus, so GotFocus reports the
        /// component immediately.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Statement, LongHelp="(c) Give component c keyboard focus, so that it receives all keyboard events.",
                     ShortHelp="(c) Give component c keyboard focus, so that it receives all keyboard events.", Position = -10)]
        public static bool SetFocus(VisComponent component)
        {
            // A null target returns false without changing the selection.
            if (component == null) return false;  // Ignore when nothing to set focus to
            // The selection is set first, so a component without a control still becomes the
            // focused one.
            VisEngine.SelectedComponent = component;  // Better than adding old focus
            // Components with a WinForms control take real focus; others receive it through
            // SetKeyFocus.
            if (component.GuiInstance != null) component.GuiInstance.Focus();
            else component.SetKeyFocus();
            return true;
        }

        /// <summary>
        /// Shows a modal message box titled "uVis" and returns the name of the pressed button, such
        /// as "Yes" or "Cancel".
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Statement, LongHelp="(s, i) Show string s and buttons i as a message box. Return user reply as a string, e.g. \"No\".\r\ni=0: OK, i=1: OKCancel, i=2: YesNo, i=3: YesNoCancel, i=4: RetryCancel, b=5: AbortRetryCancel.",
                     ShortHelp="(s, i) Show string s and buttons i as a message box. Return user reply as a string, e.g. \"No\".", Position = -8)]
        public static string MsgBox(string msg, int bcode)     
        {
            // Starts as None and is replaced by the box's answer.
            System.Windows.Forms.DialogResult dr = System.Windows.Forms.DialogResult.None;  // Can't be out formal parameter
            MessageBoxButtons b;
            // Codes 1 to 5 select the button sets; any other number, including 0 and negatives,
            // gives a single OK button.
            switch (bcode)
            {
                case 1: b = System.Windows.Forms.MessageBoxButtons.OKCancel; break;
                case 2: b = System.Windows.Forms.MessageBoxButtons.YesNo; break;
                case 3: b = System.Windows.Forms.MessageBoxButtons.YesNoCancel; break;
                case 4: b = System.Windows.Forms.MessageBoxButtons.RetryCancel; break;
                // Code 5 gives Abort, Retry and Ignore buttons.
                case 5: b = System.Windows.Forms.MessageBoxButtons.AbortRetryIgnore; break;
                default: b = System.Windows.Forms.MessageBoxButtons.OK; break;
            }
            // Show blocks until the user answers.
            dr = System.Windows.Forms.MessageBox.Show(msg, "uVis", b);
            // The enum name is the string result, e.g. DialogResult.No gives "No".
            return dr.ToString();
        }

        /// <summary>
        /// Opens a popup showing the text next to source, replacing any popup still open.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Statement, ShortHelp = "(s, c) Show string s as a popup box next to component c", Position = -6)]
        public static void ShowPopup(string text, VisComponent source)
        {
            // A popup needs a component to sit next to; without one nothing happens.
            if (source == null) return;
            // The previous popup is disposed first, so at most one stays open.
            if (Popup != null) Popup.Dispose();
            // Recorded so ClosePopup only closes the popup for this component.
            PopupSource = source;
            Popup = new PopupForm(text, source);
            // Show is not modal, so the script continues while the popup is visible.
            Popup.Show();
        }

        [VisSystemAtt(VisSystemAtt.ItemType.Statement, ShortHelp = "(c) Close the popup box next to component c", Position = -5)]
        public static void ClosePopup(VisComponent source)
        {
            // A request from a component that did not open the current popup is ignored.
            if (PopupSource == source) Popup.Dispose();
        }

        [VisSystemAtt(VisSystemAtt.ItemType.Statement, LongHelp = "(s) Log string s as a message in ErrorLog.txt", ShortHelp = "(s) Log string s as a message in ErrorLog.txt", Position = -3)]
        public static bool MsgLog(string msg)
        {
            // Trace.WriteLine sends the message to the trace listeners configured for the
            // application.
            Trace.WriteLine(msg);
            // Always true.
            return true;
        }
        #endregion
        #region Fields

        /// <summary>
        /// Both coordinates start at 5 until a mouse event sets them.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Field, LongHelp = "X position of the mouse relative to my canvas", ShortHelp = "X position of the mouse relative to my canvas", Position = 20)]
        public static int MouseX = 5;  // Set at 5 so that my is visible (at 0 doesn't seem to make much difference)

        [VisSystemAtt(VisSystemAtt.ItemType.Field, LongHelp = "Y position of the mouse relative to my canvas", ShortHelp = "Y position of the mouse relative to my canvas", Position = 20)]
        public static int MouseY = 5;  // Set at 5 so that my is visible (at 0 I can't tell whether I hold it down)

        /// <summary>
        /// Holds the button of the current mouse event, or None.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Field, LongHelp = "The mouse button pressed", ShortHelp = "The mouse button pressed", Position = 21)]  // Not an option in Properties
        public static MouseButtons MouseButton = System.Windows.Forms.MouseButtons.None;

        /// <summary>
        /// The wheel ticks of the current mouse event.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Field, LongHelp = "Number of ticks with the mouse wheel", ShortHelp = "Number of ticks with the mouse wheel", Position = 22)]
        public static int MouseDelta = 0;

        /// <summary>
        /// OldLeft, OldTop, OldWidth and OldHeight give the position and size before a move or
        /// resize began, so a handler can compute how far it changed.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Field, LongHelp = "My Left before move started.", ShortHelp = "My Left before move started.", Position = 23)]
        public static int OldLeft = 0;

        [VisSystemAtt(VisSystemAtt.ItemType.Field, LongHelp = "My Width before resize started.", ShortHelp = "My Width before resize started.", Position = 24)]
        public static int OldWidth = 0;

        [VisSystemAtt(VisSystemAtt.ItemType.Field, LongHelp = "My Top before move started.", ShortHelp = "My Top before move started.", Position = 25)]
        public static int OldTop = 0;

        [VisSystemAtt(VisSystemAtt.ItemType.Field, LongHelp = "My Height before resize started.", ShortHelp = "My Height before resize started.", Position = 26)]
        public static int OldHeight = 0;

        /// <summary>
        /// The value about to be stored during data entry, read by script handlers.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Field, ShortHelp = "The new value to be stored at data entry.", Position = 27)]
        public static object NewValue = null;

        /// <summary>
        /// Read through Zoom2, which turns a negative value back into 1.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Field, ShortHelp = "The Zoom factor, i.e. 1.3 or 0.8. Default 1.0.", Position = 27)]  // Not an option in Properties
        public static float Zoom = 1.0F;

        /// <summary>
        /// The key of the current keyboard event; names are listed by the Keys enum function.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Field, LongHelp = "The key pressed. See list of keys with System.Keys", ShortHelp = "The key pressed. See list of keys with System.Keys", Position = 30)]
        public static Keys Key = System.Windows.Forms.Keys.None;

        /// <summary>
        /// The modifier flags are separate fields, so a handler can test Ctrl, Alt and Shift
        /// without decoding Key.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Field, LongHelp = "True when Ctrl is down", ShortHelp = "True when Ctrl is down", Position = 31)]
        public static bool CtrlPressed = false;

        [VisSystemAtt(VisSystemAtt.ItemType.Field, LongHelp = "True when Alt is down", ShortHelp = "True when Alt is down", Position = 31)]
        public static bool AltPressed = false;

        [VisSystemAtt(VisSystemAtt.ItemType.Field, LongHelp = "True when Shift is down", ShortHelp = "True when Shift is down", Position = 31)]
        public static bool ShiftPressed = false;

        /// <summary>
        /// A handler sets Handled to true to stop further handlers and, in FormClosing, to cancel
        /// closing; CloseForm and CloseMulti read it after closing.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Field, LongHelp="When true, don't look at other event handlers for this event. Initially false.\r\nIn FormClosing, set Handled to true to cancel closing.", ShortHelp = "When true, don't look at other event handlers for this event. Initially false.", Position = 32)]
        public static bool Handled = false;   // Example uses: FormClosing: Cancel.

        /// <summary>
        /// Read once when the class is first used, so later screen or taskbar changes do not update
        /// it; WorkingArea excludes the taskbar.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Field, ShortHelp = "The height of the primary screen excluding taskbar, etc.", Position = 33)]
        public static int ScreenHeight = Screen.PrimaryScreen.WorkingArea.Height;

        /// <summary>
        /// Also from WorkingArea, so the taskbar is excluded here too, and likewise read only once.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Field, ShortHelp = "The width of the primary screen.", Position = 34)]
        public static int ScreenWidth = Screen.PrimaryScreen.WorkingArea.Width;

        /// <summary>
        /// A field, not a function, so scripts write Pi without parentheses.
        /// </summary>
        [VisSystemAtt(VisSystemAtt.ItemType.Field, LongHelp = "π = 3.141592 ... Circle circumference / diameter", ShortHelp = "π = 3.141592 ... Circle circumference / diameter", Position = 120)]
        public static double Pi = Math.PI;


        #endregion
    }
}

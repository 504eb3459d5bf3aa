/*
 * Supplies the brushes used to paint the studio's windows, dialogs, menus, selection markers and
 * entity boxes, mostly as WPF brushes, plus one System.Drawing brush for painting controls during
 * design. The RGB-based methods build a new brush on each call, while the others return the
 * predefined named brushes.
 */
using System.Windows.Media;

namespace uVisStudio
{
    public static class ColorConstants
    {
        public static Brush WindowBackGround()
        {
            return Brushes.White;
        }

        public static Brush DialogWindowBackground()
        {
            return new SolidColorBrush(Color.FromRgb(176, 196, 222));
        }

        public static Brush MenuBackGround()
        {
            return new SolidColorBrush(Color.FromRgb(198, 199, 216));
            
        }

        public static Brush Background()
        {
            return Brushes.White;

        }

        public static Brush Normal()
        {
            return new SolidColorBrush(Color.FromRgb(230, 230, 230));

        }

        public static Brush Selected()
        {
            return Brushes.LightBlue;

        }

        public static Brush DrawAlwaysSelection()
        {
            return Brushes.LightBlue;

        }

        public static Brush BoxEntityBackground()
        {
            return Brushes.White;

        }
        

        //----------------- GDI methods for drawing controls during design 

        public static System.Drawing.Brush SelectRectangle()
        {
            // This is a GDI brush rather than a WPF one, so it can only be used with
            // System.Drawing graphics.
            return System.Drawing.Brushes.LightBlue;
        }

    }
}

/*
 * Defines ErrorItem, the row object the error list shows: the logged Error, the display message
 * built for it, and the brush it is drawn with.
 */
using System.Windows;
using System.Windows.Controls;
using VisTool;
using System.Windows.Media;
using uVisStudio.VisPropertyBox;


namespace uVisStudio.VisErrors
{
    public class ErrorItem
    {
        public Error Error { get; set; }
        public Brush Color { get;set; }
        public string Message { get;set;}
        public ErrorItem( Error error, string message, Brush color)
        {
            this.Error = error;
            this.Message = message;
            this.Color = color;
        }
    }


}

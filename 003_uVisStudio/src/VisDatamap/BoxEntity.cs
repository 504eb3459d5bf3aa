using System;
using System.Collections.Generic;
using System.Windows;

namespace uVisStudio.VisDatamap
{
    /// <summary>
    /// A table of the data map drawn as a box: its name, primary key and other fields, its place
    /// and size on the canvas, and the points on its border where relation lines may end.
    /// </summary>
    public class BoxEntity
    {
        /// <summary>
        /// Distance between two connection points along a side.
        /// </summary>
        private const int pointSpacing = 10;

        public string Name { get; private set; }
        public string PrimaryKey { get; private set; }
        public List<string> Fields { get; private set; }
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int height_expanded;
        public int height_collapsed;
        public bool fieldsVisible = true;
        public DateTime last_clicked = DateTime.MinValue;
        public bool disabled = false;
        /// <summary>
        /// Free points on the border; drawing a relation removes the points it uses.
        /// </summary>
        public List<BoxEntityPoint> ConnectionPoints = new List<BoxEntityPoint>();

        public BoxEntity(string name, string primaryKey, int left, int top, int width, int heightExpanded, int heightCollapsed, List<string> fields)
        {
            Name = name;
            PrimaryKey = primaryKey;
            Left = left;
            Top = top;
            Width = width;
            height_expanded = heightExpanded;
            height_collapsed = heightCollapsed;
            Height = heightExpanded;
            Fields = fields;
        }

        /// <summary>
        /// Showing or hiding the fields gives the box the height kept for that state.
        /// </summary>
        public bool FieldsVisible
        {
            get { return fieldsVisible; }
            set
            {
                if (value == fieldsVisible) return;
                fieldsVisible = value;
                Height = value ? height_expanded : height_collapsed;
            }
        }

        /// <summary>
        /// Puts a point every pointSpacing units along each side, at the box's current place.
        /// </summary>
        public void MakeConnectionPoints()
        {
            ConnectionPoints.Clear();
            for (int x = pointSpacing; x < Width; x += pointSpacing)
            {
                ConnectionPoints.Add(new BoxEntityPoint(new Point(Left + x, Top), PointPosition.Top));
                ConnectionPoints.Add(new BoxEntityPoint(new Point(Left + x, Top + Height), PointPosition.Bottom));
            }
            for (int y = pointSpacing; y < Height; y += pointSpacing)
            {
                ConnectionPoints.Add(new BoxEntityPoint(new Point(Left, Top + y), PointPosition.Left));
                ConnectionPoints.Add(new BoxEntityPoint(new Point(Left + Width, Top + y), PointPosition.Right));
            }
        }

        /// <summary>
        /// Called on every press on the box: a second press within the system's double-click time
        /// shows or hides the fields.
        /// </summary>
        public void MouseDoubleClick(DateTime time)
        {
            if ((time - last_clicked).TotalMilliseconds <= System.Windows.Forms.SystemInformation.DoubleClickTime)
            {
                FieldsVisible = !FieldsVisible;
                last_clicked = DateTime.MinValue;
            }
            else
                last_clicked = time;
        }
    }
}

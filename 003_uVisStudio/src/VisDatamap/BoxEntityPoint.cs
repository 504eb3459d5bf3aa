using System.Windows;

namespace uVisStudio.VisDatamap
{
    /// <summary>
    /// A point on the border of a BoxEntity. This is where a Relation can on a BoxEntity
    /// Usage:
    /// BoxEntityPoint boxEntityPoint = new BoxEntityPoint(new Point(entityLeft, entityTop + entity.ActualHeight / 2), PointPosition.Left)
    /// </summary>
    public class BoxEntityPoint
    {
        /// <summary>
        /// Settable so the point can follow its entity when it moves; the side it sits on is fixed
        /// at construction.
        /// </summary>
        public Point Point { get; set; }
        public PointPosition PointPosition { get; private set; }

        public BoxEntityPoint(Point point, PointPosition pointPosition)
        {
            Point = point;
            this.PointPosition = pointPosition;
        }
    }
}

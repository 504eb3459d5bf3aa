/*
 * Lists the four sides of a box, numbered 0 to 3 clockwise starting from Left.
 */
namespace uVisStudio.VisDatamap
{
    // fixed numbers
    public enum PointPosition
    {
        Left = 0,
        Top = 1,
        Right = 2,
        Bottom = 3
    }
}

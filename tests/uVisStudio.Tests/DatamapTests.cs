/*
 * Checks the data-map designer's boxes and relations without opening any map or form: where a box
 * places the points that relation lines attach to, how a second click close in time hides a box's
 * fields and shrinks it, and when two relations count as the same one. Each test builds its boxes
 * through Box, so the sizes traced below come from that helper's arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using uVisStudio.VisDatamap;
using VisTool;
using Xunit;

namespace uVisStudio.Tests
{
    public class DatamapTests
    {
        /// <summary>
        /// Every box is 150 wide, 105 high with its three fields shown and 30 high with them
        /// hidden, as the tests bear out: at left 5 and top 5 its right side lies at 155 and its
        /// bottom at 110.
        /// </summary>
        static BoxEntity Box(string name, int left, int top)
        {
            return new BoxEntity(name, name + "ID", left, top, 150, 105, 30, new List<string> { "a", "b", "c" });
        }

        [Fact]
        public void ConnectionPointsLieOnTheBoxSidesAndFollowAMove()
        {
            BoxEntity box = Box("Patient", 5, 5);
            // The points are computed from the box's current position, so they must be made again
            // after the box moves.
            box.MakeConnectionPoints();
            foreach (BoxEntityPoint p in box.ConnectionPoints)
            {
                double x = p.Point.X, y = p.Point.Y;
                switch (p.PointPosition)
                {
                    case PointPosition.Left: Assert.Equal(5, x); break;
                    case PointPosition.Right: Assert.Equal(155, x); break;
                    case PointPosition.Top: Assert.Equal(5, y); break;
                    case PointPosition.Bottom: Assert.Equal(110, y); break;
                }
                Assert.InRange(x, 5, 155);
                Assert.InRange(y, 5, 110);
            }
            // Each relation drawn uses up a point of each box, so every side has several.
            foreach (PointPosition side in Enum.GetValues(typeof(PointPosition)))
                Assert.True(box.ConnectionPoints.Count(p => p.PointPosition == side) >= 3);

            // Changing Left alone does not move the points; calling MakeConnectionPoints again
            // puts the leftmost Left point at the new x of 205.
            box.Left = 205;
            box.MakeConnectionPoints();
            Assert.Equal(205, box.ConnectionPoints.Where(p => p.PointPosition == PointPosition.Left).Min(p => p.Point.X));
        }

        [Fact]
        public void ASecondClickInTimeTogglesTheFieldsAndTheirHeight()
        {
            BoxEntity box = Box("Patient", 5, 5);
            Assert.True(box.FieldsVisible);
            Assert.Equal(105, box.Height);
            DateTime t = new DateTime(2026, 1, 1, 12, 0, 0);
            // A first click only records its time; nothing toggles until a second click follows
            // shortly after it.
            box.MouseDoubleClick(t);
            Assert.True(box.FieldsVisible);
            // 100 ms after the first click counts as a double click, so the fields hide and the
            // height drops from 105 to 30.
            box.MouseDoubleClick(t.AddMilliseconds(100));
            Assert.False(box.FieldsVisible);
            Assert.Equal(30, box.Height);
            // Two clicks far apart are no double click.
            box.MouseDoubleClick(t.AddSeconds(10));
            box.MouseDoubleClick(t.AddSeconds(20));
            Assert.False(box.FieldsVisible);
            // Showing the fields again restores the full height of 105.
            box.FieldsVisible = true;
            Assert.Equal(105, box.Height);
        }

        [Fact]
        public void ARelationEqualsItsReversedTwin()
        {
            BoxEntity a = Box("A", 0, 0), b = Box("B", 200, 0);
            Relation manyOne = new Relation(a, b, CardinalityType.manyone);
            Assert.Equal(manyOne, new Relation(a, b, CardinalityType.manyone));
            // Swapping the two boxes while mirroring the cardinality, manyone to onemany,
            // describes the same relation; swapping them without mirroring does not.
            Assert.Equal(manyOne, new Relation(b, a, CardinalityType.onemany));
            Assert.NotEqual(manyOne, new Relation(b, a, CardinalityType.manyone));
            Assert.Equal(new Relation(a, b, CardinalityType.oneone), new Relation(b, a, CardinalityType.oneone));
            Assert.NotEqual(new Relation(a, b, CardinalityType.onemany), new Relation(b, a, CardinalityType.oneone));
            // A hashed collection keeps one of the twins.
            Assert.Single(new HashSet<Relation> { manyOne, new Relation(b, a, CardinalityType.onemany) });
        }
    }
}

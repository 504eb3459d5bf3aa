/*
 * Enumerates relation cardinalities one-one, many-many, one-many, many-one and unknown, numbered 0
 * to 4.
 */
namespace VisTool
{
    public enum CardinalityType
    {
        oneone = 0,
        manymany = 1,
        onemany = 2,
        manyone = 3,
        unknown = 4
    }
}

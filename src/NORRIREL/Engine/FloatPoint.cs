using Microsoft.Xna.Framework;

namespace NORRIREL.Engine
{
    /// <summary>
    /// A class for storing a vector of floats.  This is the same a Point, but with floats.
    /// This Class is useful for storing offsets with less rounding error than Point.
    /// </summary>
    public struct FloatPoint
    {
        /// <summary>
        /// Plain fields, so the default value is (0, 0).
        /// </summary>
        public float X;
        public float Y;
    }
}

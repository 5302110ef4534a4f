namespace AppWriter.Interop
{
    /// <summary>
    /// Contains the X and Y coordinates of a point.
    /// </summary>
    public struct POINT
    {
        /// <summary>
        /// X coordinate of the point.
        /// </summary>
        public int x;

        /// <summary>
        /// Y coordinate of the point.
        /// </summary>
        public int y;
    }
}

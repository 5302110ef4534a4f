namespace AppWriter.Interop
{
    /// <summary>
    /// A rectangle by its left, top, right and bottom edges, in pixels.
    /// </summary>
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;

        /// <summary>
        /// Setting the width moves the right edge.
        /// </summary>
        public int Width
        {
            get { return right - left; }
            set { right = left + value; }
        }

        /// <summary>
        /// Setting the height moves the bottom edge.
        /// </summary>
        public int Height
        {
            get { return bottom - top; }
            set { bottom = top + value; }
        }

        public System.Windows.Rect ToRect()
        {
            return new System.Windows.Rect(left, top, Width, Height);
        }
    }
}

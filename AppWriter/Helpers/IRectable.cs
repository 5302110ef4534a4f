using System.Windows;

namespace AppWriter.Helpers
{
    /// <summary>
    /// Represents a class contating a rectangle.
    /// </summary>
    public interface IRectable
    {
        /// <summary>
        /// Gets the rectangle.
        /// </summary>
        /// <returns>The rectangle.</returns>
        Rect GetRect();
    }
}

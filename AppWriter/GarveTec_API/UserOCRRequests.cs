using System;

namespace AppWriter.GarveTec_API
{
    /// <summary>
    /// Defines a collection of OCRRequests available for a user.
    /// </summary>
    [Serializable]
    public class UserOCRRequests
    {
        /// <summary>
        /// Gets the number of requests used
        /// </summary>
        public int Used { get; set; }

        /// <summary>
        /// Gets the total number of requests
        /// </summary>
        public int Total { get; set; }

        /// <summary>
        /// Initialises a new instance of the <see cref="UserOCRRequests"/> class.
        /// </summary>
        /// <param name="used">A number of requests used.</param>
        /// <param name="total">A total number of requests.</param>
        public UserOCRRequests(int used, int total)
        {
            // No range check is made: used may exceed total, and either may be negative. For
            // example, 3 used of 10 leaves 7.
            this.Used = used;
            this.Total = total;
        }
    }
}

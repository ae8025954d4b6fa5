namespace Brateria.Enterprise.Common.Structures
{
    using System;

    /// <summary>
    /// Desribes the data found in a separation range
    /// </summary>
    [Serializable()]
    public class SeparationData
    {
        /// <summary>
        /// Initializes a new instance of the SeparationData class
        /// </summary>
        /// <param name="start">Start page of range</param>
        /// <param name="end">End page of range</param>
        /// <param name="medium">Medium of found separation, if any</param>
        public SeparationData(int start, int end, Medium medium,  bool isFirstPageRemoved)
        {
            // Start and End are stored as given. Nothing here checks that Start is at most End.
            this.Start = start;
            this.End = end;
            this.Medium = medium;
            // DocNoSeparator and SeparationValue are not set here and default to false and null.
            this.FirstPageRemoved = isFirstPageRemoved;
        }

        /// <summary>
        /// Gets if the first page was removed to remove separator
        /// </summary>
        public bool FirstPageRemoved { get; set; }

        /// <summary>
        /// If this document only contains the separator 
        /// </summary>
        public bool DocNoSeparator { get; set; }

        /// <summary>
        /// Gets the start page of the range
        /// </summary>
        public int Start { get; set; }

        /// <summary>
        /// Gets the end page of the range
        /// </summary>
        public int End { get; set; }

        /// <summary>
        /// Gets the medium of the found separator, if any
        /// </summary>
        public Medium Medium { get; set; }

        /// <summary>
        /// Gets the value of the found separator, if any
        /// </summary>
        public string SeparationValue { get; set; }
    }
}

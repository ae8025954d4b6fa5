/*
 * Read-only script view over an internal SeparationData; every property reads through Data, so
 * Data must be set before any of them is read.
 */
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Scripting.Objects
{
    public class SCSeparationData
    {
        internal SeparationData Data { get; set; }

        public bool FirstPageRemoved => this.Data.FirstPageRemoved;

        public bool DocNoSeparator => this.Data.DocNoSeparator;

        public int Start => this.Data.Start;

        public int End => this.Data.End;

        /// <summary>
        /// Builds a new SCMedium wrapper on each read.
        /// </summary>
        public SCMedium Medium => new() { Medium = this.Data.Medium };

        public string SeparationValue => this.Data.SeparationValue;
    }
}

/*
 * Exception for extraction failures that carries, besides the message, an ErrFile string set by
 * the two-argument constructor.
 */
using System;

namespace Brateria.Enterprise.Activities.Extraction.Exceptions
{
    [Serializable]
    public class ExtractionException : Exception
    {
        public string ErrFile { get; set; }

        public ExtractionException()
        {
        }

        public ExtractionException(string message, string errFile) : base(message)
        {
            ErrFile = errFile;
        }
    }
}

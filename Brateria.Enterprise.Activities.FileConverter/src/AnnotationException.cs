using System;

namespace Brateria.Enterprise.Activities.FileConverter
{
    /// <summary>
    /// Exception for Annotation of Documents, needed if annotation fails
    /// </summary>
    [Serializable]
    public class AnnotationException : Exception
    {
        /// <summary>
        /// Thrown when annotating a document fails; carries only a message.
        /// </summary>
        public AnnotationException() { }
        public AnnotationException(string message) : base(message) { }
    }
}

/*
 * Exception types raised by the Kofax Capture export activity. Most derive from the abstract
 * KofaxException, so one catch of that base handles licensing, object creation, field mismatch,
 * file import, missing object and missing published batch class failures. The two import
 * exceptions can also carry the KcDocStruct page that failed. InvalidKofaxCaptureVersionException
 * derives from StopApplicationException instead, so a catch of KofaxException does not catch it.
 */
using System;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Activities.ExportKc.Structures;

namespace Brateria.Enterprise.Activities.ExportKc.Exceptions
{
    [Serializable]
    public abstract class KofaxException : Exception
    {
        public KofaxException() { }
        public KofaxException(string message) : base(message) { }
    }

    [Serializable]
    public class KofaxNotLicensedException : KofaxException
    {
        public KofaxNotLicensedException() { }
        public KofaxNotLicensedException(string message) : base(message) { }
    }

    [Serializable]
    public class KofaxCreateObjectException : KofaxException
    {
        public KofaxCreateObjectException() { }
        public KofaxCreateObjectException(string message) : base(message) { }
    }

    [Serializable]
    public class KofaxMismatchedFieldException : KofaxException
    {
        public KofaxMismatchedFieldException() { }
        public KofaxMismatchedFieldException(string message) : base(message) { }
    }

    [Serializable]
    public class KofaxImportFileException : KofaxException
    {
        /// <summary>
        /// The page being imported when the failure happened; only the two-argument constructor or
        /// the setter supplies it, otherwise it stays null.
        /// </summary>
        public KcDocStruct ErrorPage { get; set; }
        public KofaxImportFileException() { }
        public KofaxImportFileException(string message) : base(message) { }
        public KofaxImportFileException(string message, KcDocStruct errPage) : base(message)
        {
            ErrorPage = errPage;
        }
    }

    [Serializable]
    public class KofaxImportBackupFileException : KofaxException
    {
        /// <summary>
        /// Same role as ErrorPage on KofaxImportFileException; null unless the two-argument
        /// constructor or the setter supplies it.
        /// </summary>
        public KcDocStruct ErrorPage { get; set; }
        public KofaxImportBackupFileException() { }
        public KofaxImportBackupFileException(string message) : base(message) { }
        public KofaxImportBackupFileException(string message, KcDocStruct errPage) : base(message)
        {
            ErrorPage = errPage;
        }
    }

    [Serializable]
    public class KofaxObjectDoesntExistException : KofaxException
    {
        public KofaxObjectDoesntExistException() { }
        public KofaxObjectDoesntExistException(string message) : base(message) {}
    }   
    [Serializable]
    public class NoPublishedBatchClassesException : KofaxException
    {
        public NoPublishedBatchClassesException() { }
        public NoPublishedBatchClassesException(string message) : base(message) { }
    }
    [Serializable]
    public class InvalidKofaxCaptureVersionException : StopApplicationException
    {
        public InvalidKofaxCaptureVersionException() { }
        public InvalidKofaxCaptureVersionException(string message) : base(message) { }
    }
}

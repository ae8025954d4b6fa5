using System;

namespace Brateria.Enterprise.Activities.FileConverter
{
    /// <summary>
    /// Base Exception for Conversion Exceptions
    /// e.g. use when the Conversion failed
    /// </summary>
    [Serializable]
    public class ConversionException : Exception
    {
        /// <summary>
        /// Path of the file whose conversion failed; stays null when the parameterless constructor
        /// is used.
        /// </summary>
        public string ErrFile { get; set; }
        public ConversionException() { }

        public ConversionException(string message, string errFile) : base(message)
        {
            ErrFile = errFile;
        }
    }
    /// <summary>
    /// Exception that is used if the validation of the pdfa standards returns an error
    /// </summary>
    [Serializable]
    public class PdfAValidationException : Exception
    {
        public string ErrFile { get; set; }
        public string ValidationFile { get; set; }
        public PdfAValidationException() { }
        public PdfAValidationException(string message, string errFile, string validationFile) : base(message)
        {
            ErrFile = errFile;
            ValidationFile = validationFile;
        }
    }
    /// <summary>
    /// Exception that is used if the Conversion with a commandline-tool fails
    /// </summary>
    [Serializable]
    public class CommandLineConversionException : ConversionException   //For conversions done with cmdline programs
    {
        /// <summary>
        /// Subclasses only mark which kind of converter failed; catching ConversionException covers
        /// both.
        /// </summary>
        public CommandLineConversionException() { }
        public CommandLineConversionException(string message, string errFile) : base(message, errFile) { }
    }
    /// <summary>
    /// Exception that is used if the Conversion with a Aspose-tool fails
    /// </summary>
    [Serializable]
    public class AsposeConversionException : ConversionException    //For Conversions done with Apose
    {
        public AsposeConversionException() { }
        public AsposeConversionException(string message, string errFile) : base(message, errFile) { }
    }
}

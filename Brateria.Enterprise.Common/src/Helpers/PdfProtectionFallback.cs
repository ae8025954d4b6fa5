using Aspose.Pdf;
using System;
using System.IO;

namespace Brateria.Enterprise.Common.Helpers
{
    /// <summary>
    /// Retry support for PDFs that a step cannot open or change because they are protected:
    /// recognizes the error and writes an unprotected temporary copy to retry on.
    /// </summary>
    public static class PdfProtectionFallback
    {
        /// <summary>
        /// True when the exception, or one of its inner exceptions, reports a password,
        /// encryption or protection problem.
        /// </summary>
        public static bool IsPdfProtectionException(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is InvalidPasswordException)
                    return true;

                String message = e.Message ?? String.Empty;
                if (message.Contains( "password", StringComparison.OrdinalIgnoreCase ) ||
                    message.Contains( "encrypt", StringComparison.OrdinalIgnoreCase ) ||
                    message.Contains( "protect", StringComparison.OrdinalIgnoreCase ))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Writes a copy of the file without encryption beside it and returns its path. The caller
        /// deletes the copy (TryDelete).
        /// </summary>
        public static String CreateUnprotectedCopy(String inFile)
        {
            String outFile = Path.Combine( Path.GetDirectoryName( inFile ) ?? ".",
                Path.GetFileNameWithoutExtension( inFile ) + "_unprotected_" + Guid.NewGuid( ).ToString( "N" ) + ".pdf" );

            using (Document document = new Document( inFile ))
            {
                document.Decrypt( );
                document.Save( outFile );
            }
            return outFile;
        }

        /// <summary>
        /// Deletes the file if it exists; a failure to delete is ignored.
        /// </summary>
        public static void TryDelete(String fileName)
        {
            try
            {
                if (!String.IsNullOrEmpty( fileName ) && File.Exists( fileName ))
                    File.Delete( fileName );
            }
            catch (Exception)
            {
            }
        }
    }
}

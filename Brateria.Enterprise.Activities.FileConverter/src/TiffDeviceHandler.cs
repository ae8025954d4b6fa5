/*
 * Renders a PDF document to a TIFF file with Aspose's TiffDevice, allowing only one render at a
 * time across the process.
 */
using Aspose.Pdf;
using Aspose.Pdf.Devices;
using System;

namespace Brateria.Enterprise.Activities.FileConverter
{
    public static class TiffDeviceHandler
    {
        /// <summary>
        /// Static and shared by every caller, so concurrent ProcessTiff calls wait here in turn.
        /// </summary>
        private static readonly Object _thisLock = new Object();

        internal static void ProcessTiff(string destFile, Document pdfDocument, Resolution resolution, TiffSettings tiffSettings)
        {
            lock (_thisLock)
            {
                var tiffDevice = new TiffDevice(resolution, tiffSettings);
                tiffDevice.Process(pdfDocument, destFile);
            }
        }
    }
}

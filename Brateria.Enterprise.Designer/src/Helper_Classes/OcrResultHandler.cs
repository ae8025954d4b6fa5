/*
 * Reads and writes cached OCR results in a file beside the source document, named by appending
 * ".orf" to its full file name. Loading either deserializes that file or, when existing results
 * are not to be reused, deletes it; a missing file or a deletion gives an empty list. Storing
 * replaces the file for the first medium of a workflow document only.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Designer.Helper_Classes
{
    public static class OcrResultHandler
    {
        public static List<OcrResult> LoadOcrResults(string testFile, bool useExistingRecogFiles)
        {
            var ocrResults = new List<OcrResult>();

            var directoryInfo = new DirectoryInfo(Path.GetDirectoryName(testFile) ?? string.Empty);
            // The pattern is the exact file name, so at most one entry is expected.
            var fileInfo = directoryInfo.GetFileSystemInfos(Path.GetFileName(testFile) + ".orf").FirstOrDefault();

            if (fileInfo == null)
            {
                return ocrResults;
            }

            if (!useExistingRecogFiles)
            {
                fileInfo.Delete();                 // Lösche die überholten Orf
            }
            else
            {
                ocrResults = Crypto.DeserializeOcrResults(fileInfo.FullName);
            }

            return ocrResults;
        }


        public static void StoreOcrResults(WorkflowDocument wfd)
        {
            string originalName = wfd.Media[0].FileName;

            // File.Delete does not throw when the file is absent, so this works on a first save
            // too.
            File.Delete(originalName +".orf");  // cleanup eventually
            Crypto.SerializeOcrResults(originalName +".orf", wfd.Media[0].OcrResults,0);
        }
    }
}

using System.IO;
using System.Text;

namespace Brateria.Enterprise.Activities.FileConverter
{
    public static class TextEncodingDetector
    {
        /// <summary>
        /// Reads the byte-order mark of a text file. Returns null when the file starts with none,
        /// so the caller picks its own fallback.
        /// </summary>
        public static Encoding DetectEncoding(string fileName)
        {
            var bom = new byte[4];
            int read;
            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                read = fs.Read(bom, 0, 4);
            }

            if (read >= 4 && bom[0] == 0xFF && bom[1] == 0xFE && bom[2] == 0 && bom[3] == 0)
                return new UTF32Encoding(false, true);
            if (read >= 4 && bom[0] == 0 && bom[1] == 0 && bom[2] == 0xFE && bom[3] == 0xFF)
                return new UTF32Encoding(true, true);
            if (read >= 3 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF)
                return new UTF8Encoding(true);
            if (read >= 2 && bom[0] == 0xFF && bom[1] == 0xFE)
                return new UnicodeEncoding(false, true);
            if (read >= 2 && bom[0] == 0xFE && bom[1] == 0xFF)
                return new UnicodeEncoding(true, true);

            return null;
        }
    }
}

using ICSharpCode.SharpZipLib.Zip;
using System.IO.Compression;


namespace Brateria.Enterprise.Portal.Services
{
    public class ZipHandlingService
    {
        /// <summary>
        /// segmentsCreated is the number of parts already written, so numbering continues from it:
        /// passing 2 writes the .003 file first. The updated count is returned.
        /// </summary>
        public static int CreateZipSegments(string path, string zipFileName, int segmentsCreated)
        {
            return CreateZipSegments_SystemIO(path, zipFileName, segmentsCreated);
        }

        /// <summary>
        /// Splits a zip file into multiple parts of a specified size.
        /// </summary>
        /// <param name="zipFilePath">The path to the zip file to split.</param>
        /// <param name="maxPartSize">The maximum size of each part in bytes.</param>
        /// <returns>A list of file paths for the zip file parts.</returns>
        public static async Task<List<string>> SplitZipFile(string zipFilePath, long maxPartSize)
        {
            var parts = new List<string>();
            var buffer = new byte[1024 * 1024]; // 1 MB buffer
            var partNumber = 1;

            await using (var sourceStream = new FileStream(zipFilePath, FileMode.Open, FileAccess.Read))
            {
                // An empty source yields no parts and an empty list.
                while (sourceStream.Position < sourceStream.Length)
                {
                    // D3 pads to three digits, as in .001; part 1000 and later get four digits.
                    var partFileName = $"{zipFilePath}.{partNumber:D3}";
                    // FileMode.Create overwrites any existing part with the same name.
                    await using (var partStream = new FileStream(partFileName, FileMode.Create, FileAccess.Write))
                    {
                        long remainingBytes = maxPartSize;
                        while (remainingBytes > 0)
                        {
                            // The cast cannot overflow because the value is at most the 1 MB
                            // buffer length.
                            int bytesToRead = (int)Math.Min(buffer.Length, remainingBytes);
                            int bytesRead = await sourceStream.ReadAsync(buffer.AsMemory(0, bytesToRead));
                            // A zero read means the source is exhausted, so the last part may be
                            // shorter than maxPartSize.
                            if (bytesRead == 0) break;

                            await partStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                            remainingBytes -= bytesRead;
                        }
                    }
                    partNumber++;
                    parts.Add(partFileName);
                }
            }

            return parts;
        }


        /// <summary>
        /// In the event more than one zip file is required.
        /// </summary>
        protected int CreateZipSegments(string path, string zipFileName, string entryFileName)
        {
            // This overload always starts at .001 and names the entry entryFileName instead of the
            // source file name.
            int segmentsCreated = 0;

            var newSegmentSize = Brateria.Enterprise.Common.Global.DownloadPartSize * 1024 * 1024;

            var currentZipSegment = $"{zipFileName}.{segmentsCreated + 1:d3}";

            FileStream? fsOut = null;
            ZipOutputStream? zipStream = null;

            try
            {
                fsOut = new FileStream(currentZipSegment, FileMode.Create);
                zipStream = new ZipOutputStream(fsOut);
                // Dynamic adds Zip64 records only when sizes or offsets need them.
                zipStream.UseZip64 = UseZip64.Dynamic;
                zipStream.SetLevel(9);  // Maximum compression (0-9)

                using var fs = File.OpenRead(path);
                
                string fileName = entryFileName;

                // Create a new entry in the archive
                var newEntry = new ZipEntry(fileName)
                {
                    DateTime = File.GetLastWriteTime(path)
                };
                zipStream.PutNextEntry(newEntry);

                // Read the source file and write it to the zip archive entry
                var buffer = new byte[4096]; // Buffer for reading the file in chunks

                int bytesRead;

                while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Write the data to the stream
                    zipStream.Write(buffer, 0, bytesRead);

                    // If the output file exceeds the limit, finish the current zip and start a new one
                    if (fsOut.Length > newSegmentSize)
                    {
                        zipStream.CloseEntry();
                        zipStream.Finish();
                        zipStream.Close();

                        fsOut.Close();

                        segmentsCreated++;

                        currentZipSegment = $"{zipFileName}.{segmentsCreated + 1:d3}";

                        fsOut = new FileStream(currentZipSegment, FileMode.Create);
                        zipStream = new ZipOutputStream(fsOut);
                        zipStream.UseZip64 = UseZip64.Dynamic;
                        zipStream.SetLevel(9);  // Maximum compression (0-9)

                        // The remaining source bytes continue under a new entry with the same name
                        // in the next numbered file.
                        newEntry = new ZipEntry(fileName)
                        {
                            DateTime = File.GetLastWriteTime(path)
                        };
                        zipStream.PutNextEntry(newEntry);
                    }
                }

                // Finalize the entry
                zipStream.CloseEntry();
            }
            finally
            {
                zipStream?.Finish();
                zipStream?.Dispose();
                fsOut?.Dispose();
            }

            // The last segment is counted here, so a file that never passes the limit returns 1.
            segmentsCreated++;

            return segmentsCreated;
        }

        /// <summary>
        /// Uses ICSharpCode.SharpZipLib library
        /// </summary>
        private static int CreateZipSegments_SharpZipLib(string path, string zipFileName, int segmentsCreated)
        {
            var newSegmentSize = Brateria.Enterprise.Common.Global.DownloadPartSize * 1024 * 1024;

            var currentZipSegment = $"{zipFileName}.{segmentsCreated + 1:d3}";

            FileStream? fsOut = null;
            ZipOutputStream? zipStream = null;

            try
            {
                fsOut = new FileStream(currentZipSegment, FileMode.Create);
                zipStream = new ZipOutputStream(fsOut);
                zipStream.UseZip64 = UseZip64.Dynamic;
                zipStream.SetLevel(9);  // Maximum compression (0-9)

                using var fs = File.OpenRead(path);

                string fileName = Path.GetFileName(path);

                // Create a new entry in the archive
                var newEntry = new ZipEntry(fileName)
                {
                    DateTime = File.GetLastWriteTime(path)
                };
                zipStream.PutNextEntry(newEntry);

                // Read the source file and write it to the zip archive entry
                var buffer = new byte[4096]; // Buffer for reading the file in chunks

                int bytesRead;

                while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Write the data to the stream
                    zipStream.Write(buffer, 0, bytesRead);

                    // If the output file exceeds the limit, finish the current zip and start a new one
                    if (fsOut.Length > newSegmentSize)
                    {
                        zipStream.CloseEntry();
                        zipStream.Finish();
                        zipStream.Close();

                        fsOut.Close();

                        segmentsCreated++;

                        currentZipSegment = $"{zipFileName}.{segmentsCreated + 1:d3}";

                        fsOut = new FileStream(currentZipSegment, FileMode.Create);
                        zipStream = new ZipOutputStream(fsOut);
                        zipStream.UseZip64 = UseZip64.Dynamic;
                        zipStream.SetLevel(9);  // Maximum compression (0-9)

                        newEntry = new ZipEntry(fileName)
                        {
                            DateTime = File.GetLastWriteTime(path)
                        };
                        zipStream.PutNextEntry(newEntry);
                    }
                }

                // Finalize the entry
                zipStream.CloseEntry();
            }
            finally
            {
                zipStream?.Finish();
                zipStream?.Dispose();
                fsOut?.Dispose();
            }

            // The last segment is counted here, so a file that never passes the limit returns the
            // input count plus one.
            segmentsCreated++;

            return segmentsCreated;
        }

        // Using System.IO.Compression seems to work fine
        private static int CreateZipSegments_SystemIO(string path, string zipFileName, int segmentsCreated)
        {
            // The part size setting is in megabytes and the product is an int, so 50 gives
            // 52,428,800 bytes and values of 2048 or more do not fit.
            int newSegmentSize = Brateria.Enterprise.Common.Global.DownloadPartSize * 1024 * 1024;
            
            // Buffer for reading the file in chunks
            var buffer = new byte[4096];
            
            var currentZipFile = $"{zipFileName}.{segmentsCreated + 1:d3}";
            
            FileStream? fsOut = null;
            System.IO.Compression.ZipArchive? archive = null;
            Stream? entryStream = null;

            try
            {
                // Create initial output file and archive
                fsOut = new FileStream(currentZipFile, FileMode.Create, FileAccess.Write);
                // leaveOpen lets disposing the archive write its trailing records while fsOut
                // stays open; fsOut is disposed separately afterwards.
                archive = new ZipArchive(fsOut, ZipArchiveMode.Create, leaveOpen: true);
                
                string fileName = Path.GetFileName(path);

                // Open source file
                using var fs = File.OpenRead(path);
                
                // Create entry in archive
                var entry = archive.CreateEntry(fileName, CompressionLevel.Optimal);
                entryStream = entry.Open();
                
                int bytesRead;
                while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Write data to the zip entry
                    entryStream.Write(buffer, 0, bytesRead);

                    // Check if current segment exceeds size limit
                    if (fsOut.Length > newSegmentSize)
                    {
                        // Close current entry, archive and file
                        entryStream.Dispose();
                        archive.Dispose();
                        fsOut.Dispose();
                        
                        segmentsCreated++;
                        currentZipFile = $"{zipFileName}.{segmentsCreated + 1:d3}";
                        
                        // Create a new file and archive for the next segment
                        fsOut = new FileStream(currentZipFile, FileMode.Create, FileAccess.Write);
                        archive = new ZipArchive(fsOut, ZipArchiveMode.Create, leaveOpen: true);
                        
                        // Must create new entry for the current file in the new archive
                        entry = archive.CreateEntry(fileName, CompressionLevel.Optimal);
                        // The remaining source bytes go into a new entry with the same name in the
                        // next numbered file.
                        entryStream = entry.Open();
                    }
                }
            }
            finally
            {
                // The entry stream is disposed before the archive and the archive before the file,
                // so each flushes into the next before that one closes.
                entryStream?.Dispose();
                archive?.Dispose();
                fsOut?.Dispose();
            }

            // Final increment to account for the last segment
            segmentsCreated++;
            
            return segmentsCreated;
        }

        /// <summary>
        /// Entries are stored relative to folderName without the folder itself as a top-level
        /// directory.
        /// </summary>
        public void GenerateZipFromFolder(string zipFileName, string folderName)
        {

            // System.IO.Compression
            System.IO.Compression.ZipFile.CreateFromDirectory(folderName, zipFileName, CompressionLevel.Optimal, false);
        }

        public void GenerateZip(string zipFileName, List<string> files)
        {
            // FileMode.Create overwrites an existing archive at zipFileName.
            using (var zipStream = new FileStream(zipFileName, FileMode.Create, FileAccess.Write))
            {
                using (var archive = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Create))
                {
                    foreach (var file in files)
                    {
                        // Only the file name is kept, so files with the same name from different
                        // folders become entries with the same name.
                        var fileName = Path.GetFileName(file);

                        var zipEntry = archive.CreateEntry(fileName, System.IO.Compression.CompressionLevel.Optimal);

                        using (var entryStream = zipEntry.Open())
                        using (var fileStream = System.IO.File.OpenRead(file))
                        {
                            fileStream.CopyTo(entryStream);
                        }
                    }
                }
            }

        }
    }
}

using System;

namespace Brateria.Enterprise.Repository.Helpers
{
    using Brateria.Enterprise.Repository.Entities;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.IO;

    public class ClaimedDocumentResult
    {
        public long Id { get; set; }
        public Guid? ClaimToken { get; set; }
        public Guid? ExternalId { get; set; }
        public string Path { get; set; }
        public string FileName { get; set; }
        public string Extension { get; set; }

        [NotMapped]
        public Document Document { get; set; }

        public string SourceType { get; set; } = nameof(Brateria.Enterprise.Repository.Entities.InventorySourceType.FileSystem);
        public string SourceIdentifier { get; set; } = string.Empty;
        public string FolderStructure { get; set; } = string.Empty;

        public string FullPath
        {
            get
            {
                // FullPath exists only for filesystem sources; any other SourceType throws here
                // rather than returning a path. The comparison ignores case, so "filesystem" also
                // passes.
                if (!SourceType.Equals(nameof(Brateria.Enterprise.Repository.Entities.InventorySourceType.FileSystem), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"Source type '{SourceType}' does not expose a filesystem path.");
                }

                return BuildFullPath(Path, FileName, Extension);
            }
        }

        private static string BuildFullPath(string folderPath, string fileName, string extension)
        {
            string fullFileName = BuildFileName(fileName, extension);

            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return fullFileName;
            }

            // A bare file name is returned as is. Only a combined folder path goes through
            // PreserveLiteralAccess.
            return InventoryFileSystemPath.PreserveLiteralAccess(System.IO.Path.Combine(folderPath, fullFileName));
        }

        private static string BuildFileName(string fileName, string extension)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                // With no file name, "document" is used, so extension ".pdf" gives "document.pdf".
                return string.IsNullOrWhiteSpace(extension) ? "document" : $"document.{extension.TrimStart('.')}";
            }

            // Any existing extension wins. "report.v2" with extension "pdf" stays "report.v2".
            if (string.IsNullOrWhiteSpace(extension) || System.IO.Path.HasExtension(fileName))
            {
                return fileName;
            }

            return $"{fileName}.{extension.TrimStart('.')}";
        }
    }
}

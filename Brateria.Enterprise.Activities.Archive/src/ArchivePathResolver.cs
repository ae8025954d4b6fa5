using System;
using System.IO;
using Brateria.Enterprise.Activities.Archive.Settings;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Archive
{
    /// <summary>
    /// Resolves the archive folder of an ArchiveTypeSettings. A folder with dynamic fields must
    /// start with a static root (or {CEProcessResultPathFull}); the resolved folder has to stay
    /// below that root unless the legacy unrestricted path is allowed.
    /// </summary>
    public static class ArchivePathResolver
    {
        private const string ProcessResultPathField = "{CEProcessResultPathFull}";

        /// <summary>
        /// True when the folder has dynamic fields but no static rooted part before the first one.
        /// </summary>
        public static bool RequiresLegacyUnrestricted(string archiveFolder)
        {
            if (string.IsNullOrEmpty(archiveFolder) || !archiveFolder.Contains('{'))
                return false;

            if (archiveFolder.StartsWith(ProcessResultPathField, StringComparison.OrdinalIgnoreCase))
                return false;

            var root = GetStaticRoot(archiveFolder);
            return string.IsNullOrEmpty(root) || !Path.IsPathRooted(root);
        }

        /// <summary>
        /// Converts the folder with the field populator (as text or as path, per ParseValuesAsText)
        /// and checks that it stays below its static root.
        /// </summary>
        public static string Resolve(ArchiveTypeSettings settings, IFieldPopulator pop, IDocumentProcess docProcess)
        {
            var folder = settings.ParseValuesAsText
                ? pop.ConvertText(settings.ArchiveFolder, docProcess)
                : pop.ConvertPath(settings.ArchiveFolder, docProcess);

            if (settings.AllowUnsafeDynamicArchivePath || !settings.ArchiveFolder.Contains('{'))
                return folder;

            if (RequiresLegacyUnrestricted(settings.ArchiveFolder))
                throw new Exception($"Archive folder '{settings.ArchiveFolder}' starts with a dynamic field. Configure a static archive root or {ProcessResultPathField} before dynamic fields.");

            var root = settings.ArchiveFolder.StartsWith(ProcessResultPathField, StringComparison.OrdinalIgnoreCase)
                ? pop.ConvertPath(ProcessResultPathField, docProcess)
                : GetStaticRoot(settings.ArchiveFolder);

            var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            var fullFolder = Path.GetFullPath(folder);
            if (!fullFolder.Equals(fullRoot, StringComparison.OrdinalIgnoreCase) &&
                !fullFolder.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception($"Archive folder '{fullFolder}' resolves outside its archive root '{fullRoot}'");
            }

            return fullFolder;
        }

        /// <summary>
        /// The part of the folder up to the last directory separator before the first dynamic field.
        /// </summary>
        private static string GetStaticRoot(string archiveFolder)
        {
            var staticPart = archiveFolder.Substring(0, archiveFolder.IndexOf('{'));
            var lastSeparator = staticPart.LastIndexOfAny(new[] { '\\', '/' });
            return lastSeparator < 0 ? "" : staticPart.Substring(0, lastSeparator + 1);
        }
    }
}

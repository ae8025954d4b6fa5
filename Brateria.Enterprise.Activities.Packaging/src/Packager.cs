using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Packaging
{
    /// <summary>
    /// Packs files into zip archives. DossierManager uses the zip helpers for document state
    /// uploads; the engine creates it for the Packaging step.
    /// </summary>
    public class Packager : IActivity
    {
        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        private readonly CancellationToken _ct;

        public Packager(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        /// <summary>
        /// A packager outside a workflow (the designer unpacks a new project's scripting base with it).
        /// </summary>
        public Packager()
            : this(null, 0, CancellationToken.None)
        {
        }

        /// <summary>
        /// The Packaging step itself is not part of this repository (only its settings,
        /// Activities.Packaging.Settings, and the zip helpers are), so it cannot run.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            throw new NotSupportedException("Packaging step: the step is not part of this repository");
        }

        /// <summary>
        /// Creates (or replaces) zipFileName holding each file under its own file name.
        /// </summary>
        public void GenerateZipFromFiles(string zipFileName, List<string> files)
        {
            if (File.Exists(zipFileName))
            {
                File.Delete(zipFileName);
            }

            using var zip = ZipFile.Open(zipFileName, ZipArchiveMode.Create);
            foreach (var file in files)
            {
                _ct.ThrowIfCancellationRequested();
                zip.CreateEntryFromFile(file, Path.GetFileName(file), CompressionLevel.Optimal);
            }
        }

        /// <summary>
        /// Creates zipFileName from the content of folder, keeping its subfolders.
        /// </summary>
        public void GenerateZipFromFolder(string folder, string zipFileName)
        {
            _ct.ThrowIfCancellationRequested();
            ZipFile.CreateFromDirectory(folder, zipFileName, CompressionLevel.Optimal, false);
        }

        /// <summary>
        /// Unpacks zipFileName into folder (made when missing), replacing files of the same name.
        /// </summary>
        public void ExtractZip(string folder, string zipFileName)
        {
            _ct.ThrowIfCancellationRequested();
            ZipFile.ExtractToDirectory(zipFileName, folder, true);
        }

        public void Dispose()
        {
        }
    }
}

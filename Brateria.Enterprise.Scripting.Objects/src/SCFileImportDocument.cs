/*
 * Describes one document for a file import: its files, its import fields, optional external ids
 * and a file name kept in OrfFileName.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Scripting.Objects
{
    public class SCFileImportDocument
    {
        public SCFileImportDocument()
        {
            Files = new List<string>();
            ImportFields = new List<SCImportField>();
        }
        /// <summary>
        /// Chains to the parameterless constructor first so Files exists before the name is added;
        /// the document then starts with that one file.
        /// </summary>
        public SCFileImportDocument(String fileName) : this()
        {
            Files.Add(fileName);
        }

        public List<String> Files { get; set; }
        public List<SCImportField> ImportFields { get; set; }
        public Guid? ExternalDocumentIdGuid { get; set; }
        public Int64? ExternalDocumentIdInt { get; set; }
        public String OrfFileName { get; set; }
    }
}

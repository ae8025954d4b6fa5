/*
 * Holds a batch of files to import for a script: its documents, shared import fields and
 * description, with no behaviour of its own.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Scripting.Objects
{
    public class SCFileImportBatch
    {
        /// <summary>
        /// Both lists start empty so scripts can Add at once without creating them.
        /// </summary>
        public SCFileImportBatch()
        {
            Documents = new List<SCFileImportDocument>();
            ImportFields = new List<SCImportField>();

        }
        public List<SCFileImportDocument> Documents { get; set; }
        public List<SCImportField> ImportFields { get; set; }
        public String Description { get; set; }
    }
}

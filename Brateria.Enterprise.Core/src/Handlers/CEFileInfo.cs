/*
 * Describes one listed file: the constructor sets the full path and derives Name from it, and
 * callers set the dates and size afterwards.
 */
using System;
using System.IO;
using ZIP = System.IO.Compression;

namespace Brateria.Enterprise.Core.Handlers
{
    [Serializable]
    public class CEFileInfo
    {
        public CEFileInfo(string fullName)
        {
            FullName = fullName;
            // Path.GetFileName keeps only the last segment, so "in\a.txt" gives "a.txt". Name is
            // not updated if FullName is later changed.
            Name = Path.GetFileName(fullName);
        }

        public string Name { get; set; }
        public string FullName { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime DateModified { get; set; }
        public long Size { get; set; }
    }
}

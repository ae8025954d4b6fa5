/*
 * Adds five optional text properties, From, To, Subject, UserName and ParentFolder, to the fields
 * inherited from RepImportObject.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brateria.Enterprise.Portal.Data.Reporting
{
    public class RepEmailMessage : RepImportObject
    {
        public string? From { get; set; }
        public string? To { get; set; }
        public string? Subject { get; set; }
        public string? UserName { get; set; }
        public string? ParentFolder { get; set; }
    }
}

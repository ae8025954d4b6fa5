/*
 * Adds one optional text property, Name, to the fields inherited from RepImportObject.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brateria.Enterprise.Portal.Data.Reporting
{
    public class RepFileObject : RepImportObject
    {
        public string? Name { get; set; }
    }
}

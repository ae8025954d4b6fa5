/*
 * License record keyed by LicenseId, with its type, whether it renews recurringly or once, and
 * total and remaining counts, both kept as plain integers without checks.
 */
using System.ComponentModel.DataAnnotations;

namespace Brateria.Enterprise.Common.Structures
{
    public class LicenseInfo
    {
        public enum Types
        {
            Brateria,
            Abbyy
        }
        public enum RenewalTypes
        {
            Recurring,
            OneTime
        }
        [Key]
        public string LicenseId { get; set; }
        public Types LicenseType { get; set; }
        public RenewalTypes RenewalType { get; set; }
        public int CntTotal { get; set; }
        public int CntRemaining { get; set; }

    }
}

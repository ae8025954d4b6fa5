/*
 * Report for one client, license and year-month period, with per-account usage rows in Accounts
 * and the license records in Licenses; neither list is created here, so both are null until
 * assigned.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Structures
{
    public class LicenseReport
    {
        public string ClientName { get; set; }
        public string ClientId { get; set; }
        public string LicenseId { get; set; }
        public DateTime CreationDate { get; set; }
        public int PeriodYear { get; set; }
        public int PeriodMonth { get; set; }

        public List<LicenseReportAccount> Accounts { get; set; }   
        public List<LicenseInfo> Licenses { get; set; }

    }

    /// <summary>
    /// Usage row for one account within a project, holding integer counts for each license kind and
    /// a page count.
    /// </summary>
    public class LicenseReportAccount
    {
        public int ProjectId { get; set; }
        public string ProjectName { get; set; }
        public int AccountId { get; set; }
        public string AccountName { get; set; }
        public int CountLicDoc { get; set; }
        public int CountLicAdv { get; set; }
        public int CountLicAnoPage { get; set; }
        public int CountLicClassPage { get; set; }
        public int CountPage { get; set; }

    }
}

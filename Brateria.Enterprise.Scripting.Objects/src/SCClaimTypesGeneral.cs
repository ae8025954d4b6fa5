/*
 * Permission claims grouped by numeric range: AllActions is -1, the Val claims sit at 1–9, Zs at
 * 11–17, Dr at 21–23, API and user rights from 30.
 */
namespace Brateria.Enterprise.Scripting.Objects
{
    public enum SCClaimTypesGeneral
    {
        AllActions = -1,
        ValAllActions = 1,
        ValBatchRemoval = 3,
        ValAdminButtons = 6,
        ValTraining = 7,
        ValCustom1 = 8,
        ValCustom2 = 9,
        ZsAllActions = 11,
        ZsAdminButtons = 15,
        ZsTraining = 16,
        ZsBWListing = 17,
        DrAllActions = 21,
        DrAdminButtons = 22,
        DrBatchEditing = 23,
        ApiImport = 30,
        /// <summary>
        /// Unnumbered members continue from ApiImport, so ApiQuery is 31, DownloadResult 32 and
        /// ViewAllUsers 33.
        /// </summary>
        ApiQuery,
        DownloadResult,
        ViewAllUsers
    }
}

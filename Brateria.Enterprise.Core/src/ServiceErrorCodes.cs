/*
 * Lists the result codes that IServiceHandler's start, stop and credential-change methods return.
 * Success is 0 and Ignored is -1, so a test for zero alone counts Ignored as not successful; the
 * other codes run from 1 to 24.
 */
namespace Brateria.Enterprise.Core;

/// <summary>
/// Result codes of service control operations.
/// </summary>
public enum ServiceErrorCodes
{
    Ignored = -1,
    Success = 0,
    NotSupported = 1,
    AccessDenied = 2,
    DependentServicesRunning = 3,
    InvalidServiceControl = 4,
    ServiceCannotAcceptControl = 5,
    ServiceNotActive = 6,
    ServiceRequestTimeout = 7,
    UnknownFailure = 8,
    PathNotFound = 9,
    ServiceAlreadyRunning = 10,
    ServiceDatabaseLocked = 11,
    ServiceDependencyDeleted = 12,
    ServiceDependencyFailure = 13,
    ServiceDisabled = 14,
    ServiceLogonFailure = 15,
    ServiceMarkedForDeletion = 16,
    ServiceNoThread = 17,
    StatusCircularDependency = 18,
    StatusDuplicateName = 19,
    StatusInvalidName = 20,
    StatusInvalidParameter = 21,
    StatusInvalidServiceAccount = 22,
    StatusServiceExists = 23,
    ServiceAlreadyPaused = 24,
}

/*
 * Describes the database context's surface as an interface: one get-only DbSet per entity table
 * plus an asynchronous save. Callers query and stage inserts, updates and deletes through these
 * sets, and nothing reaches the database until SaveChangesAsync runs.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Structures;
using Brateria.Enterprise.Common.Structures;
using System.Threading;
using System.Threading.Tasks;


namespace Brateria.Enterprise.Structures.DbContexts
{
    /// <summary>
    /// The member signatures match those on EF Core's DbContext, so a DbContext subclass that
    /// declares matching DbSet properties can satisfy this interface.
    /// </summary>
    public interface ISqlDbContext
    {
        DbSet<Accounts> Accounts { get; }
        DbSet<Projects> Projects { get; }
        DbSet<Profiles> Profiles { get; }
        DbSet<ArchivedDocStruct> ArchivedDocStructs { get; }
        DbSet<Attachments> Attachments { get; }
        DbSet<StatsExportBatch> StatsExportBatches { get; }
        DbSet<StatsExportDoc> StatsExportDocs { get; }
        DbSet<GlobalSettings> GlobalSettings { get; }
        DbSet<ImportedObject> ImportedObjects { get; }
        DbSet<ProcessStep> ProcessSteps { get; }
        DbSet<StatsProcessStep> StatsProcessSteps { get; }
        DbSet<StatsRuleStep> StatsRuleSteps { get; }
        DbSet<Process> Processes { get; }
        DbSet<LicenseInfo> LicenseInfos { get; }
        DbSet<ExtInfo> ExtInfos { get; }
        DbSet<StatsProcess> StatsProcesses { get; }
        DbSet<PurgeHistory> PurgeHistories { get; }
        DbSet<Workflows> Workflows { get; }
        DbSet<Services> Services { get; }
        DbSet<ComponentBlob> ComponentBlobs { get; }
        DbSet<UserSetting> UserSettings { get; }
        DbSet<SecurityUser> SecurityUsers { get; }
        DbSet<SecurityRole> SecurityRoles { get; }
        DbSet<SelectionListInventory> SelectionListInventories { get; }
        DbSet<SecurityRoleInventory> SecurityRoleInventories { get; }
        DbSet<SecurityRoleClaim> SecurityRoleClaims { get; }
        DbSet<SecurityGroup> SecurityGroups { get; }
        DbSet<Tenants> Tenants { get; }
        DbSet<PortalProcessingSession> PortalProcessingSessions { get; }
        DbSet<PortalProcessingCommand> PortalProcessingCommands { get; }

        /// <summary>
        /// Writes all pending changes from every set in one call and returns the number of state
        /// entries written; passing no token means the save cannot be cancelled.
        /// </summary>
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }
}

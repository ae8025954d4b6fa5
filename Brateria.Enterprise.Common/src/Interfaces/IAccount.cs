/*
 * An account with a name, description and host name, a selected workflow and a rule flag, plus
 * identity, validation and migration.
 */
namespace Brateria.Enterprise.Common.Interfaces;

public interface IAccount : IGuidIdentified, IValidate, IMigrate
{
    string Name { get; set; }

    string Description { get; set; }

    string HostName { get; set; }

    IWorkflow ISelectedWorkflow { get; }

    bool PreventRuleStopOnFirst { get; }
}

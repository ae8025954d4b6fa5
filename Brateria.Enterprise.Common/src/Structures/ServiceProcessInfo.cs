/*
 * Plain data holder for one process as a service sees it: ids and priority, activity and process
 * states, creation and update times, account, mailbox and folder details, workflow names and an
 * external note. It has no behavior, so any rules about its values sit with the code that fills
 * and reads it.
 */
using Brateria.Enterprise.Common;
using System;

namespace Brateria.Enterprise.Common.Structures
{
    public class ServiceProcessInfo
    {
        public int ProcessId { get; set; }
        public int Priority { get; set; }
        public string ExternalProcessObjectPath { get; set; }
        public ActivityTypes ActivityType { get; set; }
        public Guid NextActivityId { get; set; }
        public string ProcessServer { get; set; }
        public ActivityStates ActivityState { get; set; }
        public ProcessStates ProcessState { get; set; }
        public DateTime DateCreated { get; set; }
        public string Version { get; set; }
        public DateTime LastUpdateTime { get; set; }
        public int AccountId { get; set; }
        public int WorkflowId { get; set; }
        public string ProcessingMailFolder { get; set; }
        public string SourceMailFolder { get; set; }
        public string AccountUserName { get; set; }
        public string AccountMailbox { get; set; }
        public ImportObjectTypes ImportObjectType { get; set; }
        public string UniqueUri { get; set; }
        public string Account { get; set; }
        public string Workflow { get; set; }
        public string ExternalProcessNote { get; set; }
    }
}

/*
 * Entity for one registered service instance: its host and network identity, the kind of service,
 * its polling window and interval, pending control flags, state and related processes. The
 * parameterless constructor hands off to the typed one with Process, so every instance starts with
 * an empty Processes set and the same polling defaults. DisplayName falls back to a name built
 * from HostName, the service type and ServiceIndex when no name is stored. The two account-mapping
 * dictionaries are NotMapped and created empty for each instance.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System;

namespace Brateria.Enterprise.Common.Structures
{
    [Serializable]
    public sealed class Services
    {
        /// <summary>
        /// Chains to the typed constructor so the defaults are set in one place, with Process as
        /// the service type.
        /// </summary>
        public Services() : this(ServiceTypes.Process)
        {
        }

        public const string Serviceclassbuilder = "BrateriaClassbuilderService";
        public const string Serviceprocess = "BrateriaProcessService";
        public const string Servicemonitor = "BrateriaMonitorService";

        /// <summary>
        /// Maps a service id to a corresponding activated account id
        /// </summary>
        [NotMapped]
        public Dictionary<int, Guid> MappedActivatedAccountIds { get; } = new Dictionary<int, Guid>();

        /// <summary>
        /// Maps a service id to a corresponding preferred account id
        /// </summary>
        [NotMapped]
        public Dictionary<int, Guid> MappedPreferredAccountIds { get; } = new Dictionary<int, Guid>();

        public Services(ServiceTypes serviceType)
        {
            Processes = new HashSet<Process>();

            ServiceType = serviceType;
            // ensure that we are capable of asserting the time of day, even in localized situations (made compatible with SQL server)
            PollingStartTime = new DateTime(1, 1, 1, 0, 0, 0);
            // Both times fall on the same day, so the default window runs from midnight through
            // 23:59:59, a full day.
            PollingEndTime = new DateTime(1, 1, 1, 23, 59, 59);
            PollingInterval = 60;
            // Seven semicolon-separated flags, all true, so by default none of the seven entries
            // turns polling off.
            PollingDays = "true;true;true;true;true;true;true";
        }

        public int Id { get; set; }

        public Guid ServerGuid { get; set; }

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string DisplayName
        {
            // Returns the stored name unless it is null, empty or whitespace; otherwise it builds
            // one each time it is read. For example, HostName "srv01" and ServiceIndex 2 give
            // "srv01_2" for Process, "srv01_Monitor_2" for Monitor and "srv01_Class_2" for
            // Classifier.
            get
            {
                if (!String.IsNullOrWhiteSpace(_displayName))
                    return _displayName;

                // when DisplayName is empty/null, we use a composite of the hostname and index of service
                switch (ServiceType)
                {
                    case ServiceTypes.Process:
                        return HostName + "_" + ServiceIndex;
                    case ServiceTypes.Monitor:
                        return HostName + "_Monitor_" + ServiceIndex;
                    case ServiceTypes.Classifier:
                        return HostName + "_Class_" + ServiceIndex;
                    default:
                        // Any other ServiceType makes the getter throw, so reading DisplayName on
                        // such a service fails unless a non-blank name was set.
                        throw new Exception("Unhandled service type : " + ServiceType);

                }
            }
            set
            {
                // Stores the value as given, blank included; a blank value makes the getter build
                // the fallback name again.
                _displayName = value;
            }
        }

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string HostName { get; set; }

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string IpV4Address { get; set; }

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string IpV6Address { get; set; }

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string MacAddress { get; set; }

        public ServiceTypes ServiceType { get; set; }

        public bool IsProcessPendingBatches { get; set; }

        public bool IsProcessPendingRuleMatching { get; set; }

        public bool IsProcessNewObjects { get; set; }

        public DateTime PollingStartTime { get; set; }

        public DateTime PollingEndTime { get; set; }

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string PollingDays { get; set; }

        public int ServiceIndex { get; set; }

        /// <summary>
        /// Backing field for DisplayName that holds only an explicitly set value, never the built
        /// fallback.
        /// </summary>
        private string _displayName;

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string LogFolder { get; set; }

        public DateTime? LastMonitorUpdated { get; set; }

        public DateTime? LastLogUpdated { get; set; }

        public bool IsRestartPending { get; set; }

        public bool IsAbortPending { get; set; }

        public bool IsStopPending { get; set; }

        public bool IsStartPending { get; set; }

        public DateTime? LastConfigInitialized { get; set; }

        public ServiceStates State { get; set; }

        public bool IsBalanceDossiers { get; set; }

        public int PollingInterval { get; set; }

        public string ActivatedAccounts { get; set; }

        public string PreferredAccounts { get; set; }

        public ICollection<Process> Processes { get; set; }
        public ICollection<StatsProcess> StatsProcesses { get; set; }
        public Projects ActivatedProject { get; set; }
    }
}

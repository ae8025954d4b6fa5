using System;
using System.Collections.Generic;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.Settings;
using System.Linq;
using System.Xml.Serialization;
using Brateria.Enterprise.Common.Helpers;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// This class stores details for a whole workflow. It uses activities and alternative
/// activities in an environment input/output chain.
/// </summary>
[Serializable]
public abstract class WorkflowBase : SettingsProfile, IWorkflow
{
    #region Settings
    /// <summary>
    /// The help text promises unchanged behaviour for every type other than InventoryProcess.
    /// Handling added for new enum values must not alter those types.
    /// </summary>
    [Brateria.Enterprise.Common.ConfigurationMetadata.ConfigurationHelp("Workflow purpose. InventoryProcess requires a final inventory update. Other types currently preserve existing behavior.")]
    public virtual WorkflowType WorkflowType { get; set; }

    /// <summary>
    /// Last activity which must run even if there is an error.
    /// </summary>
    public abstract Guid CriticalActivityId { get; set; }

    /// <summary>
    /// Settable per workflow. IDocumentProcess exposes the same name read-only, documented as
    /// giving each config header its own working folder.
    /// </summary>
    public abstract bool OptimizeWorkingFolder { get; set; }

    public abstract bool StoreBatchStates { get; set; }

    public abstract bool IgnoreRuleBatchStateOnError { get; set; } 
    
    public abstract bool IgnoreErrorDocuments { get; set; }
    public abstract bool StoreExtInfo { get; set; }
    #endregion 

    #region Process
    /// <summary>
    /// Process tags share their names with the tag members on IDocumentProcess.
    /// </summary>
    public abstract string ProcessTag1 { get; set; }
    public abstract string ProcessTag2 { get; set; }
    public abstract string ProcessTag3 { get; set; }
    public abstract string ProcessTag4 { get; set; }
    public abstract string ProcessTag5 { get; set; }
    public abstract string ProcessTagDescription { get; set; }
    #endregion

    #region Activity Settings
    /// <summary>
    /// Path to export the result file(s) for this activity if exporting. The path must have at
    /// least two backslashes otherwise the import dlg will fail
    /// </summary>
    public abstract string ProcessResultPath { get; set; }

    /// <summary>
    /// Path to send the target mail after processing a folder rule.
    /// </summary>
    public abstract string MailFolderProcessingPath { get; set; }
    #endregion

    /// <summary>
    /// The document types which comprise the complete definitions which resolves 
    /// from the alternative setting or all document types
    /// </summary>
    public abstract List<DocumentType> DocumentTypesInFlow { get; }

    /// <summary>
    /// Stored activities. To access independant and detached activities separately use
    /// the ActivitiesIndependant List.
    /// </summary>
    public abstract List<IActivityContainer> Activities { get; set; }

    /// <summary>
    /// Get a list of independant activity containers. 
    /// </summary>
    public abstract List<IActivityContainer> IndependantActivities { get; }

    /// <summary>
    /// Get the first attributed type
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public abstract T? GetActivityByType<T>() where T : SettingsProfile;

    /// <summary>
    /// Get the first activity of a type
    /// </summary>
    public abstract IActivityContainer? GetFirstActivityContainerByType(ActivityTypes type);

    /// <summary>
    /// Checks that src can flow to target along the linking tree with no network
    /// disconnects. This includes detached activities and alternatives
    /// </summary>
    /// <param name="src"></param>
    /// <param name="target"></param>
    /// <returns></returns>
    public abstract bool HasEndPointActivity(IActivityContainer src, IActivityContainer target);

    /// <summary>
    /// This function updates activity assigned document types prior to execution for a dynamic chain
    /// </summary>
    public abstract void UpdateActivityAssignedDocTypes();
}

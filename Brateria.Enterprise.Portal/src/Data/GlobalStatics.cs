/*
 * Keeps in-memory records of loaded projects in one static list shared by every caller. Each
 * LoadedProject holds its settings, identity, path, modification time, load note, load state and a
 * list of accounts. Each account, like each LoadedWorkflow, pairs an id with its API import
 * fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;

namespace Brateria.Enterprise.Portal.Data;


public static class LoadedProjectsCollection
{
    /// <summary>
    /// Starts as an empty list. Because the property has a setter, assigning a new list replaces it
    /// for all code that reads it afterwards.
    /// </summary>
    public static List<LoadedProject> LoadedProjects { get; set; }  = new List<LoadedProject>();
   
}

public class LoadedProject
{
    public DateTime LastModified { get; set; }
    public CoreSettings Settings { get; set; }
    public Guid ProjectGuid { get; set; }
    public string ProjectPath { get; set; }
    public string LoadedNote { get; set; }
    /// <summary>
    /// New projects start as not loaded. AccountList has no initializer, so it stays null until it
    /// is assigned.
    /// </summary>
    public bool IsLoaded { get; set; } = false;

    public List<LoadedAccount> AccountList { get; set; }  
}

public class LoadedAccount
{
    /// <summary>
    /// Stores the given list itself, so later changes made through either reference show in both.
    /// </summary>
    public LoadedAccount(Guid accountId, List<ApiImportField> importFields)
    {
        AccountId = accountId;
        ApiImportFields = importFields;
    }

    public Guid AccountId { get; set; }
    public List<ApiImportField> ApiImportFields { get; set; }
}

public class LoadedWorkflow
{
    
    public LoadedWorkflow(Guid workflowId, List<ApiImportField> importFields)
    {
        WorkflowId = workflowId;
        ApiImportFields = importFields;
    }

    public Guid WorkflowId { get; set; }
    public List<ApiImportField> ApiImportFields { get; set; }
}

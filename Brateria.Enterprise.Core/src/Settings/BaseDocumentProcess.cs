/*
 * Holds the runtime state of one imported message, file or batch while it is processed: the tree
 * of WorkflowDocument attachments, the chosen account and workflow, the working folders and the
 * database settings, together with the operations activities perform on that state. Mail metadata
 * for a document is resolved by climbing its Parent chain and falling back to the process-level
 * Info or CurrentMessage. Folder creation, rules-flow resolution through
 * GetDocProcessExecutionBlock and SetDocProcessRules, the filtered document lists, tree edits and
 * database writes all work on the same Attachments tree and folder paths held in the base state.
 * AccountSettings and SelectedWorkflow are looked up by id on every read, so AccountSettingsId and
 * WorkflowId are the state that counts.
 */
namespace Brateria.Enterprise.Core.Settings;

using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using Brateria.Enterprise.Activities.ExtInfoExport.Settings;
using Brateria.Enterprise.Activities.ImageCleanup.Settings;
using Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Abbyy;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Activities.Removal;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleListType;
using Brateria.Enterprise.Activities.Scripting;
using Brateria.Enterprise.Activities.ZoneSelection.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Handlers;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Scripting.Objects;
using Brateria.Enterprise.Processing.Contracts;
using Brateria.Enterprise.Structures.DbContexts;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using Aspose.Email.Mapi;
using Newtonsoft.Json;
using Brateria.Enterprise.Activities.Inventory.Services;
using DocumentStates = Brateria.Enterprise.Common.Structures.DocumentState.DocumentStates;

/// <summary>
/// Binary-serializable. Members marked NonSerialized (CurrentMessage, Ct, the attachment groups,
/// the inventory scope) come back as their default values after a round-trip, and constructors do
/// not run during that kind of deserialization.
/// </summary>
[Serializable]
public class BaseDocumentProcess : DocumentProcessState, IDocumentProcess
{
	public bool ValidationTrainingPrevention = false;

	/// <summary>
	/// When set, this is expected to hold an Aspose.Email.MailMessage. The inherited-metadata
	/// getters and CurrentMainObjectName cast it with "as" and read Subject, From, To, CC and
	/// Headers from it.
	/// </summary>
	[NonSerialized]
	public object CurrentMessage;
	[NonSerialized]
	private List<List<WorkflowDocument>> _attachmentGroups;
	/// <summary>
	/// Excluded from Newtonsoft, System.Text.Json and binary serialization, so it exists only on
	/// the live process object.
	/// </summary>
	[JsonIgnore]
	[System.Text.Json.Serialization.JsonIgnore]
	[field: NonSerialized]
	internal InventoryProcessFailureScope InventoryFailureScope { get; set; }
	public List<string> ExpectedDocumentCollection { get; set; } = new();
	public List<string> ValidationUsers { get; set; } = new();
	public List<string> MailFolderCollection { get; set; } = new();
	public Dictionary<Guid, string> ProjectFolders { get; } = new();
	/// <summary>
	/// Backing store for BatchStructures, created on the first read of that property.
	/// </summary>
	private List<StatsExportBatch> _batchStructures;

	/// <summary>
	/// The default constructor takes this token from a new CancellationTokenSource that is not
	/// stored. RemoveDocumentPages passes it on to the Remover.
	/// </summary>
	[NonSerialized]
	public CancellationToken Ct;

	public MailAccountUser CurrentMailAccountUser;

	public int[] InsertedFilesCount { get; set; } = new int[100];

	public List<Guid> ProcessedClassificationIds { get; set; } = new();

	/// <summary>
	/// Creates every collection that the document-list properties and lookup handlers iterate, so
	/// those can run without null checks. It also gives the process a fresh Id.
	/// AssignableDocumentTypes starts with one type named Unclassified.
	/// </summary>
	public BaseDocumentProcess()
	{
		EntityProcess = new Brateria.Enterprise.Common.Structures.Process();
		Attachments = new List<WorkflowDocument>();
		OriginalImportedFiles = new List<WorkflowDocument>();
		Ct = new System.Threading.CancellationTokenSource().Token;
		IncludedWorkflowIds = new List<Guid>();
		CurrentAssignedDocumentTypes = new List<DocumentType>();
		AssignableDocumentTypes = [new DocumentType("Unclassified")];
		Id = Guid.NewGuid();
		StoredLocators = new List<ILocator>();
		StoredDatabases = new List<IDatabase>();
		StoredValidationRules = new List<IValidationRule>();
		StoredFormatters = new List<IFieldFormatter>();
		StoredProfiles = new List<SettingsProfile>();
	}

	/// <summary>
	/// Runs after the default constructor. The settings go through SetDatabase, so in the Designer
	/// they are dropped and DataBaseSettings stays null, which later makes the database methods
	/// skip their work.
	/// </summary>
	public BaseDocumentProcess(int indexInMessageCollection, DataBaseSettings dbSettings) : this()
	{
		IndexInMessageCollection = indexInMessageCollection;
		SetDatabase(dbSettings);
	}

	/// <summary>
	/// The mail-account source. dbSettings may be omitted, which leaves DataBaseSettings null.
	/// </summary>
	public BaseDocumentProcess(int indexInMessageCollection, MailAccountUser user, DataBaseSettings dbSettings = null) : this(indexInMessageCollection, dbSettings)
	{
		CurrentMailAccountUser = user;
	}

	/// <summary>
	/// The PST-file source. It is chained the same way as the mail-account constructor.
	/// </summary>
	public BaseDocumentProcess(int indexInMessageCollection, string pstFileName, DataBaseSettings dbSettings = null) : this(indexInMessageCollection, dbSettings)
	{
		CurrentPstFileName = pstFileName;
	}

	public bool IsFinalized { get; set; }
	public Guid ConfigId { get; set; }
	public string UniqueUri { get; set; }
	public int CounterInvoice { get; set; }
	/// <summary>
	/// True only when the error-forward notification profile collection is non-null and a selected
	/// workflow exists whose own OptimizeWorkingFolder flag is set. Every other combination yields
	/// false.
	/// </summary>
	public bool OptimizeWorkingFolder
	{
		get
		{
			return ProfilesCollection.EmailNotificationSettingsErrorForwardProfiles != null ? (SelectedWorkflow == null ? false : SelectedWorkflow.OptimizeWorkingFolder) : false;
		}
	}

	public bool NotificationRepliedToSender { get; set; }
	public bool NotificationRepliedErrorToSender { get; set; }
	public bool NotificationMailForwarded { get; set; }
	public bool NotificationErrorMailForwarded { get; set; }
	public bool NotificationMailSentToAdmin { get; set; }
	public bool NotificationErrorMailSentToAdmin { get; set; }

	/// <summary>
	/// Climbs every ancestor of doc, not doc itself, and overwrites the result at each Msg or Body
	/// ancestor, so the outermost one wins. Example: doc → attachment → Body → Msg root returns the
	/// Msg root's DocumentId. Returns null when no ancestor has one of those origins.
	/// </summary>
	public Guid? GetDocMessageParentDocId(WorkflowDocument doc)
	{
		Guid? parId = null;
		WorkflowDocument curr = doc;
		while (curr?.Parent != null)
		{
			curr = curr?.Parent;
			if (curr != null && (curr.OriginType == OriginTypes.Msg || curr.OriginType == OriginTypes.Body))
			{
				parId = curr.DocumentId;
			}
		}
		return parId;
	}

	/// <summary>
	/// Takes the MessageID of the nearest document in the chain, starting with doc, whose value is
	/// non-null. An empty string stops the climb but is then replaced by Info.MessageID, just as
	/// null is.
	/// </summary>
	public string GetDocInheritedMessageId(WorkflowDocument doc)
	{
		string msgId = doc.MessageID;
		WorkflowDocument curr = doc;
		while (curr?.Parent != null && msgId == null)
		{
			curr = curr?.Parent;
			msgId = curr?.MessageID;
		}
		if (string.IsNullOrEmpty(msgId))
		{
			msgId = Info.MessageID;
		}
		return msgId;
	}
	/// <summary>
	/// Climbs to the nearest non-null date. A default DateTime counts as missing, so both null and
	/// that value fall back to Info.DateReceived.
	/// </summary>
	public DateTime? GetDocInheritedMessageDateReceived(WorkflowDocument doc)
	{
		DateTime? msgDateReceived = doc.MessageDateReceived;
		WorkflowDocument curr = doc;
		while (curr?.Parent != null && !msgDateReceived.HasValue)
		{
			curr = curr?.Parent;
			msgDateReceived = curr?.MessageDateReceived;
		}
		// The second clause catches a date that was set but never filled, for example a document
		// built with default values.
		if (!msgDateReceived.HasValue || (msgDateReceived.HasValue && msgDateReceived == new DateTime()))
		{
			msgDateReceived = Info.DateReceived;
		}
		return msgDateReceived;
	}
	/// <summary>
	/// Climbs to the nearest non-null subject, then falls back to the subject of CurrentMessage. It
	/// returns null only when neither the chain nor a current message supplies one.
	/// </summary>
	public string GetDocInheritedMessageSubject(WorkflowDocument doc)
	{
		string msgSubject = doc.Subject;
		WorkflowDocument curr = doc;
		while (curr?.Parent != null && msgSubject == null)
		{
			curr = curr?.Parent;
			msgSubject = curr?.Subject;
		}
		if (CurrentMessage == null && msgSubject == null) return null;
		if (msgSubject == null)
		{
			msgSubject = (CurrentMessage as Aspose.Email.MailMessage).Subject;
		}
		return msgSubject;
	}
	/// <summary>
	/// Climbs to the nearest non-null sender. Otherwise it builds a new MailAddress from the sender
	/// of CurrentMessage, and any missing part becomes an empty string rather than null.
	/// </summary>
	public MailAddress GetDocInheritedMessageFrom(WorkflowDocument doc)
	{
		MailAddress msgFrom = doc.MessageFrom;
		WorkflowDocument curr = doc;
		while (curr?.Parent != null && msgFrom == null)
		{
			curr = curr?.Parent;
			msgFrom = curr?.MessageFrom;
		}
		if (CurrentMessage == null && msgFrom == null) return null;
		if (msgFrom == null)
		{
			MailAddress fromAddress = new MailAddress();
			fromAddress.DisplayName = (CurrentMessage as Aspose.Email.MailMessage).From?.DisplayName ?? "";
			fromAddress.Address = (CurrentMessage as Aspose.Email.MailMessage).From?.Address ?? "";
			fromAddress.User = (CurrentMessage as Aspose.Email.MailMessage).From?.User ?? "";
			msgFrom = fromAddress;
		}
		return msgFrom;
	}

	/// <summary>
	/// Climbs to the nearest non-null recipient list. Otherwise it copies the To addresses of
	/// CurrentMessage into a new list, so changes to the result never touch the message itself.
	/// </summary>
	public List<MailAddress> GetDocInheritedMessageTo(WorkflowDocument doc)
	{
		List<MailAddress> msgTo = doc.MessageTo;
		WorkflowDocument curr = doc;
		while (curr?.Parent != null && msgTo == null)
		{
			curr = curr?.Parent;
			msgTo = curr?.MessageTo;
		}
		if (CurrentMessage == null && msgTo == null) return null;
		if (msgTo == null)
		{
			msgTo = new List<MailAddress>();
			foreach (var mailAddress in (CurrentMessage as Aspose.Email.MailMessage).To)
			{
				msgTo.Add(new MailAddress { Address = mailAddress.Address, DisplayName = mailAddress.DisplayName, User = mailAddress.User });
			}
		}
		return msgTo;
	}

	/// <summary>
	/// Same resolution as GetDocInheritedMessageTo, applied to the CC list.
	/// </summary>
	public List<MailAddress> GetDocInheritedMessageCC(WorkflowDocument doc)
	{
		List<MailAddress> msgCC = doc.MessageCC;
		WorkflowDocument curr = doc;
		while (curr?.Parent != null && msgCC == null)
		{
			curr = curr?.Parent;
			msgCC = curr?.MessageCC;
		}
		if (CurrentMessage == null && msgCC == null) return null;
		if (msgCC == null)
		{
			msgCC = new List<MailAddress>();
			foreach (var mailAddress in (CurrentMessage as Aspose.Email.MailMessage).CC)
			{
				msgCC.Add(new MailAddress { Address = mailAddress.Address, DisplayName = mailAddress.DisplayName, User = mailAddress.User });
			}
		}
		return msgCC;
	}
	/// <summary>
	/// Tries three sources in order: the document chain, the In-Reply-To header of CurrentMessage
	/// matched without regard to case, and then the MAPI property read from the document's first
	/// medium. A header hit returns straight from inside the loop.
	/// </summary>
	public string GetDocInheritedMessageInReplyTo(WorkflowDocument doc)
	{
		string msgInReplyTo = doc.MessageInReplyTo;
		WorkflowDocument curr = doc;
		while (curr?.Parent != null && msgInReplyTo == null)
		{
			curr = curr?.Parent;
			msgInReplyTo = curr?.MessageInReplyTo;
		}
		if (CurrentMessage == null && msgInReplyTo == null) return null;
		if (msgInReplyTo == null)
		{
			var headers = (CurrentMessage as Aspose.Email.MailMessage).Headers;
			foreach (var headerKey in headers.AllKeys)
			{
				if (headerKey.Equals("in-reply-to", StringComparison.OrdinalIgnoreCase))
				{
					return headers[headerKey];
				}
			}

		}
		// This point is reached with a null value only when CurrentMessage exists but has no such
		// header, because the earlier check already returned null when there was no message.
		// doc.Media must have at least one entry.
		if (File.Exists(doc.Media[0].FileName) && msgInReplyTo == null)
		{
			msgInReplyTo = GetPrInReplyToId(doc.Media[0].FileName);
		}
		return msgInReplyTo;
	}

	/// <summary>
	/// Loads the file as a MAPI message and prefers the Unicode property over the ANSI one. The
	/// using block disposes the loaded message.
	/// </summary>
	private string GetPrInReplyToId(string mail)
	{
		using (var mapiMessage = MapiMessage.Load(mail))
		{
			return mapiMessage.GetPropertyString(MapiPropertyTag.PR_IN_REPLY_TO_ID_W) ?? mapiMessage.GetPropertyString(MapiPropertyTag.PR_IN_REPLY_TO_ID_A);
		}
	}

	/// <summary>
	/// Same three-step resolution as GetDocInheritedMessageInReplyTo, using the Thread-Index header
	/// and the MAPI conversation index.
	/// </summary>
	public string GetDocInheritedMessageThreadIndex(WorkflowDocument doc)
	{
		string msgThreadIndex = doc.MessageThreadIndex;
		WorkflowDocument curr = doc;
		while (curr?.Parent != null && msgThreadIndex == null)
		{
			curr = curr?.Parent;
			msgThreadIndex = curr?.MessageThreadIndex;
		}
		if (CurrentMessage == null && msgThreadIndex == null) return null;
		if (msgThreadIndex == null)
		{
			var headers = (CurrentMessage as Aspose.Email.MailMessage).Headers;
			foreach (var headerKey in headers.AllKeys)
			{
				if (headerKey.Equals("thread-index", StringComparison.OrdinalIgnoreCase))
				{
					return headers[headerKey];
				}
			}
		}
		if (File.Exists(doc.Media[0].FileName) && msgThreadIndex == null)
		{
			msgThreadIndex = GetPrThreadIndex(doc.Media[0].FileName);
		}
		return msgThreadIndex;
	}

	/// <summary>
	/// The conversation index is binary, so it is returned Base64-encoded to match the text form of
	/// the Thread-Index header. It returns null when the property is absent.
	/// </summary>
	private string GetPrThreadIndex(string mail)
	{
		using (var mapiMessage = MapiMessage.Load(mail))
		{
			var fieldBytes = mapiMessage.GetPropertyBytes(MapiPropertyTag.PR_CONVERSATION_INDEX);
			return fieldBytes != null ? Convert.ToBase64String(fieldBytes) : null;
		}
	}

	public List<List<WorkflowDocument>> AttachmentGroups
	{
		get
		{
			return _attachmentGroups;
		}
		set
		{
			_attachmentGroups = value;
		}
	}

	/// <summary>
	/// Reads and writes only the id. The getter searches CoreSettings.AccountList on every call and
	/// yields null if the list is null or has no account with AccountSettingsId.
	/// </summary>
	[JsonIgnore]
	public BaseAccountSettings AccountSettings
	{
		get
		{
			return CoreSettings.AccountList?.FirstOrDefault(p => p.Id == AccountSettingsId);
		}
		set
		{
			// Only the id is kept, so a null value throws here. Any account assigned must also be
			// present in CoreSettings.AccountList for the getter to return it.
			AccountSettingsId = value.Id;
		}
	}
	public Guid ExecutionContainerId
	{
		get; set;
	}

	public bool ScriptErrorActivityExecuted { get; set; }
	/// <summary>
	/// The same object as AccountSettings, exposed through the interface type.
	/// </summary>
	[JsonIgnore]
	public IAccount Account
	{
		get
		{
			return AccountSettings;
		}
	}

	/// <summary>
	/// The getter is private; when this is set it takes precedence over the id-based lookup in
	/// SelectedWorkflow.
	/// </summary>
	[JsonIgnore]
	public IWorkflow StoredSelectedWorkflow { private get; set; }
	/// <summary>
	/// Returns StoredSelectedWorkflow when set; an IWorkflow that is not a Workflow then comes back
	/// as null. Otherwise it searches the account's rules-flow activities for the one whose
	/// ActivitySettingsId equals WorkflowId.
	/// </summary>
	[JsonIgnore]
	public Workflow SelectedWorkflow
	{
		get
		{
			return StoredSelectedWorkflow != null
				? StoredSelectedWorkflow as Workflow
				: (AccountSettings?.Rulesflow?.Activities?.FirstOrDefault(p => p.ActivitySettingsId == WorkflowId)?.ActivitySettings as Workflow);
		}
		set
		{
			// The setter writes only WorkflowId and leaves StoredSelectedWorkflow as it is. While
			// StoredSelectedWorkflow is set, assigning here does not change what the getter
			// returns.
			WorkflowId = (value?.Id) ?? Guid.Empty;
		}
	}

	[JsonIgnore]
	public IWorkflow ISelectedWorkflow
	{
		get
		{
			return SelectedWorkflow;
		}
	}
	public List<Guid> IncludedWorkflowIds { get; set; }

	/// <summary>
	/// Created on first access, so readers always get a list. Assigning null makes the next read
	/// create a fresh empty one.
	/// </summary>
	public List<StatsExportBatch> BatchStructures
	{
		get
		{
			if (_batchStructures == null)
			{
				_batchStructures = new List<StatsExportBatch>();
			}
			return _batchStructures;
		}
		set
		{
			_batchStructures = value;
		}
	}

	/// <summary>
	/// Ignored when running in the Designer, where DataBaseSettings keeps its previous value.
	/// </summary>
	public void SetDatabase(DataBaseSettings dbSettings)
	{
		if (Global.ExecutingAssembly != ExecutingAssembly.Designer)
		{
			DataBaseSettings = dbSettings;
		}
	}

	[JsonIgnore]
	public DataBaseSettings DataBaseSettings
	{
		get; private set;
	}

	[JsonIgnore]
	public bool SuppressDatabaseUpdates { get; set; }

	[JsonIgnore]
	public string ConnectionStringInternal
	{
		get
		{
			return DataBaseSettings?.ConnectionString;
		}
	}

	/// <summary>
	/// Stays null until the first AddException call creates it.
	/// </summary>
	public List<ProcessException> Exceptions { get; private set; }

	/// <summary>
	/// Priority order: file, then folder, then message path. A file group with none of those set
	/// throws NotSupportedException, and an empty string is returned when nothing is set.
	/// </summary>
	public string CurrentExceptionObjectPath
	{
		get
		{
			if (CurrentFile != null)
			{
				return CurrentFile.FullName;
			}
			else if (CurrentFolder != null)
			{
				return CurrentFolder.FullName;
			}
			else if (!string.IsNullOrEmpty(CurrentMessagePath))
			{
				return CurrentMessagePath;
			}
			else if (CurrentFileGroup != null)
			{
				throw new NotSupportedException();
			}
			else
			{
				return string.Empty;
			}
		}
	}

	/// <summary>
	/// Priority order: folder, then file, then file group, then the message. A batch re-import with
	/// none of these returns null; anything else falls back to an empty string, never null.
	/// </summary>
	public object CurrentMainObject
	{
		get
		{
			if (CurrentFolder != null)
			{
				return CurrentFolder;
			}
			else if (CurrentFile != null)
			{
				return CurrentFile;
			}
			else if (CurrentFileGroup != null)
			{
				return CurrentFileGroup;
			}
			else if (CurrentMessage != null)
			{
				return CurrentMessage;
			}
			else if (Info.ObjectType == ImportObjectTypes.BatchReImport)
			{
				return null;
			}
			else
			{
				return string.Empty;
			}
		}
	}

	/// <summary>
	/// Checks the folder before the file, the reverse of CurrentExceptionObjectPath. A file group
	/// yields null instead of throwing.
	/// </summary>
	public string CurrentMainObjectPath
	{
		get
		{
			if (CurrentFolder != null)
			{
				return CurrentFolder.FullName;
			}
			else if (CurrentFile != null)
			{
				// For XML-triggered accounts the path gets a ".bsy" suffix. Example:
				// "in\order.xml" becomes "in\order.xml.bsy". AccountSettings must resolve here, or
				// this line throws.
				if (AccountSettings.TriggerType == TriggerTypes.TriggerXml)
				{
					return CurrentFile.FullName + ".bsy";
				}
				return CurrentFile.FullName;
			}
			else if (CurrentFileGroup != null)
			{
				//some group activities do not have a specific main object, so this must not throw an exception if called from there
				return null;
			}
			else if (!string.IsNullOrWhiteSpace(CurrentMessagePath))
			{
				return CurrentMessagePath;
			}
			else
			{
				return string.Empty;
			}
		}
	}

	/// <summary>
	/// Returns the last path segment of the folder or file, or the subject of CurrentMessage. A
	/// file group throws NotSupportedException, as CurrentExceptionObjectPath does.
	/// </summary>
	public string CurrentMainObjectName
	{
		get
		{
			if (CurrentFolder != null)
			{
				return Path.GetFileName(CurrentFolder.FullName);
			}
			else if (CurrentFile != null)
			{
				return Path.GetFileName(CurrentFile.FullName);
			}
			else if (CurrentFileGroup != null)
			{
				throw new NotSupportedException();
			}
			else if (CurrentMessage != null)
			{
				return (CurrentMessage as Aspose.Email.MailMessage).Subject;
			}
			else
			{
				return string.Empty;
			}
		}
	}



	public List<Brateria.Enterprise.Common.Structures.Process> CorruptedProcesses { get; set; }

	public string InitProcessNote { get; set; }
	public string ProcessingMailFolder { get; set; }
	public string DestMailFolder { get; set; }
	public string SrcMailFolder { get; set; }
	public bool ObjectDeleted { get; set; }

	/// <summary>
	/// Detaches currDoc from its parent's Children, or from Attachments when it has no parent.
	/// </summary>
	public void RemoveDocument(WorkflowDocument currDoc, bool removeEmptyParents = true)
	{
		WorkflowDocument parent = currDoc.Parent;

		if (parent != null)
		{
			//child document
			parent.Children.Remove(currDoc);
		}
		else
		{
			Attachments.Remove(currDoc);
		}

		if (removeEmptyParents)
		{
			// With removeEmptyParents set, it walks upward and removes each ancestor left without
			// children, stopping at the first one that still has children. Example: removing the
			// only child of B, where B is the only child of root A, removes B and then A from
			// Attachments.
			for (; parent != null && !parent.Children.Any();)
			{
				if (parent.Parent != null)
				{
					parent.Parent.Children.Remove(parent);
				}
				else
				{
					Attachments.Remove(parent);
				}
				parent = parent.Parent;
			}
		}
	}

	/// <summary>
	/// Pages are removed through the Removal activity in fixed mode, with empty media handled by
	/// removing the document. It returns whatever RemovePages returns.
	/// </summary>
	public List<int> RemoveDocumentPages(WorkflowDocument currDoc, List<int> pageIndices)
	{
		Remover remover = new Remover(new Progress<ProgressMessage>(), ProcessIdTemp, Ct);
		Brateria.Enterprise.Activities.Removal.Settings.PageRemovalSettings removalSettings = new Brateria.Enterprise.Activities.Removal.Settings.PageRemovalSettings
		{
			EmptyMediaHandling = Brateria.Enterprise.Activities.Removal.Settings.EmptyMediaHandling.RemoveDocument,
			PageRemovalType = Brateria.Enterprise.Activities.Removal.Settings.PageRemovalTypes.Fixed,
		};
		((Brateria.Enterprise.Activities.Removal.Settings.PageRemovalType.PageRemovalTypeFixed)removalSettings.PageRemovalTypeObject).Step = 1;
		((Brateria.Enterprise.Activities.Removal.Settings.PageRemovalType.PageRemovalTypeFixed)removalSettings.PageRemovalTypeObject).PagesToRemove = string.Join(";", pageIndices.Select(p=>p+1));

		return remover.RemovePages(this, currDoc, removalSettings, Global.LoadedConfigId);
	}

	/// <summary>
	/// Combines several alternatives from one page into a single alternative whose line covers all
	/// of them. The first alternative that has a line is changed in place and returned.
	/// </summary>
	public IAlternative MergeAlternatives(List<IAlternative> alternatives, List<string> descriptionValuesPriorityList)
	{
		// Alternatives without a line are ignored throughout. At least one must have a line,
		// because Min and Max below throw on an empty sequence.
		List<IAlternative> alts = alternatives.Where(p => p.Line != null).ToList();
		var descValues = alts.Select(p => p.DescriptionValue).Distinct();
		// The description becomes the first entry of the priority list that appears among the
		// alternatives; if none appears, the first alternative keeps its own.
		string priorityDesc = descriptionValuesPriorityList.FirstOrDefault(p => descValues.Contains(p));
		if (alts.Count == 1) return alternatives.First(p => p == alts[0]);
		// Mixing media or pages is rejected, because the merged box is computed in one page's
		// coordinates.
		if (alts.Any(p => p.MediaIndex != alts[0].MediaIndex || p.PageIndex != alts[0].PageIndex))
		{
			throw new Exception("MergeAlternatives requires all alternatives to belong to the same medium and page");
		}
		// Union bounding box. Example: (left 10, top 20, right 50, bottom 30) and (60, 22, 90, 32)
		// give left 10, top 20, right 90, bottom 32.
		double left = alts.Min(p => p.Line.Left);
		double top = alts.Min(p => p.Line.Top);
		double right = alts.Max(p => p.Line.Right);
		double bottom = alts.Max(p => p.Line.Bottom);
		IAlternative alt = alts.First();

		((Alternative)alt)?.MergeVisualDetections(alts);
		// Lines with different top or bottom edges mean the merged box is taller than some of its
		// parts. This sets ForcePreventZoneRemovalShrink on the result.
		if (alts.Any(p => p.Line.Top != top || p.Line.Bottom != bottom))
		{
			alt.ForcePreventZoneRemovalShrink = true;
		}
		// Collects the words of all lines, dropping repeats. A repeat is either the same object or
		// a word with equal Left, Right and Top, so overlapping lines do not duplicate their text.
		List<OcrWord> words = new List<OcrWord>();
		foreach (var alternative in alts)
		{
			foreach (var w in alternative.Line.Words)
			{
				if (!words.Contains(w) && !words.Any(p => p.Left == w.Left && p.Right == w.Right && p.Top == w.Top))
				{
					words.Add(w);
				}
			}
		}
		// Reading order, top first and then left. The text is joined with single spaces, so
		// "Total" at top 20 and "12.50" at top 22 give "Total 12.50".
		words = words.OrderBy(p => p.Top).ThenBy(p => p.Left).ToList();
		string value = string.Join(" ", words.Select(p => p.Text));
		var ow = new OcrWord
		{
			Top = top,
			Left = left,
			Width = right - left,
			Height = bottom - top,
			Confidence = 100,
			PageIndex = alt.PageIndex,
			Text = value
		};
		// The line now holds one synthetic word spanning the union box with confidence 100, and
		// the original words of the first alternative are discarded.
		alt.Line.Words.Clear();
		alt.Line.Words.Add(ow);
		alt.Value = value;
		alt.DescriptionValue = priorityDesc ?? alt.DescriptionValue;
		return alt;
	}

	#region Corruption error handling
	/// <summary>
	/// Creates the list on first use. It skips a ProcessException whose Exception equals one
	/// already stored, so recording the same exception object twice keeps a single entry.
	/// </summary>
	public void AddException(ProcessException pe)
	{
		if (Exceptions == null)
		{
			Exceptions = new List<ProcessException>();
		}
		if (!Exceptions.Any(p => p.Exception.Equals(pe.Exception)))
		{
			Exceptions.Add(pe);
		}
	}
	#endregion

	#region Rulesflow + Document Handling + Cleanup

	/// <summary>
	/// Outside the Designer and the Portal the base method receives a value from
	/// Global.ResolveServiceIndex(0); in those two it receives 0. Any failure is rethrown as
	/// TempFolderCreateException carrying only the message.
	/// </summary>
	public void GenerateWorkingFolder(string rootFolder, string accountName, string mailIndex)
	{
		int consecutiveFailures = 0;
		if (Global.ExecutingAssembly != ExecutingAssembly.Designer && Global.ExecutingAssembly != ExecutingAssembly.Portal)
		{
			consecutiveFailures = Global.ResolveServiceIndex(0);
		}
		try
		{
			base.GenerateWorkingFolder(rootFolder, accountName, mailIndex, consecutiveFailures);
		}
		catch (Exception e)
		{
			throw new TempFolderCreateException(e.Message);
		}
	}

	/// <summary>
	/// Builds the same folder hierarchy as the service path, root → account → session → message →
	/// "A", and creates each level that is missing.
	/// </summary>
	public void GenerateTestWorkingFolder(string rootFolder, string accountName, string mailIndex)
	{
		RootWorkingFolder = rootFolder;
		// Account and mail-index names have invalid file-name characters removed and are cut to 10
		// characters. Example: "Sales/Inbox 2" → "SalesInbox 2" (12 characters) → "SalesInbox".
		AccountTempFolder = Path.Combine(RootWorkingFolder, RemoveInvalidPathChars(accountName).Length > 10 ? RemoveInvalidPathChars(accountName).Substring(0, 10) : RemoveInvalidPathChars(accountName));
		// The session folder is named from the host and the local time down to the second,
		// formatted with the 12-hour "hh" specifier.
		SessionWorkingFolder = Path.Combine(AccountTempFolder, Dns.GetHostName() + "_" + DateTime.Now.ToString("yyyyMMddhhmmss"));
		MsgWorkingFolder = Path.Combine(SessionWorkingFolder, RemoveInvalidPathChars(mailIndex).Length > 10 ? RemoveInvalidPathChars(mailIndex).Substring(0, 10) : RemoveInvalidPathChars(mailIndex));
		AttachmentWorkingFolder = Path.Combine(MsgWorkingFolder, @"A");
		try
		{
			if (!Directory.Exists(RootWorkingFolder))
			{
				Directory.CreateDirectory(RootWorkingFolder);
			}
			if (!Directory.Exists(AccountTempFolder))
			{
				Directory.CreateDirectory(AccountTempFolder);
			}
			if (!Directory.Exists(SessionWorkingFolder))
			{
				Directory.CreateDirectory(SessionWorkingFolder);
			}
			if (!Directory.Exists(MsgWorkingFolder))
			{
				Directory.CreateDirectory(MsgWorkingFolder);
			}
			if (!Directory.Exists(AttachmentWorkingFolder))
			{
				Directory.CreateDirectory(AttachmentWorkingFolder);
			}
		}
		catch (Exception e)
		{
			throw new TempFolderCreateException(e.Message);
		}
	}

	/// <summary>
	/// Runs for tests, or when deletion is not turned off. It removes the message folder and then
	/// each enclosing folder, stopping at any that is not empty.
	/// </summary>
	public void DeleteMsgFolder(bool isTest, bool isNoDeletion)
	{
		if (isTest || !isNoDeletion)
		{
			int potentialGeneratedIssues = 0;
			// Every retry starts over from the first step. The steps are guarded by existence
			// checks, so work already done is skipped.
			while (true)
			{
				try
				{
					if (!string.IsNullOrEmpty(MsgWorkingFolder) && Directory.Exists(MsgWorkingFolder))
					{
						Directory.Delete(MsgWorkingFolder, true);
					}
					// The parent of the message folder is the session folder in the layout built
					// by GenerateTestWorkingFolder. It is removed only if nothing else is left in
					// it.
					if (!string.IsNullOrEmpty(MsgWorkingFolder) && Directory.Exists(Path.GetDirectoryName(MsgWorkingFolder)))
					{
						DirectoryInfo comFolderInfo = new DirectoryInfo(MsgWorkingFolder).Parent;
						if (!comFolderInfo.GetFileSystemInfos().Any())
						{
							Directory.Delete(comFolderInfo.FullName, false);
						}
					}
					if (!string.IsNullOrEmpty(SessionWorkingFolder) && Directory.Exists(SessionWorkingFolder))
					{
						DirectoryInfo ipFolderInfo = new DirectoryInfo(SessionWorkingFolder);
						if (!ipFolderInfo.GetFileSystemInfos().Any())
						{
							Directory.Delete(SessionWorkingFolder, false);
						}
					}
					if (!string.IsNullOrEmpty(AccountTempFolder) && Directory.Exists(AccountTempFolder))
					{
						DirectoryInfo parentFolderInfo = new DirectoryInfo(AccountTempFolder);
						if (!parentFolderInfo.GetFileSystemInfos().Any())
						{
							Directory.Delete(AccountTempFolder, false);
						}
					}
				}
				catch (Exception e)
				{
					// Up to three retries, one second apart. The fourth failure is rethrown as
					// TempFolderDeleteException with the last message.
					if (potentialGeneratedIssues < 3)
					{
						Thread.Sleep(1000);
						potentialGeneratedIssues++;
					}
					else
					{
						throw new TempFolderDeleteException(e.Message);
					}
					continue;
				}
				break;
			}
		}
	}
	// This  method is used between steps while processing to delete all helper folders (inserted files && extraction metadata files)
	internal void ResetApiImportFolders()
	{
		// Clears the per-step helper folders, prunes the attachment folder, and then recreates the
		// helper folders empty, so the next step always finds them present.
		try
		{
			if (!string.IsNullOrEmpty(ValidationWorkingFolder) && Directory.Exists(ValidationWorkingFolder))
			{
				Directory.Delete(ValidationWorkingFolder, true);
			}
			if (!string.IsNullOrEmpty(ZoneSelectionWorkingFolder) && Directory.Exists(ZoneSelectionWorkingFolder))
			{
				Directory.Delete(ZoneSelectionWorkingFolder, true);
			}
			if (!string.IsNullOrEmpty(DocumentReviewWorkingFolder) && Directory.Exists(DocumentReviewWorkingFolder))
			{
				Directory.Delete(DocumentReviewWorkingFolder, true);
			}
			if (!string.IsNullOrEmpty(InsertedFilesFolder) && Directory.Exists(InsertedFilesFolder))
			{
				Directory.Delete(InsertedFilesFolder, true);
			}
			if (!string.IsNullOrEmpty(BatchStatesFolder) && Directory.Exists(BatchStatesFolder))
			{
				Directory.Delete(BatchStatesFolder, true);
			}
			// Files in the attachment folder survive only if some child of Info lists them as
			// OriginalStoredFileName, compared by full path without regard to case. All other
			// files are deleted.
			DirectoryInfo di = new DirectoryInfo(AttachmentWorkingFolder);
			List<FileInfo> invFls = di.GetFiles().ToList();
			invFls.RemoveAll(p => Info.Children.Any(c => c.OriginalStoredFileName.Equals(p.FullName, StringComparison.OrdinalIgnoreCase)));
			DirectoryInfo[] invDirs = di.GetDirectories();
			foreach (var fi in invFls)
			{
				try
				{
					fi.Delete();
				}
				catch (Exception)
				{

				}
			}
			// Failures on single files or directories are swallowed so one locked item does not
			// stop the reset.
			foreach (var d in invDirs)
			{
				try
				{
					// Splits on the backslash separator. Only subfolders whose path has both an
					// "API" and an "A" segment are deleted with their contents; for others a
					// non-recursive delete is attempted, which fails on a non-empty folder and is
					// swallowed.
					string[] pathParts = d.FullName.Split('\\');
					if (pathParts.Contains("API") && pathParts.Contains("A"))
					{
						d.Delete(true);
					}
					else
					{
						d.Delete();
					}
				}
				catch (Exception)
				{

				}
			}
			// Recreated after the deletions so later steps can write into them directly.
			if (!Directory.Exists(ValidationWorkingFolder))
			{
				Directory.CreateDirectory(ValidationWorkingFolder);
			}
			if (!Directory.Exists(DocumentReviewWorkingFolder))
			{
				Directory.CreateDirectory(DocumentReviewWorkingFolder);
			}
			if (!Directory.Exists(ZoneSelectionWorkingFolder))
			{
				Directory.CreateDirectory(ZoneSelectionWorkingFolder);
			}
			if (!Directory.Exists(InsertedFilesFolder))
			{
				Directory.CreateDirectory(InsertedFilesFolder);
			}
			if (!Directory.Exists(BatchStatesFolder))
			{
				Directory.CreateDirectory(BatchStatesFolder);
			}
		}
		catch (Exception e)
		{
			// Any failure outside the per-item loops, including creating the folders again,
			// surfaces as TempFolderDeleteException.
			throw new TempFolderDeleteException(e.Message);
		}
	}

	/// <summary>
	/// Rewrites stored paths after working folders move, by plain substring replacement on the
	/// media of the top-level attachments. The session folder is replaced first, so when it lies
	/// inside the account folder the longer, more specific prefix is handled before the account
	/// prefix.
	/// </summary>
	public void UpdateInternalFolderPaths(string oldSessionFolder, string newSessionFolder, string oldAccountTempFolder, string newAccountTempFolder)
	{
		foreach (WorkflowDocument doc in Attachments)
		{
			foreach (Medium m in doc.Media)
			{
				m.FileName = m.FileName.Replace(oldSessionFolder, newSessionFolder).Replace(oldAccountTempFolder, newAccountTempFolder);
				m.FileNameUnmodified = m.FileNameUnmodified.Replace(oldSessionFolder, newSessionFolder).Replace(oldAccountTempFolder, newAccountTempFolder);
				if (!string.IsNullOrEmpty(m.OcrResultsExportFile))
				{
					m.OcrResultsExportFile = m.OcrResultsExportFile.Replace(oldSessionFolder, newSessionFolder).Replace(oldAccountTempFolder, newAccountTempFolder);
				}
				foreach (ValidationPage vp in m.ValidationPages)
				{
					vp.FileName = vp.FileName.Replace(oldSessionFolder, newSessionFolder).Replace(oldAccountTempFolder, newAccountTempFolder);
				}
			}
		}
	}

	/// <summary>
	/// Deletes every subfolder of BatchStatesFolder with its contents, keeping files placed
	/// directly in it and the folder itself.
	/// </summary>
	public void DeleteChildBatchFolders()
	{
		if (!string.IsNullOrEmpty(BatchStatesFolder))
		{
			var chFolders = Directory.GetDirectories(BatchStatesFolder);
			foreach (var f in chFolders)
			{
				Directory.Delete(f, true);
			}
		}
	}

	/// <summary>
	/// Keeps characters in their original order and drops any that Path.GetInvalidFileNameChars
	/// lists. Example: "Q1/Q2" → "Q1Q2". Separators are stripped too, so the result is always a
	/// single path segment.
	/// </summary>
	public string RemoveInvalidPathChars(string s)
	{
		string validName = "";
		char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
		foreach (char chr in s)
		{
			if (!invalidFileNameChars.Contains(chr))
			{
				validName += chr;
			}
		}
		return validName;
	}

	/// <summary>
	/// Level 1 returns the Attachments list object itself, so changes to the result change the
	/// process.
	/// </summary>
	public List<WorkflowDocument> GetAllDocumentsAtLvl(int lvl)
	{
		List<WorkflowDocument> list = new List<WorkflowDocument>();
		if (lvl == 1) return Attachments;
		Attachments.ForEach(p => { GetAllDocumentsAtLvl(p, lvl, list); });
		return list;
	}

	/// <summary>
	/// Depth-first search that stops descending at the first document on the requested level, so
	/// documents below that level are never visited.
	/// </summary>
	private void GetAllDocumentsAtLvl(WorkflowDocument doc, int lvl, List<WorkflowDocument> list)
	{
		if (doc.Level == lvl)
		{
			list.Add(doc);
		}
		else
		{
			doc.Children.ForEach(p => { GetAllDocumentsAtLvl(p, lvl, list); });
		}
	}

	/// <summary>
	/// Level 0 replaces Attachments with a flat list of the documents taken from export, parents
	/// removed. Any other level flattens the subtree beneath each document on that level.
	/// </summary>
	public void FlattenDocumentStructure(int parentLvl)
	{
		if (parentLvl == 0)
		{
			List<WorkflowDocument> newList = new List<WorkflowDocument>();
			// Union keeps each document once. Error documents are added back, but excluded
			// documents appear in neither source and so drop out of Attachments.
			var exportDocumentList = AllExportDocumentsAll.Union(AllExportDocumentsError);
			foreach (var p in exportDocumentList)
			{
				//similar with the logic for message pdf attachment, parent will be assigned the MessageId
				p.ParentDocumentId = GetDocMessageParentDocId(p) ?? p.ParentDocumentId;
				// ParentDocumentId has to be resolved first, because GetDocMessageParentDocId
				// climbs the Parent chain that this line cuts.
				p.Parent = null;
				newList.Add(p);
			}
			Attachments = newList;
		}
		else
		{
			Attachments.ForEach(p => { FlattenDocumentStructure(p, parentLvl); });
		}
	}

	/// <summary>
	/// At the target level the children become the document's ExportDocuments minus the document
	/// itself, each re-parented to it. Deeper intermediate documents vanish from the tree.
	/// </summary>
	private void FlattenDocumentStructure(WorkflowDocument doc, int parentLvl)
	{
		if (doc.Level == parentLvl)
		{
			List<WorkflowDocument> newList = new List<WorkflowDocument>();
			foreach (var p in doc.ExportDocuments.Where(p => p != doc))
			{
				p.Parent = doc;
				newList.Add(p);
			}
			doc.Children = newList;
		}
		else
		{
			doc.Children.ForEach(p => { FlattenDocumentStructure(p, parentLvl); });
		}
	}

	/// <summary>
	/// With a null doc it walks every top-level attachment. Otherwise it renames matching media on
	/// doc and all of its descendants; the file-name comparison is exact and case-sensitive.
	/// </summary>
	public void UpdateMediaNames(WorkflowDocument doc, string oldName, string newName)
	{
		if (doc == null)
		{
			foreach (var d in Attachments)
			{
				UpdateMediaNames(d, oldName, newName);
			}
		}
		else
		{
			for (int i = 0; i < doc.Media.Count; i++)
			{
				if (doc.Media[i].FileName.Equals(oldName))
				{
					doc.Media[i].FileName = newName;
				}
			}
			foreach (var child in doc.Children)
			{
				UpdateMediaNames(child, oldName, newName);
			}
		}
	}

	/// <summary>
	/// Follows the rules flow from a rule-condition container. It takes the Y endpoint on a match
	/// and the N endpoint otherwise, recursing through further conditions until it reaches a
	/// workflow, completion or ignore container.
	/// </summary>
	protected ActivityContainer MatchRule(ActivityContainer container, RuleSettings rule, IImportInfo info, IProgress<ProgressMessage> progress, CancellationToken ct, List<StatsRuleStep> checkedRules, ref string currentRule)
	{
		IActivityContainer iContainer = null;

		// Passed by reference so that the caller's error message can name the last rule reached,
		// even after the recursion has gone deeper.
		currentRule = rule?.Name ?? container?.Name ?? "";

		if (rule == null)
		{
			throw new Exception("Missing rule profile on container: " + container?.Name);
		}

		StatsRuleStep ruleStep = new StatsRuleStep
		{
			RuleName = rule.Name,
			StartProcessTime = DateTime.Now
		};

		// A disabled rule goes straight to the N branch without calling MatchToRule.
		if (rule.Enabled && rule.MatchToRule(info, progress, ct, this))
		{
			// Targets are resolved through AccountSettings, which is looked up by id. The account
			// therefore has to be in CoreSettings.AccountList, and a missing target container
			// makes First throw.
			WorkflowEndPoint epTrue = container.EndPoints.FirstOrDefault(p => p.Description.Equals("Y")) ?? throw new Exception("Missing True endpoint on container: " + container.Name);
			iContainer = AccountSettings.Rulesflow.Activities.First(p => p.Id == epTrue.TargetId);
			ruleStep.IsMatched = true;
		}
		else
		{
			WorkflowEndPoint epFalse = container.EndPoints.FirstOrDefault(p => p.Description.Equals("N")) ?? throw new Exception("Missing False endpoint on container: " + container.Name);
			iContainer = AccountSettings.Rulesflow.Activities.First(p => p.Id == epFalse.TargetId);
		}
		// Each rule visited adds one step with its timing. IsMatched stays false for the N branch,
		// so checkedRules lists the whole path taken in order.
		ruleStep.EndProcessTime = DateTime.Now;
		checkedRules.Add(ruleStep);

		// Only workflow, completion and ignore containers end the walk; any other type throws.
		switch (iContainer.ActivityType)
		{
			case ActivityTypes.Workflow:
				{
					return iContainer as ActivityContainer;
				}
			case ActivityTypes.CompletionProcessed:
			case ActivityTypes.Ignore:
				return iContainer as ActivityContainer;
			case ActivityTypes.RuleCondition:
				return MatchRule(iContainer as ActivityContainer, iContainer.ActivitySettings as RuleSettings, info, progress, ct, checkedRules, ref currentRule); //recursion
			default:
				throw new Exception("Unhandled rules flow object type: " + iContainer.ActivityType);
		}
	}

	/// <summary>
	/// Chooses the container to run for an import by following the first endpoint of the Import
	/// container and, for a rule condition, running MatchRule. When the Import container has no
	/// endpoints, both parts of the result are null.
	/// </summary>
	public (List<StatsRuleStep> checkedRules, ActivityContainer rulesFlowCompletionContainer) GetDocProcessExecutionBlock(IImportInfo info, BaseAccountSettings account,
		IProgress<ProgressMessage> progress, CancellationToken ct,
		bool isNoDeletion, bool isTest, ReportDataHandler reportDataHandler)
	{
		string currentRule = "";
		var checkedRulesRes = (checkedRules: (List<StatsRuleStep>)null, rulesFlowCompletionContainer: (ActivityContainer)null);
		List<StatsRuleStep> checkedRulesTemp = new List<StatsRuleStep>();
		try
		{
			// Stores the id so that MatchRule and later code resolve the same account. This must
			// come before MatchRule runs.
			AccountSettings = account;
			//Checking if the first rule-condition matches. If yes execute the workflow inside the successful branch from this first rule-condition
			IActivityContainer conImport = account.Rulesflow.Activities.First(q => q.ActivityType == ActivityTypes.Import);
			// Only the first endpoint of the Import container is followed.
			if (conImport.EndPoints.Any())
			{
				IActivityContainer iCont = account.Rulesflow.Activities.First(p => p.Id == conImport.EndPoints[0].TargetId);
				switch (iCont.ActivityType)
				{
					case ActivityTypes.Workflow:
						checkedRulesRes = (checkedRulesTemp, iCont as ActivityContainer);
						break;
					case ActivityTypes.CompletionProcessed:
					case ActivityTypes.Ignore:
						checkedRulesRes = (checkedRulesTemp, iCont as ActivityContainer);
						break;
					case ActivityTypes.RuleCondition:
						checkedRulesRes.rulesFlowCompletionContainer = MatchRule(iCont as ActivityContainer, iCont.ActivitySettings as RuleSettings, info, progress, ct, checkedRulesTemp, ref currentRule); //recursion
						checkedRulesRes.checkedRules = checkedRulesTemp;
						break;
					default:
						throw new Exception("Unhandled rules flow object type: " + iCont.ActivityType);
				}
			}
			// Clears the record of executed locators on every active document at every level, so
			// each run starts without earlier locator history.
			foreach (WorkflowDocument doc in AllDocumentsAllLevels)
			{
				doc.ExecutedLocators.Clear();
			}
			return checkedRulesRes;
		}
		catch (Exception ex)
		{
			// Stamps the timing fields, records the failure in the database when not testing, and
			// deletes the message folder. Errors in this cleanup are swallowed so the original
			// failure is the one reported.
			try
			{
				StartDownloadTime = DateTime.Now;
				StartProcessTime = DateTime.Now;
				EndRuleMatchTime = DateTime.Now;
				InitProcessAction = InitProcessActions.ErrorRuleMatching;
				InitProcessNote = "Error during rule matching of rule flow condition '" + currentRule + "'. Message: " + ex.Message;
				// Logs the rule-match step only if a report handler exists and logging the initial
				// process returns true.
				if (!isTest && DataBaseSettings != null && reportDataHandler?.LogInitialProcess(DataBaseSettings, info, this, true, false) == true)
				{
					reportDataHandler.LogRuleMatchProcessStep(DataBaseSettings, this, Environment.MachineName + @"\" + "Service_" + Global.ResolveServiceIndex(1).ToString(), null, ActivityStates.Error, InitProcessNote);
				}
				DeleteMsgFolder(false, false);
			}
			catch (Exception)
			{

			}
			// The rethrown exception carries the rule name, the message and the stack trace in its
			// text, but not the original exception object.
			throw new Exception("Error during rule matching of rule condition '" + currentRule + "'. Message: " + ex.Message + "\r\n\r\n" + ex.StackTrace);
		}
	}

	/// <summary>
	/// Records the container chosen by GetDocProcessExecutionBlock on the account and in
	/// ExecutionContainerId.
	/// </summary>
	public virtual void SetDocProcessRules(BaseAccountSettings account, List<StatsRuleStep> rules, ActivityContainer cont)
	{
		AccountSettings = account;
		AccountSettings.SelectedExecutionContainer = cont;
		ExecutionContainerId = cont.Id;
		if (rules.Any())
		{
			// The last rule step is matched by exact name against the rule profiles, and First
			// throws if none matches. With an empty rule list LastRuleSettings keeps its previous
			// value.
			AccountSettings.LastRuleSettings = ProfilesCollection.RuleProfiles.First(p => p.Name.Equals(rules.LastOrDefault().RuleName)) as RuleSettings;
		}
	}

	/// <summary>
	/// Returns false when the account has no completion-error container, or when that container's
	/// settings are marked default. Otherwise it selects the container with an empty rule list and
	/// returns true.
	/// </summary>
	public bool TrySelectRulesflowCompletionError(BaseAccountSettings account)
	{
		ActivityContainer cont = (account?.Rulesflow as Rulesflow)?.GetCompletionErrorContainer();
		CompletionSettings compErr = cont?.ActivitySettings as CompletionSettings;
		if (compErr == null || compErr.IsDefault)
		{
			return false;
		}
		else
		{
			SetDocProcessRules(account, new List<StatsRuleStep>(), cont);
			return true;
		}
	}

	#endregion

	public void StoreSettings()
	{
	}

	#region Reclassifiers

	/// <summary>
	/// Assigns the named type to doc and aligns its extraction results with the type's fields and,
	/// when given, the validation profile's document fields.
	/// </summary>
	public void ReclassifyDoc(WorkflowDocument doc, string docTypeName, bool removeExistingTypes, SettingsProfile validationSettings)
	{
		// Matching ignores case. The name must be one of AssignableDocumentTypes, or First throws.
		DocumentType dt = AssignableDocumentTypes.First(p => p.Name.Equals(docTypeName, StringComparison.InvariantCultureIgnoreCase));
		List<IExtractionResult> results = new List<IExtractionResult>();
		// An existing result with the same field name is reused. A missing one gets a placeholder
		// that is already validation-confirmed and holds one empty alternative.
		foreach (var f in dt.AssignedFields)
		{
			var result = doc.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(f.Name, StringComparison.InvariantCultureIgnoreCase));
			if (result != null)
			{ results.Add(result); }
			else
			{
				results.Add(new ExtractionResult
				{
					IsValidationConfirmed = true,
					ExtractionField = f,
					Alternatives = new List<IAlternative> { new Alternative() }
				});
			}
		}
		// Document fields from the validation profile that are not yet covered are added the same
		// way, as document-type fields.
		if (validationSettings != null)
		{
			foreach (var f in (validationSettings as ValidationSettings).DocumentValFields)
			{
				if (!results.Any(p => p.ExtractionField.Name.Equals(f.Name)))
				{
					var result = doc.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(f.Name, StringComparison.InvariantCultureIgnoreCase));
					if (result != null)
					{ results.Add(result); }
					else
					{
						results.Add(new ExtractionResult
						{
							IsValidationConfirmed = true,
							ExtractionField = new ExtractionField
							{
								FieldType = FieldTypes.Document,
								Name = f.Name
							},
							Alternatives = new List<IAlternative> { new Alternative() }
						});
					}
				}
			}
		}
		doc.DocumentTypes.RemoveAll(p => p.Id.Equals("11111111-1111-1111-1111-111111111111")); //Remove Unclassified
		// Replacing discards the old types and every result not built above. Otherwise the new
		// results are only appended when no result of that name exists, and the old results stay.
		if (removeExistingTypes)
		{
			doc.DocumentTypes.Clear();
			doc.ExtractionResults.Results = results;
		}
		else
		{
			foreach (var result in results)
			{
				if (!doc.ExtractionResults.Results.Any(p => p.ExtractionField.Name.Equals(result.ExtractionField.Name, StringComparison.InvariantCultureIgnoreCase)))
				{
					doc.ExtractionResults.Results.Add(result);
				}
			}
		}
		doc.DocumentTypes.Add(dt);
		// Alternatives of visible, editable validation fields are marked as modified by
		// validation.
		if (validationSettings != null)
		{
			foreach (var result in doc.ExtractionResults.Results)
			{
				var f = (validationSettings as ValidationSettings).DocumentValFields.FirstOrDefault(p => p.Name.Equals(result.ExtractionField.Name, StringComparison.InvariantCultureIgnoreCase));
				if (f != null && f.IsVisible && !f.IsReadOnly)
				{
					result.Alternatives.ForEach(p =>
					{
						p.IsValidationModified = true;
					});
				}
			}
			// Any alternative whose rule result was set is marked invalid; alternatives with no
			// result (null) stay null.
			doc.ExtractionResults.Results.ForEach(p =>
			{
				p.Alternatives.Where(x => x.IsValidationRuleValid.HasValue).ToList().ForEach(x =>
				{
					x.IsValidationRuleValid = false;
				});
			});
		}
	}

	/// <summary>
	/// Writes one ExtInfo row per error, excluded and active export document. It does nothing when
	/// updates are suppressed, or when there is neither a context nor database settings.
	/// </summary>
	public void UpdateExtInfoDb(List<string> typesToIgnore, object context = null, int validConfLevel = -1)
	{
		if (ShouldSkipDatabaseUpdates(context))
			return;
		ReportDataHandler reportDataHandler = new ReportDataHandler(null, null, CancellationToken.None);
		List<ExtInfo> infoList = new List<ExtInfo>();
		string defaultDesc = "";
		// defaultDesc is the trimmed initial description of the zone-selection container field, or
		// empty. Descriptions equal to it do not count as specific.
		if (ProfilesCollection.ZoneSelectionSettingsProfiles?.Any(p => p.Id == ExternalActivitySettingsId) == true)
		{
			var settings = ProfilesCollection.GetProfile(ProfilesCollection.ZoneSelectionSettingsProfiles, ConfigId, ExternalActivitySettingsId) as ZoneSelectionSettings;
			defaultDesc = (settings.DocumentValFields.FirstOrDefault(p => p.Name.Equals(settings.ZoneSelectionContainerFieldName, StringComparison.InvariantCultureIgnoreCase))?.InitialDescriptionValue ?? "").Trim();
		}
		// Error documents are written as ignored, with no removal grounds.
		AllExportDocumentsError.ForEach(p => { infoList.Add(new ExtInfo { DocumentId = p.DocumentId, Ignored = true, Deleted = false, Clean = true }); });
		// UserFileName is stored only when it differs from the original base name. Example:
		// original "scan.pdf" with user name "scan" gives null, while "invoice_5" gives
		// "invoice_5.pdf".
		AllExportDocumentsExcluded.ForEach(p => { infoList.Add(new ExtInfo { DocumentId = p.DocumentId, Ignored = false, Deleted = true, Clean = true, Note = p.Note, UserFileName = Path.GetFileNameWithoutExtension(p.OriginalFileName).Equals(p.UserFileName, StringComparison.OrdinalIgnoreCase) ? null : (p.UserFileName + Path.GetExtension(p.OriginalFileName)), ValUsers = string.Join(";", ValidationUsers.OrderBy(a => a)) }); });
		foreach (var doc in AllExportDocuments)
		{
			foreach (var result in doc.ExtractionResults.Results)
			{
				foreach (var a in result.Alternatives)
				{
					// Blank descriptions on located alternatives are normalised to an empty
					// string. This changes the document's own results, not just the row.
					if (a.Line != null && string.IsNullOrWhiteSpace(a.DescriptionValue))
					{
						a.DescriptionValue = "";
					}
				}
			}
			// Clean means no alternative has a line. SpecificDesc is set when a located
			// alternative carries a description other than defaultDesc, compared without regard to
			// case.
			var info = new ExtInfo()
			{
				DocumentId = doc.DocumentId,
				Clean = !doc.ExtractionResults.Results.Any(p => p.Alternatives.Any(q => q.Line != null)),
				SpecificDesc = doc.ExtractionResults.Results.Any(p => p.Alternatives.Any(q => q.Line != null && !defaultDesc.Equals(q.DescriptionValue, StringComparison.InvariantCultureIgnoreCase))),
				Ignored = false,
				Deleted = false,
				Note = doc.Note,
				UserFileName = Path.GetFileNameWithoutExtension(doc.OriginalFileName).Equals(doc.UserFileName, StringComparison.OrdinalIgnoreCase) ? null : (doc.UserFileName + Path.GetExtension(doc.OriginalFileName)),
				ValUsers = string.Join(";", ValidationUsers.OrderBy(p => p)),
				PageCount2 = doc.Media[0].PageCount
			};
			// Pages flagged for deletion are subtracted. Example: 10 pages with 2 flagged gives
			// PageCount2 = 8. The document must have at least one medium.
			if (doc.Media[0].ValidationPages != null)
			{
				info.PageCount2 = info.PageCount2 - doc.Media[0].ValidationPages.Count(v => v.IsFlaggedDeletion);
			}
			List<string> lst = new List<string>();
			// With a confidence level, a located, described alternative counts only if it reaches
			// the bound for that level: 0 uses the result's upper bound, 1 its lower bound, and 2
			// or any other value uses 0.
			if (validConfLevel > -1)
			{
				foreach (var result in doc.ExtractionResults.Results.Where(p => p.Alternatives.Any()))
				{
					int minConfidence;
					switch (validConfLevel)
					{
						//Only automatically validated (high confidence) values
						case 0: minConfidence = result.ValidationMinConfidenceUpper; break;
						//High and low confidence values
						case 1: minConfidence = result.ValidationMinConfidenceLower; break;
						//All non-empty values
						case 2: minConfidence = 0; break;
						//For safety use all non-empty values
						default: minConfidence = 0; break;
					}
					// A line covering 0 to 100 on both axes, the whole page, is left out of the
					// grounds.
					foreach (var a in result.Alternatives.Where(p => p.Line != null && !string.IsNullOrWhiteSpace(p.DescriptionValue) && p.Confidence >= minConfidence && !(p.Line.Left == 0 && p.Line.Right == 100 && p.Line.Top == 0 && p.Line.Bottom == 100)))
					{
						lst.Add(a.DescriptionValue);
					}
				}
			}
			else
			{
				foreach (var result in doc.ExtractionResults.Results)
				{
					foreach (var a in result.Alternatives)
					{
						if (a.Line != null && !string.IsNullOrWhiteSpace(a.DescriptionValue))
						{
							lst.Add(a.DescriptionValue);
						}
					}
				}
			}
			// Duplicates are removed and the values sorted before joining. Example: ["B", "A",
			// "B"] becomes "A;B".
			info.RemovalGrounds = string.Join(";", lst.Distinct().OrderBy(p => p).ToList());
			// The document is written as ignored if any of its types matches a name in
			// typesToIgnore, without regard to case.
			foreach (var t in typesToIgnore)
			{
				if (doc.DocumentTypes.Any(p => p.Name.Equals(t, StringComparison.CurrentCultureIgnoreCase)))
				{
					info.Ignored = true;
				}
			}
			infoList.Add(info);
		}
		// A context that is not a SqlDbContext reaches the handler as null.
		reportDataHandler.UpdateExtInfoGeneral(context as SqlDbContext, DataBaseSettings, infoList, ProcessId);
	}

	/// <summary>
	/// Uses the same skip rule as UpdateExtInfoDb, with no context, so database settings are
	/// required.
	/// </summary>
	public void UpdateExtInfoDbPageCountInit()
	{
		if (ShouldSkipDatabaseUpdates())
			return;
		ReportDataHandler reportDataHandler = new ReportDataHandler(null, null, CancellationToken.None);
		reportDataHandler.UpdateExtInfoPageCountInit(DataBaseSettings, AllExportDocuments, ProcessId);
	}

	/// <summary>
	/// Returns an empty list instead of querying when updates are skipped.
	/// </summary>
	public List<ExtInfo> GetExtInfoList(bool orderByDateReceived, object context = null)
	{
		if (ShouldSkipDatabaseUpdates(context))
			return new List<ExtInfo>();
		ReportDataHandler reportDataHandler = new ReportDataHandler(null, null, CancellationToken.None);
		return reportDataHandler.GetExtInfoList(context as SqlDbContext, DataBaseSettings, ProcessId, orderByDateReceived);
	}

	/// <summary>
	/// "&amp;&amp;" binds tighter than "||": updates are skipped when suppressed, or when there is
	/// neither a context nor settings. A context alone is enough to proceed.
	/// </summary>
	private bool ShouldSkipDatabaseUpdates(object context = null)
	{
		return SuppressDatabaseUpdates || context == null && DataBaseSettings == null;
	}

	/// <summary>
	/// Needs DataBaseSettings, because the connection string is read without a null check.
	/// </summary>
	public IPublicationSession OpenPublicationSession(int dossierId, int documentId)
	{
		return new PublicationSession(DataBaseSettings.ConnectionString, ProcessId, dossierId, documentId);
	}

	#endregion

	/// <summary>
	/// Each of these properties builds a new list on every read. This one skips top-level
	/// Import-origin attachments and Msg documents, as well as error and excluded documents.
	/// </summary>
	public List<WorkflowDocument> AllExportDocuments
	{
		get
		{
			List<WorkflowDocument> docs = new List<WorkflowDocument>();
			foreach (var d in Attachments.Where(p => p.OriginType != OriginTypes.Import))
			{
				//Excludes the message WorkflowDocument
				docs.AddRange(d.ExportDocuments.Where(p => p.OriginType != OriginTypes.Msg && p.DocumentState.State != DocumentStates.Error && p.DocumentState.State != DocumentStates.Excluded));
			}
			return docs;
		}
	}

	/// <summary>
	/// Unlike AllExportDocuments, this includes Import-origin attachments and Msg documents,
	/// keeping only those in the error state.
	/// </summary>
	public List<WorkflowDocument> AllExportDocumentsError
	{
		get
		{
			List<WorkflowDocument> docs = new List<WorkflowDocument>();
			foreach (var d in Attachments)
			{
				docs.AddRange(d.ExportDocuments.Where(p => p.DocumentState.State == DocumentStates.Error));
			}
			return docs;
		}
	}

	public List<WorkflowDocument> AllExportDocumentsExcluded
	{
		get
		{
			List<WorkflowDocument> docs = new List<WorkflowDocument>();
			foreach (var d in Attachments)
			{
				docs.AddRange(d.ExportDocuments.Where(p => p.DocumentState.State == DocumentStates.Excluded));
			}
			return docs;
		}
	}

	/// <summary>
	/// Includes Import-origin attachments and Msg documents, and excludes only the error and
	/// excluded states.
	/// </summary>
	public List<WorkflowDocument> AllExportDocumentsAll
	{
		get
		{
			List<WorkflowDocument> docs = new List<WorkflowDocument>();
			foreach (var d in Attachments)
			{
				docs.AddRange(d.ExportDocuments.Where(p => p.DocumentState.State != DocumentStates.Error && p.DocumentState.State != DocumentStates.Excluded));
			}
			return docs;
		}
	}

	/// <summary>
	/// The strictest list: on top of AllExportDocuments' filter, partial validation must not have
	/// failed, the document must not be completed, it must be executable, and it must carry one of
	/// CurrentAssignedDocumentTypes.
	/// </summary>
	public List<WorkflowDocument> CurrentExportDocuments
	{
		get
		{
			List<WorkflowDocument> docs = new List<WorkflowDocument>();
			foreach (var d in Attachments.Where(p => p.OriginType != OriginTypes.Import))
			{
				//Logic to disregard groups of attachments based on at least one of the documents not being valid
				//Excludes the message WorkflowDocument - logic to exclude documents where no active AssignedType has been linked
				docs.AddRange(d.ExportDocuments.Where(p => p.OriginType != OriginTypes.Msg && p.DocumentState.State != DocumentStates.Error && p.DocumentState.State != DocumentStates.Excluded && (p.IsPartialValidationValid != false) && !p.IsProcessCompleted && p.CanExecuteDocument && CurrentAssignedDocumentTypes.Any(q => p.HasDocumentType(q.Id, AssignableDocumentTypes))));
			}
			return docs;
		}
	}
	/// <summary>
	/// Same as CurrentExportDocuments except that excluded documents are kept.
	/// </summary>
	public List<WorkflowDocument> CurrentExportDocumentsZoneSelection
	{
		get
		{
			List<WorkflowDocument> docs = new List<WorkflowDocument>();
			foreach (var d in Attachments.Where(p => p.OriginType != OriginTypes.Import))
			{
				//Excludes the message WorkflowDocument - logic to disregard groups of attachments based on at least one of the documents not being valid
				//Logic to exclude documents where no active AssignedType has been linked
				docs.AddRange(d.ExportDocuments.Where(p => p.OriginType != OriginTypes.Msg && p.DocumentState.State != DocumentStates.Error && (p.IsPartialValidationValid != false) && !p.IsProcessCompleted && p.CanExecuteDocument && CurrentAssignedDocumentTypes.Any(q => p.HasDocumentType(q.Id, AssignableDocumentTypes))));
			}
			return docs;
		}
	}
	/// <summary>
	/// Same as CurrentExportDocuments except that the partial-validation result is not checked.
	/// </summary>
	public List<WorkflowDocument> CurrentExportDocumentsValidation
	{
		get
		{
			List<WorkflowDocument> docs = new List<WorkflowDocument>();
			foreach (var d in Attachments.Where(p => p.OriginType != OriginTypes.Import))
			{
				//Excludes the message WorkflowDocument - logic to disregard groups of attachments based on at least one of the documents not being valid
				//Logic to exclude documents where no active AssignedType has been linked
				docs.AddRange(d.ExportDocuments.Where(p => p.OriginType != OriginTypes.Msg && p.DocumentState.State != DocumentStates.Error && p.DocumentState.State != DocumentStates.Excluded && !p.IsProcessCompleted && p.CanExecuteDocument && CurrentAssignedDocumentTypes.Any(q => p.HasDocumentType(q.Id, AssignableDocumentTypes))));
			}
			return docs;
		}
	}
	public List<WorkflowDocument> CurrentExportDocumentsAll //For ProcHandlers where all documents are requiered independently of the buisness requierements proposed by the project "ValidationProject"
	{
		get
		{
			List<WorkflowDocument> docs = new List<WorkflowDocument>();
			foreach (var d in Attachments)
			{
				// "&&" binds tighter than "||", so Msg and SplitParent documents are included
				// whatever their state or type, while all other documents must pass the full
				// filter.
				docs.AddRange(d.ExportDocuments.Where(p => p.DocumentState.State != DocumentStates.Error && p.DocumentState.State != DocumentStates.Excluded && (p.IsPartialValidationValid != false) && !p.IsProcessCompleted && p.CanExecuteDocument && CurrentAssignedDocumentTypes.Any(q => p.HasDocumentType(q.Id, AssignableDocumentTypes)) || p.OriginType == OriginTypes.Msg || p.OriginType == OriginTypes.SplitParent));
			}
			return docs;
		}
	}

	/// <summary>
	/// Walks AllDocuments rather than ExportDocuments, so intermediate documents are included.
	/// There is no document-type filter here.
	/// </summary>
	public List<WorkflowDocument> AllDocumentsAllLevels
	{
		get
		{
			List<WorkflowDocument> docs = new List<WorkflowDocument>();
			foreach (var d in Attachments)
			{
				docs.AddRange(d.AllDocuments.Where(p => p.DocumentState.State != DocumentStates.Error && p.DocumentState.State != DocumentStates.Excluded && (p.IsPartialValidationValid != false) && !p.IsProcessCompleted && p.CanExecuteDocument));
			}
			return docs;
		}
	}

	public List<WorkflowDocument> AllDocumentsAllLevelsError
	{
		get
		{
			List<WorkflowDocument> docs = new List<WorkflowDocument>();
			foreach (var d in Attachments)
			{
				docs.AddRange(d.AllDocuments.Where(p => p.DocumentState.State == DocumentStates.Error));
			}
			return docs;
		}
	}

	public List<WorkflowDocument> AllDocumentsAllLevelsExcluded
	{
		get
		{
			List<WorkflowDocument> docs = new List<WorkflowDocument>();
			foreach (var d in Attachments)
			{
				docs.AddRange(d.AllDocuments.Where(p => p.DocumentState.State == DocumentStates.Excluded));
			}
			return docs;
		}
	}

	public int DocLicenseCount { get; set; }
	public int AdvLicenseCount { get; set; }
	public int AnoPageLicenseCount { get; set; }
	public int PageCount { get; set; }
	public int PageLicenseCountRemoved { get; set; }

	public void UpdateAnonLicense(int pageLicenseCnt, int pageCount)
	{
		AdvLicenseCount += pageLicenseCnt;
	}

	public string CurrentMessagePath { get; set; }
	public string CurrentReplyMessagePath { get; set; }

	/// <summary>
	/// The Current... lists keep a document only if it has one of these types, checked by id
	/// against AssignableDocumentTypes. An empty list therefore empties those lists.
	/// </summary>
	public List<DocumentType> CurrentAssignedDocumentTypes { get; set; }
	public List<DocumentType> CurrentDocumentTypes { get; set; }
	public List<DocumentType> AssignableDocumentTypes { get; set; }
	public WorkflowDocument SelectedDocument { get; set; }
	public string ArchivedImportObjectFileName { get; set; }
	public string ArchivedMessageReplyFileName { get; set; }

	#region Document-based extraction results
	private IExtractionResults _extractionResults;
	/// <summary>
	/// Batch-level results. The getter creates the container and its Results list on demand, so
	/// callers never see null.
	/// </summary>
	public IExtractionResults ExtractionResults
	{
		get
		{
			_extractionResults ??= new Brateria.Enterprise.Common.Structures.ExtractionResults();
			_extractionResults.Results ??= new List<IExtractionResult>();
			return _extractionResults;
		}
		set
		{
			_extractionResults = value;
		}
	}

	/// <summary>
	/// Find-or-create by field name, ignoring case. A new result is added to the document, so a
	/// second call with the same name returns the same object.
	/// </summary>
	public IExtractionResult GenerateDocumentFieldResult(WorkflowDocument document, string name)
	{
		IExtractionResult rslt;
		document.ExtractionResults ??= new ExtractionResults();
		rslt = document.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
		if (rslt != null)
		{
			return rslt;
		}
		else
		{
			ExtractionField field = new ExtractionField { Name = name };
			rslt = new ExtractionResult { ExtractionField = field };
			document.ExtractionResults.Results.Add(rslt);
			return rslt;
		}
	}

	/// <summary>
	/// Same find-or-create rule as GenerateDocumentFieldResult, applied to the batch-level
	/// ExtractionResults.
	/// </summary>
	public IExtractionResult GenerateBatchFieldResult(string name)
	{
		IExtractionResult rslt;
		ExtractionResults ??= new Common.Structures.ExtractionResults();
		rslt = ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
		if (rslt != null)
		{
			return rslt;
		}
		else
		{
			ExtractionField field = new ExtractionField { Name = name };
			rslt = new ExtractionResult { ExtractionField = field };
			ExtractionResults.Results.Add(rslt);
			return rslt;
		}
	}

	#endregion

	#region Rulesflow Activity Execution indices

	public Guid NextActivityId { get; set; }
	public Guid CurrentActivityId { get; set; }
	public Guid PartialValidationActivityId { get; set; }
	public bool PartialValidationSuspended { get; set; }
	public bool PartialValidationPrevention { get; set; }

	#endregion

	#region Shared registered scripting assembly collections and methods stored as properties object selection events in the scripting context in ApplicationScriptingHandler
	[NotMapped]
	public SettingsProfile ExternalActivitySettings { get; set; }
	public Guid ExternalActivitySettingsId { get; set; }
	public bool IsExternalActivityPassed { get; set; }
	public string ExternalActivityImagesPath { get; set; }

	/// <summary>
	/// These lists are the sources for the lookup handlers below. Each handler returns the first
	/// match in list order, or null.
	/// </summary>
	public List<ILocator> StoredLocators { get; set; }
	public List<IDatabase> StoredDatabases { get; set; }
	public List<IFieldFormatter> StoredFormatters { get; set; }
	public List<IValidationRule> StoredValidationRules { get; set; }
	public List<SettingsProfile> StoredProfiles { get; set; }
	public Dictionary<string, TranslationSet> Translations { get; set; }

	public void InitializeValidationEvents()
	{
		bool isValidation = false;
		if (!isValidation)
		{
			return;
		}

		SCProjectCollections.GetLocatorCollection += SCProjectCollections_GetLocatorCollection;
		SCProjectCollections.GetFormatterCollection += SCProjectCollections_GetFormatterCollection;
		SCProjectCollections.GetValidationRuleCollection += SCProjectCollections_GetValidationRuleCollection;
		SCProjectCollections.GetDatabaseCollection += SCProjectCollections_GetDatabaseCollection;

		SCProjectCollections.GetLocaterByNameEvent += SCProjectCollections_GetLocatorByName;
		SCProjectCollections.GetValidationRuleByNameEvent += SCProjectCollections_GetValidationRuleByName;
		SCProjectCollections.GetFormatterByNameEvent += SCProjectCollections_GetFormatterByName;
		SCProjectCollections.GetDatabaseByNameEvent += SCProjectCollections_GetDatabaseByName;

		BasePattern.GetDictionarySettings += GetDatabaseSettings;
		DatabaseLocator.GetDatabaseSettings += GetDatabaseSettings;
		DatabaseLocator.GetDatabaseSettingsByName += GetDatabaseSettingsByName;
		InvoiceLocator.GetDatabaseSettings += GetDatabaseSettings;

		Brateria.Enterprise.Activities.Extraction.Settings.Locators.Pattern.GetDictionarySettings += GetDatabaseSettings;

		OcrEngineAbbyySettings.GetDictionarySettings += GetDatabaseSettings;
		OcrZoneSettings.GetDictionarySettings += GetDatabaseSettings;

		ZoneSelectionSettings.GetDatabase += GetDatabaseSettings;
		ZoneSelectionSettings.GetXlsExportSettings += GetExtInfoExportSettings;

		ApiImportField.GetValidationRule += GetValidationRule;

		ValidationSettings.GetDatabase += GetDatabaseSettings;
		ValidationRuleLookup.GetDatabase += GetDatabaseSettings;
		ValidationRuleLookup.GetDatabaseByName += GetDatabaseSettingsByName;
		ValidationRuleInvoice.GetDatabaseSettings += GetDatabaseSettings;
		ValidationFormLookupBaseDatabase.GetDatabase += GetDatabaseSettings;
		LocatorAnchor.GetDatabase += GetDatabaseSettings;

		FieldFormatterDate.GetDatabase += GetDatabaseSettings;

		Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.Pattern.GetDatabase += GetDatabaseSettings;

		ValidationRuleListTypeDict.GetDatabase += GetDatabaseSettings;
		PatternTypeField.GetValidationRule += GetValidationRule;
		BaseLocator.GetValidationRule += GetValidationRule;
		ValidationField.GetValidationRule += GetValidationRule;
		ValidationFormLookupValidationRule.GetValidationRule += GetValidationRule;
		DatabaseLocatorField.GetValidationRule += GetValidationRule;

		LocalDatabase.GetDatabaseLocators += LocalDatabase_GetDatabaseLocators;

		ExtractionField.GetLocator += GetLocator;

		Brateria.Enterprise.Activities.Extraction.Settings.Locators.InvoiceLocatorField.GetLocator += GetLocator;

		Brateria.Enterprise.Activities.Extraction.Settings.Locators.TrainableLocatorField.GetLocator += GetLocator;

		TableLocatorField.GetLocator += GetLocator;

		Brateria.Enterprise.Activities.Extraction.Settings.Locators.InvoiceLocator.GetLocator += GetLocator;

		LocatorComboItem.GetLocator += GetLocator;

		Brateria.Enterprise.Activities.Extraction.Settings.Locators.TableLocator.GetLocator += GetLocator;

		Brateria.Enterprise.Activities.Extraction.Settings.Locators.MailHeaderLocator.GetLocator += GetLocator;

		Brateria.Enterprise.Activities.Extraction.Settings.Locators.TrainableLocator.GetLocator += GetLocator;

		ValidationRuleInvoice.GetLocator += GetLocator;

		DocReviewField.GetLocator += GetLocator;

		RecognitionSettings.GetZoneLocator += GetLocator;
		RecognitionSettings.GetClassLocator += GetLocator;

		BarcodeEngineAbbyySettings.GetBarcodeLocator += GetLocator;

		PatternTypeField.GetFieldFormatter += GetFieldFormatter;
		BaseLocator.GetFieldFormatter += GetFieldFormatter;
		ValidationField.GetFieldFormatter += GetFieldFormatter;

		ValidationRuleInvoice.GetFieldFormatter += GetFieldFormatter;
		Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleDate.GetFieldFormatter += GetFieldFormatter;

		FormatLocator.GetExtractionOcrSettings += GetOcrSettings;
		BarcodeLocator.GetExtractionBarcodeSettings += GetBarcodeSettings;
		ZoneLocator.GetImageCleanupAdvancedSettings += GetImageCleanupAdvancedSettings;
		ZoneLocatorOmrField.GetOmrSettings += GetOmrSettings;
		ZoneLocatorBarcodeField.GetBarcodeZoneSettings += GetBarcodeZoneSettings;
		ZoneLocatorRegField.GetOcrZoneSettings += GetOcrZoneSettings;
		RecognitionProfileSet.GetIcrSettings += GetIcrSettings;
		RecognitionProfileSet.GetOcrZoneSettings += GetOcrZoneSettings;

		BarcodeSettings.GetIncludedOcrSettings += GetOcrSettings;
		OcrSettings.GetIncludedBarcodeSettings += GetBarcodeSettings;

		BaseRecognitionSettings.GetImageCleanupSettings += GetImageCleanupSettings;
		BaseRecognitionSettings.GetImageCleanupSettings += GetImageCleanupSettings;

		BaseRecognitionSettings.GetImageCleanupAdvancedSettings += GetImageCleanupAdvancedSettings;
		BaseRecognitionSettings.GetImageCleanupAdvancedSettings += GetImageCleanupAdvancedSettings;

		BlankPageRemoval.GetImageCleanupAdvancedSettings += GetImageCleanupAdvancedSettings;

		ValidationProfileMapping.GetValidationSettings += GetValidationSettings;
	}

	public void DeInitializeValidationEvents()
	{
		bool isValidation = false;
		if (!isValidation)
		{
			return;
		}
		SCProjectCollections.GetLocatorCollection -= SCProjectCollections_GetLocatorCollection;
		SCProjectCollections.GetFormatterCollection -= SCProjectCollections_GetFormatterCollection;
		SCProjectCollections.GetValidationRuleCollection -= SCProjectCollections_GetValidationRuleCollection;
		SCProjectCollections.GetDatabaseCollection -= SCProjectCollections_GetDatabaseCollection;
		SCProjectCollections.GetLocaterByNameEvent -= SCProjectCollections_GetLocatorByName;
		SCProjectCollections.GetValidationRuleByNameEvent -= SCProjectCollections_GetValidationRuleByName;
		SCProjectCollections.GetFormatterByNameEvent -= SCProjectCollections_GetFormatterByName;
		SCProjectCollections.GetDatabaseByNameEvent -= SCProjectCollections_GetDatabaseByName;

		BasePattern.GetDictionarySettings -= GetDatabaseSettings;
		DatabaseLocator.GetDatabaseSettings -= GetDatabaseSettings;
		DatabaseLocator.GetDatabaseSettingsByName -= GetDatabaseSettingsByName;
		InvoiceLocator.GetDatabaseSettings -= GetDatabaseSettings;
		Brateria.Enterprise.Activities.Extraction.Settings.Locators.Pattern.GetDictionarySettings -= GetDatabaseSettings;

		OcrEngineAbbyySettings.GetDictionarySettings -= GetDatabaseSettings;
		OcrZoneSettings.GetDictionarySettings -= GetDatabaseSettings;

		ZoneSelectionSettings.GetDatabase -= GetDatabaseSettings;
		ZoneSelectionSettings.GetXlsExportSettings -= GetExtInfoExportSettings;

		ApiImportField.GetValidationRule -= GetValidationRule;

		ValidationSettings.GetDatabase -= GetDatabaseSettings;
		ValidationRuleLookup.GetDatabase -= GetDatabaseSettings;
		ValidationRuleLookup.GetDatabaseByName -= GetDatabaseSettingsByName;
		ValidationRuleInvoice.GetDatabaseSettings -= GetDatabaseSettings;
		ValidationFormLookupBaseDatabase.GetDatabase -= GetDatabaseSettings;
		LocatorAnchor.GetDatabase -= GetDatabaseSettings;
		FieldFormatterDate.GetDatabase -= GetDatabaseSettings;
		Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.Pattern.GetDatabase -= GetDatabaseSettings;


		ValidationRuleListTypeDict.GetDatabase -= GetDatabaseSettings;
		PatternTypeField.GetValidationRule -= GetValidationRule;
		BaseLocator.GetValidationRule -= GetValidationRule;
		ValidationField.GetValidationRule -= GetValidationRule;
		ValidationFormLookupValidationRule.GetValidationRule -= GetValidationRule;
		DatabaseLocatorField.GetValidationRule -= GetValidationRule;

		LocalDatabase.GetDatabaseLocators -= LocalDatabase_GetDatabaseLocators;

		ExtractionField.GetLocator -= GetLocator;
		Brateria.Enterprise.Activities.Extraction.Settings.Locators.InvoiceLocatorField.GetLocator -= GetLocator;
		Brateria.Enterprise.Activities.Extraction.Settings.Locators.TrainableLocatorField.GetLocator -= GetLocator;
		TableLocatorField.GetLocator -= GetLocator;

		Brateria.Enterprise.Activities.Extraction.Settings.Locators.InvoiceLocator.GetLocator -= GetLocator;
		LocatorComboItem.GetLocator -= GetLocator;
		Brateria.Enterprise.Activities.Extraction.Settings.Locators.TableLocator.GetLocator -= GetLocator;
		Brateria.Enterprise.Activities.Extraction.Settings.Locators.MailHeaderLocator.GetLocator -= GetLocator;
		Brateria.Enterprise.Activities.Extraction.Settings.Locators.TrainableLocator.GetLocator -= GetLocator;

		ValidationRuleInvoice.GetLocator -= GetLocator;
		DocReviewField.GetLocator -= GetLocator;

		RecognitionSettings.GetZoneLocator -= GetLocator;
		RecognitionSettings.GetClassLocator -= GetLocator;

		BarcodeEngineAbbyySettings.GetBarcodeLocator -= GetLocator;

		PatternTypeField.GetFieldFormatter -= GetFieldFormatter;
		BaseLocator.GetFieldFormatter -= GetFieldFormatter;
		ValidationField.GetFieldFormatter -= GetFieldFormatter;

		ValidationRuleInvoice.GetFieldFormatter -= GetFieldFormatter;
		Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleDate.GetFieldFormatter -= GetFieldFormatter;

		FormatLocator.GetExtractionOcrSettings -= GetOcrSettings;
		BarcodeLocator.GetExtractionBarcodeSettings -= GetBarcodeSettings;
		ZoneLocator.GetImageCleanupAdvancedSettings -= GetImageCleanupAdvancedSettings;
		ZoneLocatorOmrField.GetOmrSettings -= GetOmrSettings;
		ZoneLocatorBarcodeField.GetBarcodeZoneSettings -= GetBarcodeZoneSettings;
		ZoneLocatorRegField.GetOcrZoneSettings -= GetOcrZoneSettings;
		RecognitionProfileSet.GetIcrSettings -= GetIcrSettings;
		RecognitionProfileSet.GetOcrZoneSettings -= GetOcrZoneSettings;

		BaseRecognitionSettings.GetImageCleanupSettings -= GetImageCleanupSettings;
		BaseRecognitionSettings.GetImageCleanupSettings -= GetImageCleanupSettings;
		BaseRecognitionSettings.GetImageCleanupAdvancedSettings -= GetImageCleanupAdvancedSettings;
		BaseRecognitionSettings.GetImageCleanupAdvancedSettings -= GetImageCleanupAdvancedSettings;
		BlankPageRemoval.GetImageCleanupAdvancedSettings -= GetImageCleanupAdvancedSettings;

		BarcodeSettings.GetIncludedOcrSettings -= GetOcrSettings;
		OcrSettings.GetIncludedBarcodeSettings -= GetBarcodeSettings;

		ValidationProfileMapping.GetValidationSettings -= GetValidationSettings;
	}

	/// <summary>
	/// The collection handlers return the live lists, so callers see and make changes in place.
	/// </summary>
	private List<ILocator> SCProjectCollections_GetLocatorCollection()
	{
		return StoredLocators;
	}
	private List<IFieldFormatter> SCProjectCollections_GetFormatterCollection()
	{
		return StoredFormatters;
	}
	private List<IValidationRule> SCProjectCollections_GetValidationRuleCollection()
	{
		return StoredValidationRules;
	}
	private List<IDatabase> SCProjectCollections_GetDatabaseCollection()
	{
		return StoredDatabases;
	}
	/// <summary>
	/// Name lookups ignore case. With two items of the same name, the earlier one in the list wins.
	/// </summary>
	private ILocator SCProjectCollections_GetLocatorByName(string name)
	{
		return StoredLocators.FirstOrDefault(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
	}
	private IFieldFormatter SCProjectCollections_GetFormatterByName(string name)
	{
		return StoredFormatters.FirstOrDefault(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
	}
	private IValidationRule SCProjectCollections_GetValidationRuleByName(string name)
	{
		return StoredValidationRules.FirstOrDefault(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
	}
	private IDatabase SCProjectCollections_GetDatabaseByName(string name)
	{
		return StoredDatabases.FirstOrDefault(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
	}

	/// <summary>
	/// Returns only database locators that report the given database id among their components.
	/// </summary>
	private List<ILocator> LocalDatabase_GetDatabaseLocators(Guid databaseId)
	{
		return StoredLocators.Where(p => p is DatabaseLocator && (p as DatabaseLocator).HasComponentId(databaseId)).ToList();
	}

	/// <summary>
	/// Id lookups compare Guids exactly.
	/// </summary>
	private ILocator GetLocator(Guid arg)
	{
		return StoredLocators.FirstOrDefault(p => p.Id == arg);
	}

	/// <summary>
	/// An item whose id matches but which is not a BaseDataset yields null, as with every "as" cast
	/// in these handlers.
	/// </summary>
	private BaseDataset GetDatabaseSettings(Guid arg)
	{
		return StoredDatabases.FirstOrDefault(p => p.Id == arg) as BaseDataset;
	}

	/// <summary>
	/// All profile handlers search the same StoredProfiles list. The requested type is enforced
	/// only by the cast, so a wrong type gives null.
	/// </summary>
	private ExtInfoExportSettings GetExtInfoExportSettings(Guid arg)
	{
		return StoredProfiles.FirstOrDefault(p => p.Id == arg) as ExtInfoExportSettings;
	}

	private BaseDataset GetDatabaseSettingsByName(string name)
	{
		return StoredDatabases.FirstOrDefault(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase)) as BaseDataset;
	}

	private IValidationRule GetValidationRule(Guid arg)
	{
		return StoredValidationRules.FirstOrDefault(p => p.Id == arg);
	}

	private IFieldFormatter GetFieldFormatter(Guid arg)
	{
		return StoredFormatters.FirstOrDefault(p => p.Id == arg);
	}

	private CleanupSettings GetImageCleanupSettings(Guid arg)
	{
		return StoredProfiles.FirstOrDefault(p => p.Id == arg) as Brateria.Enterprise.Activities.ImageCleanup.Settings.CleanupSettings;
	}

	private Brateria.Enterprise.Activities.ImageCleanup.Settings.CleanupAdvancedSettings GetImageCleanupAdvancedSettings(Guid arg)
	{
		return StoredProfiles.FirstOrDefault(p => p.Id == arg) as Brateria.Enterprise.Activities.ImageCleanup.Settings.CleanupAdvancedSettings;
	}

	/// <summary>
	/// These recognition-settings handlers share one body; what separates them is only the event
	/// they are attached to.
	/// </summary>
	private BaseRecognitionSettings GetIcrSettings(Guid arg)
	{
		return StoredProfiles.FirstOrDefault(p => p.Id == arg) as BaseRecognitionSettings;
	}
	private BaseRecognitionSettings GetOmrSettings(Guid arg)
	{
		return StoredProfiles.FirstOrDefault(p => p.Id == arg) as BaseRecognitionSettings;
	}
	private BaseRecognitionSettings GetBarcodeSettings(Guid arg)
	{
		return StoredProfiles.FirstOrDefault(p => p.Id == arg) as BaseRecognitionSettings;
	}
	private BaseRecognitionSettings GetOcrSettings(Guid arg)
	{
		return StoredProfiles.FirstOrDefault(p => p.Id == arg) as BaseRecognitionSettings;
	}
	private BaseRecognitionSettings GetOcrZoneSettings(Guid arg)
	{
		return StoredProfiles.FirstOrDefault(p => p.Id == arg) as BaseRecognitionSettings;
	}
	private BaseRecognitionSettings GetBarcodeZoneSettings(Guid arg)
	{
		return StoredProfiles.FirstOrDefault(p => p.Id == arg) as BaseRecognitionSettings;
	}

	private ValidationSettings GetValidationSettings(Guid arg)
	{
		return StoredProfiles.FirstOrDefault(p => p.Id == arg) as ValidationSettings;
	}

	#endregion

	public FinalizeLogic? OverrideFinalizationLogic { get; set; }

	public string OverrideMailTargetFolderProcessedPath { get; set; }
	public string OverrideMailTargetFolderErrorPath { get; set; }
	public string MailTargetFolderProcessingPath { get; set; }

	#region File workflow properties
	public Handlers.CEFileInfo CurrentFile { get; set; }
	public Handlers.CEFileInfo CurrentFolder { get; set; }
	public List<Handlers.CEFileInfo> CurrentFileGroup { get; set; }
	public List<Handlers.CEFileInfo> CurrentFileGroupApi { get; set; }
	#endregion

	#region Mail workflow properties

	/// <summary>
	/// Returns a new extraction Pattern built with its true flag.
	/// </summary>
	public IExtractionPattern GenerateExtractionPattern()
	{
		return new Brateria.Enterprise.Activities.Extraction.Settings.Locators.Pattern(true);
	}
	public string CurrentPstFileName { get; set; }

	#region FileManipulation

	/// <summary>
	/// Stripping invalid characters also removes separators, so the file always lands directly in
	/// AttachmentWorkingFolder.
	/// </summary>
	public string GenerateMessageFileName(string name)
	{
		return Path.Combine(AttachmentWorkingFolder, RemoveInvalidPathChars(name));
	}

	public string GenerateReplyMessageFileName()
	{
		return Path.Combine(AttachmentWorkingFolder, RemoveInvalidPathChars("Reply"));
	}

	/// <summary>
	/// Fixed names, so a second body or reply file in the same folder overwrites the first.
	/// </summary>
	public string GenerateBodyFileName()
	{
		return Path.Combine(AttachmentWorkingFolder, "Body.pdf");
	}

	public string GenerateReplyBodyFileName()
	{
		return Path.Combine(AttachmentWorkingFolder, "Reply.pdf");
	}

	/// <summary>
	/// Creates the folder if needed and names the body after the path segments below the nearest
	/// enclosing "A" folder. Example: "...\A\att1\sub" gives "Body_att1_sub.pdf", and "...\A"
	/// itself gives "Body.pdf".
	/// </summary>
	public string GenerateBodyFileNameEmbedded(string currWorkingFolder)
	{
		if (!Directory.Exists(currWorkingFolder))
		{
			Directory.CreateDirectory(currWorkingFolder);
		}
		string suffix = "";
		string[] pathParts = currWorkingFolder.Split(Path.DirectorySeparatorChar);
		// Walks segments from the end back to the last one named exactly "A". Such a segment must
		// exist, or the index runs below zero and throws.
		for (int i = pathParts.Length - 1; !pathParts[i].Equals(@"A"); i--)
		{
			suffix = "_" + pathParts[i] + suffix;
		}
		return Path.Combine(currWorkingFolder, "Body" + suffix + ".pdf");
	}
	#endregion
	#endregion

	#region IDocument interface wrappers
	// explicit interface implementations forwarding to the base state

	#region Properties
	string IDocumentProcess.Version
	{
		get
		{
			return base.Version;
		}

		set
		{
			base.Version = value;
		}
	}

	/// <summary>
	/// Read-only through the interface; only the base state can replace the process entity.
	/// </summary>
	Brateria.Enterprise.Common.Structures.Process IDocumentProcess.Process
	{
		get
		{
			return base.Process;
		}
	}

	string IDocumentProcess.BatchStatesFolder
	{
		get
		{
			return base.BatchStatesFolder;
		}

		set
		{
			base.BatchStatesFolder = value;
		}
	}

	string IDocumentProcess.ProcessTag1
	{
		get
		{
			return base.ProcessTag1;
		}
		set
		{
			base.ProcessTag1 = value;
		}
	}

	string IDocumentProcess.ProcessTag2
	{
		get
		{
			return base.ProcessTag2;
		}
		set
		{
			base.ProcessTag2 = value;
		}
	}

	string IDocumentProcess.ProcessTag3
	{
		get
		{
			return base.ProcessTag3;
		}
		set
		{
			base.ProcessTag3 = value;
		}
	}

	string IDocumentProcess.ProcessTag4
	{
		get
		{
			return base.ProcessTag4;
		}
		set
		{
			base.ProcessTag4 = value;
		}
	}

	string IDocumentProcess.ProcessTag5
	{
		get
		{
			return base.ProcessTag5;
		}
		set
		{
			base.ProcessTag5 = value;
		}
	}

	string IDocumentProcess.ProcessTagDescription
	{
		get
		{
			return base.ProcessTagDescription;
		}
		set
		{
			base.ProcessTagDescription = value;
		}
	}

	List<WorkflowDocument> IDocumentProcess.OriginalImportedFiles
	{
		get
		{
			return base.OriginalImportedFiles;
		}
		set
		{
			base.OriginalImportedFiles = value;
		}
	}

	List<WorkflowDocument> IDocumentProcess.Attachments
	{
		get
		{
			return base.Attachments;
		}
		set
		{
			base.Attachments = value;
		}
	}

	string IDocumentProcess.ProcessIdExternal
	{
		get
		{
			return base.ProcessIdExternal;
		}
		set
		{
			base.ProcessIdExternal = value;
		}
	}

	string IDocumentProcess.ProcessCaseIdExternal
	{
		get
		{
			return base.ProcessCaseIdExternal;
		}
		set
		{
			base.ProcessCaseIdExternal = value;
		}
	}

	string IDocumentProcess.ProcessNameExternal
	{
		get
		{
			return base.ProcessNameExternal;
		}
		set
		{
			base.ProcessNameExternal = value;
		}
	}

	string IDocumentProcess.TenantIdExternal
	{
		get
		{
			return base.TenantIdExternal;
		}
		set
		{
			base.TenantIdExternal = value;
		}
	}

	Guid? IDocumentProcess.SubSetIdExternal
	{
		get
		{
			return base.SubSetIdExternal;
		}
		set
		{
			base.SubSetIdExternal = value;
		}
	}

	Guid? IDocumentProcess.TransactionIdExternal
	{
		get
		{
			return base.TransactionIdExternal;
		}
		set
		{
			base.TransactionIdExternal = value;
		}
	}

	CreationInfo IDocumentProcess.CreationInfo
	{
		get
		{
			return base.CreationInfo;
		}

		set
		{
			base.CreationInfo = value;
		}
	}

	int IDocumentProcess.OldDocumentStateExternal
	{
		get
		{
			return base.OldDocumentStateExternal;
		}

		set
		{
			base.OldDocumentStateExternal = value;
		}
	}

	/// <summary>
	/// Read-only through the interface. StoreProcessId below forwards to the base method.
	/// </summary>
	int IDocumentProcess.ProcessId
	{
		get
		{
			return base.ProcessId;
		}
	}

	void IDocumentProcess.StoreProcessId()
	{
		base.StoreProcessId();
	}

	/// <summary>
	/// The folder paths are read-only through the interface, except MsgWorkingFolder. They are set
	/// by GenerateTestWorkingFolder or by the base-state folder generation that
	/// GenerateWorkingFolder calls.
	/// </summary>
	string IDocumentProcess.AttachmentWorkingFolder
	{
		get
		{
			return base.AttachmentWorkingFolder;
		}
	}

	string IDocumentProcess.ValidationWorkingFolder
	{
		get
		{
			return base.ValidationWorkingFolder;
		}
	}

	string IDocumentProcess.DocumentReviewWorkingFolder
	{
		get
		{
			return base.DocumentReviewWorkingFolder;
		}
	}

	string IDocumentProcess.ZoneSelectionWorkingFolder
	{
		get
		{
			return base.ZoneSelectionWorkingFolder;
		}
	}

	string IDocumentProcess.MsgWorkingFolder
	{
		get
		{
			return base.MsgWorkingFolder;
		}
		set
		{
			base.MsgWorkingFolder = value;
		}
	}

	string IDocumentProcess.InsertedFilesFolder
	{
		get
		{
			return base.InsertedFilesFolder;
		}
	}

	Guid IDocumentProcess.Id
	{
		get
		{
			return base.Id;
		}

		set
		{
			base.Id = value;
		}
	}

	Guid IDocumentProcess.PreparationExecutionId
	{
		get
		{
			return base.PreparationExecutionId;
		}
	}

	ImportInfo IDocumentProcess.Info
	{
		get
		{
			return base.Info;
		}
		set
		{
			base.Info = value;
		}
	}

	List<ImportField> IDocumentProcess.ImportBatchFields
	{
		get
		{
			return base.ImportBatchFields;
		}
		set
		{
			base.ImportBatchFields = value;
		}
	}

	DateTime IDocumentProcess.StartProcessTime
	{
		get
		{
			return base.StartProcessTime;
		}
		set
		{
			base.StartProcessTime = value;
		}
	}

	string IDocumentProcess.ApiImportFolder
	{
		get
		{
			return base.ApiImportFolder;
		}
	}

	int IDocumentProcess.ImportedObjectId
	{
		get
		{
			return base.ImportedObjectId;
		}

		set
		{
			base.ImportedObjectId = value;
		}
	}

	string IDocumentProcess.AccountTempFolder
	{
		get
		{
			return base.AccountTempFolder;
		}
	}

	#endregion
	#endregion
}

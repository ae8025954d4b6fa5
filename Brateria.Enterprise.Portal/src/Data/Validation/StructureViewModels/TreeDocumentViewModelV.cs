/*
 * Builds the validation-stage tree entry for one workflow document: it produces its captions,
 * opens the properties dialog and changes its document type. Captions and reclassification pick a
 * ValidationSettings profile in the same way. A Single profile is used whole; otherwise the entry
 * in StoredProfileMappings matching the document type is used, with empty settings as the
 * fallback. The dialog's OK callback calls ReclassifyDoc, which runs the before and after script
 * hooks. It then pushes the chosen settings into the parent's view models and rebuilds the field
 * collection.
 */
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Portal.Data.Shared.StructureViewModels;
using Brateria.Enterprise.Portal.Data.Validation.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Portal.Data.Validation.StructureViewModels
{
	/// <summary>
	/// Represents a Tree Document in the form for the Tree Picker and allow to manage the Change Doc Type and Properties actions
	/// </summary>
	public class TreeDocumentViewModelV : TreeDocumentViewModel
	{
		#region Constructors
		public TreeDocumentViewModelV(WorkflowDocument doc, BaseBatchViewModel parent, BaseDocumentProcess docProcess, SettingsProfile settings)
			: base(doc, parent, docProcess, settings) 
		{
		}
		#endregion

		#region Properties 
		/// <summary>
		/// The as-casts yield null when the base parent or settings are of another type.
		/// </summary>
		internal ValidationBatchViewModel Parent => BaseParent as ValidationBatchViewModel;
		internal new ValidationSettings Settings => BaseSettings as ValidationSettings;
		internal ValidationSettings SettingsSpecific
		{
			get
			{
				var settings = Settings;
				ValidationSettings settingsSpecific = null;
				if (settings.ProfileType == ValidationProfileTypes.Single)
				{
					settingsSpecific = settings;
				}
				else
				{
					// Takes the first mapping whose DocumentType equals any of the document's type
					// names, ignoring case, so a mapping "invoice" matches a type "Invoice".
					var docTypeMapping = settings.StoredProfileMappings.FirstOrDefault(p =>
						Document.DocumentTypes.Any(q =>
							q.Name.Equals(p.DocumentType, StringComparison.InvariantCultureIgnoreCase)));

					settingsSpecific = docTypeMapping?.Profile;
				}

				// Falls back to empty settings, so callers always receive an instance and never
				// null.
				settingsSpecific ??= new ValidationSettings();

				return settingsSpecific;
			}
		}
		#endregion

		#region Functions
		/// <summary>
		/// Return the first caption of the document
		/// </summary>
		public override string DocumentCaption1
		{
			get
			{
				if (SettingsSpecific != null && !string.IsNullOrWhiteSpace(SettingsSpecific.DocumentCaption1))
				{
					// ConvertText is given DocProcess rather than the document, so the selected
					// document is set only for this call and cleared afterwards.
					DocProcess.SelectedDocument = Document;
					var docCaption = fieldPop.ConvertText(SettingsSpecific.DocumentCaption1, DocProcess);
					DocProcess.SelectedDocument = null;
					return docCaption;
				}
				else
					return $"{DocProcess.CurrentExportDocuments.IndexOf(Document) + 1} - {string.Join(", ", Document.DocumentTypes.Select(p => p.DisplayName))}";
			}
		}
		public override string DocumentCaption2
		{
			get
			{
				// An empty or whitespace template yields null rather than a computed caption.
				if (SettingsSpecific != null && !string.IsNullOrWhiteSpace(SettingsSpecific.DocumentCaption2))
				{
					DocProcess.SelectedDocument = Document;
					var docCaption = fieldPop.ConvertText(SettingsSpecific.DocumentCaption2, DocProcess);
					DocProcess.SelectedDocument = null;
					return docCaption;
				}
				else
					return null;
			}
		}
		public override string DocumentCaption3
		{
			get
			{
				if (SettingsSpecific != null && !string.IsNullOrWhiteSpace(SettingsSpecific.DocumentCaption3))
				{
					DocProcess.SelectedDocument = Document;
					var docCaption = fieldPop.ConvertText(SettingsSpecific.DocumentCaption3, DocProcess);
					DocProcess.SelectedDocument = null;
					return docCaption;
				}
				else
					return null;
			}
		}

		/// <summary>
		/// Create a TreeDocumentViewModel
		/// </summary>
		protected override TreeDocumentViewModel CreateTreeDocument(WorkflowDocument doc, BaseBatchViewModel parent, BaseDocumentProcess docProcess, SettingsProfile settings)
		{
			// Lets the base class create child entries of this validation type.
			return new TreeDocumentViewModelV(doc, parent, docProcess, settings);
		}

		/// <summary>
		/// Shows a dialog to View and Edit the properties of the document (Note, DocType, Merge to prev)
		/// </summary>
		protected internal override void ShowDocumentProps()
		{
			try
			{
				var docTypeNames = new List<string>();
				// When mappings exist, only types with an attached profile are offered; otherwise
				// the document types assigned to the process are offered. Either list is sorted
				// alphabetically.
				if (Parent.Settings.StoredProfileMappings.Any())
				{
					docTypeNames = Parent.Settings.StoredProfileMappings
						.Where(p => p.Profile != null)
						.Select(p => p.DocumentType)
						.OrderBy(p => p).ToList();
				}
				else
				{
					foreach (var docType in DocProcess.CurrentAssignedDocumentTypes)
					{
						docTypeNames.Add(docType.Name);
					}
					docTypeNames.Sort();
				}

				// First() throws when the document has no types; the catch below logs this and
				// reports an error message.
				Parent.DocumentPropsDialogVm = new DocumentPropsDialogViewModelV(
					Document.Note,
					Document.DocumentTypes.First().Name,
					docTypeNames,
					() =>
					{
						Document.Note = Parent.DocumentPropsDialogVm.Note;

						// Reclassifies only when the choice matches neither the Name nor the
						// DisplayName of the first type; this comparison is case-sensitive.
						if (!Document.DocumentTypes.First().Name.Equals(Parent.DocumentPropsDialogVm.DocumentType) &&
							!Document.DocumentTypes.First().DisplayName.Equals(Parent.DocumentPropsDialogVm.DocumentType))
						{
							ReclassifyDoc(Parent.DocumentPropsDialogVm.DocumentType);
						}

						// Clearing the dialog model closes it before the document region is
						// redrawn.
						Parent.DocumentPropsDialogVm = null;
						Parent.StateHasChanged(ViewRegions.Documents);

					},
					() =>
					{
						// The merge callback keeps the dialog model set, then refreshes the
						// fields.
						MergeToPrevious();
						Parent.FieldsViewModel.RefreshAllFields();
					}
					);

				Parent.LogInformation($"ShowDocumentProps '{Document.Note}' to '{Parent.DocumentPropsDialogVm.Note}'");
				Parent.StateHasChanged(ViewRegions.Dialogs);

				Parent.LogDebug($"End ShowDocumentProps");
			}
			catch (Exception ex)
			{
				Parent.LogError(ex, "ShowDocumentProps error");
				Parent.SendError("Message_Error_ShowDocumentNote");
			}
		}
		/// <summary>
		/// Change the DocType of the document. This includes loading the validation form for that document type and re-processing the ExtractionResults
		/// </summary>
		/// <param name="docTypeName">Name of the DocType to assign to the document</param>
		private void ReclassifyDoc(string docTypeName)
		{
			try
			{
				// Because of the short-circuit, the before-reclassify hook runs only when the
				// target type is new to the document. A true result from the hook cancels the
				// change.
				if (!Document.DocumentTypes.Any(p => p.Name.Equals(docTypeName, StringComparison.InvariantCultureIgnoreCase)) &&
					!((ScriptEventHelperV)Parent.ScriptEventHelper).ProcessBeforeDocumentReclassified(Document, Settings.Name, docTypeName))
				{
					ValidationSettings settings = null;
					var setting = Settings;
					if (setting.ProfileType == ValidationProfileTypes.Single)
					{
						settings = setting;
					}
					else
					{
						// Unlike SettingsSpecific, the mapping is looked up by the target type
						// name, not the current types.
						var docTypeMapping = setting.StoredProfileMappings.FirstOrDefault(p => p.DocumentType.Equals(docTypeName, StringComparison.InvariantCultureIgnoreCase));
						settings = docTypeMapping?.Profile ?? new ValidationSettings();
					}

					settings ??= new ValidationSettings();

					// The original types, joined with ";", are captured before DocProcess changes
					// them so the after-reclassify hook can receive them.
					var originalDocType = string.Join(";", Document.DocumentTypes.Select(p => p.Name));
					DocProcess.ReclassifyDoc(Document, docTypeName, true, settings);

					// Document-level view models get the type-specific profile, while batch fields
					// keep the whole profile.
					Parent.FieldsViewModel.Settings = settings;
					Parent.BatchFieldsViewModel.Settings = setting;
					Parent.PagesViewModel.Settings = settings;
					Parent.ImageViewerViewModel.Settings = settings;

					var treeDoc = Parent.CurrentDocument;
					var extractionResults = treeDoc.Document.ExtractionResults.Results;
					// With null results, neither the after-reclassify hook nor the field rebuild
					// runs.
					if (extractionResults != null)
					{
						foreach (var extractionResult in extractionResults)
						{
							// Results are matched to validation fields by name, ignoring case.
							var valField = settings.DocumentValFields.FirstOrDefault(p => p.Name.Equals(extractionResult.ExtractionField.Name, StringComparison.InvariantCultureIgnoreCase));
							if (valField != null && valField.IsVisible && !valField.IsReadOnly)
							{
								// Alternatives of visible, editable fields are flagged as changed
								// by validation.
								extractionResult.Alternatives.ForEach(p => p.IsValidationModified = true);
							}
							if (valField != null)
							{
								// A hidden field counts as always valid. For example, a visible
								// field that is not always valid but has confirm-untrained set
								// gives false then true, while a hidden field gives true then
								// false.
								extractionResult.IsValidationAlwaysValid = (valField.IsAlwaysValid || !valField.IsVisible);
								extractionResult.IsValidationConfirmUntrained = !extractionResult.IsValidationAlwaysValid && valField.IsConfirmUntrained;
							}
							else
							{
								// Results with no matching validation field are treated as always
								// valid.
								extractionResult.IsValidationAlwaysValid = true;
							}
						}
						((ScriptEventHelperV)Parent.ScriptEventHelper).ProcessAfterDocumentReclassified(Document, Settings.Name, originalDocType);

						// The field collection is rebuilt from the updated results before the
						// refreshes, so they act on the new fields.
						Parent.FieldsViewModel.GenerateFieldsCollection(treeDoc.Document.ExtractionResults);
						Parent.FieldsViewModel.RefreshAllFields();
						Parent.FieldsViewModel.RefreshAllComboboxItems();
					}
				}

			}
			catch (Exception ex)
			{
				// Failures are logged and reported by message key rather than thrown to the dialog
				// callback.
				Parent.LogError(ex, $"Error reclassifying document {Parent.DocumentIndexViewer - 1} to type {docTypeName}");
				Parent.SendError("Message_Error_ReclassifyDocument");
			}
		}
		#endregion
	}
}

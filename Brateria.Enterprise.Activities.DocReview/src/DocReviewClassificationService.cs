/*
 * Applies a reviewer's chosen document type to a WorkflowDocument. With a group, the group's type
 * selection is found or created, overwritten with the new type at confidence 100, and the previous
 * type is removed from DocumentTypes unless another selection still uses it. Without a group,
 * removeExistingTypes can empty the type list instead. The new type is then added, and the list is
 * normalized so it holds either real types or a single Unclassified entry. Confirmation also marks
 * the document confirmed, may record reviewed training feedback and revalidates through the
 * settings.
 */
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.DocReview;

public static class DocReviewClassificationService {
	public static void ApplyUserClassification(WorkflowDocument document, DocumentType documentType, DocReviewTypeGroup? group, bool removeExistingTypes, bool confirmSelection = false, DocReviewSettings? settings = null) {
		ArgumentNullException.ThrowIfNull(document);
		ArgumentNullException.ThrowIfNull(documentType);

		if (group is not null) {
			// A selection belongs to the group if either its group id or its classification
			// settings id matches, so a selection stored under a different group id is still
			// reused.
			DocumentReviewTypeSelection selection = document.DocumentReviewTypeSelections.FirstOrDefault(current => IsSelectionForGroup(current, group)) ?? new DocumentReviewTypeSelection {
				GroupId = group.Id,
				GroupName = group.DisplayName,
				ClassificationSettingsId = group.ClassificationSettingsId
			};

			// Only a newly created selection is missing from the list; an existing one is updated
			// in place, not duplicated.
			if (!document.DocumentReviewTypeSelections.Contains(selection)) {
				document.DocumentReviewTypeSelections.Add(selection);
			}

			var previousTypeId = selection.DocumentTypeId;
			selection.DocumentTypeId = documentType.Id;
			selection.DocumentTypeName = documentType.Name;
			selection.DocumentTypeDisplayName = documentType.DisplayName;
			selection.ClassificationConf = 100;
			// Without confirmation the flag is reset to null rather than false, clearing any
			// earlier confirmation.
			selection.IsDocReviewConfirmed = confirmSelection ? true : null;
			selection.IsDocReviewValid = true;
			selection.DocReviewErrDesc = null;

			// Guid.Empty means the selection was just created, so there is nothing to remove.
			// Example: a group moves from type A to B; A leaves DocumentTypes only if no other
			// selection still points to A.
			if (previousTypeId != Guid.Empty && previousTypeId != documentType.Id && document.DocumentReviewTypeSelections.Any(other => !ReferenceEquals(other, selection) && other.DocumentTypeId == previousTypeId) == false) {
				    _ = document.DocumentTypes.RemoveAll(type => type.Id == previousTypeId);
			    }
		}
		    else if (removeExistingTypes) {
			    // This branch runs only when no group is given; the whole type list is then
			    // replaced by the new type below.
			    document.DocumentTypes.Clear();
		    }

		// Unclassified types are never added here, and duplicates are skipped by id;
		// NormalizeDocumentTypes supplies Unclassified when the list ends up empty.
		if (!IsUnclassified(documentType) && document.DocumentTypes.All(type => type.Id != documentType.Id)) {
			document.DocumentTypes.Add(documentType);
		}

		NormalizeDocumentTypes(document);

		if (confirmSelection) {
			document.ClassificationConf = 100;
			document.IsDocReviewConfirmed = true;
			if (settings?.CollectReviewedTrainingData == true) {
				    // The selection is looked up again because the earlier variable is scoped to
				    // the group branch; without a group, feedback is confirmed with a null
				    // selection.
				    var selection = group is null ? null : document.DocumentReviewTypeSelections.FirstOrDefault(current => IsSelectionForGroup(current, group));
				    DocReviewFeedback.Confirm(document, settings, selection, ClassificationFeedbackSource.Review);
			    }

			// The validation result is discarded; the call only refreshes the document's
			// validation state, and it is skipped when settings is null.
			_ = (settings?.ValidateDoc(document));
		}
	}

	private static bool IsSelectionForGroup(DocumentReviewTypeSelection selection, DocReviewTypeGroup group) {
		return selection.GroupId == group.Id || selection.ClassificationSettingsId == group.ClassificationSettingsId;
	}

	private static bool IsUnclassified(DocumentType type) {
		// A type counts as unclassified either by this fixed id or by its name, compared
		// case-insensitively.
		return type.Id == Guid.Parse("11111111-1111-1111-1111-111111111111") || type.Name.Equals("Unclassified", StringComparison.OrdinalIgnoreCase);
	}

	private static void NormalizeDocumentTypes(WorkflowDocument document) {
		// Example: [Unclassified, Invoice] becomes [Invoice], and an empty list becomes
		// [Unclassified], so the list never ends empty.
		if (document.DocumentTypes.Any(type => !IsUnclassified(type))) {
			    document.DocumentTypes.RemoveAll(IsUnclassified);
		    }

		if (document.DocumentTypes.Count == 0) {
			document.DocumentTypes.Add(new DocumentType("Unclassified"));
		}
	}
}

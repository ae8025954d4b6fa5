/*
 * Builds the flat TreeDocType list (id, parent id, has-children flag) that a review group's tree
 * shows, from a classification settings' document types. If any assignable field belongs to the
 * group, the types those fields point to are used. Otherwise it uses every type whose
 * DocumentTypes collection is empty. Each chosen type is added together with its chain of
 * ancestors, and each id appears at most once in the list.
 */
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Portal.Data.DocReview;

internal static class DocTypeTreeBuilder
{
    internal static List<TreeDocType> BuildTreeDocTypes(ClassificationSettings prof, DocReviewTypeGroup group, IEnumerable<DocReviewField> docReviewFields)
    {
        var allTypes = new List<TreeDocType>();

        // Only assignable fields that IsFieldForGroup accepts decide which types are included.
        var fields = docReviewFields.Where(p => p.IsAssignable && IsFieldForGroup(p, group)).ToList();

        if (fields.Any())
        {
            foreach (var field in fields)
                AddAssignableDocTypes(prof, field, allTypes);
        }
        else
        {
            var rootDocTypes = prof.DocumentTypesAll.Where(p => !p.DocumentTypes.Any());
            foreach (var documentType in rootDocTypes)
                AddDocTypeWithParents(prof, documentType, allTypes);
        }

        return allTypes;
    }

    internal static bool IsFieldForGroup(DocReviewField field, DocReviewTypeGroup? group)
    {
        // With no group, every field counts.
        if (group == null)
            return true;
        // A field whose GroupId and ClassificationSettingsId are both Guid.Empty counts for any
        // group.
        if (field is { GroupId: { } groupId, ClassificationSettingsId: { } classificationSettingsId } && groupId == Guid.Empty && classificationSettingsId == Guid.Empty)
            return true;
        // Otherwise either a matching group id or a matching classification settings id is enough.
        return field.GroupId == group.Id || field.ClassificationSettingsId == group.ClassificationSettingsId;
    }

    internal static void AddAssignableDocTypes(ClassificationSettings prof, DocReviewField? field, List<TreeDocType> allTypes)
    {
        // A field selects types by DocumentTypeId (ignored when Guid.Empty) or by a
        // case-insensitive name equal to NameLastPart, so one field can select several types. A
        // null field selects the types with empty DocumentTypes.
        var currentDocTypes = field == null
            ? prof.DocumentTypesAll.Where(p => !p.DocumentTypes.Any()).ToList()
            : prof.DocumentTypesAll.Where(d => (field.DocumentTypeId != Guid.Empty && d.Id == field.DocumentTypeId) || d.Name.Equals(field.NameLastPart, StringComparison.OrdinalIgnoreCase)).ToList();

        foreach (var t in currentDocTypes)
            AddDocTypeWithParents(prof, t, allTypes);
    }

    internal static void AddDocTypeWithParents(ClassificationSettings prof, DocumentType t, List<TreeDocType> allTypes)
    {
        // An already listed type is not added again, but its parent chain is still walked.
        if (!allTypes.Any(p => p.Id == t.Id))
        {
            // Guid.Empty becomes null so roots have a null ParentIdValue, which is where the
            // filter's ancestor walk stops.
            Guid? parentId = t.ParentId == Guid.Empty ? null : t.ParentId;
            allTypes.Add(new TreeDocType
            {
                Text = t.Name,
                DisplayName = t.DisplayName,
                Id = t.Id,
                ParentIdValue = parentId,
                HasChildren = prof.DocumentTypesAll.Any(p => p.ParentId == t.Id)
            });
        }

        Guid? currentParentId = t.ParentId == Guid.Empty ? null : t.ParentId;

        // For a chain A under B under C: adding A lists A, B and C; adding D under B then lists D
        // and stops at B.
        while (currentParentId is not null && currentParentId != Guid.Empty)
        {
            // Once an ancestor is already listed, all of its own ancestors were added along with
            // it.
            if (allTypes.Any(p => p.Id == currentParentId))
                break;

            // First throws if the parent id is not in DocumentTypesAll.
            var parent = prof.DocumentTypesAll.First(x => x.Id == currentParentId);
            allTypes.Add(new TreeDocType
            {
                Text = parent.Name,
                DisplayName = parent.DisplayName,
                Id = parent.Id,
                ParentIdValue = parent.ParentId == Guid.Empty ? null : parent.ParentId,
                HasChildren = prof.DocumentTypesAll.Any(x => x.ParentId == parent.Id)
            });
            currentParentId = parent.ParentId == Guid.Empty ? null : parent.ParentId;
        }
    }
}

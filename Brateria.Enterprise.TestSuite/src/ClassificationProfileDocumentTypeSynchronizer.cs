/*
 * Adds document-type labels to selected classification profiles so that each label carries one id
 * shared across all classification profiles, and keeps DocReview fields in step. AddDocumentTypes
 * normalizes the labels and reuses an existing id for each label or draws a new one from the
 * factory. For each target profile it matches or appends the document type, then calls
 * SynchronizeDocReviewFields to add or rewrite the field for each linked type group. The passed
 * objects are changed in place. A failure throws InvalidOperationException after any changes
 * already made for earlier labels or profiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Activities.DocReview.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.TestSuite;

public static class ClassificationProfileDocumentTypeSynchronizer
{
    /// <summary>
    /// The id factory is optional and defaults to Guid.NewGuid. Passing one lets callers get
    /// predictable ids.
    /// </summary>
    public static IReadOnlyList<ClassificationDocumentTypeSyncResult> AddDocumentTypes(
        IReadOnlyCollection<ClassificationSettings> allClassificationProfiles,
        IReadOnlyCollection<ClassificationSettings> targetProfiles,
        IReadOnlyCollection<DocReviewSettings> docReviewProfiles,
        IEnumerable<string> labels,
        Func<Guid>? documentTypeIdFactory = null)
    {
        ArgumentNullException.ThrowIfNull(allClassificationProfiles);
        ArgumentNullException.ThrowIfNull(targetProfiles);
        ArgumentNullException.ThrowIfNull(docReviewProfiles);
        ArgumentNullException.ThrowIfNull(labels);

        if (targetProfiles.Count == 0)
        {
            throw new InvalidOperationException(
                "At least one target classification profile is required.");
        }

        // Labels are trimmed, null and blank entries are dropped, and case-only duplicates
        // collapse to the first spelling. For example, [" Invoice", "invoice ", null, ""] becomes
        // ["Invoice"].
        var normalizedLabels = labels
            .Select(label => label?.Trim())
            .Where(label => !string.IsNullOrWhiteSpace(label))
            .Select(label => label!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (normalizedLabels.Length == 0)
        {
            throw new InvalidOperationException(
                "At least one non-empty document-type label is required.");
        }

        // Target profile ids must be non-empty and distinct, because DocReview groups and fields
        // are linked to a profile by that id.
        EnsureUniqueProfileIdentities(targetProfiles);

        documentTypeIdFactory ??= Guid.NewGuid;

        var results = new List<ClassificationDocumentTypeSyncResult>(
            normalizedLabels.Length);

        foreach (var label in normalizedLabels)
        {
            // Searches every classification profile, not just the targets, so a label that already
            // exists anywhere keeps its id.
            var existingAcrossAllProfiles = allClassificationProfiles
                .SelectMany(profile => profile.DocumentTypesAll)
                .Where(documentType =>
                    string.Equals(
                        documentType.Name,
                        label,
                        StringComparison.OrdinalIgnoreCase))
                .ToArray();

            var existingIds = existingAcrossAllProfiles
                .Select(documentType => documentType.Id)
                .Distinct()
                .ToArray();

            // Two different ids for the same label leave no single shared id, so the label is
            // refused.
            if (existingIds.Length > 1)
            {
                throw new InvalidOperationException(
                    $"Document-type label '{label}' already uses multiple ids across " +
                    $"classification profiles: {string.Join(", ", existingIds)}.");
            }

            // With no existing match, SingleOrDefault gives Guid.Empty, which triggers the
            // factory. An existing type whose own id is empty also triggers it, and that type then
            // fails the id check for its profile.
            var sharedId = existingIds.SingleOrDefault();

            if (sharedId == Guid.Empty)
            {
                sharedId = documentTypeIdFactory();
            }

            if (sharedId == Guid.Empty)
            {
                throw new InvalidOperationException(
                    $"The id factory returned an empty id for document-type label '{label}'.");
            }

            var added = new List<string>();
            var matched = new List<string>();
            // Ignoring case here means a DocReview profile is listed once per label however many
            // groups it touches.
            var docReviewUpdatedProfileNames = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);

            foreach (var targetProfile in targetProfiles)
            {
                var existingInProfile = targetProfile.DocumentTypesAll
                    .Where(documentType =>
                        string.Equals(
                            documentType.Name,
                            label,
                            StringComparison.OrdinalIgnoreCase))
                    .ToArray();

                // Within one profile, more than one type with the label leaves no single type to
                // sync, so it is rejected.
                if (existingInProfile.Length > 1)
                {
                    throw new InvalidOperationException(
                        $"Classification profile '{targetProfile.Name}' contains " +
                        $"ambiguous document-type label '{label}'.");
                }

                DocumentType documentType;

                if (existingInProfile.Length == 1)
                {
                    documentType = existingInProfile[0];

                    if (documentType.Id != sharedId)
                    {
                        throw new InvalidOperationException(
                            $"Document-type label '{label}' in classification profile " +
                            $"'{targetProfile.Name}' uses id " +
                            $"'{documentType.Id}' instead of shared id '{sharedId}'.");
                    }

                    matched.Add(targetProfile.Name);
                }
                else
                {
                    // The search covered DocumentTypesAll, but new types are appended to the
                    // profile's DocumentTypes collection.
                    documentType = new DocumentType(label)
                    {
                        Id = sharedId,
                        DisplayName = label
                    };

                    targetProfile.DocumentTypes.Add(documentType);
                    added.Add(targetProfile.Name);
                }

                // Runs for matched and newly added types alike, so an existing type can still gain
                // a missing DocReview field.
                SynchronizeDocReviewFields(
                    docReviewProfiles,
                    targetProfile,
                    documentType,
                    docReviewUpdatedProfileNames);
            }

            // Added and matched names follow target enumeration order, while DocReview profile
            // names are sorted.
            results.Add(new ClassificationDocumentTypeSyncResult(
                label,
                sharedId,
                added,
                matched,
                docReviewUpdatedProfileNames
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .ToArray()));
        }

        return results;
    }

    /// <summary>
    /// Reports only the first offending id group. An empty id is rejected even when just one
    /// profile is selected.
    /// </summary>
    private static void EnsureUniqueProfileIdentities(
        IReadOnlyCollection<ClassificationSettings> targetProfiles)
    {
        var duplicateId = targetProfiles
            .GroupBy(profile => profile.Id)
            .FirstOrDefault(group => group.Key == Guid.Empty || group.Count() > 1);

        if (duplicateId is not null)
        {
            throw new InvalidOperationException(
                duplicateId.Key == Guid.Empty
                    ? "A target classification profile has an empty id."
                    : $"Classification profile id '{duplicateId.Key}' was selected more than once.");
        }
    }

    /// <summary>
    /// For every DocReview profile, each type group tied to the classification profile gets exactly
    /// one field for the document type. A new field is created when none exists, and an existing
    /// field with the same type id is rewritten. Only creations are recorded in updatedProfiles.
    /// </summary>
    private static void SynchronizeDocReviewFields(
        IEnumerable<DocReviewSettings> docReviewProfiles,
        ClassificationSettings classificationProfile,
        DocumentType documentType,
        ISet<string> updatedProfiles)
    {
        foreach (var docReviewProfile in docReviewProfiles)
        {
            // A group is linked when its own Id or its ClassificationSettingsId equals the profile
            // id.
            var groups = docReviewProfile.TypeGroups
                .Where(group =>
                    group.Id == classificationProfile.Id ||
                    group.ClassificationSettingsId == classificationProfile.Id);

            foreach (var group in groups)
            {
                // Also includes fields tagged with the profile id from other groups, so the
                // duplicate and conflict checks look across the whole profile.
                var matchingFields = docReviewProfile.DocReviewFields
                    .Where(field =>
                        field.GroupId == group.Id ||
                        field.ClassificationSettingsId == classificationProfile.Id)
                    .ToArray();

                var fieldsById = matchingFields
                    .Where(field => field.DocumentTypeId == documentType.Id)
                    .ToArray();

                // More than one field already holding this type id is ambiguous and stops the
                // sync.
                if (fieldsById.Length > 1)
                {
                    throw new InvalidOperationException(
                        $"DocReview profile '{docReviewProfile.Name}' contains multiple " +
                        $"fields for document type '{documentType.Name}' in group '{group.Name}'.");
                }

                // Label matching uses NameLastPart, so the match is on the last part of the field
                // name.
                var fieldsByLabel = matchingFields
                    .Where(field =>
                        string.Equals(
                            field.NameLastPart,
                            documentType.Name,
                            StringComparison.OrdinalIgnoreCase))
                    .ToArray();

                // A field with the same label but a different non-empty type id is a conflict.
                // Fields with an empty type id are left untouched.
                var conflictingIdentity = fieldsByLabel
                    .FirstOrDefault(field =>
                        field.DocumentTypeId != Guid.Empty &&
                        field.DocumentTypeId != documentType.Id);

                if (conflictingIdentity is not null)
                {
                    throw new InvalidOperationException(
                        $"DocReview profile '{docReviewProfile.Name}' already maps " +
                        $"label '{documentType.Name}' to document-type id " +
                        $"'{conflictingIdentity.DocumentTypeId}'.");
                }

                // The field Id is set to the document type id. A type with no child types is
                // assignable.
                var preferredField = fieldsById.FirstOrDefault();

                if (preferredField is null)
                {
                    docReviewProfile.DocReviewFields.Add(new DocReviewField
                    {
                        Id = documentType.Id,
                        DocumentTypeId = documentType.Id,
                        GroupId = group.Id,
                        ClassificationSettingsId = classificationProfile.Id,
                        Name = documentType.FullDescription,
                        IsAssignable = !documentType.DocumentTypes.Any()
                    });

                    // Only newly created fields mark the profile as updated. Rewriting an existing
                    // field below is not reported.
                    updatedProfiles.Add(docReviewProfile.Name);
                    continue;
                }

                // An existing field is overwritten so its id, group, profile link, name and
                // assignability all match the document type and this group.
                preferredField.Id = documentType.Id;
                preferredField.DocumentTypeId = documentType.Id;
                preferredField.GroupId = group.Id;
                preferredField.ClassificationSettingsId = classificationProfile.Id;
                preferredField.Name = documentType.FullDescription;
                preferredField.IsAssignable = !documentType.DocumentTypes.Any();
            }
        }
    }
}

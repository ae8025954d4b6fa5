/*
 * The read-only view a script gets of one import object: mail headers and body, PST and folder
 * counts, file properties and dates, import fields, files and rule matches. Every member is a
 * getter.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Scripting.Objects
{
    /// <summary>
    /// What a rule pattern script reads of an import object; <see cref="SCImportInfo"/> implements it.
    /// </summary>
    public interface SCIImportInfo
    {
        SCImportObjectTypes ImportObjectType { get; }
        DateTime DateReceived { get; }
        /// <summary>
        /// MailMessageObject is typed as object, so a script must cast it before using it.
        /// </summary>
        object MailMessageObject { get; }
        SCMailPriority Priority { get; }
        String Subject { get; }
        String Body { get; }
        String BodyHtml { get; }
        String From { get; }
        String To { get; }
        String Cc { get; }
        bool IsRead { get; }
        String MessageID { get; }
        String ParentMailFolder { get; }
        long Size { get; }
        String FolderName { get; }
        String PstFileName { get; }
        int TotalFolderCount { get; }
        int TotalMessageCount { get; }
        int TotalMessageErrorCount { get; }
        int TotalAttachmentCount { get; }
        /// <summary>
        /// The Prop dates are nullable, unlike DateCreated and DateModified.
        /// </summary>
        DateTime? PropDateCreated { get; }
        DateTime? PropDateLastSaved { get; }
        String PropAuthor { get; }
        String PropLastSavedBy { get; }
        String PropTitle { get; }
        String PropLanguage { get; }
        String PropTags { get; }
        DateTime DateCreated { get; }
        DateTime DateModified { get; }
        String FileName { get; }
        String ParentFolder { get; }
        IReadOnlyCollection<SCImportField> ImportFields { get; }
        IReadOnlyCollection<SCDocument> Files { get; }
        /// <summary>
        /// This getter returns a mutable List, so a holder can change its pairs even though the
        /// property cannot be set.
        /// </summary>
        List<KeyValuePair<string, string>> RuleLocatorPatternMatches { get; }
        String RulesString { get; }
    }
}

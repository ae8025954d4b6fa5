/*
 * Plain data for one document type in a tree: its text, display name, id, an optional parent id
 * and a has-children flag.
 */
using System;

namespace Brateria.Enterprise.Portal.Data.DocReview
{
    public class TreeDocType {
        public string Text { get; set; }
        public string DisplayName { get; set; }
        public Guid Id { get; set; }
        public bool HasChildren { get; set; }
        public Guid? ParentIdValue { get; set; }
    }
}

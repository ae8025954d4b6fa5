using System;

namespace Brateria.Dossiers.Contracts.V1.Document.Dto;

/// <summary>
/// A comment placed on a page (1-based page number).
/// </summary>
public class PageCommentDto
{
    public int PageNumber { get; set; }
    public Guid CommentId { get; set; }
    public string CommentText { get; set; }
    public string Creator { get; set; }
    public DateTime TimeStamp { get; set; }
}

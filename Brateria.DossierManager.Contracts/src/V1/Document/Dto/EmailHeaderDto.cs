using System;

namespace Brateria.DossierManager.Contracts.V1.Document.Dto;

/// <summary>
/// Mail headers of a document that came from a message. Address lists are joined with "|".
/// </summary>
public class EmailHeaderDto
{
    public string MessageId { get; set; }
    public string ThreadIndex { get; set; }
    public string CC { get; set; }
    public string InReplyTo { get; set; }
    public string From { get; set; }
    public string To { get; set; }
    public string Subject { get; set; }
    public DateTime? TimeStamp { get; set; }
}

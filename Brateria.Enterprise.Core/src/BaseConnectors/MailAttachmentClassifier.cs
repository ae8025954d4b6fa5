/*
 * Decides whether an inline linked resource of a mail should also be imported as a file. It is
 * imported when its attachment type is known, when it is a PDF, or when the message body does not
 * reference it. A reference counts as the resource's normalized content ID after a cid prefix, or
 * its content link, found case-insensitively in either the HTML or the plain body.
 */
using Aspose.Email;
using Aspose.Email.Mime;

using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Core.BaseConnectors;

internal static class MailAttachmentClassifier
{
	/// <summary>
	/// For example, an Unknown-type PNG whose cid appears in the HTML body returns false and is
	/// skipped, while the same image with no reference returns true.
	/// </summary>
	internal static bool ShouldImportLinkedResource(MailMessage message, LinkedResource resource, MailAttachmentTypes attachmentType, string fileName)
	{
		return attachmentType != MailAttachmentTypes.Unknown ||
			Path.GetExtension(fileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ||
			!IsReferencedFromBody(message, resource);
	}

	internal static bool IsReferencedFromBody(MailMessage message, LinkedResource resource)
	{
		// Returning false for null input makes ShouldImportLinkedResource import the resource.
		if (message == null || resource == null)
		{
			return false;
		}

		string contentId = NormalizeContentId(resource.ContentId);
		if (!string.IsNullOrWhiteSpace(contentId))
		{
			var cidReference = "cid:" + contentId;
			if (ContainsReference(message.HtmlBody, cidReference) ||
				ContainsReference(message.Body, cidReference))
			{
				return true;
			}
		}

		string contentLink = resource.ContentLink?.OriginalString;
		return !string.IsNullOrWhiteSpace(contentLink) &&
			(ContainsReference(message.HtmlBody, contentLink) ||
				ContainsReference(message.Body, contentLink));
	}

	private static string NormalizeContentId(string contentId)
	{
		if (string.IsNullOrWhiteSpace(contentId))
		{
			return string.Empty;
		}

		// Removes whitespace, angle brackets and an optional cid prefix: an ID written as
		// angle-bracketed cid:img1 becomes img1.
		var normalized = contentId.Trim().Trim('<', '>');
		if (normalized.StartsWith("cid:", StringComparison.OrdinalIgnoreCase))
		{
			normalized = normalized["cid:".Length..];
		}

		return normalized;
	}

	/// <summary>
	/// This is a substring match, so a search for cid:img1 also matches a body containing
	/// cid:img10.
	/// </summary>
	private static bool ContainsReference(string body, string reference)
	{
		return !string.IsNullOrEmpty(body) &&
			body.Contains(reference, StringComparison.OrdinalIgnoreCase);
	}
}

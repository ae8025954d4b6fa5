/*
 * Finds a usable date for a mail: it uses the message's own Date, and only for .msg files whose
 * Date is MinValue falls back to the MAPI creation time. Any failure while loading the .msg file
 * returns the original MinValue date.
 */
using Aspose.Email;
using Aspose.Email.Mapi;

namespace Brateria.Enterprise.Core.BaseConnectors;

internal static class MailMessageDateResolver
{
	internal static DateTime Resolve(MailMessage message, string messageFilePath)
	{
		ArgumentNullException.ThrowIfNull(message);

		DateTime messageDate = message.Date;
		if (messageDate != DateTime.MinValue ||
			!Path.GetExtension(messageFilePath).Equals(".msg", StringComparison.OrdinalIgnoreCase))
		{
			return messageDate;
		}

		try
		{
			using var mapi = MapiMessage.Load(messageFilePath);
			DateTime? creationTime = mapi.GetPropertyDateTime(MapiPropertyTag.PR_CREATION_TIME);
			return Resolve(messageDate, creationTime);
		}
		catch
		{
			return messageDate;
		}
	}

	/// <summary>
	/// Pure fallback rule: the creation time is used only when the message date is MinValue and the
	/// creation time exists and is not MinValue.
	/// </summary>
	internal static DateTime Resolve(DateTime messageDate, DateTime? creationTime)
	{
		if (messageDate != DateTime.MinValue)
		{
			return messageDate;
		}

		return creationTime.HasValue && creationTime.Value != DateTime.MinValue
			? creationTime.Value
			: messageDate;
	}
}

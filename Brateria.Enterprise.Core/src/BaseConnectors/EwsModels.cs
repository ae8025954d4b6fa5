/*
 * Wraps an Aspose EWS client behind IEwsMailClient and turns Aspose's mailbox, folder and message
 * info objects into small init-only snapshot types. Mailbox, folder and message results pass
 * through the FromExchange factories; fetch, flag, move, delete and folder operations forward
 * straight to the Aspose client. Listing calls run the Aspose query right away, but the LINQ
 * Select converts each message only when the caller enumerates. The adapter owns the wrapped
 * client and disposes it in Dispose. ExchangeMessageInfoExt pairs a converted message with a
 * folder name and a folder URI.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Net;

using Aspose.Email.Mapi;
using Aspose.Email.Mime;
using Aspose.Email.Tools;
using Aspose.Email.Tools.Search;
using Aspose.Email.Clients.Exchange.WebService;
using Aspose.Email.Clients.Exchange;
using Aspose.Email.Clients;
using Aspose.Email;

using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Core.BaseConnectors;

/// <summary>
/// Holds the mailbox's standard folder URIs, copied once from an Aspose ExchangeMailboxInfo and
/// fixed after construction because every property is init-only.
/// </summary>
internal sealed class EwsMailboxInfo
{
	internal string RootUri { get; init; }
	internal string InboxUri { get; init; }
	internal string TasksUri { get; init; }
	internal string JournalUri { get; init; }
	internal string DraftsUri { get; init; }
	internal string ContactsUri { get; init; }
	internal string CalendarUri { get; init; }

	/// <summary>
	/// Copies each URI as-is, so a folder the server did not report stays null here too.
	/// </summary>
	internal static EwsMailboxInfo FromExchange(ExchangeMailboxInfo info)
	{
		return new EwsMailboxInfo
		{
			RootUri = info.RootUri,
			InboxUri = info.InboxUri,
			TasksUri = info.TasksUri,
			JournalUri = info.JournalUri,
			DraftsUri = info.DraftsUri,
			ContactsUri = info.ContactsUri,
			CalendarUri = info.CalendarUri
		};
	}
}

internal sealed class EwsFolderInfo
{
	internal string Uri { get; init; }
	internal string DisplayName { get; init; }
	internal int ChildFolderCount { get; init; }

	internal static EwsFolderInfo FromExchange(ExchangeFolderInfo info)
	{
		return new EwsFolderInfo
		{
			Uri = info.Uri,
			DisplayName = info.DisplayName,
			ChildFolderCount = info.ChildFolderCount
		};
	}
}

/// <summary>
/// To and CC start as empty lists, so an instance built without them never has a null recipient
/// list.
/// </summary>
internal sealed class EwsMessageInfo
{
	internal string UniqueUri { get; init; }
	internal string MessageId { get; init; }
	internal DateTime Date { get; init; }
	internal string Subject { get; init; }
	internal string From { get; init; }
	internal long Size { get; init; }
	internal List<string> To { get; init; } = [];
	internal List<string> CC { get; init; } = [];

	/// <summary>
	/// Recipients are flattened to strings, and a missing sender becomes an empty string rather
	/// than null, so callers can read From without a null check.
	/// </summary>
	internal static EwsMessageInfo FromExchange(ExchangeMessageInfo info)
	{
		return new EwsMessageInfo
		{
			UniqueUri = info.UniqueUri,
			MessageId = info.MessageId,
			To = ReadAddressCollection(info.To),
			CC = ReadAddressCollection(info.CC),
			Date = info.Date,
			Subject = info.Subject,
			From = info.From?.ToString() ?? "",
			Size = info.Size
		};
	}

	/// <summary>
	/// Accepts a non-generic IEnumerable so any address collection type can be passed. A null
	/// collection gives an empty list, and null entries are skipped: a collection holding an
	/// address, a null and an address yields two strings, each being the entry's ToString text.
	/// </summary>
	private static List<string> ReadAddressCollection(IEnumerable addresses)
	{
		List<string> values = [];
		if (addresses == null)
		{
			return values;
		}

		foreach (object address in addresses)
		{
			if (address != null)
			{
				values.Add(address.ToString());
			}
		}

		return values;
	}
}

internal sealed class AsposeEwsMailClient : IEwsMailClient
{
	/// <summary>
	/// Set by the constructor and released by Dispose, so the adapter takes ownership of the client
	/// it is given.
	/// </summary>
	private readonly IEWSClient _client;

	internal AsposeEwsMailClient(IEWSClient client)
	{
		_client = client;
	}

	public IWebProxy Proxy
	{
		get => _client.Proxy;
		set => _client.Proxy = value;
	}

	public void ImpersonateUser(ItemChoice itemChoice, string itemId) => _client.ImpersonateUser(itemChoice, itemId);

	public EwsMailboxInfo GetMailboxInfo()
	{
		ExchangeMailboxInfo info = _client.GetMailboxInfo();
		return EwsMailboxInfo.FromExchange(info);
	}

	public EwsMailboxInfo GetMailboxInfo(string mailbox)
	{
		ExchangeMailboxInfo info = _client.GetMailboxInfo(mailbox);
		return EwsMailboxInfo.FromExchange(info);
	}

	/// <summary>
	/// The Aspose call runs immediately, but conversion is deferred: each EwsMessageInfo is built
	/// as the caller enumerates, and enumerating twice converts twice.
	/// </summary>
	public IEnumerable<EwsMessageInfo> ListMessages(string folderUri, MailQuery query, bool recursive)
	{
		return _client.ListMessages(folderUri, query, recursive).Select(EwsMessageInfo.FromExchange);
	}

	public IEnumerable<EwsMessageInfo> ListMessages(string folderUri, bool recursive)
	{
		return _client.ListMessages(folderUri, recursive).Select(EwsMessageInfo.FromExchange);
	}

	public IEnumerable<EwsMessageInfo> ListMessages(string folderUri, int maxNumberOfMessages)
	{
		return _client.ListMessages(folderUri, maxNumberOfMessages).Select(EwsMessageInfo.FromExchange);
	}

	public IEnumerable<EwsMessageInfo> ListMessages(string folderUri, int maxNumberOfMessages, MailQuery query, bool recursive)
	{
		return _client.ListMessages(folderUri, maxNumberOfMessages, query, recursive).Select(EwsMessageInfo.FromExchange);
	}

	public IEnumerable<EwsMessageInfo> ListMessages(string folderUri, int maxNumberOfMessages, ExchangeListMessagesOptions options)
	{
		return _client.ListMessages(folderUri, maxNumberOfMessages, options).Select(EwsMessageInfo.FromExchange);
	}

	public IEnumerable<EwsFolderInfo> ListSubFolders(string folderUri)
	{
		return _client.ListSubFolders(folderUri).Select(EwsFolderInfo.FromExchange);
	}

	/// <summary>
	/// Returns the Aspose MailMessage unconverted, unlike the listing and folder methods.
	/// </summary>
	public MailMessage FetchMessage(string uniqueUri) => _client.FetchMessage(uniqueUri);

	public void SetReadFlag(string uniqueUri) => _client.SetReadFlag(uniqueUri);

	public void SetReadFlag(string uniqueUri, bool isRead) => _client.SetReadFlag(uniqueUri, isRead);

	public string MoveItem(string itemUri, string destinationFolderUri) => _client.MoveItem(itemUri, destinationFolderUri);

	public void DeleteItem(string itemUri, DeletionOptions options) => _client.DeleteItem(itemUri, options);

	public EwsFolderInfo CreateFolder(string parentFolderUri, string folderName)
	{
		ExchangeFolderInfo info = _client.CreateFolder(parentFolderUri, folderName);
		return EwsFolderInfo.FromExchange(info);
	}

	public void DeleteFolder(string folderUri) => _client.DeleteFolder(folderUri);

	/// <summary>
	/// Disposes the wrapped client, so it must not be used elsewhere after this adapter is
	/// disposed.
	/// </summary>
	public void Dispose() => _client.Dispose();
}

internal class ExchangeMessageInfoExt
{
	public string MailFolder { get; set; }
	public string MailFolderUri { get; set; }
	public EwsMessageInfo Info { get; set; }

	public ExchangeMessageInfoExt(string mailFolder, string mailFolderUri, EwsMessageInfo info)
	{
		Info = info;
		MailFolder = mailFolder;
		MailFolderUri = mailFolderUri;
	}
}

/*
 * Creates the mail connector that matches the account's configured Exchange protocol, unless a
 * replacement factory delegate has been installed.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using System;
using System.Threading;

namespace Brateria.Enterprise.Core.BaseConnectors;

/// <summary>
/// Selects the concrete mail connector for an account.
/// </summary>
public static class MailConnectorFactory
{
	/// <summary>
	/// When non-null, this delegate replaces the default choice for every caller in the process
	/// until it is set back to null.
	/// </summary>
	internal static Func<BaseAccountSettings, Importer, bool, IProgress<ProgressMessage>, CancellationToken, BaseMailConnector> CreateOverride { get; set; }

	public static BaseMailConnector Create(BaseAccountSettings account, Importer importer, bool isTest = false, IProgress<ProgressMessage> progress = null, CancellationToken ct = default)
	{
		if (CreateOverride != null)
		{
			return CreateOverride(account, importer, isTest, progress, ct);
		}

		return CreateDefault(account, importer, isTest, progress, ct);
	}

	/// <summary>
	/// Any protocol value other than Ews or MsGraph throws, with that value in the message.
	/// </summary>
	private static BaseMailConnector CreateDefault(BaseAccountSettings account, Importer importer, bool isTest, IProgress<ProgressMessage> progress, CancellationToken ct)
		=> account.ExchangeMailProtocol switch
		{
			ExchangeMailProtocols.Ews => new EwsConnector(importer, isTest, progress, ct),
			ExchangeMailProtocols.MsGraph => new MsGraphConnector(importer, isTest, progress, ct),
			_ => throw new Exception("Unhandled ExchangeMailProtocol: " + account.ExchangeMailProtocol),
		};
}

/*
 * Makes TIF conversion resolve its compression profile through its own static event. A resolved id
 * is cached in the base field, and the stored copy is used when no handler is subscribed.
 */
using System;
using Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings;
using Brateria.Enterprise.Common.Settings;
namespace Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings;
[Serializable]
public class TifSettings : TypeSettings
{
	public static event Func<Guid, BaseCompressionSettings>? GetCompressionSettings;

	public override Guid CompressionSettingsId
	{
		get
		{
			if (base.compressionSettingsId == Guid.Empty)
			{
				// An empty id is passed to the handler and the returned profile's Id is cached; a
				// handler must be subscribed.
				base.compressionSettingsId = TifSettings.GetCompressionSettings!.Invoke(base.compressionSettingsId)?.Id ?? Guid.Empty;
			}
			return base.compressionSettingsId;
		}
		set
		{
			base.compressionSettingsId = value;
		}
	}

	public override SettingsProfile? CompressionSettings
	{
		get
		{
			Func<Guid, BaseCompressionSettings>? getCompressionSettings = TifSettings.GetCompressionSettings;
			if (getCompressionSettings != null)
			{
				return getCompressionSettings(base.compressionSettingsId);
			}
			return base.CompressionSettingsStored;
		}
	}

	public override void LoadProfilesToObject()
	{
		base.LoadProfilesToObject();
		base.CompressionSettingsStored = TifSettings.GetCompressionSettings!.Invoke(CompressionSettingsId);
	}
}

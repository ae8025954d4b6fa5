/*
 * Settings profile for an agent activity that holds the agent id, the prompt and a reference to an
 * authentication profile, and writes them to XML and reads them back under the same element names.
 * The authentication profile is not written inline but looked up by id through the static
 * GetAgentAuthentication event. A handler must therefore be subscribed before the authentication
 * members, SaveToXml, Validate or StoreItems run, or the invocation throws NullReferenceException.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System.Xml;

namespace Brateria.Enterprise.Activities.Agent.Settings
{
	/// <summary>
	/// Shell settings for an activity that sends a prompt to an external agent.
	/// </summary>
	[Serializable()]
	public class AgentSettings : SettingsProfile, IValidate, IMigrate
	{
		/// <summary>
		/// Guid of the agent that should receive the prompt.
		/// </summary>
		[ConfigurationHelp("Identifier of the agent that should execute the prompt.")]
		public Guid AgentGuid { get; set; } = Guid.Empty;

		private Guid _authenticationSettingsId;
		/// <summary>
		/// Id of the authentication settings for the agent.
		/// </summary>
		[ConfigurationHelp("Identifier of the non-default agent authentication profile used for this activity.")]
		public Guid AuthenticationSettingsId
		{
			get
			{
				// An empty id triggers a lookup with Guid.Empty, and the id of the returned
				// profile is cached; if the handler returns null, the id stays empty and the
				// lookup repeats on every read.
				if (_authenticationSettingsId == Guid.Empty)
				{
					_authenticationSettingsId = GetAgentAuthentication.Invoke(_authenticationSettingsId)?.Id ?? Guid.Empty;
				}
				return _authenticationSettingsId;
			}
			set => _authenticationSettingsId = value;
		}

		/// <summary>
		/// Reads the field rather than the property, so an unset id is looked up as Guid.Empty and
		/// the result is not cached.
		/// </summary>
		public SettingsProfile? AuthenticationSettings => GetAgentAuthentication.Invoke(_authenticationSettingsId);

		public static event Func<Guid, AuthenticationSettings?> GetAgentAuthentication;

		/// <summary>
		/// Prompt text that will be sent to the agent.
		/// </summary>
		[ConfigurationHelp("Instruction or prompt sent to the selected agent.")]
		public string? Prompt { get; set; }

		public enum ExportTypes
		{
			CreateDossier,
			CreateChildDocuments
		}

		public override XmlElement SaveToXml(XmlDocument xml)
		{
			var xeRoot = xml.CreateElement(GetType().FullName!);

			xeRoot = base.SaveBaseToXml(xml, xeRoot);

			var xe = xml.CreateElement(nameof(AuthenticationSettingsId));
			// Goes through the getter, so an empty id is replaced by the looked-up one before it
			// is written.
			xe.InnerText = AuthenticationSettingsId.ToString();
			xeRoot.AppendChild(xe);

			xe = xml.CreateElement(nameof(AgentGuid));
			xe.InnerText = AgentGuid.ToString();
			xeRoot.AppendChild(xe);

			xe = xml.CreateElement(nameof(Prompt));
			xe.InnerText = Prompt;
			xeRoot.AppendChild(xe);

			return xeRoot;
		}

		public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
		{
			LoadBaseToXml(xnMain);

			AuthenticationSettingsId = SettingsLoader.LoadGuid(xnMain, nameof(AuthenticationSettingsId), optional);			
			AgentGuid = SettingsLoader.LoadGuid(xnMain, nameof(AgentGuid), optional);
			Prompt = SettingsLoader.LoadString(xnMain, nameof(Prompt), optional);
			
			return this;
		}		

		public override List<ValidateResult> Validate()
		{
			List<ValidateResult> results = [];

			// Validation fails both when no profile is found and when the profile found is the
			// default one.
			if (AuthenticationSettings == null || AuthenticationSettings.IsDefault)
            {
                results.Add(new("A specific non-default authentication profile must be set"));
            }

            return results;
		}

		public override void Migrate(ConfigMigration migration)
		{			
		}

		public override void LinkStoredProfiles(List<IItemsCopyPaste> storedProfiles)
		{
			// An empty list, or a first item that is not a SettingsProfile, leaves the id empty.
			AuthenticationSettingsId = (storedProfiles.FirstOrDefault() as SettingsProfile)?.Id ?? Guid.Empty;
		}

		public override void StoreItems()
		{
			// Only a resolved non-default profile is added, and only once, because the Contains
			// check stops duplicates.
			if (AuthenticationSettings is { IsDefault: false } settings && !StoredComponents.Contains(settings))
			{
				StoredComponents.Add(settings);
			}
		}
	}
}

/*
 * Authentication profile for the agent service, built on the protected settings profile, that adds
 * an authentication method and a host name; ApiKey is the only method the enum defines. SaveToXml
 * appends both as child elements of the element the base class creates, and LoadFromXml reads them
 * back after the base class has loaded its own values.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using System.Xml;

namespace Brateria.Enterprise.Activities.Agent.Settings
{
	public enum AuthenticationTypes
	{
		ApiKey
    }

	[Serializable()]
	public class AuthenticationSettings: Common.Settings.SettingsProfileProtected
	{
		public AuthenticationSettings()
		{
			AuthenticationType = AuthenticationTypes.ApiKey;
		}

		[ConfigurationHelp("Authentication method used when connecting to the configured agent service.")]
		public AuthenticationTypes AuthenticationType { get; set; }

		[ConfigurationHelp("Base URL or host name of the agent service endpoint.", Example = "https://agent.example.com")]
        public string HostName { get; set; }


		public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
		{
			base.LoadFromXml(xn, optional);

			// The method is stored as its integer value; the cast accepts any integer, so a number
			// outside the enum gives an AuthenticationTypes value with no name.
			AuthenticationType = (AuthenticationTypes)SettingsLoader.LoadInteger(xn, nameof(AuthenticationType), optional);
            HostName = SettingsLoader.LoadString(xn, nameof(HostName), optional);
            return this;
		}
		
		public override XmlElement SaveToXml(XmlDocument xml)
		{
			var xe = base.SaveToXml(xml);

			var xeAuthenticationType = xml.CreateElement(nameof(AuthenticationType));
			xeAuthenticationType.InnerText = ((int)AuthenticationType).ToString();
			xe.AppendChild(xeAuthenticationType);

            xeAuthenticationType = xml.CreateElement(nameof(HostName));
            xeAuthenticationType.InnerText = HostName;
			xe.AppendChild(xeAuthenticationType);

            return xe;
		}
	}
}

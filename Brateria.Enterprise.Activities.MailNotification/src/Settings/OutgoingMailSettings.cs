/*
 * Holds the connection settings for sending mail over SMTP, Exchange Web Services or Microsoft
 * Graph, as a SettingsProfile that can be saved to and restored from XML. SaveToXml writes the
 * base profile first and then one child element per property, storing enums as integers and
 * encrypting the password and client secret. LoadFromXml reads the same element names back and
 * decrypts those two values. When the protocol and Graph auth-type elements are missing, it falls
 * back to the constructor's defaults. Validate returns a list of messages for fields that the
 * chosen transport, protocol and auth flow require, and Migrate passes the sender, user name and
 * host through a ConfigMigration.
 */
using Brateria.Enterprise.Common.ConfigurationMetadata;

namespace Brateria.Enterprise.Activities.MailNotification.Settings
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using Brateria.Enterprise.Common;
    using Brateria.Enterprise.Common.Interfaces;
    using Brateria.Enterprise.Common.Settings;

    [Serializable]
    public class OutgoingMailSettings : SettingsProfile
    {
        /// <summary>
        /// Raw sender value, kept apart from the From getter, which substitutes UserName when this
        /// is null or empty.
        /// </summary>
        private string _from;
        private string _tenantId;

        private string _clientId;

        private string _clientSecret;

        /// <summary>
        /// The text settings start as empty strings rather than null, and Port and ProxyPort stay
        /// 0, which Validate treats as unset for SMTP. EWS with client credentials matches the
        /// defaults LoadFromXml uses when those elements are absent.
        /// </summary>
        public OutgoingMailSettings()
        {
            this.HostName = "";

            this.UserName = "";
            this.PassWord = "";

            this.ProxyHostName = "";

            this.Domain = "";

            ExchangeMailProtocol = ExchangeMailProtocols.Ews;
            MsGraphAuthType = MsGraphAuthTypes.ClientCredentials;
        }

        [ConfigurationHelpAttribute("Sender address used for outgoing messages. When empty, the configured user name is used.", Example = "noreply@example.com")]
        public string From
        {
            get { return string.IsNullOrEmpty(_from) ? this.UserName : _from; }
            set { this._from = value; }
        }

        [ConfigurationHelpAttribute("SMTP host name or EWS service URL, depending on the selected connection type and protocol.", DependsOn = "ConnectionType")]
        public string HostName { get; set; }

        [ConfigurationHelpAttribute("TCP port of the SMTP server.", Unit = "TCP port", RequiredWhen = "ConnectionType is Smtp")]
        public int Port { get; set; }

        [ConfigurationHelpAttribute("Uses the Windows identity of the running process for EWS authentication.", DependsOn = "ExchangeAuthType")]
        public bool IsWindowsAuthentication { get; set; }

        [ConfigurationHelpAttribute("Authentication method used for an EWS Exchange connection.", DependsOn = "ExchangeMailProtocol")]
        public ExchangeAuthTypes ExchangeAuthType { get; set; }

        [ConfigurationHelpAttribute("Protocol used for outgoing Exchange mail: EWS or Microsoft Graph.", RequiredWhen = "ConnectionType is Exchange")]
        public ExchangeMailProtocols ExchangeMailProtocol { get; set; }

        [ConfigurationHelpAttribute("Authentication flow used for an outgoing Microsoft Graph connection.", DependsOn = "ExchangeMailProtocol")]
        public MsGraphAuthTypes MsGraphAuthType { get; set; }

        [ConfigurationHelpAttribute("User name used by SMTP, EWS, or Microsoft Graph when the selected authentication flow requires credentials.")]
        public string UserName { get; set; }

        [ConfigurationHelpAttribute("Password used by SMTP, EWS, or Microsoft Graph when the selected authentication flow requires credentials.", Sensitive = true)]
        public string PassWord { get; set; }

        [ConfigurationHelpAttribute("Optional proxy host used for the outgoing mail connection.")]
        public string ProxyHostName { get; set; }

        [ConfigurationHelpAttribute("TCP port of the optional outgoing-mail proxy.", Unit = "TCP port", DependsOn = "ProxyHostName")]
        public int ProxyPort { get; set; }

        [ConfigurationHelpAttribute("Authentication domain used for an EWS connection when required.", DependsOn = "ExchangeAuthType")]
        public string Domain { get; set; }

        [ConfigurationHelpAttribute("Transport used to send messages: SMTP or Exchange.")]
        public OutgoingMailTypes ConnectionType { get; set; }

        [ConfigurationHelpAttribute("Microsoft Entra tenant identifier used by Microsoft Graph or OAuth authentication.", RequiredWhen = "ExchangeMailProtocol is MsGraph")]
        public string TenantId
        {
            get => this._tenantId;
            // Trimmed on assignment so that surrounding spaces never reach the stored value. Null
            // stays null because of the ?. operator.
            set => this._tenantId = value?.Trim();
        }

        [ConfigurationHelpAttribute("Application/client identifier used by Microsoft Graph or OAuth authentication.", RequiredWhen = "ExchangeMailProtocol is MsGraph")]
        public string ClientId
        {
            get => this._clientId;
            set => this._clientId = value?.Trim();
        }

        [ConfigurationHelpAttribute("Application secret used by the Microsoft Graph client-credentials flow.", RequiredWhen = "MsGraphAuthType is ClientCredentials", Sensitive = true)]
        public string ClientSecret
        {
            get => this._clientSecret;
            set
            {
                // A null value or the eight-asterisk mask leaves the stored secret unchanged,
                // because null?.Equals yields null, which is not false. Any other value, including
                // an empty string, replaces it. This lets a masked display value be assigned back
                // without erasing the real secret.
                if (value?.Equals("********") == false)
                    this._clientSecret = value;
            }
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The root element is named after the runtime type's full name. SaveBaseToXml adds the
            // base profile data before the properties below.
            XmlElement xnMain = xml.CreateElement(this.GetType().FullName);
            xnMain = this.SaveBaseToXml(xml, xnMain);

            XmlElement xn = xml.CreateElement("HostName");
            xn.InnerText = this.HostName;
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("From");
            xn.InnerText = this.From;
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("Port");
            xn.InnerText = Port.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("IsWindowsAuthentication");
            xn.InnerText = this.IsWindowsAuthentication.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("UserName");
            xn.InnerText = this.UserName;
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("PassWord");
            // Written encrypted. LoadFromXml decrypts it after reading, so both sides must use the
            // matching PasswordEncryptor calls.
            string pass = PasswordEncryptor.EncryptSettingsValue(this.PassWord);
            xn.InnerText = pass;
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("ProxyHostName");
            xn.InnerText = this.ProxyHostName;
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("ProxyPort");
            xn.InnerText = this.ProxyPort.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("Domain");
            xn.InnerText = this.Domain;
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("ConnectionType");
            // Enums are stored as their integer values, so renumbering enum members would change
            // the meaning of settings that are already saved.
            xn.InnerText = ((int)this.ConnectionType).ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("ExchangeAuthType");
            xn.InnerText = ((int)this.ExchangeAuthType).ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("ExchangeMailProtocol");
            xn.InnerText = ((int)this.ExchangeMailProtocol).ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("MsGraphAuthType");
            xn.InnerText = ((int)this.MsGraphAuthType).ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("ClientId");
            xn.InnerText = this.ClientId;
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("TenantId");
            xn.InnerText = this.TenantId;
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("ClientSecret");
            // The client secret is encrypted the same way as the password and decrypted in
            // LoadFromXml.
            xn.InnerText = PasswordEncryptor.EncryptSettingsValue(this.ClientSecret);
            xnMain.AppendChild(xn);

            return xnMain;
        }

        /// <summary>
        /// The optional flag is passed to each SettingsLoader call. What happens on a missing
        /// element is decided by SettingsLoader.
        /// </summary>
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            this.LoadBaseToXml(xnMain);
            this.HostName = SettingsLoader.LoadString(xnMain, "HostName", optional);
            // This sets the raw field. Since SaveToXml stored the effective address, a profile
            // saved with an empty From reloads with From fixed to the user name it had at save
            // time.
            this.From = SettingsLoader.LoadString(xnMain, "From", optional);
            this.Port = SettingsLoader.LoadInteger(xnMain, "Port", optional);
            this.IsWindowsAuthentication = SettingsLoader.LoadBoolean(xnMain, "IsWindowsAuthentication", optional);
            this.UserName = SettingsLoader.LoadString(xnMain, "UserName", optional);
            this.ProxyHostName = SettingsLoader.LoadString(xnMain, "ProxyHostName", optional);
            this.ProxyPort = SettingsLoader.LoadInteger(xnMain, "ProxyPort", optional);
            this.Domain = SettingsLoader.LoadString(xnMain, "Domain", optional);
            // PassWord briefly holds the encrypted text and is overwritten with the decrypted form
            // on the next line.
            this.PassWord = SettingsLoader.LoadString(xnMain, "PassWord", optional);
            this.PassWord = PasswordEncryptor.DecryptSettingsValue(this.PassWord);
            this.ConnectionType = (OutgoingMailTypes)SettingsLoader.LoadInteger(xnMain, "ConnectionType", optional);
            this.ExchangeAuthType = (ExchangeAuthTypes)SettingsLoader.LoadInteger(xnMain, "ExchangeAuthType", optional);
            // Presence is checked first, so XML without this element yields EWS without calling
            // LoadInteger. MsGraphAuthType below follows the same pattern with ClientCredentials.
            this.ExchangeMailProtocol = xnMain.SelectSingleNode("ExchangeMailProtocol") != null
                                            ? (ExchangeMailProtocols)SettingsLoader.LoadInteger(xnMain, "ExchangeMailProtocol", optional)
                                            : ExchangeMailProtocols.Ews;
            this.MsGraphAuthType = xnMain.SelectSingleNode("MsGraphAuthType") != null 
                                       ? (MsGraphAuthTypes)SettingsLoader.LoadInteger(xnMain, "MsGraphAuthType", optional)
                                       : MsGraphAuthTypes.ClientCredentials;
            this.TenantId = SettingsLoader.LoadString(xnMain, "TenantId", optional);
            this.ClientId = SettingsLoader.LoadString(xnMain, "ClientId", optional);
            // Both assignments go through the masking setter. A loaded value that is null or equal
            // to the mask keeps the secret this instance already holds.
            this.ClientSecret = SettingsLoader.LoadString(xnMain, "ClientSecret", optional);
            this.ClientSecret = PasswordEncryptor.DecryptSettingsValue(this.ClientSecret);

            return this;
        }

        /// <summary>
        /// Collects every failed check instead of stopping at the first. An empty list means no
        /// rule below was broken.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            var re = new List<ValidateResult>();

            // A host is required for SMTP and for Exchange over EWS. Example: ConnectionType
            // Exchange with MsGraph and an empty HostName adds no message here, because Graph does
            // not use the host.
            if (string.IsNullOrEmpty(HostName))
            {
                if (ConnectionType == OutgoingMailTypes.Smtp
                    || ExchangeMailProtocol == ExchangeMailProtocols.Ews)
                    re.Add(new ValidateResult("Hostname not set"));
            }

            // Port 0 counts as unset, and the port is checked only for SMTP.
            if (Port.Equals(0) && ConnectionType == OutgoingMailTypes.Smtp)
                re.Add(new ValidateResult("Port not set"));

            if (ConnectionType == OutgoingMailTypes.Exchange)
            {
                if (ExchangeMailProtocol == ExchangeMailProtocols.MsGraph)
                {
                    if (string.IsNullOrWhiteSpace(TenantId))
                        re.Add(new ValidateResult("TenantId not set"));

                    if (string.IsNullOrWhiteSpace(ClientId))
                        re.Add(new ValidateResult("ClientId not set"));

                    // The guarded ClientCredentials case is tried first and reports a missing
                    // secret. The unguarded case then accepts client credentials when a secret is
                    // present. DeviceCode requires no stored credentials, and any value outside
                    // the listed members is reported.
                    switch (MsGraphAuthType)
                    {
                        case MsGraphAuthTypes.ClientCredentials when string.IsNullOrWhiteSpace(ClientSecret):
                            re.Add(new ValidateResult("ClientSecret not set"));
                            break;
                        case MsGraphAuthTypes.ClientCredentials:
                            break;
                        case MsGraphAuthTypes.Ropc:
                            if (string.IsNullOrWhiteSpace(UserName))
                                re.Add(new ValidateResult("Username not set"));
                            if (string.IsNullOrWhiteSpace(PassWord))
                                re.Add(new ValidateResult("Password not set"));
                            break;
                        case MsGraphAuthTypes.DeviceCode:
                            break;
                        default:
                            re.Add(new ValidateResult("Unsupported MS Graph authentication type: " + MsGraphAuthType));
                            break;
                    }
                }
                else
                {
                    // EWS branch. Basic needs a user name and password only when
                    // IsWindowsAuthentication is false. With Windows authentication on, or with an
                    // auth type that no case names, no credential messages are added.
                    switch (ExchangeAuthType)
                    {
                        case ExchangeAuthTypes.Basic when !IsWindowsAuthentication:
                            if (string.IsNullOrWhiteSpace(UserName))
                                re.Add(new ValidateResult("Username not set"));
                            if (string.IsNullOrWhiteSpace(PassWord))
                                re.Add(new ValidateResult("Password not set"));
                            break;
                        // Ropc over EWS needs the user credentials and also the tenant and client
                        // identifiers.
                        case ExchangeAuthTypes.Ropc:
                            if (string.IsNullOrWhiteSpace(UserName))
                                re.Add(new ValidateResult("Username not set"));
                            if (string.IsNullOrWhiteSpace(PassWord))
                                re.Add(new ValidateResult("Password not set"));
                            if (string.IsNullOrWhiteSpace(TenantId))
                                re.Add(new ValidateResult("TenantId not set"));
                            if (string.IsNullOrWhiteSpace(ClientId))
                                re.Add(new ValidateResult("ClientId not set"));
                            break;
                        // ClientCreds over EWS needs only the tenant and client identifiers;
                        // ClientSecret is not checked in this branch.
                        case ExchangeAuthTypes.ClientCreds:
                            if (string.IsNullOrWhiteSpace(TenantId))
                                re.Add(new ValidateResult("TenantId not set"));
                            if (string.IsNullOrWhiteSpace(ClientId))
                                re.Add(new ValidateResult("ClientId not set"));
                            break;
                    }
                }
            }

            // The sender is checked for every transport through its effective value. When From is
            // empty, the user name is the address that gets validated.
            var regexUtil = new RegexUtilities();
            if (!regexUtil.IsValidEmail(this.From))
                re.Add(new ValidateResult(string.Format("From address '{0}' does not contain a valid email", this.From)));

            return re;
        }

        /// <summary>
        /// From is read through its getter, so an empty sender is migrated as the user name and is
        /// then stored explicitly in _from.
        /// </summary>
        public override void Migrate(ConfigMigration migration)
        {
            this.From = migration.Migrate(this.From, MigrationProperties.FromAddress, false);
            this.UserName = migration.Migrate(this.UserName, MigrationProperties.UserName, false);
            this.HostName = migration.Migrate(this.HostName, MigrationProperties.Server, false);
        }
    }
}

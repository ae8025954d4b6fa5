/*
 * Holds the credentials and identity of one mail account: user name, mailbox, password, and the
 * tenant, client id and client secret used by Exchange and Microsoft Graph authentication. The
 * setters trim the identity fields and guard the two secret fields, so outside Windows
 * authentication neither null nor the "********" mask replaces a stored password or secret, while
 * turning Windows authentication on empties the password. SaveToXml writes every field as a child
 * element and passes only the two secrets through PasswordEncryptor. LoadFromXml reads them back
 * in an order that the password rule depends on. Validate and ValidateMsGraph return one
 * ValidateResult for each field that the chosen authentication type requires but that is blank.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Brateria.Enterprise.Core.Settings
{
    /// <summary>
    /// Class for an email account
    /// </summary>
    [Serializable]
    public class MailAccountUser
    {
        /// <summary>
        /// Constructor of MailAccountUser
        /// </summary>
        public MailAccountUser()
        {
            this.Enabled = true;
            this.UserName = "";
            // IsWindowsAuthentication is still false at this point, so the PassWord setter takes
            // its non-Windows branch and stores the empty string.
            this.PassWord = "";
            this.Description = "";
        }
        /// <summary>
        /// Constructor of MailAccountUser with username and password
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        public MailAccountUser(string userName, string password)
        {
            this.Enabled = true;
            this.UserName = userName;
            // This goes through the PassWord setter, so passing null or the "********" mask leaves
            // the password field at its default of null.
            this.PassWord = password;
            this.Description = "";
        }

        /// <summary>
        /// Description and DescriptionFilled share this backing field, so setting either one
        /// changes both.
        /// </summary>
        private string _description = "";
        /// <summary>
        /// Description
        /// </summary>
        public string Description
        {
            get
            {
                return this._description;
            }
            set
            {
                this._description = value;
            }
        }
        /// <summary>
        /// Description if filled in, otherwise Username (or Mailbox if defined)
        /// </summary>
        public string DescriptionFilled
        {
            get
            {
                // The fallback runs in order: a blank description yields Mailbox, and a blank
                // Mailbox yields UserName. With Description "", Mailbox "" and UserName "user1",
                // the result is "user1".
                if (string.IsNullOrWhiteSpace(this._description))
                {
                    return (!string.IsNullOrWhiteSpace(Mailbox) ? Mailbox : this.UserName);
                }
                else
                {
                    return this._description;
                }
            }
            set
            {
                // The setter writes the raw description, so reading the fallback text and
                // assigning it back here stores it as a real description from then on.
                this._description = value;
            }
        }
        
        private string _userName;
        /// <summary>
        /// Username
        /// </summary>
        public string UserName
        {
            get
            {
                return this._userName;
            }
            set
            {
                // Surrounding whitespace is trimmed; a null value stays null instead of throwing.
                this._userName = value?.Trim();
            }
        }
        private string _mailbox;
        /// <summary>
        /// Mailbox name, which is needed for some types of Exchange Authentication
        /// </summary>
        public string Mailbox
        {
            get
            {
                return this._mailbox;
            }
            set
            {
                // The value is trimmed like the user name, so a mailbox of spaces becomes "" and
                // counts as not set.
                this._mailbox = value?.Trim();
            }
        }
        /// <summary>
        /// Mailbox name if specified, otherwise the username
        /// </summary>
        public string MailboxFilled
        {
            get
            {
                // This reads the backing fields directly. A mailbox of only whitespace counts as
                // not set, so a mailbox assigned as "  " is stored as "" and the user name is
                // returned.
                return !string.IsNullOrWhiteSpace(this._mailbox) ? this._mailbox : this._userName;
            }
            set
            {
                // This sets the mailbox, not the user name, even when the getter was returning the
                // user name.
                this._mailbox = value?.Trim();
            }
        }
        private string _passWord;
        /// <summary>
        /// Password
        /// </summary>
        public string PassWord
        {
            get
            {
                return this._passWord;
            }
            set
            {
                // While Windows authentication is on, every assignment empties the password, the
                // mask included.
                if (IsWindowsAuthentication)
                {
                    this._passWord = "";
                }
                else
                {
                    // The test is true only for a non-null value other than the eight-asterisk
                    // mask. For null the left side is null, and for the mask it is true, so both
                    // skip the assignment and keep the current password.
                    if (value?.Equals("********") == false)
                    {
                        this._passWord = value;
                    }
                }
            }
        }

        private string _tenantId;
        /// <summary>
        /// Id of the Azure tenant
        /// </summary>
        public string TenantId
        {
            get
            {
                return this._tenantId;
            }
            set
            {
                this._tenantId = value?.Trim();
            }
        }

        private string _clientId;
        /// <summary>
        /// ApplicationId for Basic password authentication or ClientId for Oauth2
        /// </summary>
        public string ClientId
        {
            get
            {
                return this._clientId;
            }
            set
            {
                this._clientId = value?.Trim();
            }
        }

        private string _clientSecret;
        /// <summary>
        /// Client secret of the registered Brateria Azure app (for Microsoft Graph only)
        /// </summary>
        public string ClientSecret
        {
            get
            {
                return this._clientSecret;
            }
            set
            {
                // This uses the same guard as the password: null and the "********" mask leave the
                // stored secret unchanged. There is no Windows-authentication case here.
                if (value?.Equals("********") == false)
                {
                    this._clientSecret = value;
                }
            }
        }

        /// <summary>
        /// Determines if this account is enabled
        /// </summary>
        public bool Enabled { get; set; }
        private bool _isWindowsAuthentication;
        /// <summary>
        /// Determines if the service uses the windows identity to authenticate (only valid for Exchange 2013+ Basic authentication)
        /// </summary>
        public bool IsWindowsAuthentication
        {
            get
            {
                return this._isWindowsAuthentication;
            }
            set
            {
                // The password is cleared while the flag still holds its old value; both branches
                // of the PassWord setter store "" for this input. Turning the flag off keeps
                // whatever password is stored.
                if (value)
                {
                    this.PassWord = "";
                }
                this._isWindowsAuthentication = value;
            }
        }
        /// <summary>
        /// Result of account test
        /// </summary>
        public string TestResult { get; set; }

        /// <summary>
        /// Save the settings to xml
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public XmlElement SaveToXml(XmlDocument xml)
        {
            // One child element is written per field in a fixed order. Only PassWord and
            // ClientSecret are encrypted; the other values are stored as plain text.
            XmlElement xe = xml.CreateElement("MailAccountUser");
            XmlElement xeSub;
            xeSub = xml.CreateElement("Enabled");
            xeSub.InnerText = this.Enabled.ToString();
            xe.AppendChild(xeSub);
            xeSub = xml.CreateElement("IsWindowsAuthentication");
            xeSub.InnerText = this.IsWindowsAuthentication.ToString();
            xe.AppendChild(xeSub);
            xeSub = xml.CreateElement("Description");
            xeSub.InnerText = this.Description;
            xe.AppendChild(xeSub);
            xeSub = xml.CreateElement("UserName");
            xeSub.InnerText = this.UserName;
            xe.AppendChild(xeSub);
            xeSub = xml.CreateElement("Mailbox");
            xeSub.InnerText = this.Mailbox;
            xe.AppendChild(xeSub);
            xeSub = xml.CreateElement("PassWord");
            xeSub.InnerText = PasswordEncryptor.EncryptSettingsValue(this.PassWord);
            xe.AppendChild(xeSub);
            xeSub = xml.CreateElement("ClientId");
            xeSub.InnerText = this.ClientId;
            xe.AppendChild(xeSub);
            xeSub = xml.CreateElement("TenantId");
            xeSub.InnerText = this.TenantId;
            xe.AppendChild(xeSub);
            xeSub = xml.CreateElement("ClientSecret");
            xeSub.InnerText = PasswordEncryptor.EncryptSettingsValue(this.ClientSecret);
            xe.AppendChild(xeSub);
            return xe;
        }
        /// <summary>
        /// Load the settings from xml
        /// </summary>
        /// <param name="xn"></param>
        /// <param name="optional"></param>
        /// <returns></returns>
        public MailAccountUser LoadFromXml(XmlNode xn, bool optional)
        {
            this.Enabled = SettingsLoader.LoadBoolean(xn, "Enabled", optional);
            // This must stay before the password lines. When the saved flag is true, both password
            // assignments below store "" whatever the file holds.
            this.IsWindowsAuthentication = SettingsLoader.LoadBoolean(xn, "IsWindowsAuthentication", optional);
            this.Description = SettingsLoader.LoadString(xn, "Description", optional);
            this.UserName = SettingsLoader.LoadString(xn, "UserName", optional);
            this.Mailbox = SettingsLoader.LoadString(xn, "Mailbox", optional);
            // The encrypted text passes through the setter first and is replaced by its decrypted
            // form on the next line.
            this.PassWord = SettingsLoader.LoadString(xn, "PassWord", optional);
            this.PassWord = PasswordEncryptor.DecryptSettingsValue(this.PassWord);
            this.TenantId = SettingsLoader.LoadString(xn, "TenantId", optional);
            this.ClientId = SettingsLoader.LoadString(xn, "ClientId", optional);
            // ClientSecret follows the same two steps as the password: the setter first takes the
            // stored text, and the next line replaces it with the decrypted value.
            this.ClientSecret = SettingsLoader.LoadString(xn, "ClientSecret", optional);
            this.ClientSecret = PasswordEncryptor.DecryptSettingsValue(this.ClientSecret);
            return this;
        }
        /// <summary>
        /// Validates this class
        /// </summary>
        /// <param name="parentIds"></param>
        /// <param name="accountType"></param>
        /// <param name="authType"></param>
        /// <returns></returns>
        public List<ValidateResult> Validate(List<Guid> parentIds, AccountTypes accountType, ExchangeAuthTypes authType)
        {
            List<ValidateResult> results = new List<ValidateResult>();
            // Only Exchange accounts are checked; every other account type returns an empty list.
            if (accountType == AccountTypes.Exchange)
            {
                switch (authType)
                {
                    case ExchangeAuthTypes.Basic:
                        // With Windows authentication on, no credential is required, so user name
                        // and password are checked only when it is off.
                        if (!this.IsWindowsAuthentication)
                        {
                            if (String.IsNullOrWhiteSpace(this.UserName))
                            {
                                results.Add(new ValidateResult("Username not set"));
                            }
                            if (String.IsNullOrWhiteSpace(this.PassWord))
                            {
                                results.Add(new ValidateResult("Password not set"));
                            }
                        }
                        break;
                    case ExchangeAuthTypes.ClientCreds:
                        // Client credentials require all four values, and each blank one adds its
                        // own result, so an account with none set yields four results.
                        if (String.IsNullOrWhiteSpace(this.UserName))
                        {
                            results.Add(new ValidateResult("Username not set"));
                        }
                        if (String.IsNullOrWhiteSpace(this.PassWord))
                        {
                            results.Add(new ValidateResult("Password not set"));
                        }
                        if (String.IsNullOrWhiteSpace(this.TenantId))
                        {
                            results.Add(new ValidateResult("TenantId not set"));
                        }
                        if (String.IsNullOrWhiteSpace(this.ClientId))
                        {
                            results.Add(new ValidateResult("ClientId not set"));
                        }
                        break;
                    // ROPC is checked only for tenant and client id; the user name and password
                    // are not required here.
                    case ExchangeAuthTypes.Ropc:
                        if (String.IsNullOrWhiteSpace(this.TenantId))
                        {
                            results.Add(new ValidateResult("TenantId not set"));
                        }
                        if (String.IsNullOrWhiteSpace(this.ClientId))
                        {
                            results.Add(new ValidateResult("ClientId not set"));
                        }
                        // Note: username and password are not needed here because an interactive oauth2 window will ask for credentials
                        // Note: mailbox not needed here, because the graph account has the mailbox specified at the account settigns tab, resulting in account.MailAddress
                        break;
                    // Other Exchange auth types add no results.
                    default:
                        break;
                }
            }
            return results;
        }
        /// <summary>
        /// Validates this class for Microsoft Graph accounts
        /// </summary>
        /// <param name="parentIds"></param>
        /// <param name="authType"></param>
        /// <returns></returns>
        public List<ValidateResult> ValidateMsGraph(List<Guid> parentIds, MsGraphAuthTypes authType)
        {
            List<ValidateResult> results = new List<ValidateResult>();
            switch (authType)
            {
                // Both cases share one check, and only the mailbox is required here.
                case MsGraphAuthTypes.ClientCredentials:
                case MsGraphAuthTypes.DeviceCode:
                    // Client id, tenant id and client secret are in parent class
                    if (String.IsNullOrWhiteSpace(this.Mailbox))
                    {
                        results.Add(new ValidateResult("Mailbox not set"));
                    }
                    break;
                // ROPC needs both user name and password; values of only whitespace count as
                // missing.
                case MsGraphAuthTypes.Ropc:
                    if (String.IsNullOrWhiteSpace(this.UserName))
                    {
                        results.Add(new ValidateResult("Username not set"));
                    }
                    if (String.IsNullOrWhiteSpace(this.PassWord))
                    {
                        results.Add(new ValidateResult("Password not set"));
                    }
                    break;
                default:
                    // An auth type not listed above throws instead of returning results, unlike
                    // Validate, whose default case adds nothing.
                    throw new Exception("Unhandled MsGraphAuthType: " + authType.ToString());
            }
            return results;
        }
    }
}

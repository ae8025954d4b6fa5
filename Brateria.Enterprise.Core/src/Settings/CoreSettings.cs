/*
 * Holds the top-level configuration of a Brateria installation and moves it between XML files, the
 * database and shared static state. Loading starts in LoadFromXml. It merges embedded default
 * profiles with the file, upgrades older file text in place through UpdateAnoConfig, calls
 * BaseLoadFromXml for the collections and sub-settings, and then loads each referenced project
 * file. Saving runs SaveHeaderToXml, then SaveToXml(XmlDocument), then the account elements added
 * in SaveToXml(string). Much of the state is shared: AccountList and MainErrorHandlingSettings are
 * static, the component collections are static, and the ABBYY setters and the constructor write
 * Global fields. Validate gathers results from the settings, accounts, collections and projects,
 * Migrate rewrites paths throughout, and the static helpers replace, search for or compare
 * component ids.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace Brateria.Enterprise.Core.Settings;

public class CoreSettings : IValidate, IMigrate
{
	/// <summary>
	/// Static, so one flag is shared by all instances. SaveToXml(string) clears it only after
	/// writing to a file, not when it returns the XML as a string.
	/// </summary>
	public static bool IsDirty;

	/// <summary>
	/// Backing fields for the ABBYY properties below. Each property setter also copies its value
	/// into a Global field, so the Global copy always holds the last value assigned through any
	/// instance.
	/// </summary>
	private string _abbyyFolder;

	private string _abbyyLicensePath;

	private string _abbyyLicensePassword;

	private string _abbyyFolderDesigner;

	private string _abbyyLicenseKey;

	private string _abbyyLicenseKeyDesigner;

	/// <summary>
	/// Application or project name associated with this configuration.
	/// </summary>
	[ConfigurationHelp("Application or project name associated with this configuration.")]
	public string AppName { get; set; }

	/// <summary>
	/// Numeric service instance index used when multiple Brateria service
	/// instances run on the same machine.
	/// </summary>
	[ConfigurationHelp("Numeric service instance index used when multiple Brateria service instances run on the same machine.")]
	public int ServiceIndex { get; set; }

	/// <summary>
	/// User who originally created this configuration. This is configuration
	/// audit metadata.
	/// </summary>
	[ConfigurationHelp("User who originally created this configuration. This is configuration audit metadata.")]
	public string CreatedBy { get; set; }

	/// <summary>
	/// Date and time at which this configuration was created. This is
	/// configuration audit metadata.
	/// </summary>
	[ConfigurationHelp("Date and time at which this configuration was created. This is configuration audit metadata.")]
	public DateTime CreatedDateTime { get; set; }

	/// <summary>
	/// User who most recently saved this configuration. Saving normally
	/// updates this value automatically.
	/// </summary>
	[ConfigurationHelp("User who most recently saved this configuration. Saving normally updates this value automatically.")]
	public string ModifiedBy { get; set; }

	/// <summary>
	/// Date and time of the most recent save. Saving normally updates this
	/// value automatically.
	/// </summary>
	[ConfigurationHelp("Date and time of the most recent save. Saving normally updates this value automatically.")]
	public DateTime ModifiedDateTime { get; set; }

	/// <summary>
	/// User who most recently activated this configuration.
	/// </summary>
	[ConfigurationHelp("User who most recently activated this configuration.")]
	public string ActivatedBy { get; set; }

	/// <summary>
	/// Date and time at which this configuration was most recently activated.
	/// </summary>
	[ConfigurationHelp("Date and time at which this configuration was most recently activated.")]
	public DateTime ActivatedDateTime { get; set; }

	/// <summary>
	/// Runtime service name derived from the service type and ServiceIndex
	/// outside the Designer.
	/// </summary>
	[ConfigurationHelp("Runtime service name derived from the service type and ServiceIndex outside the Designer.")]
	public string ServiceName { get; set; }

	/// <summary>
	/// Date and time at which this configuration was most recently published.
	/// </summary>
	[ConfigurationHelp("Date and time at which this configuration was most recently published.")]
	public DateTime LastPublished { get; set; }

	/// <summary>
	/// Installation folder of the ABBYY FineReader Engine used during processing.
	/// </summary>
	[ConfigurationHelp("Installation folder of the ABBYY FineReader Engine used during processing.", Example = "C:\\Program Files\\ABBYY SDK\\12\\FineReader Engine")]
	public string AbbyyFolder
	{
		get
		{
			return _abbyyFolder;
		}
		set
		{
			_abbyyFolder = value;
			// Mirrored into Global so that code reading Global sees the folder without a
			// CoreSettings reference. The constructor default and the loaders here also go through
			// this setter.
			Global.AbbyyFolder = value;
		}
	}

	/// <summary>
	/// Path used to locate the ABBYY license when an explicit online or
	/// file-based license location is configured.
	/// </summary>
	[ConfigurationHelp("Path used to locate the ABBYY license when an explicit online or file-based license location is configured.")]
	public string AbbyyLicensePath
	{
		get
		{
			return _abbyyLicensePath;
		}
		set
		{
			_abbyyLicensePath = value;
			// Stored globally under the online-path name. Clearing this property also clears that
			// global.
			Global.AbbyyLicenseOnlinePath = value;
		}
	}

	/// <summary>
	/// Password for the configured ABBYY license location.
	/// </summary>
	[ConfigurationHelp("Password for the configured ABBYY license location.", Sensitive = true)]
	public string AbbyyLicensePassword
	{
		get
		{
			return _abbyyLicensePassword;
		}
		set
		{
			_abbyyLicensePassword = value;
			// Kept in plain text in memory and in Global. SaveToXml encrypts it on write, and the
			// loaders decrypt it after reading.
			Global.AbbyyLicenseOnlinePassword = value;
		}
	}

	/// <summary>
	/// Installation folder of the ABBYY FineReader Engine used for Designer
	/// test runs.
	/// </summary>
	[ConfigurationHelp("Installation folder of the ABBYY FineReader Engine used for Designer test runs.", Example = "C:\\Program Files\\ABBYY SDK\\12\\FineReader Engine")]
	public string AbbyyFolderDesigner
	{
		get
		{
			return _abbyyFolderDesigner;
		}
		set
		{
			_abbyyFolderDesigner = value;
			Global.AbbyyFolderDesigner = value;
		}
	}

	/// <summary>
	/// ABBYY license serial or key used by the processing runtime. Leave empty
	/// to use the default available license.
	/// </summary>
	[ConfigurationHelp("ABBYY license serial or key used by the processing runtime. Leave empty to use the default available license.", Sensitive = true)]
	public string AbbyyLicenseKey
	{
		get
		{
			return _abbyyLicenseKey;
		}
		set
		{
			_abbyyLicenseKey = value;
			// Written to Global.AbbyyLicenseKeyFixed, so assigning an empty value here also
			// empties that global.
			Global.AbbyyLicenseKeyFixed = value;
		}
	}

	/// <summary>
	/// ABBYY license serial or key used for Designer test runs. Leave empty
	/// to reuse the runtime license.
	/// </summary>
	[ConfigurationHelp("ABBYY license serial or key used for Designer test runs. Leave empty to reuse the runtime license.", Sensitive = true)]
	public string AbbyyLicenseKeyDesigner
	{
		get
		{
			return _abbyyLicenseKeyDesigner;
		}
		set
		{
			_abbyyLicenseKeyDesigner = value;
			// The Designer key has its own global, kept separate from the runtime key above.
			Global.AbbyyLicenseKeyDesigner = value;
		}
	}

	/// <summary>
	/// Logging folders, retention and diagnostic logging options.
	/// </summary>
	[ConfigurationHelp("Logging folders, retention and diagnostic logging options.")]
	public LoggingSettings LoggingSettings { get; set; }

	/// <summary>
	/// Folders and file formats used for Designer test documents.
	/// </summary>
	[ConfigurationHelp("Folders and file formats used for Designer test documents.")]
	public TestDocumentsSettings TestDocumentsSettings { get; set; }

	/// <summary>
	/// Database connection, provider and schema settings for this configuration.
	/// </summary>
	[ConfigurationHelp("Database connection, provider and schema settings for this configuration.")]
	public DataBaseSettings DataBaseSettings { get; set; }

	/// <summary>
	/// Static, so the list is shared by all CoreSettings instances and replaced by each constructor
	/// call. Each entry carries the ProjectId stamped by LoadAccountFromXml. Only SaveToXml(string)
	/// writes the entries into the file.
	/// </summary>
	public static List<BaseAccountSettings> AccountList { get; set; }

	/// <summary>
	/// Working and temporary folder settings used during processing.
	/// </summary>
	[ConfigurationHelp("Working and temporary folder settings used during processing.")]
	public FolderSettings FolderSettings { get; set; }

	/// <summary>
	/// License activation and volume-notification settings.
	/// </summary>
	[ConfigurationHelp("License activation and volume-notification settings.")]
	public LicenseSettings LicenseSettings { get; set; }

	/// <summary>
	/// Retention and purge settings for archived files, messages and database
	/// records.
	/// </summary>
	[ConfigurationHelp("Retention and purge settings for archived files, messages and database records.")]
	public ArchivePurgeSettings ArchivePurgeSettings { get; set; }

	/// <summary>
	/// Global error-notification settings used by processing services.
	/// </summary>
	[ConfigurationHelp("Global error-notification settings used by processing services.")]
	public static MainErrorHandlingSettings MainErrorHandlingSettings { get; set; }

	public CoreSettings()
	{
		// The Designer gets no service name. For example, service index 2 gives
		// "BrateriaProcessService_2".
		if (Global.ExecutingAssembly != ExecutingAssembly.Designer)
		{
			// For example, service index 2 gives "BrateriaProcessService_2". The Designer gets no
			// service name.
			ServiceName = "BrateriaProcessService_" + Global.ResolveServiceIndex().ToString();
		}
		// A fresh id on each construction. LoadFromXml replaces it with the file's ConfigId, and
		// SaveHeaderToXml writes whichever value is current. Collection loads read this global, so
		// it must be set before they run.
		Global.LoadedConfigId = Guid.NewGuid();
		CreatedBy = Environment.UserName;
		CreatedDateTime = DateTime.Now;
		ModifiedBy = Environment.UserName;
		ModifiedDateTime = DateTime.Now;
		FolderSettings = new FolderSettings();
		LoggingSettings = new LoggingSettings();
		TestDocumentsSettings = new TestDocumentsSettings();
		DataBaseSettings = new DataBaseSettings();
		// Replaces the shared static list, so constructing a second CoreSettings discards accounts
		// loaded through the first. The static MainErrorHandlingSettings below is replaced the
		// same way.
		AccountList = new List<BaseAccountSettings>();
		LicenseSettings = new LicenseSettings();
		ArchivePurgeSettings = new ArchivePurgeSettings();
		MainErrorHandlingSettings = new MainErrorHandlingSettings();
		// Assigned through the property setters so the Global copies get the same default.
		AbbyyFolder = "C:\\Program Files\\ABBYY SDK\\12\\FineReader Engine";
		AbbyyFolderDesigner = "C:\\Program Files\\ABBYY SDK\\12\\FineReader Engine";
	}

	/// <summary>
	/// Asks the database which config file is activated for this machine, service index and service
	/// type. It returns that path only if the file exists on disk, and otherwise an empty string.
	/// It also sets Global.LoadedProjectFolder to the file's directory, or to null when no usable
	/// file was found.
	/// </summary>
	public string GetActivatedConfigFileName(string connString, ServiceTypes serviceType = ServiceTypes.Process)
	{
		// A blank connection string fails here, before any DNS or database work.
		if (string.IsNullOrWhiteSpace(connString))
		{
			throw new InvalidOperationException("Connection string 'ConnectionStrings:Brateria' is not configured.");
		}
		// Host names of 15 characters or fewer use Environment.MachineName, and longer ones use
		// the full DNS host name. For example, a 20-character host is identified by its DNS name.
		// GetLastPublished applies the same rule, so both queries name the machine the same way.
		string machine_ = ((Dns.GetHostName().Length <= 15) ? Environment.MachineName : Dns.GetHostName());
		// The Designer always queries as index 1, while services resolve their own index.
		int serviceIndex = ((Global.ExecutingAssembly != ExecutingAssembly.Designer) ? Global.ResolveServiceIndex() : 1);
		// A throwaway DataBaseSettings, built from AppName, carries only the given connection
		// string; this instance's DataBaseSettings is not used.
		string result = new ReportDataHandler().GetActivatedConfig(new DataBaseSettings(AppName)
		{
			ConnectionString = connString
		}, machine_, serviceIndex, serviceType);
		// A path recorded in the database but missing on disk is treated the same as no activated
		// file.
		if (result.Equals("") || !File.Exists(result))
		{
			result = "";
		}
		Global.LoadedProjectFolder = (string.IsNullOrWhiteSpace(result) ? null : Path.GetDirectoryName(result));
		return result;
	}

	/// <summary>
	/// Reads the last publish time the database holds for this machine and service index, using the
	/// same machine-name rule as above. A missing value becomes default(DateTime),
	/// DateTime.MinValue. CheckPublishPending then reports pending for any parsed file time.
	/// </summary>
	public DateTime GetLastPublished(DataBaseSettings dbSettings, ServiceTypes serviceType)
	{
		string machine_ = ((Dns.GetHostName().Length <= 15) ? Environment.MachineName : Dns.GetHostName());
		int serviceIndex = ((Global.ExecutingAssembly != ExecutingAssembly.Designer) ? Global.ResolveServiceIndex() : 1);
		return new ReportDataHandler().GetServiceLastPublished(dbSettings, machine_, serviceIndex, serviceType) ?? default(DateTime);
	}

	/// <summary>
	/// Does nothing when the path is null or the file is absent. Any failure, including the
	/// exception Migrate throws, is rethrown as a MigrationException that carries only the message
	/// text.
	/// </summary>
	public void ApplyMigrationFile(string migrationFile)
	{
		try
		{
			if (migrationFile != null && File.Exists(migrationFile))
			{
				ConfigMigration migration = new ConfigMigration().LoadFromFile(migrationFile);
				Migrate(migration);
			}
		}
		catch (Exception ex)
		{
			throw new MigrationException(ex.Message);
		}
	}

	/// <summary>
	/// Stamps ModifiedBy and ModifiedDateTime, then writes the declaration, a comment and an empty
	/// Configuration root that carries the header attributes. It expects an empty document, because
	/// appending a second root element makes XmlDocument throw.
	/// </summary>
	public XmlDocument SaveHeaderToXml(XmlDocument xml, string sVersion)
	{
		ModifiedBy = Environment.UserName;
		ModifiedDateTime = DateTime.Now;
		XmlNode newChild = xml.CreateXmlDeclaration("1.0", "UTF-8", null);
		xml.AppendChild(newChild);
		XmlComment comment = xml.CreateComment("Brateria Configuration File");
		// On a fresh document there is no root yet, so documentElement is null. InsertBefore with
		// a null reference appends the comment after the declaration.
		XmlElement documentElement = xml.DocumentElement;
		xml.InsertBefore(comment, documentElement);
		XmlElement xmlElement = xml.CreateElement("Configuration");
		XmlAttribute xmlAttribute = xml.CreateAttribute("Version");
		xmlAttribute.Value = sVersion;
		XmlAttribute xmlAttribute2 = xml.CreateAttribute("ConfigId");
		xmlAttribute2.Value = Global.LoadedConfigId.ToString();
		XmlAttribute xmlAttribute3 = xml.CreateAttribute("CreatedBy");
		xmlAttribute3.Value = CreatedBy;
		XmlAttribute xmlAttribute4 = xml.CreateAttribute("CreatedDateTime");
		// Written without a time zone and to whole seconds. LoadFromXml and CheckPublishPending
		// parse the values back with this exact format, so the format strings must stay in step.
		xmlAttribute4.Value = CreatedDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
		XmlAttribute xmlAttribute5 = xml.CreateAttribute("ModifiedBy");
		xmlAttribute5.Value = ModifiedBy;
		XmlAttribute xmlAttribute6 = xml.CreateAttribute("ModifiedDateTime");
		xmlAttribute6.Value = ModifiedDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
		XmlAttribute xmlAttribute7 = xml.CreateAttribute("ActivatedBy");
		xmlAttribute7.Value = ActivatedBy;
		XmlAttribute xmlAttribute8 = xml.CreateAttribute("ActivatedDateTime");
		xmlAttribute8.Value = ActivatedDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
		XmlAttribute xmlAttribute9 = xml.CreateAttribute("LastPublished");
		xmlAttribute9.Value = LastPublished.ToString("yyyy-MM-ddTHH:mm:ss");
		// ConfigId is appended before Version, so the attributes appear in that order in the file.
		xmlElement.Attributes.Append(xmlAttribute2);
		xmlElement.Attributes.Append(xmlAttribute);
		xmlElement.Attributes.Append(xmlAttribute3);
		xmlElement.Attributes.Append(xmlAttribute4);
		xmlElement.Attributes.Append(xmlAttribute5);
		xmlElement.Attributes.Append(xmlAttribute6);
		xmlElement.Attributes.Append(xmlAttribute7);
		xmlElement.Attributes.Append(xmlAttribute8);
		xmlElement.Attributes.Append(xmlAttribute9);
		xml.AppendChild(xmlElement);
		return xml;
	}

	/// <summary>
	/// Fills the Configuration element that SaveHeaderToXml created. Without that element,
	/// SelectSingleNode returns null and the first AppendChild throws. Each static collection
	/// writes into its own freshly created container element, followed by the ABBYY values and then
	/// the sub-settings.
	/// </summary>
	public virtual XmlDocument SaveToXml(XmlDocument xml)
	{
		XmlNode xmlNode = xml.SelectSingleNode("Configuration");
		xmlNode.AppendChild(xml.CreateElement("Profiles"));
		XmlNode xmlNode2 = xmlNode.SelectSingleNode("Profiles");
		xml = ProfilesCollection.SaveToXml(xml, xmlNode2);
		xmlNode.AppendChild(xml.CreateElement("Locators"));
		XmlNode xmlNode3 = xmlNode.SelectSingleNode("Locators");
		xml = LocatorsCollection.SaveToXml(xml, xmlNode3);
		xmlNode.AppendChild(xml.CreateElement("Databases"));
		XmlNode xmlNode4 = xmlNode.SelectSingleNode("Databases");
		xml = DatabasesCollection.SaveToXml(xml, xmlNode4);
		xmlNode.AppendChild(xml.CreateElement("ValidationRules"));
		XmlNode xmlNode5 = xmlNode.SelectSingleNode("ValidationRules");
		xml = ValidationRulesCollection.SaveToXml(xml, xmlNode5);
		xmlNode.AppendChild(xml.CreateElement("FieldFormatters"));
		XmlNode xmlNode6 = xmlNode.SelectSingleNode("FieldFormatters");
		xml = FieldFormattersCollection.SaveToXml(xml, xmlNode6);
		xmlNode.AppendChild(xml.CreateElement("Projects"));
		XmlNode xmlNode7 = xmlNode.SelectSingleNode("Projects");
		xml = ProjectsCollection.SaveToXml(xml, xmlNode7);
		XmlElement xmlElement = xml.CreateElement("AbbyyFolder");
		xmlElement.InnerText = AbbyyFolder;
		xmlNode.AppendChild(xmlElement);
		xmlElement = xml.CreateElement("AbbyyLicensePath");
		xmlElement.InnerText = AbbyyLicensePath;
		xmlNode.AppendChild(xmlElement);
		xmlElement = xml.CreateElement("AbbyyLicensePassword");
		// Only the password is encrypted; the license keys and paths are written as plain text.
		string innerText = PasswordEncryptor.EncryptSettingsValue(AbbyyLicensePassword);
		xmlElement.InnerText = innerText;
		xmlNode.AppendChild(xmlElement);
		xmlElement = xml.CreateElement("AbbyyFolderDesigner");
		xmlElement.InnerText = AbbyyFolderDesigner;
		xmlNode.AppendChild(xmlElement);
		xmlElement = xml.CreateElement("AbbyyLicenseKey");
		xmlElement.InnerText = AbbyyLicenseKey;
		xmlNode.AppendChild(xmlElement);
		xmlElement = xml.CreateElement("AbbyyLicenseKeyDesigner");
		xmlElement.InnerText = AbbyyLicenseKeyDesigner;
		xmlNode.AppendChild(xmlElement);
		XmlElement newChild = LoggingSettings.SaveToXml(xml);
		xmlNode.AppendChild(newChild);
		newChild = TestDocumentsSettings.SaveToXml(xml);
		xmlNode.AppendChild(newChild);
		newChild = DataBaseSettings.SaveToXml(xml);
		xmlNode.AppendChild(newChild);
		newChild = LicenseSettings.SaveToXml(xml);
		xmlNode.AppendChild(newChild);
		newChild = ArchivePurgeSettings.SaveToXml(xml);
		xmlNode.AppendChild(newChild);
		newChild = MainErrorHandlingSettings.SaveToXml(xml);
		xmlNode.AppendChild(newChild);
		newChild = FolderSettings.SaveToXml(xml);
		xmlNode.AppendChild(newChild);
		// Left empty here; SaveToXml(string) appends one child per account afterwards.
		newChild = xml.CreateElement("AccountSettings");
		xmlNode.AppendChild(newChild);
		// The node is already the document root. Appending an existing node removes it first, so
		// the document still has a single root, now last among its children.
		xml.AppendChild(xmlNode);
		return xml;
	}

	/// <summary>
	/// Loads the general settings and accounts from a file without touching the static collections
	/// or profiles. The file version must equal this assembly's version exactly. Any failure,
	/// including that version mismatch, surfaces as InvalidConfigFileException, because the catch
	/// below wraps every exception.
	/// </summary>
	public virtual XmlNode LoadGeneralSettingsFromXml(string fileName)
	{
		try
		{
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.Load(fileName);
			XmlNode xmlNode = xmlDocument.SelectSingleNode("Configuration");
			string text = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			if (!xmlNode.Attributes["Version"].Value.Equals(text))
			{
				throw new OutdatedConfigFileException("The selected configuration file is of an older version: " + xmlNode.Attributes["Version"].Value)
				{
					Version = xmlNode.Attributes["Version"].Value
				};
			}
			// Each value is read as required (optional: false); this method takes no optional flag
			// from its caller.
			AbbyyFolder = SettingsLoader.LoadString(xmlNode, "AbbyyFolder", optional: false);
			AbbyyFolderDesigner = SettingsLoader.LoadString(xmlNode, "AbbyyFolderDesigner", optional: false);
			AbbyyLicenseKey = SettingsLoader.LoadString(xmlNode, "AbbyyLicenseKey", optional: false);
			AbbyyLicenseKeyDesigner = SettingsLoader.LoadString(xmlNode, "AbbyyLicenseKeyDesigner", optional: false);
			AbbyyLicensePath = SettingsLoader.LoadString(xmlNode, "AbbyyLicensePath", optional: false);
			AbbyyLicensePassword = SettingsLoader.LoadString(xmlNode, "AbbyyLicensePassword", optional: false);
			// Empty or whitespace passwords are left as read rather than decrypted.
			if (!string.IsNullOrWhiteSpace(AbbyyLicensePassword))
			{
				AbbyyLicensePassword = PasswordEncryptor.DecryptSettingsValue(AbbyyLicensePassword);
			}
			DataBaseSettings.LoadFromXml(xmlNode);
			LicenseSettings.LoadFromXml(xmlNode);
			LoggingSettings.LoadFromXml(xmlNode);
			TestDocumentsSettings.LoadFromXml(xmlNode);
			ArchivePurgeSettings.LoadFromXml(xmlNode);
			FolderSettings.LoadFromXml(xmlNode);
			MainErrorHandlingSettings.LoadFromXml(xmlNode);
			// Accounts are appended to the shared AccountList without clearing it first. They are
			// loaded without rules and stamped with this file's own ConfigId.
			XmlNodeList xmlNodeList = xmlNode.SelectNodes("AccountSettings/AccountSetting");
			Guid configId = Guid.Parse(xmlNode.Attributes["ConfigId"].Value);
			foreach (XmlNode item in xmlNodeList)
			{
				BaseAccountSettings item2 = LoadAccountFromXml(item, optional: false, loadRules: false, configId);
				AccountList.Add(item2);
			}
			return xmlNode;
		}
		catch (Exception ex)
		{
			throw new InvalidConfigFileException("Invalid configuration file: " + fileName + "\n\nDetails: " + ex.Message);
		}
	}

	/// <summary>
	/// Static merge of the accounts in a file into AccountList. An account whose Id is already
	/// listed replaces the old entry, a new Id is appended, and accounts absent from the file stay
	/// in the list. The same exact-version rule and exception wrapping apply as in
	/// LoadGeneralSettingsFromXml.
	/// </summary>
	public static void RefreshAccountSettings(string fileName)
	{
		try
		{
			if (AccountList == null)
			{
				AccountList = new List<BaseAccountSettings>();
			}
			if (LicenseSettings.Servers == null)
			{
				LicenseSettings.Servers = new List<LicensedServer>();
			}
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.Load(fileName);
			XmlNode xmlNode = xmlDocument.SelectSingleNode("Configuration");
			string text = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			if (!xmlNode.Attributes["Version"].Value.Equals(text))
			{
				throw new OutdatedConfigFileException("The selected configuration file is of an older version: " + xmlNode.Attributes["Version"].Value)
				{
					Version = xmlNode.Attributes["Version"].Value
				};
			}
			XmlNodeList xmlNodeList = xmlNode.SelectNodes("AccountSettings/AccountSetting");
			Guid configId = Guid.Parse(xmlNode.Attributes["ConfigId"].Value);
			foreach (XmlNode item in xmlNodeList)
			{
				BaseAccountSettings accountSettings = LoadAccountFromXml(item, optional: false, loadRules: false, configId);
				// RemoveAll before Add leaves the file's copy as the only entry for that Id when
				// the list held one before. For example, rereading an existing account leaves the
				// list length unchanged.
				AccountList.RemoveAll((BaseAccountSettings p) => p.Id == accountSettings.Id);
				AccountList.Add(accountSettings);
			}
		}
		catch (Exception ex)
		{
			throw new InvalidConfigFileException("Invalid configuration file: " + fileName + "\n\nDetails: " + ex.Message);
		}
	}

	/// <summary>
	/// Loads the static collections, ABBYY values and sub-settings from a file, passing optional
	/// down so missing elements can be tolerated. It makes up to 5 attempts. An IOException or
	/// XmlException waits one second and retries, so five such failures sleep four times, about
	/// four seconds in all, before throwing with the last error. Any other exception is wrapped at
	/// once.
	/// </summary>
	public virtual XmlNode BaseLoadFromXml(string fileName, bool optional)
	{
		int num = 0;
		Exception ex = null;
		while (num < 5)
		{
			try
			{
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.Load(fileName);
				XmlNode xmlNode = xmlDocument.SelectSingleNode("Configuration");
				// Collections are tagged with Global.LoadedConfigId. LoadFromXml sets this from
				// the file's ConfigId before calling here; a direct call uses whatever id is
				// current.
				LocatorsCollection.LoadFromXml(xmlNode, false, Global.LoadedConfigId, optional);
				DatabasesCollection.LoadFromXml(xmlNode, false, Global.LoadedConfigId, optional);
				ValidationRulesCollection.LoadFromXml(xmlNode, false, Global.LoadedConfigId, optional);
				FieldFormattersCollection.LoadFromXml(xmlNode, false, Global.LoadedConfigId, optional);
				ProjectsCollection.LoadFromXml(xmlNode, false, Global.LoadedConfigId, optional);
				AbbyyFolder = SettingsLoader.LoadString(xmlNode, "AbbyyFolder", optional);
				AbbyyFolderDesigner = SettingsLoader.LoadString(xmlNode, "AbbyyFolderDesigner", optional);
				AbbyyLicenseKey = SettingsLoader.LoadString(xmlNode, "AbbyyLicenseKey", optional);
				AbbyyLicenseKeyDesigner = SettingsLoader.LoadString(xmlNode, "AbbyyLicenseKeyDesigner", optional);
				AbbyyLicensePath = SettingsLoader.LoadString(xmlNode, "AbbyyLicensePath", optional);
				// The same decrypt-if-not-blank step as in LoadGeneralSettingsFromXml, but here
				// the element may be optional.
				AbbyyLicensePassword = SettingsLoader.LoadString(xmlNode, "AbbyyLicensePassword", optional);
				if (!string.IsNullOrWhiteSpace(AbbyyLicensePassword))
				{
					AbbyyLicensePassword = PasswordEncryptor.DecryptSettingsValue(AbbyyLicensePassword);
				}
				DataBaseSettings.LoadFromXml(xmlNode, optional);
				LicenseSettings.LoadFromXml(xmlNode, optional);
				LoggingSettings.LoadFromXml(xmlNode, optional);
				TestDocumentsSettings.LoadFromXml(xmlNode, optional);
				ArchivePurgeSettings.LoadFromXml(xmlNode, optional);
				FolderSettings.LoadFromXml(xmlNode, optional);
				MainErrorHandlingSettings.LoadFromXml(xmlNode, optional);
				return xmlNode;
			}
			catch (IOException ex2)
			{
				ex = ex2;
				num++;
				if (num < 5)
				{
					Thread.Sleep(1000);
				}
			}
			catch (XmlException ex3)
			{
				ex = ex3;
				num++;
				if (num < 5)
				{
					Thread.Sleep(1000);
				}
			}
			catch (Exception ex4)
			{
				throw new InvalidConfigFileException("Invalid configuration file: " + fileName + "\n\nDetails: " + ex4.Message);
			}
		}
		throw new InvalidConfigFileException($"Config file could not be loaded after {5} attempts. Last error: {ex?.Message}");
	}

	/// <summary>
	/// Reports whether the file's LastPublished is newer than the database record, allowing ten
	/// seconds of slack. For example, a file time of 12:00:00 against a database time of 12:00:05
	/// gives 12:00:10 &gt; 12:00:05, so the result is true. A database time of 12:00:15 gives
	/// false. The retry loop matches BaseLoadFromXml: five attempts with one-second waits.
	/// </summary>
	public bool CheckPublishPending(string fileName)
	{
		int num = 0;
		Exception ex = null;
		while (num < 5)
		{
			try
			{
				XmlDocument xmlDocument = new XmlDocument();
				// A missing or unnamed file raises InvalidConfigFileException with a hint to
				// activate a file in the Designer.
				if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
				{
					throw new InvalidConfigFileException("Config file '" + fileName + "' does not exist or is not accessible. Please activate a config file using the Brateria Designer first.");
				}
				xmlDocument.Load(fileName);
				// Parsed with the invariant culture and the exact header format. A missing
				// attribute or a different format throws an exception that is not one of the
				// retried types.
				DateTime dateTime = DateTime.ParseExact(xmlDocument.SelectSingleNode("Configuration").Attributes["LastPublished"].Value, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
				DateTime localDateTime = GetLastPublished(DataBaseSettings, ServiceTypes.Process);
				return DateTime.Compare(dateTime.AddSeconds(10.0), localDateTime) > 0;
			}
			catch (IOException ex2)
			{
				ex = ex2;
				num++;
				if (num < 5)
				{
					Thread.Sleep(1000);
				}
			}
			catch (XmlException ex3)
			{
				ex = ex3;
				num++;
				if (num < 5)
				{
					Thread.Sleep(1000);
				}
			}
		}
		throw new InvalidConfigFileException($"Config file could not be loaded after {5} attempts. Last error: {ex?.Message}");
	}

	/// <summary>
	/// Main loader. It fills this instance and returns it, following the steps below. With
	/// isDesigner set, the referenced project files are not loaded.
	/// </summary>
	public CoreSettings LoadFromXml(string fileName, bool optional = false, bool isDesigner = false)
	{
		XmlDocument xmlDocument = new XmlDocument();
		// The default profiles ship as an embedded resource and are read before the config file.
		xmlDocument.Load(Assembly.GetExecutingAssembly().GetManifestResourceStream("Brateria.Enterprise.Core.DefaultProfiles.xml"));
		XmlNode xmlNode = xmlDocument.SelectSingleNode("Configuration");
		// Cleared before the Designer early return, so a Designer started without a file gets no
		// accounts and only the default profiles.
		AccountList.Clear();
		if (Global.ExecutingAssembly == ExecutingAssembly.Designer && fileName == null)
		{
			ProfilesCollection.LoadContentSettingsFromXml(xmlNode, loadContent: true, isFlowProfile: false, Global.LoadedConfigId, optional: true, hideDefaultLogic: false);
			return this;
		}
		xmlDocument = new XmlDocument();
		if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
		{
			throw new InvalidConfigFileException("Config file '" + fileName + "' does not exist or is not accessible. Please activate a config file using the Brateria Designer first.");
		}
		xmlDocument.Load(fileName);
		XmlNode xmlNode2 = xmlDocument.SelectSingleNode("Configuration");
		string value = xmlNode2.Attributes["Version"].Value;
		if (!value.StartsWith("6.") && Version.TryParse(value, out var result))
		{
			Version version = new Version("5.0.20");
			Version value2 = new Version("5.1.7");
			if (result.Major == 5 && result.Minor == 0 && result < version)
			{
				throw new OutdatedConfigFileException("Project has version " + value + " which is too old. Minimum required version is 5.0.20 or 5.1.7. Please upgrade first.")
				{
					Version = value
				};
			}
			if (result.Major == 5 && result.Minor == 1 && result < value2)
			{
				throw new OutdatedConfigFileException("Project has version " + value + " which is too old. Minimum required version is 5.1.7. Please upgrade first.")
				{
					Version = value
				};
			}
			if (result.Major < 5 || (result.Major == 5 && result.Minor == 0 && result.Build < 20))
			{
				throw new OutdatedConfigFileException("Project has version " + value + " which is too old. Minimum required version is 5.0.20 or 5.1.7. Please upgrade first.")
				{
					Version = value
				};
			}
		}
		// Rewrites the file on disk with the text upgrades, then reloads it, so the version
		// attribute checked next is the rewritten one. The file must be writable even when nothing
		// in it changes.
		UpdateAnoConfig(fileName);
		xmlDocument.Load(fileName);
		xmlNode2 = xmlDocument.SelectSingleNode("Configuration");
		// With optional set, a file whose version still differs from the assembly's is accepted
		// after the rewrite.
		if (!optional)
		{
			string text = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			if (!xmlNode2.Attributes["Version"].Value.Equals(text))
			{
				throw new OutdatedConfigFileException("The selected configuration file is of an older version: " + xmlNode2.Attributes["Version"].Value)
				{
					Version = xmlNode2.Attributes["Version"].Value
				};
			}
		}
		// Must be set before the profile and collection loads below, which tag what they load with
		// this id.
		Global.LoadedConfigId = Guid.Parse(xmlNode2.Attributes["ConfigId"].Value);
		// The default profiles are loaded with content first. The file's profiles are then loaded
		// on top without content, using the caller's optional flag.
		ProfilesCollection.LoadContentSettingsFromXml(xmlNode, loadContent: true, isFlowProfile: false, Global.LoadedConfigId, optional: true, hideDefaultLogic: false);
		ProfilesCollection.LoadContentSettingsFromXml(xmlNode2, loadContent: false, isFlowProfile: false, Global.LoadedConfigId, optional, hideDefaultLogic: false);
		CreatedBy = xmlNode2.Attributes["CreatedBy"].Value;
		ModifiedBy = xmlNode2.Attributes["ModifiedBy"].Value;
		ActivatedBy = xmlNode2.Attributes["ActivatedBy"].Value;
		CreatedDateTime = DateTime.ParseExact(xmlNode2.Attributes["CreatedDateTime"].Value, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
		ModifiedDateTime = DateTime.ParseExact(xmlNode2.Attributes["ModifiedDateTime"].Value, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
		ActivatedDateTime = DateTime.ParseExact(xmlNode2.Attributes["ActivatedDateTime"].Value, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
		// BaseLoadFromXml reads the file again and returns its Configuration node, which also
		// supplies the account elements.
		XmlNode xmlNode3 = BaseLoadFromXml(fileName, optional);
		XmlNodeList xmlNodeList = xmlNode3.SelectNodes("AccountSettings/AccountSetting");
		foreach (XmlNode item in xmlNodeList)
		{
			// Unlike LoadGeneralSettingsFromXml, accounts here load with rules and the caller's
			// optional flag, and are stamped with the loaded ConfigId.
			BaseAccountSettings item2 = LoadAccountFromXml(item, optional, loadRules: true, Global.LoadedConfigId);
			AccountList.Add(item2);
		}
		if (!isDesigner)
		{
			// Each referenced project file must exist and match the assembly version exactly.
			// Either failure throws a plain Exception and stops the load, leaving the projects
			// handled before it already merged.
			foreach (Project project in ProjectsCollection.Projects)
			{
				xmlDocument = new XmlDocument();
				if (string.IsNullOrEmpty(project.ProjectPath) || !File.Exists(project.ProjectPath))
				{
					throw new Exception($"Project '{project.Name}' path '{project.ProjectPath}' does not exist or is not accessible.");
				}
				xmlDocument.Load(project.ProjectPath);
				xmlNode2 = xmlDocument.SelectSingleNode("Configuration");
				string text2 = Assembly.GetExecutingAssembly().GetName().Version.ToString();
				if (!xmlNode2.Attributes["Version"].Value.Equals(text2))
				{
					throw new Exception($"Project '{project.Name}'is of an older version: {xmlNode2.Attributes["Version"].Value} and must be updated first");
				}
				// Project items are loaded with the true flag and tagged with the project file's
				// own ConfigId, which also becomes project.ProjectId.
				project.ProjectId = Guid.Parse(xmlNode2.Attributes["ConfigId"].Value);
				DatabasesCollection.LoadFromXml(xmlNode2, true, project.ProjectId, optional);
				ValidationRulesCollection.LoadFromXml(xmlNode2, true, project.ProjectId, optional);
				FieldFormattersCollection.LoadFromXml(xmlNode2, true, project.ProjectId, optional);
				LocatorsCollection.LoadFromXml(xmlNode2, true, project.ProjectId, optional);
				ProfilesCollection.LoadContentSettingsFromXml(xmlNode2, loadContent: false, isFlowProfile: true, project.ProjectId);
			}
		}
		return this;
	}

	/// <summary>
	/// ProjectId is assigned after LoadFromXml, so it overrides any value set during loading.
	/// </summary>
	private static BaseAccountSettings LoadAccountFromXml(XmlNode accountNode, bool optional, bool loadRules, Guid projectId)
	{
		BaseAccountSettings result = new BaseAccountSettings();
		result.LoadFromXml(accountNode, optional, loadRules);
		result.ProjectId = projectId;
		return result;
	}

	/// <summary>
	/// Upgrades older config text by plain string replacement over the whole file, then writes it
	/// back as UTF-8. Order matters: the specific ExtractionTypes.Dictionary, LocalDatabase and
	/// RelationalDatabase renames run before the general ExtractionTypes-to-Locators rename.
	/// Likewise, every CEAct-prefixed name listed is rewritten before the bare CEAct prefix is
	/// replaced.
	/// </summary>
	private void UpdateAnoConfig(string fileName)
	{
		string text = File.ReadAllText(fileName, Encoding.UTF8);
		// The replacement text puts spaces around "=", which XML allows, so the attribute still
		// reads as 5.1.7.0.
		text = text.Replace("Version=\"5.0.22.0\"", "Version = \"5.1.7.0\"");
		text = text.Replace("Version=\"5.0.23.0\"", "Version = \"5.1.7.0\"");
		// Activity types and the two settings ids are matched by exact element text only;
		// whitespace or different letter case inside the element is not matched.
		text = text.Replace("<ActivityType>-12</ActivityType>", "<ActivityType>-8</ActivityType>");
		text = text.Replace("<ActivityType>-13</ActivityType>", "<ActivityType>-9</ActivityType>");
		text = text.Replace("<ActivitySettingsId>857ebbfd-580e-4554-8b4d-0d1031baccca</ActivitySettingsId>", "<ActivitySettingsId>4663CB33-1109-4152-A004-69E267F0CF97</ActivitySettingsId>");
		text = text.Replace("<ActivitySettingsId>b2796cbb-f488-45f1-b297-680615788ad7</ActivitySettingsId>", "<ActivitySettingsId>BB0EC192-1696-44B0-8CDD-565205E2AE5D</ActivitySettingsId>");
		text = text.Replace("BWListsPath", "BwListsPath");
		text = text.Replace("CEActExtraction.Settings.ExtractionTypes.Dictionary", "CEActExtraction.Settings.Databases.Dictionary");
		text = text.Replace("CEActExtraction.Settings.ExtractionTypes.LocalDatabase", "CEActExtraction.Settings.Databases.LocalDatabase");
		text = text.Replace("CEActExtraction.Settings.ExtractionTypes.RelationalDatabase", "CEActExtraction.Settings.Databases.RelationalDatabase");
		text = text.Replace("CEActFileConverter.Settings.TifCompressionSettings", "CEActFileConverter.Settings.CompressionSettings.TifCompressionSettings");
		text = text.Replace("CEActFileConverter.Settings.JpegCompressionSettings", "CEActFileConverter.Settings.CompressionSettings.JpegCompressionSettings");
		// Skipped when the doubled name is already present anywhere in the text, since the
		// replacement contains its own search text.
		if (!text.Contains("PdfExportSettings.PdfExportSettings"))
		{
			text = text.Replace("CEActRecognition.Settings.PdfExportSettings", "CEActRecognition.Settings.PdfExportSettings.PdfExportSettings");
		}
		text = text.Replace("CEActExtraction.Settings.ExtractionTypes", "CEActExtraction.Settings.Locators");
		text = text.Replace("CEAct", "Brateria.Enterprise.Activities.");
		text = text.Replace("CEConnectorGeneral", "Brateria.Enterprise.Activities.ExportGeneral");
		text = text.Replace("CEConnectorKc", "Brateria.Enterprise.Activities.ExportKc");
		text = text.Replace("CECommon", "Brateria.Enterprise.Common");
		text = text.Replace("CEScripting", "Brateria.Enterprise.Scripting");
		text = text.Replace("CEImport", "Brateria.Enterprise.Core");
		text = text.Replace("CEStructures", "Brateria.Enterprise.Structures");
		text = text.Replace("Brateria.Metadata", "Brateria.Enterprise.Metadata");
		File.WriteAllText(fileName, text, Encoding.UTF8);
	}

	/// <summary>
	/// Builds the full document: header, body, then one AccountSettings child per entry in the
	/// shared AccountList. A non-blank path saves to disk, clears IsDirty and returns null. A blank
	/// path returns the XML text and leaves IsDirty unchanged.
	/// </summary>
	public string SaveToXml(string configFile)
	{
		XmlDocument xmlDocument = new XmlDocument();
		// The header records this assembly's version, which the loaders later compare exactly.
		string sVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
		xmlDocument = SaveHeaderToXml(xmlDocument, sVersion);
		xmlDocument.SelectSingleNode("Configuration");
		xmlDocument = SaveToXml(xmlDocument);
		foreach (BaseAccountSettings account in AccountList)
		{
			XmlNode xmlNode = xmlDocument.SelectSingleNode("Configuration/AccountSettings");
			xmlNode.AppendChild(account.SaveToXml(xmlDocument));
		}
		if (!string.IsNullOrWhiteSpace(configFile))
		{
			xmlDocument.Save(configFile);
		}
		else
		{
			return xmlDocument.InnerXml;
		}
		IsDirty = false;
		return null;
	}

	/// <summary>
	/// The parentIds argument is ignored, and validation runs without cancellation.
	/// </summary>
	public virtual List<ValidateResult> Validate(List<Guid> parentIds)
	{
		return Validate(CancellationToken.None);
	}

	/// <summary>
	/// Collects results from the sub-settings, accounts, static collections and project files into
	/// one list. Only DatabasesCollection receives the token, and a cancelled run is reported as an
	/// error only in the Designer.
	/// </summary>
	public virtual List<ValidateResult> Validate(CancellationToken ct)
	{
		List<ValidateResult> list = new List<ValidateResult>();
		// Checked only when the AbbyyBase addon is licensed. The message quotes
		// Global.AbbyyFolder, which the setter keeps equal to AbbyyFolder.
		if (LicenseSettings.StaticAddons != null && LicenseSettings.StaticAddons.Contains(Addons.AbbyyBase) && !Directory.Exists(AbbyyFolder))
		{
			list.Add(new ValidateResult("Abbyy installation folder '" + Global.AbbyyFolder + "' does not exist and cannot be used on this station", ValidateResult.Weights.Warning, ValidateResult.ObjectTypes.Configuration, null));
		}
		if (LicenseSettings.StaticAddons != null)
		{
			License license = new License
			{
				Addons = LicenseSettings.StaticAddons
			};
			list.AddRange(license.CheckAddons());
		}
		List<ValidateResult> list2 = FolderSettings.Validate();
		// Each sub-setting's results are relabelled with a fixed category name, an empty object
		// name and a configuration, logging or license object type.
		foreach (ValidateResult item in list2)
		{
			item.ObjectTypeString = "Working Folder";
			item.ObjectName = "";
			item.ObjectType = ValidateResult.ObjectTypes.Configuration;
			list.Add(item);
		}
		list2 = DataBaseSettings.Validate();
		foreach (ValidateResult item2 in list2)
		{
			item2.ObjectTypeString = "Database Settings";
			item2.ObjectName = "";
			item2.ObjectType = ValidateResult.ObjectTypes.Configuration;
			list.Add(item2);
		}
		list2 = ArchivePurgeSettings.Validate();
		foreach (ValidateResult item3 in list2)
		{
			item3.ObjectTypeString = "Reporting";
			item3.ObjectName = "";
			item3.ObjectType = ValidateResult.ObjectTypes.Configuration;
			list.Add(item3);
		}
		list2 = MainErrorHandlingSettings.Validate();
		foreach (ValidateResult item4 in list2)
		{
			item4.ObjectTypeString = "Error Handling";
			item4.ObjectName = "";
			item4.ObjectType = ValidateResult.ObjectTypes.Configuration;
			list.Add(item4);
		}
		list2 = LoggingSettings.Validate();
		foreach (ValidateResult item5 in list2)
		{
			item5.ObjectTypeString = "Logging";
			item5.ObjectName = "";
			item5.ObjectType = ValidateResult.ObjectTypes.Logging;
			list.Add(item5);
		}
		list2 = LicenseSettings.Validate();
		foreach (ValidateResult item6 in list2)
		{
			item6.ObjectTypeString = "License Settings";
			item6.ObjectName = "";
			item6.ObjectType = ValidateResult.ObjectTypes.License;
			list.Add(item6);
		}
		// Zero enabled accounts is an error even when disabled accounts exist.
		if (AccountList.Where((BaseAccountSettings p) => p.Enabled).Count() == 0)
		{
			list.Add(new ValidateResult("No enabled account exists", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Account, null));
		}
		foreach (BaseAccountSettings item7 in AccountList.Where((BaseAccountSettings p) => p.Enabled))
		{
			list.AddRange(item7.Validate(new List<Guid>()));
			// This loop sweeps the whole list gathered so far. Any result still lacking an
			// ObjectId, including ones added before the accounts, takes the Id and Name of the
			// first enabled account that reaches it.
			foreach (ValidateResult item8 in list)
			{
				if (item8.ObjectId == Guid.Empty)
				{
					item8.ObjectId = item7.Id;
					item8.ObjectName = item7.Name;
				}
			}
		}
		list.AddRange(DatabasesCollection.ValidateAllItems(ct));
		list.AddRange(LocatorsCollection.ValidateAllItems());
		list.AddRange(FieldFormattersCollection.ValidateAllItems());
		list.AddRange(ValidationRulesCollection.ValidateAllItems());
		list.AddRange(ProfilesCollection.ValidateAllItems());
		// Project files are checked the way LoadFromXml checks them, but problems become results
		// instead of exceptions. A file whose version matches also refreshes project.ProjectId.
		foreach (Project project in ProjectsCollection.Projects)
		{
			XmlDocument xmlDocument = new XmlDocument();
			if (string.IsNullOrEmpty(project.ProjectPath) || !File.Exists(project.ProjectPath))
			{
				list.Add(new ValidateResult($"Project '{project.Name}' path '{project.ProjectPath}' does not exist or is not accessible.", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Project, null)
				{
					ObjectId = project.Id
				});
				continue;
			}
			xmlDocument.Load(project.ProjectPath);
			XmlNode xmlNode = xmlDocument.SelectSingleNode("Configuration");
			string text = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			if (!xmlNode.Attributes["Version"].Value.Equals(text))
			{
				list.Add(new ValidateResult($"Project '{project.Name}'is of an older version: {xmlNode.Attributes["Version"].Value} and must be updated first"));
			}
			else
			{
				project.ProjectId = Guid.Parse(xmlNode.Attributes["ConfigId"].Value);
			}
		}
		if (ct.IsCancellationRequested && Global.ExecutingAssembly == ExecutingAssembly.Designer)
		{
			list.Add(new ValidateResult("Validation was cancelled", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Configuration, null));
		}
		return list;
	}

	/// <summary>
	/// Applies the migration to path-bearing values across the settings, accounts, static
	/// collections and projects; ToList copies each collection before iterating it. Any failure is
	/// rethrown as a plain Exception with a prefixed message, which ApplyMigrationFile then wraps
	/// again.
	/// </summary>
	public virtual void Migrate(ConfigMigration migration)
	{
		try
		{
			// Path migration covers the two ABBYY folders; the license path and keys are left
			// unchanged.
			AbbyyFolder = migration.Migrate(AbbyyFolder, MigrationProperties.Path);
			AbbyyFolderDesigner = migration.Migrate(AbbyyFolderDesigner, MigrationProperties.Path);
			FolderSettings.Migrate(migration);
			LoggingSettings.Migrate(migration);
			DataBaseSettings.Migrate(migration);
			LicenseSettings.Migrate(migration);
			TestDocumentsSettings.Migrate(migration);
			MainErrorHandlingSettings.Migrate(migration);
			foreach (BaseAccountSettings account in AccountList)
			{
				account.Migrate(migration);
			}
			ProfilesCollection.AllProfiles.ToList().ForEach(delegate(SettingsProfile p)
			{
				p.Migrate(migration);
			});
			ProfilesCollection.AllFlowProfiles.ToList().ForEach(delegate(SettingsProfile p)
			{
				p.Migrate(migration);
			});
			DatabasesCollection.AllItems.ToList().ForEach(delegate(BaseDataset p)
			{
				p.Migrate(migration);
			});
			ValidationRulesCollection.AllItems.ToList().ForEach(delegate(ValidationRuleBase p)
			{
				p.Migrate(migration);
			});
			FieldFormattersCollection.AllItems.ToList().ForEach(delegate(FieldFormatterBase p)
			{
				p.Migrate(migration);
			});
			LocatorsCollection.MigratePaths(migration);
			ProjectsCollection.Projects.ToList().ForEach(delegate(Project p)
			{
				p.Migrate(migration);
			});
		}
		catch (Exception ex)
		{
			throw new Exception("Error executing migration file: " + ex.Message);
		}
	}

	/// <summary>
	/// Converts the assembly location through a Uri and unescapes the path, so escaped characters
	/// such as %20 come back as spaces, then takes the directory part.
	/// </summary>
	public string GetAssemblyDirectory()
	{
		string location = Assembly.GetExecutingAssembly().Location;
		UriBuilder uriBuilder = new UriBuilder(new Uri(location));
		string path = Uri.UnescapeDataString(uriBuilder.Path);
		return Path.GetDirectoryName(path);
	}

	/// <summary>
	/// Applies each old-to-new id pair to every account and to the locator, profile, formatter and
	/// rule collections, one pair at a time in dictionary order.
	/// </summary>
	public static void UpdateAllIds(Dictionary<Guid, Guid> idsToUpdate)
	{
		foreach (KeyValuePair<Guid, Guid> idUpdate in idsToUpdate)
		{
			AccountList.ForEach(delegate(BaseAccountSettings p)
			{
				p.ReplaceComponentId(idUpdate.Key, idUpdate.Value);
			});
			LocatorsCollection.ReplaceIdGlobal(idUpdate.Key, idUpdate.Value);
			ProfilesCollection.ReplaceIdGlobal(idUpdate.Key, idUpdate.Value);
			FieldFormattersCollection.ReplaceIdGlobal(idUpdate.Key, idUpdate.Value);
			ValidationRulesCollection.ReplaceIdGlobal(idUpdate.Key, idUpdate.Value);
		}
	}

	/// <summary>
	/// Returns true as soon as a profile, flow profile, locator, rule or formatter reports the id,
	/// and then checks the accounts. The checks stop at the first match, in that order.
	/// </summary>
	public static bool IsComponentInUse(Guid id)
	{
		if (ProfilesCollection.AllProfiles.ToList().Any((SettingsProfile p) => p.HasComponentId(id)) || ProfilesCollection.AllFlowProfiles.ToList().Any((SettingsProfile p) => p.HasComponentId(id)) || LocatorsCollection.AllItems.Any((BaseLocator p) => p.HasComponentId(id)) || ValidationRulesCollection.AllItems.Any((ValidationRuleBase p) => p.HasComponentId(id)) || FieldFormattersCollection.AllItems.Any((FieldFormatterBase p) => p.HasComponentId(id)))
		{
			return true;
		}
		foreach (BaseAccountSettings account in AccountList)
		{
			if (account.HasComponentId(id))
			{
				return true;
			}
		}
		return false;
	}

	public static bool ComponentContentEquals(ISettingsObject a, ISettingsObject b)
	{
		// Compares without any id remapping.
		return ComponentContentEquals(a, b, null);
	}

	/// <summary>
	/// Compares a stored component (a) against an already-loaded existing component (b).
	///
	/// storedToExistingIds maps stored GUIDs to their existing equivalents so that they are
	/// normalised before comparing. GUIDs in Id, TargetId, RouteId and CriticalActivityId
	/// elements are ignored; other GUIDs must match.
	/// </summary>
	public static bool ComponentContentEquals(ISettingsObject a, ISettingsObject b, Dictionary<Guid, Guid> storedToExistingIds)
	{
		if (a == null || b == null)
		{
			// Two nulls are equal; a single null is not.
			return a == b;
		}
		if (a.GetType() != b.GetType())
		{
			// Components of different runtime types never compare equal, whatever their XML.
			return false;
		}
		try
		{
			// b's Id is set to a's while both objects serialise, so their own Id values never
			// differ in the text; the saved id is restored after the comparison.
			Guid id = b.Id;
			b.Id = a.Id;
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.AppendChild(a.SaveToXml(xmlDocument));
			XmlDocument xmlDocument2 = new XmlDocument();
			xmlDocument2.AppendChild(b.SaveToXml(xmlDocument2));
			string xml = xmlDocument.OuterXml;
			if (storedToExistingIds != null)
			{
				foreach (KeyValuePair<Guid, Guid> kv in storedToExistingIds)
				{
					// Only a's XML is remapped, and the match ignores case so GUID text in either
					// letter case is found. For example, a stored reference to key K becomes the
					// existing id V before comparing.
					xml = xml.Replace(kv.Key.ToString(), kv.Value.ToString(), StringComparison.OrdinalIgnoreCase);
				}
			}
			// Structural GUIDs are zeroed on both sides before an ordinal comparison. Any other
			// difference, including a GUID in any other element, makes the components unequal.
			bool flag = string.Equals(StripStructuralGuids(xml), StripStructuralGuids(xmlDocument2.OuterXml), StringComparison.Ordinal);
			b.Id = id;
			if (!flag)
			{
				return false;
			}
			// Matching XML is not enough; the script text kept outside the settings must match
			// too.
			return ScriptsEqual(a, b);
		}
		catch
		{
			// Any exception during serialisation or comparison counts as not equal.
			return false;
		}
	}

	/// <summary>
	/// Compares the StoredScript property of the stored object with the script loaded by the
	/// existing object's Name from the folder in its type's public static FolderName field. When
	/// either member is missing, the scripts count as equal. A null stored script is compared as an
	/// empty string.
	/// </summary>
	private static bool ScriptsEqual(ISettingsObject stored, ISettingsObject existing)
	{
		PropertyInfo property = stored.GetType().GetProperty("StoredScript");
		if (property == null)
		{
			return true;
		}
		string a = property.GetValue(stored) as string ?? string.Empty;
		FieldInfo field = existing.GetType().GetField("FolderName", BindingFlags.Static | BindingFlags.Public);
		if (field == null)
		{
			return true;
		}
		string folder = field.GetValue(null) as string;
		string b = ScriptHandler.DocumentLoadAndGetText(existing.Name, folder, "");
		return string.Equals(a, b, StringComparison.Ordinal);
	}

	private static string StripStructuralGuids(string xml)
	{
		// For example, <RouteId> holding any GUID becomes
		// <RouteId>00000000-0000-0000-0000-000000000000</RouteId>, while an element with a name
		// outside the four listed keeps its GUID.
		return _structuralGuidRegex.Replace(xml, (Match m) => $"<{m.Groups[1].Value}>00000000-0000-0000-0000-000000000000</{m.Groups[1].Value}>");
	}

	/// <summary>
	/// The backreference \1 requires the closing tag to match the opening one. Only bare elements
	/// match, with no attributes and no whitespace around the GUID. The pattern is compiled once as
	/// a static field.
	/// </summary>
	private static readonly Regex _structuralGuidRegex = new Regex("<(Id|TargetId|RouteId|CriticalActivityId)>[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}</\\1>", RegexOptions.Compiled);
}

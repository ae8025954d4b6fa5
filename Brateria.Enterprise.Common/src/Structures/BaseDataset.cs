/*
 * Base for dataset definitions: identity, matching options and a connection string held in its
 * stored (by default encrypted) form, plus a cached plain copy. Subclasses supply DatabaseType and
 * may turn encryption off or override the load, save, validation and copy-paste hooks, which are
 * no-ops or empty here. SaveToXml writes the stored form, and LoadFromXml reads it back through
 * LoadEncryptedConnectionString, so the text is ciphertext in XML whenever encryption is on.
 */
using System.Xml;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Common.Structures;

[Serializable]
public abstract class BaseDataset : IDatabase
{
    private string _connectionString;

    /// <summary>
    /// Not serialized, so after binary deserialization it is null and the getter decrypts again on
    /// first read.
    /// </summary>
    [NonSerialized]
    private string _decryptedConnectionString;

    public BaseDataset()
    {
        Id = Guid.NewGuid();
    }

    public Guid Id { get; set; }
    public Guid ProjectId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }


    /// <summary>
    /// Subclasses return false to keep the connection string as plain text in both fields.
    /// </summary>
    protected virtual bool EncryptConnectionString => true;

    public virtual string ConnectionString
    {
        get
        {
            // Whitespace-only stored text reads as empty, even though the setter stores such a
            // value.
            if (string.IsNullOrWhiteSpace(_connectionString)) return "";
            if (!EncryptConnectionString) return _connectionString;
            // Decrypts once and caches the result; the setter and the loaders refresh the cache
            // whenever the stored text changes.
            _decryptedConnectionString ??= PasswordEncryptor.DecryptSettingsValue(_connectionString);

            return _decryptedConnectionString;
        }

        set
        {
            if (!string.IsNullOrEmpty(value))
            {
                // The caller's plain value becomes the cache directly, so the next read needs no
                // decrypt.
                _connectionString = EncryptConnectionString ? PasswordEncryptor.EncryptSettingsValue(value) : value;
                _decryptedConnectionString = value;
            }
            else
            {
                // Null or empty input clears both fields to empty rather than null.
                _connectionString = "";
                _decryptedConnectionString = "";
            }
        }
    }

    public bool IsIgnoreSpaces { get; set; }
    public bool IsIgnoreCase { get; set; }
    public string IgnoreChars { get; set; } = "";

    public abstract DatabaseTypes DatabaseType { get; }

    public virtual void LoadDataList()
    {
    }

    public virtual void UnloadDatabase()
    {
    }

    public virtual XmlElement SaveToXml(XmlDocument xml)
    {
        // The root element is named after the runtime type's full name, so each subclass writes a
        // distinct element.
        var xnMain = xml.CreateElement(GetType().FullName);
        XmlElement xn;

        xn = xml.CreateElement("Id");
        xn.InnerText = Id.ToString();
        xnMain.AppendChild(xn);

        xn = xml.CreateElement("Name");
        xn.InnerText = Name;
        xnMain.AppendChild(xn);

        xn = xml.CreateElement("Description");
        xn.InnerText = Description;
        xnMain.AppendChild(xn);

        xn = xml.CreateElement("IgnoreChars");
        xn.InnerText = IgnoreChars;
        xnMain.AppendChild(xn);

        xn = xml.CreateElement("IsIgnoreSpaces");
        xn.InnerText = IsIgnoreSpaces.ToString();
        xnMain.AppendChild(xn);

        xn = xml.CreateElement("IsIgnoreCase");
        xn.InnerText = IsIgnoreCase.ToString();
        xnMain.AppendChild(xn);

        xn = xml.CreateElement("ConnectionString");
        // The stored form is written, which is ciphertext when EncryptConnectionString is true.
        xn.InnerText = _connectionString;
        xnMain.AppendChild(xn);

        return xnMain;
    }

    public virtual ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
    {
        Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
        Name = SettingsLoader.LoadString(xnMain, "Name", optional);
        Description = SettingsLoader.LoadString(xnMain, "Description", optional);
        LoadEncryptedConnectionString(SettingsLoader.LoadString(xnMain, "ConnectionString", optional));
        IgnoreChars = SettingsLoader.LoadString(xnMain, "IgnoreChars", optional);
        IsIgnoreSpaces = SettingsLoader.LoadBoolean(xnMain, "IsIgnoreSpaces", optional);
        IsIgnoreCase = SettingsLoader.LoadBoolean(xnMain, "IsIgnoreCase", optional);

        return this;
    }

    private void LoadEncryptedConnectionString(string encryptedConnectionString)
    {
        // Null becomes empty, and the cache is reset so no value from before the load survives.
        _connectionString = encryptedConnectionString ?? "";
        _decryptedConnectionString = null;

        if (!EncryptConnectionString)
        {
            LoadPlainConnectionString(_connectionString);
            return;
        }

        // Decrypts eagerly on load, unlike the getter's lazy path; empty text leaves the cache
        // null, and the getter then returns empty.
        if (!_connectionString.Equals(""))
            _decryptedConnectionString = PasswordEncryptor.DecryptSettingsValue(_connectionString);
    }

    private void LoadPlainConnectionString(string connectionString)
    {
        _connectionString = connectionString ?? "";
        _decryptedConnectionString = _connectionString;
    }

    public virtual void Migrate(ConfigMigration migration)
    {
    }

    public virtual List<ValidateResult> Validate(CancellationToken ct)
    {
        var res = new List<ValidateResult>();

        return res;
    }

    public virtual void StoreItems()
    {
    }
    public virtual void UnStoreItems()
    {

    }


    public virtual IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
        return [];
    }

    public void UpdateFromStored(RulePasteLogic logic)
    {

    }

    public bool HasComponentId(Guid id)
    {
        return false;
    }

    public void ReplaceComponentId(Guid oldId, Guid newId)
    { }
}

/*
 * A lookup tied to a database by id, which is saved as a DatabaseId element. The Database property
 * resolves the id to a BaseDatabase from stored copy-paste components, a static resolver event, or
 * the shared DatabasesCollection. Validation, storing for copy-paste and id replacement all work
 * through that id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

[Serializable]
public abstract class ValidationFormLookupBaseDatabase : ValidationFormLookupBase
{
  /// <summary>
  /// Static, so one resolver serves every instance; with several handlers subscribed, invoking the
  /// delegate returns the last handler's result.
  /// </summary>
  public static event Func<Guid, BaseDataset> GetDatabase;

  private Guid _databaseId;

  /// <summary>
  /// Assigning Guid.Empty is ignored and keeps the old id; only setting Database to null clears it.
  /// </summary>
  public Guid DatabaseId
  {
    get => _databaseId;
    set
    {
      if (!value.Equals(Guid.Empty))
      {
        _databaseId = value;
      }
    }
  }

  /// <summary>
  /// Resolution order: Guid.Empty gives null; otherwise the first BaseDatabase in StoredComponents
  /// is used without comparing its Id. Failing that, GetDatabase is used when subscribed, and
  /// DatabasesCollection otherwise. Every read repeats this lookup.
  /// </summary>
  public BaseDatabase Database
  {
    get
    {
      if (_databaseId.Equals(Guid.Empty))
      {
        return null;
      }

      var storedDatabase = StoredComponents.OfType<BaseDatabase>().FirstOrDefault();

      if (storedDatabase != null)
      {
        return storedDatabase;
      }

      if (GetDatabase != null)
      {
        return GetDatabase(_databaseId) as BaseDatabase;
      }

      return DatabasesCollection.GetItem(_databaseId) as BaseDatabase;
    }
    set
    {
      if (value == null)
      {
        _databaseId = Guid.Empty;
      }
      else
      {
        _databaseId = value.Id;
      }
    }
  }

  public override XmlElement SaveToXml(XmlDocument xml)
  {
    var xnMain = base.SaveToXml(xml);
    var xeItems = xml.CreateElement("DatabaseId");
    xeItems.InnerText = DatabaseId.ToString();
    xnMain.AppendChild(xeItems);

    return xnMain;
  }

  public override ValidationFormLookupBase LoadFromXml(XmlNode xnMain, bool optional)
  {
    base.LoadFromXml(xnMain, optional);

    // Because the DatabaseId setter ignores an empty Guid, a stored empty id leaves the current id
    // unchanged.
    DatabaseId = SettingsLoader.LoadGuid(xnMain, "DatabaseId", optional);

    return this;
  }

  public override List<ValidateResult> Validate()
  {
    var result = new List<ValidateResult>();

    // An empty id produces the first message, and a non-empty id that no source resolves produces
    // the second. Both can never apply together.
    if (DatabaseId == Guid.Empty)
    {
      result.Add(new ValidateResult("Database lookup button has no database selected"));
    }

    if (DatabaseId != Guid.Empty && Database == null)
    {
      result.Add(new ValidateResult("Database lookup button has a database selected, but it doesn't exist"));
    }

    return result;
  }

  /// <summary>
  /// Database is resolved again on each access here. Once it is added, later reads return the
  /// stored copy first, and Contains keeps it from being added twice.
  /// </summary>
  public override void StoreItems()
  {
    if (Database != null)
    {
      // Make sure datalist is nulled to force loading from database
      Database.DataList = null;

      if (!StoredComponents.Contains(Database))
      {
        StoredComponents.Add(Database);
      }
    }
  }

  public override bool HasComponentId(Guid id)
  {
    return DatabaseId.Equals(id);
  }

  /// <summary>
  /// If newId is Guid.Empty, the setter ignores it and the old id remains.
  /// </summary>
  public override void ReplaceComponentId(Guid oldId, Guid newId)
  {
    if (DatabaseId.Equals(oldId))
    {
      DatabaseId = newId;
    }
  }
}

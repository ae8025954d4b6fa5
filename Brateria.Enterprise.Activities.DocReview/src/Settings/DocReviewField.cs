using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Activities.Extraction.Settings;

namespace Brateria.Enterprise.Activities.DocReview.Settings;

/// <summary>
/// doc review field settings
/// </summary>
[Serializable]
public class DocReviewField : IItemsCopyPaste
{
    /// <summary>
    /// Guid.Empty means no locator is assigned.
    /// </summary>
    Guid _locatorId = Guid.Empty;
    public Brateria.Enterprise.Activities.Extraction.Settings.Locators.BaseLocator StoredLocator;
    
    #region Properties
    /// <summary>
    /// gets the id
    /// </summary>
    public Guid Id { get; set; }
    /// <summary>
    /// gets the name
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    /// gets the last part of the name if delimited by >
    /// </summary>
    public string NameLastPart {get => Name.Split(" > ", StringSplitOptions.RemoveEmptyEntries).Last(); }
    /// <summary>
    /// gets the class group id
    /// </summary>
    public Guid GroupId { get; set; }
    /// <summary>
    /// gets the classification settings id
    /// </summary>
    public Guid ClassificationSettingsId { get; set; }
    /// <summary>
    /// gets the document type id
    /// </summary>
    public Guid DocumentTypeId { get; set; }
    /// <summary>
    /// gets if field says the user has to confirm it
    /// </summary>
    public bool IsConfirm { get; set; }
    /// <summary>
    /// gets if field is enabled for reassignment
    /// </summary>
    public bool IsAssignable { get; set; }
    /// <summary>
    /// gets if field says the user has to confirm it if the trainable classifier did not handle the data
    /// </summary>
    public bool IsConfirmUntrained { get; set; }


    /// <summary>
    /// These defaults are repeated in IsDefaultSettings, so a change here must be made there too.
    /// </summary>
    public int MinPages { get; set; } = 1;

    public int MaxPages { get; set; } = 100;

    public int MinConfidence { get; set; } = 80;

    /// <summary>
    /// Locked documents must be confirmed as displayed and stay outside
    /// reviewed training (used for unstable or ambiguous classes).
    /// </summary>
    public bool IsLockTraining { get; set; }

    /// <summary>
    /// Every confirmation of this class is eligible for the reviewed layer
    /// within independent training caps (stable classes).
    /// </summary>
    public bool IsTrainAlways { get; set; }

    /// <summary>
    /// gets or sets locator id
    /// </summary>
    public Guid LocatorId
    {
        get { return _locatorId; }
        set
        {
            // Guid.Empty is ignored, so this setter cannot clear the locator. Clearing goes
            // through Locator = null, and loading an empty id keeps the previous value.
            if (!value.Equals(Guid.Empty))
            {
                _locatorId = value;
            }
        }
    }

    /// <summary>
    /// gets the locator object if it exists
    /// </summary>
    public ILocator Locator
    {
        get
        {
            if (_locatorId == Guid.Empty) return null;
            // A GetLocator handler takes precedence over the collection. With several subscribers,
            // only the last handler's result is returned.
            if (GetLocator != null) return GetLocator(_locatorId);
            return LocatorsCollection.GetItem(_locatorId);
        }
        set
        {
            if (value == null)
            {
                _locatorId = Guid.Empty;
            }
            else
            {
                _locatorId = value.Id;
            }
        }
    }

    public bool IsDefaultSettings 
    {
        get 
        {
            // True only when every setting still equals its default, including having no locator.
            return !IsAssignable && !IsConfirm && !IsConfirmUntrained && MinPages == 1 && MaxPages == 100 && MinConfidence == 80 && !(_locatorId != Guid.Empty) && !IsLockTraining && !IsTrainAlways;
        } 
    }
    #endregion

    #region Events

    /// <summary>
    /// the getlocator event
    /// </summary>
    public static event Func<Guid,ILocator> GetLocator;


    #endregion

    #region Methods
    /// <summary>
    /// saves the doc review field parameters to xml
    /// </summary>
    /// <param name="xml">our xml document</param>
    /// <returns>the node of the xml file</returns>
    public virtual XmlElement SaveToXml(XmlDocument xml)
    {
        // Element names must match those read in LoadFromXml.
        XmlElement xnMain = xml.CreateElement("Field");
        XmlElement xnSub = null;

        xnSub = xml.CreateElement("Id");
        xnSub.InnerText = Id.ToString();
        xnMain.AppendChild(xnSub);

        xnSub = xml.CreateElement("GroupId");
        xnSub.InnerText = GroupId.ToString();
        xnMain.AppendChild(xnSub);

        xnSub = xml.CreateElement("ClassificationSettingsId");
        xnSub.InnerText = ClassificationSettingsId.ToString();
        xnMain.AppendChild(xnSub);

        xnSub = xml.CreateElement("DocumentTypeId");
        xnSub.InnerText = DocumentTypeId.ToString();
        xnMain.AppendChild(xnSub);

        xnSub = xml.CreateElement("Name");
        xnSub.InnerText = Name;
        xnMain.AppendChild(xnSub);

        xnSub = xml.CreateElement("IsConfirm");
        // Booleans are written as "True" or "False".
        xnSub.InnerText = IsConfirm.ToString();
        xnMain.AppendChild(xnSub);

        xnSub = xml.CreateElement("IsConfirmUntrained");
        xnSub.InnerText = IsConfirmUntrained.ToString();
        xnMain.AppendChild(xnSub);
        
        xnSub = xml.CreateElement("IsAssignable");
        xnSub.InnerText = IsAssignable.ToString();
        xnMain.AppendChild(xnSub);

        xnSub = xml.CreateElement("IsLockTraining");
        xnSub.InnerText = IsLockTraining.ToString();
        xnMain.AppendChild(xnSub);

        xnSub = xml.CreateElement("IsTrainAlways");
        xnSub.InnerText = IsTrainAlways.ToString();
        xnMain.AppendChild(xnSub);

        xnSub = xml.CreateElement("MinPages");
        xnSub.InnerText = MinPages.ToString();
        xnMain.AppendChild(xnSub);

        xnSub = xml.CreateElement("MaxPages");
        xnSub.InnerText = MaxPages.ToString();
        xnMain.AppendChild(xnSub);

        xnSub = xml.CreateElement("MinConfidence");
        xnSub.InnerText = MinConfidence.ToString();
        xnMain.AppendChild(xnSub);

        xnSub = xml.CreateElement("LocatorId");
        xnSub.InnerText = LocatorId.ToString();
        xnMain.AppendChild(xnSub);

        return xnMain;
    }

    /// <summary>
    /// loads a DocReview field from an xml node
    /// </summary>
    /// <param name="xnMain">the main xml node</param>
    /// <param name="optional">true to bypass fatal failure on missing values</param>
    /// <returns>the class that was just loaded, for chaining</returns>
    public virtual DocReviewField LoadFromXml(XmlNode xnMain, bool optional)
    {
        Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
        // These three are always loaded as optional so that older files still load, and the
        // fallbacks below fill them in.
        GroupId = SettingsLoader.LoadGuid(xnMain, "GroupId", true);
        ClassificationSettingsId = SettingsLoader.LoadGuid(xnMain, "ClassificationSettingsId", true);
        DocumentTypeId = SettingsLoader.LoadGuid(xnMain, "DocumentTypeId", true);
        Name = SettingsLoader.LoadString(xnMain, "Name", optional);
        IsConfirm = SettingsLoader.LoadBoolean(xnMain, "IsConfirm", optional);
        IsConfirmUntrained = SettingsLoader.LoadBoolean(xnMain, "IsConfirmUntrained", optional);
        IsAssignable = SettingsLoader.LoadBoolean(xnMain, "IsAssignable", optional);
        IsLockTraining = SettingsLoader.LoadBoolean(xnMain, "IsLockTraining", optional);
        IsTrainAlways = SettingsLoader.LoadBoolean(xnMain, "IsTrainAlways", optional);
        MinPages = SettingsLoader.LoadInteger(xnMain, "MinPages", optional);
        MaxPages = SettingsLoader.LoadInteger(xnMain, "MaxPages", optional);
        MinConfidence = SettingsLoader.LoadInteger(xnMain, "MinConfidence", optional);
        // Goes through the LocatorId setter, so an empty stored id does not overwrite an existing
        // one.
        LocatorId = SettingsLoader.LoadGuid(xnMain, "LocatorId", optional);
        
        #region compensation logic for deprecated versions
        // Older files may lack these ids. An empty DocumentTypeId falls back to Id, and an empty
        // GroupId falls back to ClassificationSettingsId. This must run after all values are
        // loaded.
        if (DocumentTypeId == Guid.Empty)
        {
            DocumentTypeId = Id;
        }
        
        if (GroupId == Guid.Empty)
        {
            GroupId = ClassificationSettingsId;
        }
        #endregion

        return this;
    }

    public List<ValidateResult> Validate()
    {
        List< ValidateResult> retVal = new List<ValidateResult>();

        return retVal;
    }

    #region IItemCopyPaste Methods
    /// <summary>
    /// stores the item in the clipboard ready for copy paste
    /// </summary>
    public void StoreItems()
    {
        if(Locator!=null)
        {
            StoredLocator = Locator as Brateria.Enterprise.Activities.Extraction.Settings.Locators.BaseLocator;
            StoredLocator.StoreItems();
        }
    }

    /// <summary>
    /// unstores the item from the clipboard ready for copy paste
    /// </summary>
    public void UnStoreItems()
    {
        if (Locator != null)
        {
            Locator.UnStoreItems();
            StoredLocator = null;
        }
    }

    /// <summary>
    /// updates the items in the collection with the specified rule from clipboard
    /// </summary>
    public void UpdateFromStored(RulePasteLogic logic)
    {
    }

    /// <summary>
    /// gets the stored child components
    /// </summary>
    public IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
        // Yields a child only between StoreItems and UnStoreItems.
        if(StoredLocator!=null)yield return StoredLocator;
    }

    public bool HasComponentId(Guid id)
    {
        // With no locator assigned, this is true for Guid.Empty.
        return LocatorId == id;
    }

    /// <summary>
    /// replaces an id in the item, with a another id
    /// </summary>
    /// <param name="oldId">the id to replace</param>
    /// <param name="newId">the id of the replacement</param>
    public void ReplaceComponentId(Guid oldId, Guid newId)
    {
        // Goes through the setter, so an empty newId leaves the old id in place.
        if (LocatorId == oldId) LocatorId = newId;
    }
    #endregion
    #endregion
    
}

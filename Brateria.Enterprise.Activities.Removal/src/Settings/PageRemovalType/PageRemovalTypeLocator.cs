/*
 * Page-selection settings that refer to a locator by id rather than holding it, resolving the id
 * through the global LocatorsCollection on every read of Locator. On paste, a stored locator copy
 * is put back into that collection according to the paste logic. Validation reports when no
 * locator resolves.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.Removal.Settings.PageRemovalType;

[Serializable]
public class PageRemovalTypeLocator : ActivityProcessTypeLocator
{
    public override ILocator Locator 
    { 
        get
        {
            // An empty id means no locator; otherwise the collection lookup decides the result.
            if (!locatorId.Equals(Guid.Empty))
                return LocatorsCollection.GetItem(locatorId);
            return null;
        }
        set
        {
            // Only the id is kept, and assigning null clears it to Guid.Empty.
            locatorId = value == null ? Guid.Empty : value.Id;
        }
    }
    public override void UpdateFromStored(RulePasteLogic logic)
    {
        if (StoredLocator != null)
        {
            switch (logic)
            {
                case RulePasteLogic.Keep:
                    LocatorsCollection.AddItemGlobal(StoredLocator as BaseLocator, false);
                    this.LocatorId = StoredLocator.Id;
                    break;
                case RulePasteLogic.Duplicate:
                    LocatorsCollection.AddItemGlobal(StoredLocator as BaseLocator, true);
                    this.LocatorId = StoredLocator.Id;
                    break;
                case RulePasteLogic.Overwrite:
                    // Overwrite replaces the global entry and leaves LocatorId unchanged, whereas
                    // Keep and Duplicate point this object at the stored locator's id.
                    LocatorsCollection.ReplaceItemGlobal(StoredLocator as BaseLocator);
                    break;
            }

            StoredLocator.UpdateFromStored(logic);
        }
    }

    public override List<ValidateResult> Validate()
    {
        var lsResult = new List<ValidateResult>();

        // This covers an empty id as well as a collection lookup that yields null.
        if (Locator == null)
            lsResult.Add(new ValidateResult("Page removal type locator has no valid locator set"));

        return lsResult;
    }
}

using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A configuration object that can be copied and pasted with the components it references:
/// StoreItems keeps copies of them, UnStoreItems drops the copies, UpdateFromStored brings them
/// into the target project by the given logic.
/// </summary>
public interface IItemsCopyPaste
{
    void StoreItems();

    void UnStoreItems();

    void UpdateFromStored(RulePasteLogic logic);

    IEnumerable<IItemsCopyPaste> GetChildComponents();

    bool HasComponentId(Guid id);

    void ReplaceComponentId(Guid oldId, Guid newId);
}

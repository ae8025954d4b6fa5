using System;
using System.Collections.Generic;
using System.Xml;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// The rules flow of an account: the activities it runs before the workflow.
/// </summary>
public interface IRulesflow
{
    List<IActivityContainer> Activities { get; set; }

    Applications Application { get; set; }

    XmlElement SaveToXml(XmlDocument xml);

    IRulesflow LoadFromXml(XmlNode xnMain, bool optional);

    void StoreItems();

    void UnStoreItems();

    IEnumerable<IItemsCopyPaste> GetChildComponents();

    bool HasComponentId(Guid id);

    void ReplaceComponentId(Guid oldId, Guid newId);
}

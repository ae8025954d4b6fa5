/*
 * A container subtype with no data of its own; its overrides only call the base, so its XML is a
 * container's XML under a ValidationFormCombiner element.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

[Serializable]
public class ValidationFormCombiner : ValidationFormContainer
{
  public override XmlElement SaveToXml(XmlDocument xml)
  {
    var xnMain = base.SaveToXml(xml);

    return xnMain;
  }

  public override ValidationFormBaseItem LoadFromXml(XmlNode xnMain, bool optional)
  {
    base.LoadFromXml(xnMain, optional);

    return this;
  }
}

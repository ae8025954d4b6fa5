/*
 * Adds no members; its saved element name is its class name, which ValidationFormTable.LoadFromXml
 * maps back to this type.
 */
using System;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

[Serializable]
public class ValidationFormTableCheckbox : ValidationFormTableTextbox
{
}

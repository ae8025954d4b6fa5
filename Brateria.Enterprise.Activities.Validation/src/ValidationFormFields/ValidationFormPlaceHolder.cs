/*
 * Adds no members; it behaves as ValidationFormLabel under a distinct type.
 */
using System;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

[Serializable]
public class ValidationFormPlaceHolder : ValidationFormLabel
{
}

/*
 * Chosen by ValidationFormLookupButton for LookupType LocalDatabase; it adds no members.
 */
using System;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;

[Serializable]
public class ValidationFormLookupLocalDatabase : ValidationFormLookupBaseDatabase
{
}

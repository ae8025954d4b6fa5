/*
 * Chooses between the simple and advanced invoice locator variants.
 */
namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

public enum InvoiceLocatorTypes
{
    Simple,
    Advanced
}

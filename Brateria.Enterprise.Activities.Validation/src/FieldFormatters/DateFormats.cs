/*
 * Date layouts named by year, month and day order and digit count.
 */
namespace Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;

public enum DateFormats
{
    YyyyMmDd,
    YyMmDd,
    YyyyDdMm,
    YyDdMm,
    DdMmYy,
    DdMmYyyy,
    MmDdYyyy,
    MmDdYy,
}

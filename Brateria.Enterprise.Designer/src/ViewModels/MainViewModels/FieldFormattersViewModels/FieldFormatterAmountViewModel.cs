/*
 * Exposes the amount-formatting settings of a field formatter as bindable properties. Each setter
 * writes straight through to the FieldFormatterAmount returned by Settings. A change notification
 * is raised only when the stored value actually differs. The base view model supplies the wrapped
 * item, the test command and the shared name, description and id properties.
 */
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.FieldFormattersViewModels;

public class FieldFormatterAmountViewModel : FieldFormatterBaseViewModel
{
    List<string> _outputDecimalSignList;

    public FieldFormatterAmountViewModel(FieldFormatterBase item) : base(item)
    {
    }

    public FieldFormatterAmount Settings
    {
        get
        {
            // Yields null when the wrapped item is another formatter type. The properties below
            // dereference it without a check, so they require the item passed to the constructor
            // to be a FieldFormatterAmount.
            return Item is FieldFormatterAmount a ? a : null;
        }
    }

    #region Data

    public bool AllowNegativeAmounts
    {
        get { return Settings.AllowNegativeAmounts; }
        set
        {
            if (Settings.AllowNegativeAmounts != value)
            {
                Settings.AllowNegativeAmounts = value;
                OnPropertyChanged(nameof(AllowNegativeAmounts));
            }
        }
    }

    public bool AllowThreeDecimals
    {
        get { return Settings.AllowThreeDecimals; }
        set
        {
            if (Settings.AllowThreeDecimals != value)
            {
                Settings.AllowThreeDecimals = value;
                OnPropertyChanged(nameof(AllowThreeDecimals));
            }
        }
    }

    public bool DefaultEmptyField
    {
        get { return Settings.DefaultEmptyField; }
        set
        {
            if (Settings.DefaultEmptyField != value)
            {
                Settings.DefaultEmptyField = value;
                OnPropertyChanged(nameof(DefaultEmptyField));
            }
        }
    }

    public int OutputDecimalCount
    {
        get { return Settings.OutputDecimalCount; }
        set
        {
            if (Settings.OutputDecimalCount != value)
            {
                Settings.OutputDecimalCount = value;
                OnPropertyChanged(nameof(OutputDecimalCount));
            }
        }
    }

    public string OutputDecimalSign
    {
        get { return Settings.OutputDecimalSign; }
        set
        {
            // The null check comes first because calling Equals on a null current value would
            // throw. When the current value is null, any assignment, even null, is stored and
            // raises a notification.
            if (Settings.OutputDecimalSign == null || !Settings.OutputDecimalSign.Equals(value))
            {
                Settings.OutputDecimalSign = value;
                OnPropertyChanged(nameof(OutputDecimalSign));
            }
        }
    }

    /// <summary>
    /// Created on first read and cached, so the same instance is returned afterwards; it offers
    /// comma and period as the decimal separators for the output.
    /// </summary>
    public List<string> OutputDecimalSignList => _outputDecimalSignList ?? (_outputDecimalSignList = [",", "."]
        );

    #endregion Data

}

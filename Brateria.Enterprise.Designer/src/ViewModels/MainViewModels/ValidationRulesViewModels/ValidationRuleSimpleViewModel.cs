/*
 * Presents the options of a simple validation rule as bindable properties: the minimum and maximum
 * length, the allowed and disallowed character sets, and the switches that turn each check on.
 * Every property reads and writes straight through to Settings, with no local copy, so the
 * settings object is the only state. Each setter writes only when the value differs and then
 * raises PropertyChanged with the property's name.
 */
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels;

public class ValidationRuleSimpleViewModel : ValidationRuleBaseViewModel
{
    public ValidationRuleSimpleViewModel(ValidationRuleBase item) : base(item)
    {
    }

    /// <summary>
    /// Item must be a ValidationRuleSimple; otherwise this is null and every property below throws
    /// NullReferenceException.
    /// </summary>
    public ValidationRuleSimple Settings => Item as ValidationRuleSimple;

    /// <summary>
    /// Turns on the MinLength check; MinLength keeps its value while the switch is off.
    /// </summary>
    public bool CheckMinLength
    {
        get => Settings.CheckMinLength;
        set
        {
            if (Settings.CheckMinLength != value)
            {
                Settings.CheckMinLength = value;
                OnPropertyChanged("CheckMinLength");
            }
        }
    }

    /// <summary>
    /// Turns on the MaxLength check, independently of CheckMinLength.
    /// </summary>
    public bool CheckMaxLength
    {
        get => Settings.CheckMaxLength;
        set
        {
            if (Settings.CheckMaxLength != value)
            {
                Settings.CheckMaxLength = value;
                OnPropertyChanged("CheckMaxLength");
            }
        }
    }

    public bool CheckAllowedChars
    {
        get => Settings.CheckAllowedChars;
        set
        {
            if (Settings.CheckAllowedChars != value)
            {
                Settings.CheckAllowedChars = value;
                OnPropertyChanged("CheckAllowedChars");
            }
        }
    }

    public bool CheckUnallowedChars
    {
        get => Settings.CheckUnallowedChars;
        set
        {
            if (Settings.CheckUnallowedChars != value)
            {
                Settings.CheckUnallowedChars = value;
                OnPropertyChanged("CheckUnallowedChars");
            }
        }
    }

    /// <summary>
    /// Any int is stored as given; nothing here compares it with MaxLength.
    /// </summary>
    public int MinLength
    {
        get => Settings.MinLength;
        set
        {
            if (Settings.MinLength != value)
            {
                Settings.MinLength = value;
                OnPropertyChanged("MinLength");
            }
        }
    }

    public int MaxLength
    {
        get => Settings.MaxLength;
        set
        {
            if (Settings.MaxLength != value)
            {
                Settings.MaxLength = value;
                OnPropertyChanged("MaxLength");
            }
        }
    }

    /// <summary>
    /// While the stored value is null, every assignment writes and notifies, even assigning null
    /// again; assigning null over a non-null value also writes, since Equals(null) is false.
    /// </summary>
    public string AllowedChars
    {
        get => Settings.AllowedChars;
        set
        {
            if (Settings.AllowedChars == null || !Settings.AllowedChars.Equals(value))
            {
                Settings.AllowedChars = value;
                OnPropertyChanged("AllowedChars");
            }
        }
    }

    /// <summary>
    /// Same change test as AllowedChars, applied to the disallowed set.
    /// </summary>
    public string UnallowedChars
    {
        get => Settings.UnallowedChars;
        set
        {
            if (Settings.UnallowedChars == null || !Settings.UnallowedChars.Equals(value))
            {
                Settings.UnallowedChars = value;
                OnPropertyChanged("UnallowedChars");
            }
        }
    }
}

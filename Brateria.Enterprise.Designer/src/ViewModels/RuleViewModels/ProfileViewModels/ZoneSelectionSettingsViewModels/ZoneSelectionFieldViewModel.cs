using Brateria.Enterprise.Activities.ZoneSelection.Settings;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ZoneSelectionSettingsViewModels;

/// <summary>
/// ViewModel that represents the zone selection field settings for zone selection Rule.
/// </summary>
/// <seealso cref="TreeViewItemViewModel" />
public class ZoneSelectionFieldViewModel : TreeViewItemViewModel
{
    /// <summary>
    /// This flag lives only in the view model and not in Field. It is not saved with the settings
    /// and starts false for every new instance.
    /// </summary>
    private bool _isApplicable;

    /// <summary>
    /// Initializes a new instance of the <see cref="ZoneSelectionFieldViewModel" /> class.
    /// </summary>
    /// <param name="field"></param>
    /// <param name="settings"></param>
    /// <param name="parent">The parent.</param>
    public ZoneSelectionFieldViewModel(ZoneSelectionField field, ZoneSelectionSettings settings, TreeViewItemViewModel parent)
        : base(parent, false)
    {
        Field = field;
        Settings = settings;
    }
    /// <summary>
    /// Gets or sets the selection setting <see cref="Field"/>.
    /// </summary>
    /// <value>
    /// The selection field.
    /// </value>
    public ZoneSelectionField Field { get; set; }

    /// <summary>
    /// Gets or sets the settings.
    /// </summary>
    /// <value>
    /// The settings.
    /// </value>
    public ZoneSelectionSettings Settings { get; set; }

    /// <summary>
    /// Gets the name of the field.
    /// </summary>
    /// <value>
    /// The field name.
    /// </value>
    public override string Name => Field.Name;

    /// <summary>
    /// Gets or sets the valid confidence upper.
    /// </summary>
    /// <value>
    /// The valid confidence upper.
    /// </value>
    public int ValidConfidenceUpper
    {
        // The upper and lower bounds are written to Field separately. Neither setter reads or
        // adjusts the other bound, so each keeps whatever value is entered.
        get => Field.ValidConfidenceUpper;
        set
        {
            // The equality checks in these setters keep the binding's write-back of an unchanged
            // value from raising a redundant notification.
            if (Field.ValidConfidenceUpper == value)
            {
                return;
            }
            Field.ValidConfidenceUpper = value;
            OnPropertyChanged(nameof(ValidConfidenceUpper));
        }
    }

    /// <summary>
    /// Gets or sets the valid confidence lower.
    /// </summary>
    /// <value>
    /// The valid confidence lower.
    /// </value>
    public int ValidConfidenceLower
    {
        get => Field.ValidConfidenceLower;
        set
        {
            if (Field.ValidConfidenceLower == value)
            {
                return;
            }
            Field.ValidConfidenceLower = value;
            OnPropertyChanged(nameof(ValidConfidenceLower));
        }
    }

    /// <summary>
    /// Gets or sets the initial description of field.
    /// </summary>
    /// <value>
    /// The initial description collection.
    /// </value>
    public string InitialDescriptionValue
    {
        get => Field.InitialDescriptionValue;
        set
        {
            // String == compares ordinally, so null and empty count as different values and
            // switching between them raises a notification.
            if (Field.InitialDescriptionValue == value)
            {
                return;
            }
            Field.InitialDescriptionValue = value;
            OnPropertyChanged(nameof(InitialDescriptionValue));
        }
    }

    /// <summary>
    /// Gets or sets a value indicating the need to apply extrapolation algorithm based on the entire text of a document.
    /// </summary>
    /// <value>
    /// <c>true</c> if the extrapolation algorithm is applied based on the entire document text, <c>false</c> otherwise.
    /// </value>
    public bool IsExtrapolateFull
    {
        get => Field.IsExtrapolateFull;
        set
        {
            // Full and Parts are independent flags. Neither setter clears the other, so both can
            // be true at the same time.
            if (Field.IsExtrapolateFull != value)
            {
                Field.IsExtrapolateFull = value;
                OnPropertyChanged(nameof(IsExtrapolateFull));
            }
        }
    }

    /// <summary>
    /// Gets or sets a value indicating the need to apply extrapolation algorithm based on the individual parts of a document text.
    /// </summary>
    /// <value>
    /// <c>true</c> if the extrapolation algorithm is applied based on the individual parts of a document text, <c>false</c> otherwise.
    /// </value>
    public bool IsExtrapolateParts
    {
        get => Field.IsExtrapolateParts;
        set
        {
            if (Field.IsExtrapolateParts != value)
            {
                Field.IsExtrapolateParts = value;
                OnPropertyChanged(nameof(IsExtrapolateParts));
            }
        }
    }

    /// <summary>
    /// Gets or sets whether action button is applicable for field.
    /// </summary>
    /// <value>
    /// <c>true</c> if button is applicable, <c>false</c> otherwise.
    /// </value>
    public bool IsApplicable
    {
        get => _isApplicable;
        set
        {
            // Setting the same value again raises nothing, so bindings are not refreshed without a
            // real change.
            if (_isApplicable != value)
            {
                _isApplicable = value;
                OnPropertyChanged(nameof(IsApplicable));
            }
        }
    }
}

/*
 * Edits one rule profile, exposed as RuleSettings: its name, description, enabled flag and
 * application. The application decides which patterns editor, file, mail or none, is built over
 * Rule.Pattern. Changing the application rebuilds that editor on top of a fresh default pattern.
 * RuleName rejects any name already used by a rule profile, ignoring case, and reports the clash
 * through MessageHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels;

public class RuleSettingsViewModel : SettingsProfileViewModel
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RuleSettingsViewModel"/> class.
    /// </summary>
    /// <param name="selectedRule">The selectedRule.</param>
    /// <param name="parent">The Parent.</param>
    public RuleSettingsViewModel(SettingsProfile selectedRule, TreeViewItemViewModel parent) 
        : base(selectedRule, parent)
    {
        // Patterns are not initialized yet here, so the rule's existing pattern is kept and only
        // wrapped.
        RefreshPatterns();
    }

    public RuleSettings Rule
    {
        // Every rule property goes through this cast, which throws InvalidCastException if
        // SelectedProfile is not a RuleSettings.
        get => (RuleSettings)SelectedProfile;
        set => SelectedProfile = value;
    }

    public string RuleName
    {
        get => Rule.Name;
        set
        {
            // Case-sensitive. Assigning the exact current name returns before the duplicate check.
            if (Rule.Name.Equals(value))
                return;

            // Case-insensitive. For example, "Invoices" is refused if "invoices" exists, an error
            // is sent and the name stays unchanged.
            if (ProfilesCollection.RuleProfiles
                .Any(p => p.Name.Equals(value, StringComparison.OrdinalIgnoreCase)))
            {
                MessageHandler.SendError.Invoke("A rule with this name already exists.");
                return;
            }

            Rule.Name = value;
            OnPropertyChanged("Name");
        }
    }

    public string Description
    {
        get => Rule.Description;
        set
        {
            // Writes when the new value is null or whitespace, when the stored description is
            // null, or when the text differs. Re-assigning the same non-empty text does nothing.
            if (string.IsNullOrWhiteSpace(value) || Rule.Description == null || !Rule.Description.Equals(value))
            {
                Rule.Description = value;
                OnPropertyChanged(nameof(Description));
            }
        }
    }

    public bool Enabled
    {
        get => Rule.Enabled;
        set
        {
            if (Rule.Enabled != value)
            {
                Rule.Enabled = value;
                OnPropertyChanged(nameof(Enabled));
            }
        }
    }

    /// <summary>
    /// Name and description pairs for every Applications value, used as the choices for
    /// RuleApplication.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> RuleApplicationsList => EnumHelper.GetAllValuesAndDescriptions<Applications>();

    public Applications RuleApplication
    {
        get => Rule.RuleApplication;
        set
        {
            // There is no equality check, so assigning even the current application reaches
            // RefreshPatterns.
            Rule.RuleApplication = value;
            OnPropertyChanged(nameof(RuleApplication));
            RefreshPatterns();
        }
    }

    /// <summary>
    /// Null for applications without an editor; replaced on each RefreshPatterns call.
    /// </summary>
    public BaseRulePatternsViewModel RulePatternsVm { get; set; }

    /// <summary>
    /// False only during the constructor's call to RefreshPatterns.
    /// </summary>
    private bool _patternsInitialized;

    private void RefreshPatterns()
    {
        // After construction, any refresh replaces the whole pattern with a fresh root
        // (MatchLogic.And) holding one Match ".*" child. Earlier patterns are lost.
        if (_patternsInitialized)
        {
            Rule.Pattern = new RulePattern(RuleApplication);
            Rule.Pattern.SetMatchLogic(MatchLogic.And);

            Rule.Pattern.Patterns.Add(new RulePattern(RuleApplication)
            {
                MatchLogic = MatchLogic.Match,
                MatchObject = ".*"
            });
        }

        // Applications other than file and mail have no patterns view model.
        RulePatternsVm = RuleApplication switch
        {
            Applications.FileImport => new FileRulePatternsViewModel(Rule.Pattern as RulePattern, this),
            Applications.MailImport => new MailRulePatternsViewModel(Rule.Pattern as RulePattern, this),
            _ => null,
        };

        // Lets the view swap editors. The new editor's tree wraps Rule.Pattern on its first read.
        OnPropertyChanged(nameof(RulePatternsVm));
        // Set after the first build, so only later calls reset the pattern.
        _patternsInitialized = true;
    }
}

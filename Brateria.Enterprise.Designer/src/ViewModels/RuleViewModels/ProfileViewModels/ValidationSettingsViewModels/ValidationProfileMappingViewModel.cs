/*
 * Wraps one validation profile mapping as an editable tree item and writes edits straight into
 * that mapping. ProfilesList supplies the choices a selector binds to, and SelectedProfile turns a
 * chosen entry into the mapping's profile id.
 */
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ValidationSettingsViewModels
{
    public class ValidationProfileMappingViewModel : TreeViewItemViewModel
    {
        public ValidationProfileMappingViewModel(ValidationProfileMapping field, ValidationSettings settings, TreeViewItemViewModel parent) : base(parent, false)
        {
            Field = field;
            Settings = settings;
        }

        public ValidationProfileMapping Field { get; set; }
        public ValidationSettings Settings { get; set; }

        public string DocumentType
        {
            get { return Field.DocumentType; }
            set
            {
                // Only a real change is written and announced, so setting the same document type
                // again raises no notification.
                if (Field.DocumentType != value)
                {
                    Field.DocumentType = value;
                    OnPropertyChanged(nameof(DocumentType));
                }
            }
        }

        public Common.Settings.SettingsProfile SelectedProfile
        {
            get { return Field.Profile; }
            set
            {
                if(Field.Profile != value)
                {
                    // The placeholder entry is recognised by its name, so choosing it stores
                    // Guid.Empty rather than the placeholder's own id.
                    if(value.Name.Equals("<None>"))
                    {
                        Field.ProfileId = System.Guid.Empty;
                    }
                    else
                    {
                        Field.ProfileId = value.Id;
                        OnPropertyChanged(nameof(SelectedProfile));
                    }
                }
            }
        }

        public List<Common.Settings.SettingsProfile> ProfilesList
        {
            get
            {
                // Keeps only non-default profiles of type Single, sorted by name, and builds a new
                // list on each read.
                List<Common.Settings.SettingsProfile> result = ProfilesCollection.ValidationSettingsProfiles.Where(p => !p.IsDefault && (p as ValidationSettings).ProfileType == ValidationProfileTypes.Single).OrderBy(p => p.Name).ToList();
                // A new "<None>" placeholder goes first, so the list always holds at least one
                // entry.
                result.Insert(0, new ValidationSettings() { Name = "<None>" });
                return result;
            }
        }
    }
}

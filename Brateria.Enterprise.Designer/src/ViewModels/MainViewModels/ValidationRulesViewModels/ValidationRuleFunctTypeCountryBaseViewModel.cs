/*
 * Presents the country choices of a country-based validation function as a checklist.
 * SupportedCountries turns each supported Country value into a pair of its enum name and its
 * description. SelectedCountries rebuilds a fresh list of CheckedListItem entries on every read,
 * each given the settings' Countries collection, the country and its description.
 */
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleFunctions;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Designer.Helper_Classes;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels
{
    public class ValidationRuleFunctTypeCountryBaseViewModel : ValidationRuleFuncTypeBaseViewModel
    {

        public ValidationRuleFunctTypeCountryBaseViewModel(TreeViewItemViewModel parent, FunctionBase type) : base(parent, type)
        {
        }

        public FunctionCountryBase Settings
        {
            // Null when BaseSettings is not a FunctionCountryBase, in which case both country
            // properties throw.
            get => BaseSettings as FunctionCountryBase;
        }

        /// <summary>
        /// The key is the enum name from ToString, which SetSelected parses back into a Country;
        /// the value is the display description.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> SupportedCountries => Settings.SupportedCountries.Select(e => new KeyValuePair<string, string>(e.ToString(),EnumHelper.Description(e)));

        public List<CheckedListItem<Country>> SelectedCountries
        {
            get => SetSelected();
        }

        private List<CheckedListItem<Country>> SetSelected()
        {
            List<CheckedListItem<Country>> selected = new List<CheckedListItem<Country>>();
            foreach (var e in SupportedCountries)
            {
                // The key came from ToString above, so it parses back to the same Country; the
                // bool result is ignored.
                System.Enum.TryParse(e.Key, out Country c);
                var st = new CheckedListItem<Country>(Settings.Countries, c, e.Value);
                selected.Add(st);
            }
            return selected;
        }
    }
}

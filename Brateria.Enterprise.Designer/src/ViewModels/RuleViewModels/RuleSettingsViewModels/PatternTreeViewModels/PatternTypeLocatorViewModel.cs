/*
 * Edits a locator pattern type inside a pattern tree. The user first picks a locator type, which
 * filters the locators offered, then a locator, then a target and, for file targets, file
 * criteria. The chosen locator is stored on the PatternTypeLocator. The chosen type lives in a
 * local field only until a locator exists; after that it is read from the locator. Each setter
 * announces the dependent lists and visibility flags again and asks the nearest
 * BasePatternTreeViewModel to redraw. The list and visibility getters need the direct Parent to be
 * a BasePatternTreeViewModel, and a non-extraction pattern to be a RulePattern.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using Brateria.Enterprise.Core.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using TargetTypes = Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes.PatternTypeLocator.TargetTypes;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels.PatternTreeViewModels
{
    public class PatternTypeLocatorViewModel : PatternTypeSimpleViewModel
    {
        /// <summary>
        /// Locator type chosen while no locator is selected; once one is, SelectedLocatorType reads
        /// the locator instead.
        /// </summary>
        LocatorTypes _selectedLocatorType;
        public PatternTypeLocatorViewModel(TreeViewItemViewModel parent, PatternTypeSimple patternType) : base(parent, patternType)
        {
        }

        public PatternTypeLocator PatternType { get { return base.PatternType as PatternTypeLocator; } }

        public BaseLocator SelectedLocator
        {
            get { return PatternType.Locator; }
            set
            {
                // Assigning the same locator again raises nothing, so binding the same selection
                // again causes no redraw.
                if (PatternType.Locator == value)
                {
                    return;
                }

                PatternType.Locator = value;
                OnPropertyChanged("SelectedLocator");
                // The target list and both visibility flags depend on whether a locator is set, so
                // they are announced too.
                OnPropertyChanged("TargetType");
                OnPropertyChanged("TargetTypesList");
                OnPropertyChanged("FileCriteriaVisibility");
                OnPropertyChanged("TargetTypeVisibility");
                RefreshParentView();
            }
        }
        /// <summary>
        /// Rebuilt on each read from all known locators whose type equals the selected type, sorted
        /// by name.
        /// </summary>
        public List<BaseLocator> LocatorsList { get { return LocatorsCollection.AllItems.Where(p => p.LocatorType == SelectedLocatorType).OrderBy(p => p.Name).ToList(); } }
        public TargetTypes TargetType
        {
            get { return PatternType.TargetType; }
            set
            {
                if (PatternType.TargetType != value)
                {
                    PatternType.TargetType = value;
                    OnPropertyChanged("TargetType");
                    OnPropertyChanged("FileCriteriaVisibility");
                    OnPropertyChanged("TargetTypeVisibility");
                    RefreshParentView();
                }
            }
        }
        public IEnumerable<KeyValuePair<string, string>> TargetTypesList
        {
            get
            {
                // The files are always offered. Extraction patterns get nothing more. A rule
                // pattern of a mail import gets the parts of the mail too, once a locator type is
                // set.
                HashSet<KeyValuePair<string, string>> result = new HashSet<KeyValuePair<string, string>>();
                // Key and value are both the enum name, so Files becomes the pair ("Files",
                // "Files").
                result.Add(new KeyValuePair<string, string>(TargetTypes.Files.ToString(), TargetTypes.Files.ToString()));

                if ((Parent as BasePatternTreeViewModel).Pattern is Brateria.Enterprise.Activities.Extraction.Settings.Patterns.ExtractionPattern)
                {
                    return result;
                }

                // Reached only for non-extraction patterns; the cast assumes a RulePattern.
                var patternApplication = ((Parent as BasePatternTreeViewModel).Pattern as RulePattern).PatternApplication;
                // With no locator type, or for a file import, only the files are listed.
                if (SelectedLocatorType != LocatorTypes.None && patternApplication == Applications.MailImport)
                {
                    foreach (var target in new[] { TargetTypes.Body, TargetTypes.Subject, TargetTypes.BodyHtml, TargetTypes.FileNames, TargetTypes.BodySubjectFiles, TargetTypes.BodySubjectFileNames })
                    {
                        result.Add(new KeyValuePair<string, string>(target.ToString(), target.ToString()));
                    }
                }
                return result;
            }
        }
        public LocatorTypes SelectedLocatorType
        {
            get
            {
                if (SelectedLocator != null)
                {
                    return SelectedLocator.LocatorType;
                }
                return _selectedLocatorType;
            }
            set
            {
                // Syncs the field with the current locator first, so the equality test below
                // compares against the type actually in effect, not a stale one.
                if (SelectedLocator != null)
                {
                    _selectedLocatorType = SelectedLocator.LocatorType;
                }
                if (_selectedLocatorType == value)
                {
                    return;
                }

                _selectedLocatorType = value;
                // A locator of the old type no longer fits the new filter, so it is cleared. That
                // setter raises its own notifications and redraw.
                if (SelectedLocator != null)
                {
                    SelectedLocator = null;
                }
                OnPropertyChanged("LocatorsList");
                OnPropertyChanged("SelectedLocator");
                OnPropertyChanged("SelectedLocatorType");
                OnPropertyChanged("TargetTypesList");
                OnPropertyChanged("FileCriteriaVisibility");
                OnPropertyChanged("TargetTypeVisibility");
                RefreshParentView();
            }
        }

        public string FileCriteria
        {
            get { return PatternType.FileCriteria; }
            set
            {
                // A null stored value is always overwritten. Otherwise the value is stored only
                // when it differs, and Equals treats a null new value as different.
                if (PatternType.FileCriteria == null || !PatternType.FileCriteria.Equals(value))
                {
                    PatternType.FileCriteria = value;
                    OnPropertyChanged("FileCriteria");
                }
            }
        }
        public System.Windows.Visibility FileCriteriaVisibility
        {
            get
            {
                // File criteria only apply to a rule pattern whose locator targets the files.
                if (SelectedLocator == null || (Parent as BasePatternTreeViewModel).Pattern is Brateria.Enterprise.Activities.Extraction.Settings.Patterns.ExtractionPattern || PatternType.TargetType != TargetTypes.Files)
                {
                    return System.Windows.Visibility.Collapsed;
                }
                return System.Windows.Visibility.Visible;
            }
        }
        public System.Windows.Visibility TargetTypeVisibility
        {
            get
            {
                // The target choice is hidden until a locator is picked. It is also hidden for
                // extraction patterns, whose target list only ever holds Files.
                if (SelectedLocator == null || (Parent as BasePatternTreeViewModel).Pattern is Brateria.Enterprise.Activities.Extraction.Settings.Patterns.ExtractionPattern)
                {
                    return System.Windows.Visibility.Collapsed;
                }
                return System.Windows.Visibility.Visible;
            }
        }
        /// <summary>
        /// Of all LocatorTypes, only None, FileType and FormatLocator are offered, matched by
        /// comparing each entry's value with the enum name.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> LocatorTypesList
        { get { return EnumHelper.GetAllValuesAndDescriptions<LocatorTypes>().Where(p => (p.Value.Equals(LocatorTypes.None.ToString()) || p.Value.Equals(LocatorTypes.FileType.ToString()) || p.Value.Equals(LocatorTypes.FormatLocator.ToString()))); } }
    }
}

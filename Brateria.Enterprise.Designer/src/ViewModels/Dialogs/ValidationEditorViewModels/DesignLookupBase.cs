/*
 * Backs the lookup part of a form-field property editor: it holds one lookup settings object plus
 * the editor's parent view model, and exposes two commands that open modal dialogs for field
 * mapping and column visibility. Each dialog method builds its rows from the current settings and
 * `LookupFieldsList`, shows the dialog, and then rewrites the settings collection from those rows.
 * Subclasses supply `LookupFieldsList` and may replace either dialog method, because the commands
 * call the virtual methods.
 */
using System;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Linq;
using Telerik.Windows.Controls;
using System.Windows;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
    public class DesignLookupBase
    {
        #region Member Variables

        /// <summary>
        /// Created lazily on the first read of the command property and then reused, so bindings
        /// always get the same instance.
        /// </summary>
        DelegateCommand _lookupFieldMappingCommand;
        DelegateCommand _lookupFieldVisibilityCommand;

        #endregion


        #region Construction

        /// <summary>
        /// Neither argument is checked; `Parent` is read in `LookupFieldMapping`, so it must be set
        /// before that command runs.
        /// </summary>
        public DesignLookupBase(ValidationFormLookupBase item, ValidationEditorDialogViewModel parent)
        {
            Parent = parent;
            Settings = item;
        }


        #endregion

        #region Properties

        internal ValidationFormLookupBase Settings { get; set; }
        [Display(AutoGenerateField=false)]
        internal ValidationEditorDialogViewModel Parent { get; set; }

        #endregion
        
        #region Overrides

        public override string ToString()
        {
            return "";
        }

        #endregion


        #region Properties (Settings)

        /// <summary>
        /// Get-only with nothing assigned here, so it yields null unless a subclass overrides it;
        /// only its Display metadata takes effect.
        /// </summary>
        [Display(Name = "Mapping", GroupName = "Lookup", Order = 4)]
        public virtual string FieldMapping
        {
            get;
        }

        [Display(Name = "Visibility", GroupName = "Lookup", Order = 5)]
        public virtual string FieldVisibility
        {
            get;
        }

        #endregion


        #region Properties (Commands)

        [Display(AutoGenerateField=false)]
        public DelegateCommand LookupFieldMappingCommand
        {
            get
            {
                if (_lookupFieldMappingCommand == null)
                {
                    // The can-execute predicate always returns true, so the command is never
                    // disabled.
                    _lookupFieldMappingCommand = new DelegateCommand(p => LookupFieldMapping(), p => true);
                }

                return _lookupFieldMappingCommand;
            }
        }

        [Display(AutoGenerateField = false)]
        public DelegateCommand LookupFieldVisibilityCommand
        {
            get
            {
                if (_lookupFieldVisibilityCommand == null)
                {
                    _lookupFieldVisibilityCommand = new DelegateCommand(p => LookupFieldVisibility(), p => true);
                }

                return _lookupFieldVisibilityCommand;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds one row per current field that is not a table, sorted by name. A row reuses the
        /// existing mapping whose FieldName matches ignoring case, or starts a new blank mapping.
        /// Every row shares the same lookup field list.
        /// </summary>
        protected virtual void LookupFieldMapping()
        {
            List<string> lookupFields = LookupFieldsList;
            List<DesignLookupFieldMappingFieldViewModel> fieldMappings = [];
            foreach(ValidationField fieldItem in Parent.CurrentFieldsNoTable.OrderBy(p => p.Name))
            {
                LookupFieldMapping? fieldMapping = Settings.FieldMappings.FirstOrDefault(p => p.FieldName.Equals(fieldItem.Name, StringComparison.InvariantCultureIgnoreCase));
                if (fieldMapping != null)
                {
                    fieldMappings.Add(new DesignLookupFieldMappingFieldViewModel(fieldMapping, lookupFields));
                }
                else
                {
                    fieldMappings.Add(new DesignLookupFieldMappingFieldViewModel(new LookupFieldMapping() { FieldName = fieldItem.Name }, lookupFields));
                }
            }

            // The `ShowDialog` result is not read, so the settings are rebuilt from the rows
            // however the dialog is closed.
            DesignLookupFieldMappingDialog view = new DesignLookupFieldMappingDialog();

            DesignLookupFieldMappingDialogViewModel model = new DesignLookupFieldMappingDialogViewModel(fieldMappings);
            view.DataContext = model;
            view.Owner = Application.Current.Windows[0];
            // The width is capped at 80% of the screen and at 800 pixels: a 1920-pixel screen
            // gives min(1536, 800) = 800, and a 900-pixel screen gives 720.
            view.MaxWidth = Math.Min(SystemParameters.PrimaryScreenWidth * 0.8, 800);
            view.MaxHeight = SystemParameters.PrimaryScreenHeight * 0.8;

            view.ShowDialog();

            // Reused mappings were edited in place through their rows. Only rows that have a
            // lookup field chosen are written back, so a field left blank loses its mapping.
            Settings.FieldMappings.Clear();
            foreach (DesignLookupFieldMappingFieldViewModel item in fieldMappings.Where(p => !String.IsNullOrWhiteSpace(p.SelectedLookupField)))
            {
                Settings.FieldMappings.Add(item.Field);
            }
        }

        /// <summary>
        /// The entries follow the current lookup fields, not the stored ones, so a stored
        /// visibility whose name is no longer a lookup field is dropped. Names are matched ignoring
        /// case.
        /// </summary>
        protected virtual void LookupFieldVisibility()
        {
            List<string> lookupFields = LookupFieldsList;
            List<LookupFieldVisibility> lookupFieldVisibilities = [];
            foreach (string objectLookupField in lookupFields)
            {
                LookupFieldVisibility? visibilityField = Settings.FieldVisibilities.FirstOrDefault(p => p.Name.Equals(objectLookupField, StringComparison.InvariantCultureIgnoreCase));
                if (visibilityField != null)
                {
                    lookupFieldVisibilities.Add(visibilityField);
                }
                else
                {
                    lookupFieldVisibilities.Add(new LookupFieldVisibility() { Name = objectLookupField });
                }
            }

            DesignLookupFieldVisibilityDialog view = new DesignLookupFieldVisibilityDialog();

            DesignLookupFieldVisibilityDialogViewModel model = new DesignLookupFieldVisibilityDialogViewModel(lookupFieldVisibilities);
            view.DataContext = model;
            view.Owner = Application.Current.Windows[0];
            view.MaxWidth = Math.Min(SystemParameters.PrimaryScreenWidth * 0.8, 800);
            view.MaxHeight = SystemParameters.PrimaryScreenHeight * 0.8;

            view.ShowDialog();

            // Only entries ticked visible are kept; an unticked entry is not stored with IsVisible
            // false.
            Settings.FieldVisibilities.Clear();
            foreach (LookupFieldVisibility item in lookupFieldVisibilities.Where(p => p.IsVisible))
            {
                Settings.FieldVisibilities.Add(item);
            }
        }

        /// <summary>
        /// Get-only with nothing assigned here, so it yields null unless overridden; the dialog
        /// methods rely on a subclass supplying it.
        /// </summary>
        [Display(AutoGenerateField = false)]
        protected virtual List<string> LookupFieldsList
        {
            get;
        }

        #endregion
    }
}

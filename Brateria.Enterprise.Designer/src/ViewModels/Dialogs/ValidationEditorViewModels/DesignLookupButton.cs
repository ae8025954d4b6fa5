/*
 * Edits a lookup button on a validation form. Each property reads or writes the underlying
 * `ValidationFormLookupButton`. Choosing a lookup type replaces the lookup editor (a
 * `DesignLookupBase` subclass) and its settings object. Icons are taken from the PNG files in the
 * icons directory.
 */
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.IO;
using System;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
    public class DesignLookupButton : DesignBaseItem
    {
        #region Member Variables

        /// <summary>
        /// Holds the editor that matches the current lookup type. Its settings object is also
        /// stored on the item.
        /// </summary>
        DesignLookupBase? _lookupTypeObject;
        List<ButtonIcon>? _iconsList;

        #endregion


        #region Construction

        /// <summary>
        /// The base item must be a `ValidationFormLookupButton`; `Item` casts to that type.
        /// </summary>
        public DesignLookupButton(ValidationFormLookupButton item, TreeViewItemViewModel parent) : base(item, parent)
        {
            ObjectType = "Lookup button";
        }


        #endregion
        
        #region Properties

        /// <summary>
        /// The `as` cast with `!` yields null instead of throwing if `BaseItem` has another type.
        /// </summary>
        ValidationFormLookupButton Item => (BaseItem as ValidationFormLookupButton)!;

        #endregion

        #region Properties (Display)

        [Display(AutoGenerateField = false)]
        public override string Name
        {
            get => Item.Name;
            set
            {
                // A name already used by any entry of `AllItems`, compared ignoring case, is
                // silently ignored and no change is raised. `AllItems` must be assigned before
                // this setter runs.
                if (!AllItems.Any(p => p.Name.Equals(value, StringComparison.InvariantCultureIgnoreCase)))
                {
                    Item.Name = value;
                }
            }
        }

        [Display(Name = "Lookup type", GroupName = "Lookup", Order = 1)]
        public ValidationFormLookupTypes LookupType
        {
            get => Item.LookupType;
            set
            {
                // The old editor is cleared and announced before the new one is built, so bound
                // views let go of it first. The new editor gets fresh, empty settings, so earlier
                // lookup settings are discarded even when the same type is chosen again.
                Item.LookupType = value;
                LookupTypeObject = null;
                OnPropertyChanged("LookupTypeObject");

                DesignLookupBase lookupItem = Item.LookupType switch
                {
                    ValidationFormLookupTypes.LocalDatabase => new DesignLookupLocalDatabase(new ValidationFormLookupLocalDatabase(), MainParent),
                    ValidationFormLookupTypes.RelationalDatabase => new DesignLookupRelationalDatabase(new ValidationFormLookupRelationalDatabase(), MainParent),
                    ValidationFormLookupTypes.ValidationRule => new DesignLookupValidationRule(new ValidationFormLookupValidationRule(), MainParent),
                    _ => throw new Exception("Unknown validation form lookup type: " + Item.LookupType.ToString()),
                };
                LookupTypeObject = lookupItem;
                OnPropertyChanged("LookupTypeObject");
                // Tells the parent to refresh the selected property item so the property grid
                // rebuilds for the new editor.
                Parent.OnPropertyChanged("SelectedPropertyItem");
            }
        }

        [Display(Name = "Shortcut", GroupName = "Misc", Order = 1)]
        public Shortcuts Shortcut
        {
            get => Item.Shortcut;
            set => Item.Shortcut = value;
        }

        [Display(Name = "Lookup", GroupName = "Lookup", Order = 2)]
        public DesignLookupBase? LookupTypeObject
        {
            get => _lookupTypeObject;
            set
            {
                _lookupTypeObject = value;
                // Assigning null clears only the editor; the item keeps its previous lookup
                // settings object.
                if(value != null)
                {
                    Item.LookupTypeObject = value.Settings;
                }
            }
        }

        [Display(Name = "Text", GroupName = "Appearance", Order = 1)]
        public string Text
        {
            get => Item.Text!;
            set
            {
                Item.Text = value;
                OnPropertyChanged("Text");
            }
        }

        [Display(Name = "Icon", GroupName = "Appearance", Order = 1)]
        public string SelectedIcon
        {
            get => Item.Icon!;
            set
            {
                Item.Icon = value;
                // Raises `ImageIcon` rather than `SelectedIcon`, because the displayed image path
                // is derived from the icon name.
                OnPropertyChanged("ImageIcon");
            }
        }

        [Display(AutoGenerateField = false)]
        public List<ButtonIcon> IconsList
        {
            get
            {
                // Built once and cached, so PNG files added to the directory later are not listed.
                // The first entry is an empty `ButtonIcon`, which serves as the no-icon choice.
                if (_iconsList == null)
                {
                    _iconsList = [new ButtonIcon()];

                    DirectoryInfo icons = new DirectoryInfo(GetIconsDirectory());
                    FileSystemInfo[] files = icons.GetFileSystemInfos("*.png");
                    foreach (FileSystemInfo file in files)
                    {
                        _iconsList.Add(new ButtonIcon() { Image = file.FullName, Name = Path.GetFileNameWithoutExtension(file.Name) });
                    }
                }

                return _iconsList;
            }
        }

        [Display(AutoGenerateField = false)]
        public string ImageIcon
        {
            // Derived from the icon name: the name "Search" gives `Search.png` inside the icons
            // directory.
            get => Path.Combine(GetIconsDirectory(), SelectedIcon + ".png");
        }

        [Display(Name = "Horizontal Alignment", GroupName = "Appearance", Order = 1)]
        public DesignFieldHorizontalAlignment HorizontalAlignment
        {
            get => Item.HorizontalAlignment;
            set
            {
                Item.HorizontalAlignment = value;
                OnPropertyChanged("HorizontalAlignment");
            }
        }

        [Display(Name = "Dialog title", GroupName = "Appearance", Order = 2)]
        public string DialogTitle
        {
            get => Item.DialogTitle!;
            set => Item.DialogTitle = value;
        }

        [Display(AutoGenerateField = false)]
        internal List<DesignBaseItem> AllItems { get; set; }

        #endregion
    }
}

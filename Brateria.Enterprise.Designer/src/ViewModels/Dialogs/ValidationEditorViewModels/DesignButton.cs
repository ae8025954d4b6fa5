/*
 * Wraps a ValidationFormButton so the validation form designer can edit its name, text, icon,
 * alignment and shortcut. Every property reads and writes straight through to the wrapped item.
 * The Text, SelectedIcon and HorizontalAlignment setters raise change notifications after writing;
 * Name and Shortcut do not. Icon choices come from the png files in the icons directory, and the
 * selected icon name is turned back into a png path for display.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
    public class DesignButton : DesignBaseItem
    {
        public DesignButton(ValidationFormButton item, TreeViewItemViewModel parent) : base(item, parent)
        {
            ObjectType = "Button";
        }
        
        /// <summary>
        /// The cast yields null when BaseItem holds another type, and each property below would
        /// then throw NullReferenceException.
        /// </summary>
        private ValidationFormButton Item => BaseItem as ValidationFormButton;
        
        #region [ Bindable properties ]

        /// <summary>
        /// A name that equals any existing element name, ignoring case, is dropped silently, and
        /// the button keeps its old name.
        /// </summary>
        public override string Name
        {
            get => Item.Name;
            set
            {
                // Elements with a null name are skipped. If this button is itself in AllElements,
                // re-entering its own name with different casing is also rejected.
                if (MainParent.AllElements.Any(p => p.Name != null && p.Name.Equals(value, StringComparison.InvariantCultureIgnoreCase)))
                {
                    return;
                }

                Item.Name = value;
            }
        }
        
        [Display(Name = "Text", Order = 1, GroupName = "Appearance")]
        public string Text
        {
            get => Item.Text;
            set
            {
                Item.Text = value;
                OnPropertyChanged(nameof(Text));
            }
        }
        
        [Display(Name = "Icon", Order = 1, GroupName = "Appearance")]
        public string SelectedIcon
        {
            get => Item.Icon;
            set
            {
                Item.Icon = value;
                OnPropertyChanged(nameof(SelectedIcon));
            }
        }
        
        [Display(Name = "Horizontal Alignment", Order = 1, GroupName = "Appearance")]
        public DesignFieldHorizontalAlignment HorizontalAlignment
        {
            get => Item.HorizontalAlignment;
            set
            {
                Item.HorizontalAlignment = value;
                OnPropertyChanged(nameof(HorizontalAlignment));
            }
        }
        
        /// <summary>
        /// Built once, on first read. Png files added to the folder later are not listed until a
        /// new DesignButton is created.
        /// </summary>
        private List<ButtonIcon> _iconsList;
        
        [Display(AutoGenerateField = false)]
        public List<ButtonIcon> IconsList
        {
            get
            {
                if (_iconsList == null)
                {
                    // The first entry has no name or image and stands for "no icon".
                    _iconsList = new List<ButtonIcon>() {new ButtonIcon()};
                    // Only png files directly in this folder are matched, in file system order. If
                    // the folder does not exist, DirectoryNotFoundException is thrown and the list
                    // stays null, so the next read tries again.
                    var directory = new DirectoryInfo(GetIconsDirectory());
                    var files = directory.GetFileSystemInfos("*.png");
                    foreach (var file in files)
                    {
                        _iconsList.Add(new ButtonIcon()
                        {
                            Image = file.FullName,
                            Name = Path.GetFileNameWithoutExtension(file.Name)
                        });
                    }
                }

                return _iconsList;
            }
        }

        [Display(AutoGenerateField = false)]
        public string ImageIcon => Path.Combine(GetIconsDirectory(), SelectedIcon + ".png");
        
        [Display(Name = "Shortcut", Order = 1, GroupName = "Misc")]
        public Shortcuts Shortcut
        {
            get => Item.Shortcut;
            set => Item.Shortcut = value;
        }

        #endregion

    }

    /// <summary>
    /// Name is the bare file name that ImageIcon expects in SelectedIcon, and Image holds the
    /// file's full path.
    /// </summary>
    public class ButtonIcon
    {
        public string Name { get; set; }
        public string Image { get; set; }
    }
}

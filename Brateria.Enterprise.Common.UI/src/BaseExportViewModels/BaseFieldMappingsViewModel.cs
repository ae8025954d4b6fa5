/*
 * Maps a content type's field links to an editable grid and keeps the two in step. The content
 * type's links are the model, and FieldCollection lists the fields the grid should show. Every
 * read of FieldLinks runs FillFieldLinks to rebuild the model from that list, then refills the
 * observable collection. Rows added or removed in the grid flow back through
 * FieldLinks_CollectionChanged. Value and name edits go through the Selected* properties, and for
 * the {Name} field they ask the nearest folder tree to refresh. A context menu supplies Lookup,
 * Paste, Remove and insert-field actions, with lookup columns and search left to subclasses.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui.FieldLookupDialogViewModels;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Common.UI.Gui.BaseExportViewModels
{
    public abstract class BaseFieldMappingsViewModel : TreeViewItemViewModel
    {
        private ICEContentType contentType;
        private string fieldsColumnHeader;

        /// <summary>
        /// Created by the FieldLinks getter on first read, which is also when the
        /// collection-changed handler is attached, once.
        /// </summary>
        protected RadObservableCollection<FieldLinkViewModel> fieldLinks;
        /// <summary>
        /// Starts empty, so FillFieldLinks and FieldCollectionKV work even when no content type is
        /// given.
        /// </summary>
        private List<FieldLinkViewModel> fieldCollection = new List<FieldLinkViewModel>();
        private FieldLinkViewModel selectedField;

        public BaseFieldMappingsViewModel(ICEContentType contentType, TreeViewItemViewModel parent)
            : base(parent, false, "Field Mappings")
        {
            this.contentType = contentType;

            if (this.contentType != null)
            {
                fieldCollection = contentType.FieldLinks.Select(p => new FieldLinkViewModel(p)).ToList();
            }

            fieldsColumnHeader = "Export fields";
        }

        /// <summary>
        /// Leaves contentType and fieldsColumnHeader unset, so Name returns an empty string and
        /// FieldLinks returns an empty collection until BaseContentType is assigned.
        /// </summary>
        public BaseFieldMappingsViewModel()
        {
        }

        public void FieldLinks_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only the first entry of NewItems or OldItems is applied to
            // BaseContentType.FieldLinks, which must be set whenever the grid adds or removes
            // rows.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Removing and then reinserting at the grid index lets a drag that arrives as
                    // remove-then-add act as a reorder. For a row dropped at position 2, the
                    // Remove event drops its link, the Remove here finds nothing, and Insert puts
                    // the link back at index 2.
                    int index = fieldLinks.IndexOf((FieldLinkViewModel)e.NewItems[0]);
                    BaseContentType.FieldLinks.Remove(((FieldLinkViewModel)e.NewItems[0]).Link);
                    BaseContentType.FieldLinks.Insert(index, ((FieldLinkViewModel)e.NewItems[0]).Link);

                    break;

                case NotifyCollectionChangedAction.Remove:
                    BaseContentType.FieldLinks.Remove(((FieldLinkViewModel)e.OldItems[0]).Link);
                    break;

                // Reset does nothing, so a bulk clear of the grid leaves the model list untouched,
                // while Replace and Move throw.
                case NotifyCollectionChangedAction.Reset:
                    break;
                default:
                    throw new Exception("Unhandled mailusers observablecollection action: " + e.Action.ToString());
            }
        }

        public string Name
        {
            get
            {
                if (contentType != null)
                {
                    return contentType.Name;
                }
                else
                {
                    return "";
                }
            }

            set
            {
                if (contentType != null)
                {
                    contentType.Name = value;
                }
                else
                {
                    return;
                }
            }
        }

        public string FieldsColumnHeader
        {
            get
            {
                return fieldsColumnHeader;
            }

            set
            {
                if (!fieldsColumnHeader.Equals(value))
                {
                    fieldsColumnHeader = value;
                    OnPropertyChanged("FieldsColumnHeader");
                }
            }
        }

        public ICEContentType BaseContentType
        {
            get
            {
                return contentType;
            }

            set
            {
                // Null and the same instance are ignored. A new type replaces FieldCollection with
                // its own links, and raising FieldLinks makes the grid call the getter, which
                // rebuilds both the model and the rows.
                if (value != null && contentType != value)
                {
                    contentType = value;

                    FieldCollection = contentType.FieldLinks.Select(p => new FieldLinkViewModel(p)).ToList();

                    OnPropertyChanged("FieldLinks");
                }
            }
        }

        public virtual RadObservableCollection<FieldLinkViewModel> FieldLinks
        {
            get
            {
                if (fieldLinks == null)
                {
                    fieldLinks = new RadObservableCollection<FieldLinkViewModel>();
                    fieldLinks.CollectionChanged += FieldLinks_CollectionChanged;
                }

                if (contentType != null)
                {
                    // Every read rewrites the model list from FillFieldLinks, so the order and
                    // membership of FieldCollection win over the type's own list.
                    contentType.FieldLinks = FillFieldLinks().Select(p => p.Link).ToList();
                    // Notifications are suspended while the rows are cleared and refilled, so the
                    // per-item Add and Remove handling does not rewrite the model list that was
                    // just built.
                    fieldLinks.SuspendNotifications();
                    fieldLinks.Clear();
                    foreach (FieldLink t in contentType.FieldLinks)
                    {
                        fieldLinks.Add(new FieldLinkViewModel(t));
                    }

                    fieldLinks.ResumeNotifications();
                }

                return fieldLinks;
            }
        }

        public virtual List<FieldLinkViewModel> FieldCollection
        {
            get
            {
                return fieldCollection;
            }

            set
            {
                fieldCollection = value;
            }
        }

        public List<string> FieldCollectionKV
        {
            set
            {
                // Adds a blank-valued field for each name that is not yet present, matching
                // case-sensitively. A null list does nothing, and a name repeated in the list is
                // added once.
                if (value != null)
                {
                    foreach (string s in value)
                    {
                        if (!fieldCollection.Any(p => p.Name.Equals(s)))
                        {
                            fieldCollection.Add(new FieldLinkViewModel(new FieldLink(s, "")));
                        }
                    }
                }
            }
        }
        public IEnumerable<KeyValuePair<string, string>> MessageFieldsList
        {
            get
            {
                return EnumHelper.GetAllValuesAndDescriptions<CEFieldsImportMessageArchive>();
            }
        }

        public IEnumerable<KeyValuePair<string, string>> ArchivingFieldsList
        {
            get
            {
                return EnumHelper.GetAllValuesAndDescriptions<CEFieldsArchivingValues>();
            }
        }

        public virtual FieldLinkViewModel SelectedField
        {
            get
            {
                return selectedField;
            }

            set
            {
                selectedField = value;
                OnPropertyChanged("SelectedField");
                // SelectedFieldValue is derived from the selection, so it is raised along with it.
                OnPropertyChanged("SelectedFieldValue");
            }
        }

        public string SelectedFieldValue
        {
            get
            {
                if (selectedField != null)
                {
                    return selectedField.Value;
                }

                return "";
            }

            set
            {
                // With no selection or an unchanged value nothing happens. Otherwise the change is
                // raised and may refresh the folder tree through OnFolderChanged.
                if (selectedField != null && !selectedField.Value.Equals(value))
                {
                    selectedField.Value = value;
                    OnPropertyChanged("SelectedFieldValue");
                    OnPropertyChanged("SelectedField");
                    OnFolderChanged();
                }
            }
        }

        public string SelectedFieldName
        {
            get
            {
                if (selectedField != null)
                {
                    return selectedField.Name;
                }

                return "";
            }

            set
            {
                if (selectedField != null && !selectedField.Name.Equals(value))
                {
                    selectedField.Name = value;
                    OnPropertyChanged("SelectedFieldName");
                    OnPropertyChanged("SelectedField");
                    OnFolderChanged();
                }
            }
        }
        public enum InputFieldType
        {
            TextBox = 0,
            DataRow = 1,
        }

        public InputFieldType SelectedInputFieldType { get; set; }

        /// <summary>
        /// Builds the model list in FieldCollection order. Each entry takes every type link with
        /// the same name, ignoring case, after copying the entry's label, type and maximum length
        /// onto it. An entry with no match becomes a new link with the entry's value. Type links
        /// that no entry names are dropped. For example, entries [Title, Author] against links
        /// [{Name}, title] give [title, new Author]. BaseContentType must be set when
        /// FieldCollection is non-null.
        /// </summary>
        protected virtual List<FieldLinkViewModel> FillFieldLinks()
        {
            List<FieldLinkViewModel> result = new List<FieldLinkViewModel>();
            if (FieldCollection != null)
            {
                bool match;
                foreach (FieldLinkViewModel flVM in FieldCollection)
                {
                    match = false;
                    foreach (FieldLink fl in BaseContentType.FieldLinks)
                    {
                        if (fl.Name.ToLower().Equals(flVM.Name.ToLower()))
                        {
                            fl.Label = flVM.Label;
                            fl.Type = flVM.Type;
                            fl.MaxLength = flVM.MaxLength;
                            result.Add(new FieldLinkViewModel(fl));
                            match = true;
                        }
                    }

                    if (!match)
                    {
                        result.Add(new FieldLinkViewModel(new FieldLink(flVM.Name, flVM.Value) { Label = flVM.Label, Type = flVM.Type, MaxLength = flVM.MaxLength }));
                    }
                }
            }
            else if (BaseContentType != null)
            {
                foreach (FieldLink fl in BaseContentType.FieldLinks)
                {
                    result.Add(new FieldLinkViewModel(fl));
                }
            }

            return result;
        }

        protected void OnFolderChanged()
        {
            // Walks up Parent links to the nearest BaseFolderTreeViewModel. If there is none, the
            // loop ends at null and nothing is refreshed.
            TreeViewItemViewModel current = this;
            while (!(current is BaseFolderTreeViewModel) && current != null)
            {
                current = current.Parent;
            }

            // Only a change to the {Name} field triggers a refresh, using the direct parent's
            // folder level, so that parent must then be a BaseFolderTreeItemViewModel.
            if ((current is BaseFolderTreeViewModel) && selectedField.Name.Equals("{Name}"))
            {
                (current as BaseFolderTreeViewModel).RefreshFolder((Parent as BaseFolderTreeItemViewModel).FolderLvl);
            }
        }

        /// <summary>
        /// Search callback handed to the lookup dialog; in this base class it returns no rows.
        /// </summary>
        public virtual List<ResultRow> ExecuteLookup(Dictionary<string, string> searches)
        {
            return new List<ResultRow>();
        }

        public override void ComposeContextMenu()
        {
            ComposeContextMenuFields(true, true, false, false);
            // Only Lookup fields offer Lookup.
            if (SelectedField.Type == FieldLink.Types.Lookup)
            {
                ContextMenuItem lookup = new ContextMenuItem("Lookup", "Lookup", RunContextCommand, true);
                ContextMenuItems.Add(lookup);
            }
        }

        /// <summary>
        /// The LOOKUP action reads Count on this result, so a subclass with Lookup fields must
        /// return the grid columns here.
        /// </summary>
        protected virtual List<GridHeader> GenerateLookupFields()
        {
            return null;
        }

        protected override void RunContext(string param)
        {
            if (!string.IsNullOrEmpty(param))
            {
                // LOOKUP and PASTE match in any letter case. "Remove" below matches only in that
                // exact case, and any other text is treated as a field to insert.
                switch (param.ToUpper())
                {
                    case "LOOKUP":
                        List<GridHeader> gridHeaders = GenerateLookupFields();
                        // One empty search value per column.
                        List<string> searchStrings = new List<string>(new string[gridHeaders.Count]);

                        FieldLookupDialogViewModel vm = new FieldLookupDialogViewModel(gridHeaders, searchStrings, ExecuteLookup, "Lookup Dialog");
                        FieldLookupDialog d = new FieldLookupDialog(vm);
                        // The dialog is owned by the active window; SingleOrDefault gives null
                        // when no window is active.
                        d.Owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
                        d.ShowDialog();
                        if (d.DialogResult.GetValueOrDefault())
                        {
                            // Only the first result is used, and FieldLinks is raised so the grid
                            // rebuilds.
                            SelectedField.Value = vm.Results[0];
                            OnPropertyChanged("FieldLinks");
                        }
                        break;
                    case "PASTE":
                        SelectedFieldValue = AddValueToField(Clipboard.GetText());
                        break;
                    default:
                        if (param.Equals("Remove"))
                        {
                            if (SelectedField == null)
                            {
                                break;
                            }

                            SelectedField.Value = "";
                            OnPropertyChanged("FieldLinks");
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(param) && SelectedField != null)
                            {
                                // The greedy match removes everything from FIELDS up to the last
                                // opening brace, so "FIELDS.Message.{Subject}" becomes
                                // "{Subject}". Text without FIELDS is left as it is.
                                string toAdd = Regex.Replace(param, "FIELDS.*{", "{", RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));
                                // Text-box input passes through AddValueToField, while data-row
                                // input replaces the whole value and rebuilds the grid.
                                if (SelectedInputFieldType == InputFieldType.TextBox)
                                {
                                    SelectedFieldValue = AddValueToField(toAdd);
                                }
                                else
                                {
                                    SelectedFieldValue = toAdd;
                                    OnPropertyChanged("FieldLinks");
                                }
                            }
                        }

                        break;
                }
            }
        }
    }
}

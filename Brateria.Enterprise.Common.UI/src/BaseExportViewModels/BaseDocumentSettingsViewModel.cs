/*
 * Keeps the document's content-type choice in the shared export settings in step with the list of
 * available types and with a field-mappings view model. Assigning ContentTypes first makes sure
 * each type has a required {Name} link at the front. It then looks up the previously saved type by
 * name, carries its field values over, and makes the listed instance the saved one, or reports an
 * error if no such type is listed. Choosing SelectedContentType does the same carry-over for a
 * type the user picks. Both paths write into DocumentFieldMappingsVM, so that property must be set
 * before either setter finds a match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.UI.Gui.BaseExportViewModels
{
    public abstract class BaseDocumentSettingsViewModel : TreeViewItemViewModel
    {
        private BaseFieldMappingsViewModel documentFieldMappingsVM;
        private List<ICEContentType> contentTypes;
        private readonly IExportSettings settings;

        public BaseDocumentSettingsViewModel(List<ICEContentType> contentTypes, TreeViewItemViewModel parent, IExportSettings settings)
            : base(parent, false, "WebDav Settings")
        {
            this.settings = settings;
            // The constructor stores the list as given, skipping the {Name} insertion and the
            // saved-value restore that the ContentTypes setter performs.
            this.contentTypes = contentTypes;
        }

        public BaseFieldMappingsViewModel DocumentFieldMappingsVM
        {
            get
            {
                return documentFieldMappingsVM;
            }

            set
            {
                documentFieldMappingsVM = value;
                OnPropertyChanged("DocumentFieldMappingsVM");
            }
        }

        public IExportSettings Settings
        {
            get
            {
                return settings;
            }
        }

        public List<ICEContentType> ContentTypes
        {
            get
            {
                return contentTypes;
            }

            set
            {
                contentTypes = value;

                // Throws if the assigned list is null. The {Name} check is case-sensitive, and a
                // type that already has the link keeps it where it is.
                foreach (ICEContentType ct in ContentTypes)
                {
                    if (!ct.FieldLinks.Exists(p => (p.Name.Equals("{Name}"))))
                    {
                        FieldLink mustHaveFl = new FieldLink("{Name}", "")
                        {
                            IsRequired = true,
                            IsMapped = false
                        };
                        // Index 0 puts the required, unmapped {Name} link ahead of every other
                        // field of the type.
                        ct.FieldLinks.Insert(0, mustHaveFl);
                    }
                }

                if (Settings.DocumentContentType != null)
                {
                    // Type names are compared ignoring case here, so a saved "Invoice" finds a
                    // listed "invoice".
                    if (ContentTypes.Any(p => (p.Name.Equals(Settings.DocumentContentType.Name, StringComparison.InvariantCultureIgnoreCase))))
                    {
                        ICEContentType newSelectedContentType = null;
                        if (!string.IsNullOrEmpty(Settings.DocumentContentType.Name))
                        {
                            newSelectedContentType = ContentTypes.First(p => (p.Name.ToLower().Equals(Settings.DocumentContentType.Name.ToLower())));
                        }
                        else
                        {
                            // Reached only when the saved name is empty and some listed type also
                            // has an empty name; the first listed type is then taken.
                            newSelectedContentType = ContentTypes.First();
                        }

                        // Saved links without a same-named link (ignoring case) in the new type
                        // are skipped.
                        foreach (FieldLink fl in Settings.DocumentContentType.FieldLinks)
                        {
                            FieldLink targetFl = newSelectedContentType.FieldLinks.FirstOrDefault(p => (p.Name.ToLower().Equals(fl.Name.ToLower())));
                            if (targetFl != null)
                            {
                                // For example, a saved link "Title" holding "{Subject}" writes
                                // "{Subject}" into the new type's "title" link. Only the first
                                // same-named link receives the value.
                                targetFl.Value = fl.Value;
                            }
                        }

                        // The settings now point at the instance held in the list, so later edits
                        // through the mappings view change the same objects the list holds.
                        Settings.DocumentContentType = newSelectedContentType;
                        documentFieldMappingsVM.BaseContentType = newSelectedContentType;
                        OnPropertyChanged("ContentTypes");
                        OnPropertyChanged("SelectedContentType");
                    }
                    else
                    {
                        OnPropertyChanged("ContentTypes");
                        // Settings.DocumentContentType stays as it was, so the missing type
                        // remains the saved choice.
                        MessageHandler.SendError("Save document content type '" + Settings.DocumentContentType.Name + "' cannot be found");
                    }
                }
            }
        }

        public ICEContentType SelectedContentType
        {
            get
            {
                return Settings.DocumentContentType;
            }

            set
            {
                // A null value changes nothing, but SelectedContentType is still raised so
                // bindings re-read the saved type.
                if (value != null)
                {
                    // Unlike the ContentTypes setter, this match is case-sensitive.
                    // Values are carried over only when a content type was saved before.
                    if (ContentTypes.Any(p => (!String.IsNullOrEmpty(p.Name) && p.Name.Equals(value.Name))))
                    {
                        ICEContentType newSelectedContentType = ContentTypes.First(p => (!String.IsNullOrEmpty(p.Name) && p.Name.Equals(value.Name)));

                        // With no earlier choice, nothing is copied and the picked type keeps its
                        // own values.
                        if (Settings.DocumentContentType != null)
                        {
                            foreach (FieldLink fl in Settings.DocumentContentType.FieldLinks)
                            {
                                if (newSelectedContentType.FieldLinks.Any(p => (p.Name.ToLower().Equals(fl.Name.ToLower()))))
                                {
                                    newSelectedContentType.FieldLinks.First(p => (p.Name.ToLower().Equals(fl.Name.ToLower()))).Value = fl.Value;
                                }
                            }
                        }

                        Settings.DocumentContentType = newSelectedContentType;
                        documentFieldMappingsVM.BaseContentType = newSelectedContentType;
                    }
                }

                OnPropertyChanged("SelectedContentType");
            }
        }
    }
}

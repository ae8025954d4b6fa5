/*
 * Shows a DocumentType's fields as an ordered, editable list of ClassificationFieldViewModel items
 * and keeps the DocumentType's own DocumentTypeFields list matching it. Setting Settings rebuilds
 * the list from the model. After that, changes flow the other way: adding, copying, removing or
 * moving an item in Fields raises CollectionChanged, and Fields_CollectionChanged makes the same
 * change in Settings.DocumentTypeFields. The remove and move commands can only run with a
 * selection, so the SelectedField setter asks them to re-check. Renaming the type also rewrites
 * the parent path stored on each child document type.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer;
using Brateria.Enterprise.Designer.Properties;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ClassificationViewModels
{
	public class ClassificationFieldsViewModel : TreeViewItemViewModel
	{
		private ClassificationFieldViewModel _selectedField;
		/// <summary>
		/// Backing store for Settings; assign through the property so the field list is rebuilt.
		/// </summary>
		private DocumentType _settings;

		#region Constructors

		public ClassificationFieldsViewModel(DocumentType documentType, TreeViewItemViewModel parent)
		{
            Settings = documentType;
			Parent = parent;
            RefreshFields();
		}
		#endregion Constructors

        /// <summary>
        /// Mirrors each change to Fields into Settings.DocumentTypeFields so that both lists keep
        /// the same items in the same order.
        /// </summary>
        private void Fields_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
			int index;
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Move:
                    // Reads the item's new position in the view list. For a move from 2 to 1 the
                    // index is 1, so the model entry is taken out at position 2 and put back at 1.
                    // For an add the item is last, so the entry is inserted at the end.
                    index = _fields.IndexOf((ClassificationFieldViewModel)e.NewItems[0]);
                    Settings.DocumentTypeFields.Remove(((ClassificationFieldViewModel)e.NewItems[0]).DocumentTypeField);
                    // Math.Max turns a not-found index of -1 into 0, so Insert never gets a
                    // negative position.
                    Settings.DocumentTypeFields.Insert(Math.Max(index,0), ((ClassificationFieldViewModel)e.NewItems[0]).DocumentTypeField);
					OnPropertyChanged("Name");
                    break;
                case NotifyCollectionChangedAction.Remove:
                    Settings.DocumentTypeFields.Remove((e.OldItems[0] as ClassificationFieldViewModel).DocumentTypeField);
					OnPropertyChanged("Name");
                    break;
                // The model list is left untouched here, so the clear and refill done by
                // RefreshFields do not add model entries twice.
                case NotifyCollectionChangedAction.Reset:
					OnPropertyChanged("Name");
                    break;
                // Any other action, such as Replace, throws, so views must only add, move or
                // remove single items.
                default:
                    throw new Exception("Unhandled classificationfields observablecollection action: " + e.Action.ToString());
            }
        }

		#region Public Properties
        public DocumentType Settings {
            get { return _settings; }
            set {
				_settings = value;
                RefreshFields();
            }
        }
		public Visibility FieldsVisibility
		{
			get
			{
                // The field editor shows when there is no type or it has no child document types,
                // and hides once child types exist.
                return Settings == null || !Settings.DocumentTypes.Any() ? Visibility.Visible : Visibility.Hidden;
			}
		}

		public string DocTypeName
		{
			get { return Settings?.Name; }
			set
			{
				Settings.Name = value;
				// Each child's ParentPath becomes "ParentPath > Name", or just Name when
				// ParentPath is blank. For example, "Invoices" and "Tax" give "Invoices > Tax".
				// This setter needs Settings to be non-null.
				Settings.DocumentTypes.ForEach(p => p.ParentPath = !string.IsNullOrWhiteSpace(Settings.ParentPath) ? Settings.ParentPath + " > " + Settings.Name : Settings.Name);
				OnPropertyChanged("DocTypeName");
			}
		}
        public string DocTypeDisplayName
        {
            get { return Settings?.DisplayName; }
            set
            {
                Settings.DisplayName = value;
                // Does the same for display paths, using ParentPathDisplay and DisplayName.
                Settings.DocumentTypes.ForEach(p => p.ParentPathDisplay = !string.IsNullOrWhiteSpace(Settings.ParentPathDisplay) ? Settings.ParentPathDisplay + " > " + Settings.DisplayName : Settings.DisplayName);
                OnPropertyChanged("DocTypeDisplayName");
            }
        }
		#region Classification Fields
		private RadObservableCollection<ClassificationFieldViewModel> _fields;
		public RadObservableCollection<ClassificationFieldViewModel> Fields
		{
			get
			{
				// Created on first access and subscribed once, so every later add, move or remove
				// reaches the model list.
				if (_fields == null)
				{
					_fields = new RadObservableCollection<ClassificationFieldViewModel>();
                    _fields.CollectionChanged += Fields_CollectionChanged;
				}
				return _fields;
			}
		}

		public ClassificationFieldViewModel SelectedField
		{
			get { return _selectedField; }
			set
			{
                if (_selectedField == value)
                    return;

                _selectedField = value;
				OnPropertyChanged("SelectedField");
				// The remove and move commands can run only while SelectedField is non-null, so
				// their enabled state is re-checked on every change.
				RemoveFieldCommand.InvalidateCanExecute();
				MoveDownFieldCommand.InvalidateCanExecute();
				MoveUpFieldCommand.InvalidateCanExecute();
			}
		}

		public string SelectedFieldFixedValue
		{
			get { return _selectedField?.FixedValue; }
			set
			{
                // Does nothing when no field is selected, and raises a change only when the value
                // actually differs.
                if( _selectedField != null && _selectedField.FixedValue != value )
                {
                    _selectedField.FixedValue = value;
                    OnPropertyChanged("SelectedFieldFixedValue");
                }
			}
		}
		public string SelectedFieldDefaultValue
		{
			get { return _selectedField?.DefaultValue; }
			set
			{
				if (_selectedField != null && _selectedField.DefaultValue != value)
				{
					_selectedField.DefaultValue = value;
					OnPropertyChanged("SelectedFieldDefaultValue");
				}
			}
		}

		private DelegateCommand _addFieldCommand;
		public DelegateCommand AddFieldCommand
		{
			get
			{
				if (_addFieldCommand == null)
				{
					// Adding is always allowed; the name loop in AddField keeps new names unique.
					_addFieldCommand = new DelegateCommand(
						p => AddField(),
						p => true
					);
				}
				return _addFieldCommand;
			}
		}

		private DelegateCommand _removeFieldCommand;
		public DelegateCommand RemoveFieldCommand
		{
			get
			{
				if (_removeFieldCommand == null)
				{
					_removeFieldCommand = new DelegateCommand(
						p => RemoveField(),
						p => SelectedField != null
					);
				}
				return _removeFieldCommand;
			}
		}

		private DelegateCommand _moveUpFieldCommand;
		public DelegateCommand MoveUpFieldCommand
		{
			get
			{
				if (_moveUpFieldCommand == null)
				{
					// A field view model passed as the parameter is the item to move; otherwise
					// MoveUpField falls back to SelectedField.
					_moveUpFieldCommand = new DelegateCommand(
						p => MoveUpField(p as ClassificationFieldViewModel),
						p => SelectedField != null
					);
				}
				return _moveUpFieldCommand;
			}
		}

		private DelegateCommand _moveDownFieldCommand;
		public DelegateCommand MoveDownFieldCommand
		{
			get
			{
				if (_moveDownFieldCommand == null)
				{
					_moveDownFieldCommand = new DelegateCommand(
						p => MoveDownField(p as ClassificationFieldViewModel),
						p => SelectedField != null
					);
				}
				return _moveDownFieldCommand;
			}
		}

		protected internal void AddField()
		{
            var fieldDoc = new DocumentTypeField(new Brateria.Enterprise.Activities.Extraction.Settings.ExtractionField(), new Brateria.Enterprise.Activities.Validation.Settings.ValidationField());
            // The counter keeps rising until no field has the name. With "<New Field 1>" and "<New
            // Field 2>" present, the new field is named "<New Field 3>".
            var newCounter = 1;
            fieldDoc.Name = $"<New Field {newCounter}>";
            while (Fields.Any(p => p.Name.Equals(fieldDoc.Name))) {
                fieldDoc.Name = $"<New Field {newCounter++}>";
            }
            // The collection handler appends the new DocumentTypeField to
            // Settings.DocumentTypeFields.
            _fields.Add(new ClassificationFieldViewModel(fieldDoc, Settings.DocumentTypeFields, this));
            MessageHandler.SendMessage(Resources.Message_Account_Added);
		}
		protected internal void CopyField()
		{
            if (SelectedField == null)
                return;

            var selectedFieldCopy = ObjectCopier.Clone(SelectedField.DocumentTypeField);
            var newCounter = 1;
            var origName = selectedFieldCopy.Name;
            // The copy starts with the original's name, so it gets a suffix: "Date" becomes "Date
            // - Copy1", or "Date - Copy2" if Copy1 already exists.
            while (Fields.Any(p => p.Name.Equals(selectedFieldCopy.Name))) {
                selectedFieldCopy.Name = $"{origName} - Copy{newCounter++}";
            }
            // The extraction and validation parts share one fresh id, so the copy's ids differ
            // from the original's.
            var newId = Guid.NewGuid();
            selectedFieldCopy.ExtractionField.Id = newId;
            selectedFieldCopy.ValidationField.Id = newId;

            _fields.Add(new ClassificationFieldViewModel(selectedFieldCopy, Settings.DocumentTypeFields, this));
            MessageHandler.SendMessage(Resources.Message_Account_Added);
        }

        protected internal void RemoveField()
        {
            if (SelectedField != null)
            {
                MessageHandler.SendMessage("Field removed: " + SelectedField.Name);
                // The collection handler removes the matching DocumentTypeField from the model.
                _fields.Remove(SelectedField);
            }
            OnPropertyChanged("Fields");
        }
		private void MoveUpField(ClassificationFieldViewModel p)
		{
			var fieldItem = p??SelectedField;
			var index = Fields.IndexOf(fieldItem);
			// An index of 0 (already first) or -1 (not in the list) leaves the order unchanged.
			if (index > 0)
				Fields.Move(index, index - 1);
		}

		private void MoveDownField(ClassificationFieldViewModel p)
		{
			var fieldItem = p ?? SelectedField;
			var index = Fields.IndexOf(fieldItem);
			if (index < Fields.Count - 1)
				Fields.Move(index, index + 1);
		}

        private void RefreshFields()
        {
            // With no type, the existing list is kept as it is.
            if (Settings == null)
                return;

            OnPropertyChanged("DocTypeName");
            OnPropertyChanged("DocTypeDisplayName");
            OnPropertyChanged("FieldsVisibility");
            // Suspends notifications while the list is rebuilt, so the handler does not see each
            // single Add and insert model entries again.
            Fields.SuspendNotifications();
            _fields.Clear();
            foreach (var docTypeField in Settings.DocumentTypeFields)
            {
                // Each view model gets the shared DocumentTypeFields list and this object as its
                // parent.
                _fields.Add(new ClassificationFieldViewModel(docTypeField, Settings.DocumentTypeFields, this));
            }
            _fields.ResumeNotifications();
        }
		#endregion Classification Fields
		#endregion Public Properties
	}
}

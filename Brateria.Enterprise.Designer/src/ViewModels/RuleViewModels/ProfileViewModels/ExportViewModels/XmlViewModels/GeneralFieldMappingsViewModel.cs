/*
 * Edits the field links of a content type for the view. The stored links are wrapped once in
 * FieldLinkViewModel items, and commands then add a placeholder link, remove the selected one, or
 * fill in a standard set of placeholder links. Which standard set is used depends on whether the
 * nearest ancestor in the tree is a mail-rule or a file-rule patterns view model. Each change of
 * selection re-evaluates whether removal is allowed.
 */
using System;
using System.Collections.Generic;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

using Brateria.Enterprise.Activities.ExportGeneral.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Common.UI.Gui.BaseExportViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ExportViewModels.XmlViewModels
{
	public class GeneralFieldMappingsViewModel : BaseFieldMappingsViewModel
	{
		public GeneralFieldMappingsViewModel(ICEContentType contentType, TreeViewItemViewModel parent) : base(contentType, parent)
		{
		}

		/// <summary>
		/// Null when the base content type is not a CeContentType; FieldLinks then starts empty and
		/// FillMapping skips no names.
		/// </summary>
		public CeContentType ContentType
		{
			get { return BaseContentType as CeContentType; }
			set { BaseContentType = value; }
		}

		public override FieldLinkViewModel SelectedField
		{
			get
			{
				return base.SelectedField;
			}
			set
			{
				base.SelectedField = value;
				// RemoveMappingCommand can run only while a field is selected, so its can-execute
				// state is refreshed on every selection change.
				RemoveMappingCommand.InvalidateCanExecute();
			}
		}


		public override RadObservableCollection<FieldLinkViewModel> FieldLinks
		{
			get
			{
				// Built once, on first read, from the content type's links; later reads return
				// this same collection, and it is the collection the commands edit.
				if (fieldLinks == null)
				{
					fieldLinks = new RadObservableCollection<FieldLinkViewModel>();
					fieldLinks.CollectionChanged += FieldLinks_CollectionChanged;
					if (ContentType != null)
					{
						// Notifications are suspended while the initial items are added, so
						// listeners are not told about each item one by one.
						fieldLinks.SuspendNotifications();
						fieldLinks.Clear();
						foreach (var @field in ContentType.FieldLinks)
						{
							fieldLinks.Add(new FieldLinkViewModel(@field));
						}
						fieldLinks.ResumeNotifications();
					}
				}
				return fieldLinks;
			}
		}



		#region COMMANDS


		#region AddMappingCommand

		private DelegateCommand _addMappingCommand;
		public DelegateCommand AddMappingCommand
		{
			get
			{
				if (_addMappingCommand == null)
				{
					_addMappingCommand = new DelegateCommand(p => AddMapping(), p => true);
				}
				return _addMappingCommand;
			}
		}

		#endregion

		#region FillMappingCommand

		private DelegateCommand _fillMappingCommand;
		public DelegateCommand FillMappingCommand
		{
			get
			{
				if (_fillMappingCommand == null)
				{
					_fillMappingCommand = new DelegateCommand(p => FillMapping(), p => true);
				}
				return _fillMappingCommand;
			}
		}
		#endregion

		#region FillMappingDocumentFieldsCommand

		private DelegateCommand _fillMappingDocumentFieldsCommand;
		public DelegateCommand FillMappingDocumentFieldsCommand
		{
			get
			{
				if (_fillMappingDocumentFieldsCommand == null)
				{
					_fillMappingDocumentFieldsCommand = new DelegateCommand(p => FillMappingFields(FieldTypes.Document), p => true);
				}
				return _fillMappingDocumentFieldsCommand;
			}
		}
		#endregion

		#region FillMappingBatchFieldsCommand

		private DelegateCommand _fillMappingBatchFieldsCommand;
		public DelegateCommand FillMappingBatchFieldsCommand
		{
			get
			{
				if (_fillMappingBatchFieldsCommand == null)
				{
					_fillMappingBatchFieldsCommand = new DelegateCommand(p => FillMappingFields(FieldTypes.Batch), p => true);
				}
				return _fillMappingBatchFieldsCommand;
			}
		}
		#endregion

		#region RemoveMappingCommand

		private DelegateCommand _removeMappingCommand;
		public DelegateCommand RemoveMappingCommand
		{
			get
			{
				if (_removeMappingCommand == null)
				{
					// Enabled only while a field is selected; see SelectedField.
					_removeMappingCommand = new DelegateCommand(p => RemoveMapping(), p => SelectedField != null);
				}
				return _removeMappingCommand;
			}
		}


		#endregion

		private void RemoveMapping()
		{
			FieldLinks.Remove(SelectedField);
		}

		private void AddMapping()
		{
			// Adds a placeholder named NewFieldName with an empty value and checks for no
			// duplicates, so two clicks give two identical entries.
			FieldLinks.Add(new FieldLinkViewModel(new FieldLink("NewFieldName", "")));
		}

		private void FillMapping()
		{
			// Walks up the Parent chain to the first mail-rule or file-rule patterns view model;
			// if neither is an ancestor, parent ends as null and only the reporting,
			// archiving-value and general fields below are added.
			TreeViewItemViewModel parent = this;

			while (parent != null && !(parent is MailRulePatternsViewModel || parent is FileRulePatternsViewModel))
			{
				parent = parent.Parent;
			}

			if (parent is MailRulePatternsViewModel)
			{
				foreach (var field in EnumHelper.GetAllValuesAndDescriptions<CEFieldsImportMessageArchive>())
				{
					// A name is skipped only when the content type's stored links already contain
					// it; each added link maps the name to itself in braces, so a value X becomes
					// the link X with the value "{X}".
					if (ContentType == null || !ContentType.FieldLinks.Exists(p => p.Name.Equals(field.Value)))
					{
						FieldLinks.Add(new FieldLinkViewModel(new FieldLink(field.Value, "{" + field.Value + "}")));
					}
				}
			}

			if (parent is FileRulePatternsViewModel)
			{
				foreach (var field in EnumHelper.GetAllValuesAndDescriptions<CEFieldsImportFileArchive>())
				{
					if (ContentType == null || !ContentType.FieldLinks.Exists(p => p.Name.Equals(field.Value)))
					{
						FieldLinks.Add(new FieldLinkViewModel(new FieldLink(field.Value, "{" + field.Value + "}")));
					}
				}
			}

			// These groups are added for every kind of ancestor, after any mail- or file-specific
			// fields.
			foreach (var field in EnumHelper.GetAllValuesAndDescriptions<CEFieldsReporting>())
			{
				if (ContentType == null || !ContentType.FieldLinks.Exists(p => p.Name.Equals(field.Value)))
				{
					FieldLinks.Add(new FieldLinkViewModel(new FieldLink(field.Value, "{" + field.Value + "}")));
				}
			}


			foreach (var field in EnumHelper.GetAllValuesAndDescriptions<CEFieldsArchivingValues>())
			{
				if (ContentType == null || !ContentType.FieldLinks.Exists(p => p.Name.Equals(field.Value)))
				{
					FieldLinks.Add(new FieldLinkViewModel(new FieldLink(field.Value, "{" + field.Value + "}")));
				}
			}

			foreach (var field in EnumHelper.GetAllValuesAndDescriptions<CEFieldsGeneral>())
			{
				if (ContentType == null || !ContentType.FieldLinks.Exists(p => p.Name.Equals(field.Value)))
				{
					FieldLinks.Add(new FieldLinkViewModel(new FieldLink(field.Value, "{" + field.Value + "}")));
				}
			}
		}

		private void FillMappingFields(FieldTypes fieldtype)
		{
		}


		#endregion
	}
}

/*
 * Backs a dialog that lays out a validation form for either batch or document fields, with
 * FieldType choosing which field list and which saved template every member reads and writes. The
 * tab tree in TemplateItems is built on first access from the saved template, or from a default
 * layout when the saved one has no tabs. Edits move fields between that tree and AvailableList,
 * which is rebuilt on every read and so is refreshed by raising its property change. Save turns
 * the tree back into a template. PreviewSave builds sample documents, validates them, serializes
 * the result into the project's temp folder, and shows it through a local preview server in the
 * default browser.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Microsoft.Win32;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.Structures;
using Process = System.Diagnostics.Process;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.ValidationEditorViewModels
{
	public class ValidationEditorDialogViewModel : TreeViewItemViewModel
	{
		private RadObservableCollection<ValidationField> _availableList;
		private DelegateCommand _previewCommand;
		private DelegateCommand _addTabItemCommand;
		private DelegateCommand _addFieldCommand;		
		private DelegateCommand _removeFieldCommand;		
		private DelegateCommand _resetDefaultCommand;
		private RadObservableCollection<DesignTabItem> _templateItems;
		private List<DesignBaseItem> _allElements;
		private DesignBaseItem _selectedTemplateItem;
		private ValidationField _selectedAvailableItem;
		/// <summary>
		/// Used after preview to bring an already open preview browser window to the front before
		/// it is reloaded.
		/// </summary>
		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(nint hWnd);
		private FieldTypes FieldType { get; set; }
		private readonly DataObject _dataObject = new DataObject();

		public ValidationSettings Settings { get; set; }

		/// <summary>
		/// Settings and FieldType must be assigned before TemplateItems is first read, because its
		/// lazy load reads both.
		/// </summary>
		public ValidationEditorDialogViewModel(ValidationSettings settings, FieldTypes fieldType)
		{
			Settings = settings;
			FieldType = fieldType;
			// Reading TemplateItems here triggers the lazy build, so the dialog opens with the
			// first tab selected.
			SelectedTemplateItem = TemplateItems.FirstOrDefault();
		}

		/// <summary>
		/// Current fields whose name is held by none of the DesignTable items in AllElements; any
		/// FieldType other than Document selects the batch list.
		/// </summary>
		internal List<ValidationField> CurrentFieldsNoTable
		{
			get
			{
				var tables = AllElements.Where(p => p is DesignTable);
				if (FieldType != FieldTypes.Document)
				{
					return Settings.BatchValFields.Where(p => !tables.Any(q => (q as DesignTable).HasField(p.Name))).ToList();
				}
				return Settings.DocumentValFields.Where(p => !tables.Any(q => (q as DesignTable).HasField(p.Name))).ToList();
			}
		}

		/// <summary>
		/// Returns all available fields based on the selected FieldType.
		/// </summary>
		internal List<ValidationField> CurrentFieldsAll
		{
			get
			{
				if (FieldType != FieldTypes.Document)
				{
					return Settings.BatchValFields;
				}

				return Settings.DocumentValFields;
			}
		}

		/// <summary>
		/// The same collection instance is cleared and refilled on each read, so bound controls
		/// keep their reference while the content is recomputed from the current tabs.
		/// </summary>
		public RadObservableCollection<ValidationField> AvailableList
		{
			get
			{
				if (_availableList == null)
				{
					_availableList = new RadObservableCollection<ValidationField>();
				}

				_availableList.Clear();

				// Name order gives a stable list, and a field is offered only while no tab reports
				// holding it through HasField.
				foreach (var f in CurrentFieldsAll.OrderBy(p => p.Name))
				{
					if (!TemplateItems.Any(p => p.HasField(f)))
					{
						_availableList.Add(f);
					}
				}

				return _availableList;
			}
		}

		private void AddTabItem()
		{

			TemplateItems.Add(new DesignTabItem(new ValidationFormTab { Name = "TabItemNew" }, null,
				this));

		}

		/// <summary>
		/// Places the selected available field as a text box in the selected container or table.
		/// </summary>
		public void AddField()
		{
			if (SelectedAvailableItem != null)
			{
				// This is the same condition that AddFieldCommand uses to enable itself, so a call
				// made while the command is disabled changes nothing.
				if (SelectedTemplateItem is DesignContainer || SelectedTemplateItem is DesignTable)
				{
					(SelectedTemplateItem as DesignContainer).AddItem(new DesignTextBox(SelectedAvailableItem, SelectedTemplateItem,
						new ValidationFormTextBox { Name = SelectedAvailableItem.Name }));
					// The field is removed from the cached list directly instead of re-reading
					// AvailableList, and the next field, or null when none are left, becomes
					// selected.
					_availableList.Remove(_selectedAvailableItem);
					SelectedAvailableItem = _availableList.FirstOrDefault();                
				}
			}

			AddFieldCommand.InvalidateCanExecute();
		}

		/// <summary>
		/// RemoveItem takes the item out of the tree, and raising AvailableList rebuilds the list
		/// so the freed field is offered again.
		/// </summary>
		public void RemoveField()
		{
			if (SelectedTemplateItem != null)
			{
				RemoveItem(SelectedTemplateItem);
				
				OnPropertyChanged("AvailableList");
			}

			RemoveFieldCommand.InvalidateCanExecute();
			
		}

		/// <summary>
		/// Discards every tab, including saved edits, and rebuilds the default layout with the
		/// first tab selected.
		/// </summary>
		private void ResetDefault()
		{

			TemplateItems.Clear();
			LoadCanvasDefaultTemplate();
			SelectedTemplateItem = TemplateItems.First();
		}

		/// <summary>
		/// Each command is created on first read and then reused, so the command bindings and the
		/// InvalidateCanExecute calls refer to the same instance.
		/// </summary>
		public DelegateCommand PreviewCommand
		{
			get
			{
				if (_previewCommand == null)
				{
					_previewCommand = new DelegateCommand(p =>
					{
						PreviewSave();

					}, p =>
					{
						return true;
					});
				}
				return _previewCommand;
			}
		}

		public DelegateCommand AddTabItemCommand
		{
			get
			{
				if (_addTabItemCommand == null)
				{
					_addTabItemCommand = new DelegateCommand(p =>
					{
						AddTabItem();
					}, p =>
					{
						return true;
					});
				}
				return _addTabItemCommand;
			}
		}

		public DelegateCommand AddFieldCommand
		{
			get
			{
				if (_addFieldCommand == null)
				{
					_addFieldCommand = new DelegateCommand(p =>
					{
						AddField();
					}, p =>
					{
						// Re-evaluated whenever either selection setter calls
						// InvalidateCanExecute.
						return SelectedAvailableItem != null && (SelectedTemplateItem is DesignContainer || SelectedTemplateItem is DesignTable);
					});
				}
				return _addFieldCommand;
			}
		}

		public DelegateCommand RemoveFieldCommand
		{
			get
			{
				if (_removeFieldCommand == null)
				{
					_removeFieldCommand = new DelegateCommand(p =>
					{
						RemoveField();
					}, p =>
					{
						// Any selected item can be removed, whole tabs included.
						return SelectedTemplateItem != null;
					});
				}
				return _removeFieldCommand;
			}
		}

		public DelegateCommand ResetDefaultCommand
		{

			get
			{
				if (_resetDefaultCommand == null)
				{
					_resetDefaultCommand = new DelegateCommand(p =>
					{
						ResetDefault();

					}, p =>
						{
							return true;
						});
				}
				return _resetDefaultCommand;
			}
		}

		/// <summary>
		/// Each tab's GenerateItem rebuilds its BaseItem from the design tree before that BaseItem
		/// is added to the new template.
		/// </summary>
		public void Save(RadWindow w)
		{
			ValidationFormTemplate template = new ValidationFormTemplate();
			foreach (DesignTabItem item in TemplateItems)
			{
				item.GenerateItem();
				template.Tabs.Add(item.BaseItem as ValidationFormTab);
			}

			// Only Batch and Document write a template; for any other FieldType the built template
			// is dropped, and the window is still closed.
			if (FieldType == FieldTypes.Batch)
			{
				Settings.BatchTemplate = template;
			}

			if (FieldType == FieldTypes.Document)
			{
				Settings.DocumentTemplate = template;
			}


			// Passing null saves without closing a window.
			if (w != null)
			{
				w.DialogResult = true;
				w.Close();
			}
		}

		/// <summary>
		/// The preview works on a throwaway document process linked to the current settings, so
		/// Settings is changed only by the profile added before serialization.
		/// </summary>
		public void PreviewSave()
		{
			var docProcess = new BaseDocumentProcess()
			{
				ExternalActivitySettingsId = Settings.Id,
				ExternalActivitySettings = Settings
			};
			docProcess.CurrentAssignedDocumentTypes = docProcess.AssignableDocumentTypes;

			// Three sample documents with 2, 1 and 17 pages; each PageCount equals the number of
			// pages added, and page indexes run from 0 without gaps.
			var docMulti = new WorkflowDocument("Doc1", "samplepage1.jpg");
			docMulti.Media[0].ValidationPages.Add(new ValidationPage("samplepage1.jpg", 0){Thumbnail = "samplepage1_min.jpg", Index = 0, ThumbnailWidth = 48, ThumbnailHeight = 69});
			docMulti.Media[0].ValidationPages.Add(new ValidationPage("samplepage2.jpg", 0){Thumbnail = "samplepage2_min.jpg", Index = 1, ThumbnailWidth = 69, ThumbnailHeight = 48});
			docMulti.Media[0].PageCount = 2;
			var docSingle = new WorkflowDocument("Doc2", "samplepage3.jpg");
			docSingle.Media[0].ValidationPages.Add(new ValidationPage("samplepage3.jpg", 0){Thumbnail = "samplepage3_min.jpg", Index = 0, ThumbnailWidth = 48, ThumbnailHeight = 69});
			docSingle.Media[0].PageCount = 1;

			var docMultiMulti = new WorkflowDocument("Doc3", "samplepage1.jpg");
			docMultiMulti.Media[0].ValidationPages.Add(new ValidationPage("samplepage1.jpg", 0){Thumbnail = "samplepage1_min.jpg", Index = 0, ThumbnailWidth = 48, ThumbnailHeight = 69});
			docMultiMulti.Media[0].ValidationPages.Add(new ValidationPage("samplepage2.jpg", 0){Thumbnail = "samplepage2_min.jpg", Index = 1, ThumbnailWidth = 69, ThumbnailHeight = 48});
			docMultiMulti.Media[0].ValidationPages.Add(new ValidationPage("samplepage1.jpg", 0){Thumbnail = "samplepage1_min.jpg", Index = 2, ThumbnailWidth = 48, ThumbnailHeight = 69});
			docMultiMulti.Media[0].ValidationPages.Add(new ValidationPage("samplepage2.jpg", 0){Thumbnail = "samplepage2_min.jpg", Index = 3, ThumbnailWidth = 69, ThumbnailHeight = 48});
			docMultiMulti.Media[0].ValidationPages.Add(new ValidationPage("samplepage1.jpg", 0){Thumbnail = "samplepage1_min.jpg", Index = 4, ThumbnailWidth = 48, ThumbnailHeight = 69});
			docMultiMulti.Media[0].ValidationPages.Add(new ValidationPage("samplepage2.jpg", 0){Thumbnail = "samplepage2_min.jpg", Index = 5, ThumbnailWidth = 69, ThumbnailHeight = 48});
			docMultiMulti.Media[0].ValidationPages.Add(new ValidationPage("samplepage1.jpg", 0){Thumbnail = "samplepage1_min.jpg", Index = 6, ThumbnailWidth = 48, ThumbnailHeight = 69});
			docMultiMulti.Media[0].ValidationPages.Add(new ValidationPage("samplepage2.jpg", 0){Thumbnail = "samplepage2_min.jpg", Index = 7, ThumbnailWidth = 69, ThumbnailHeight = 48});
			docMultiMulti.Media[0].ValidationPages.Add(new ValidationPage("samplepage1.jpg", 0){Thumbnail = "samplepage1_min.jpg", Index = 8, ThumbnailWidth = 48, ThumbnailHeight = 69});
			docMultiMulti.Media[0].ValidationPages.Add(new ValidationPage("samplepage2.jpg", 0){Thumbnail = "samplepage2_min.jpg", Index = 9, ThumbnailWidth = 69, ThumbnailHeight = 48});
			docMultiMulti.Media[0].ValidationPages.Add(new ValidationPage("samplepagelarge.jpg", 0){Thumbnail = "samplepage1_min.jpg", Index = 10, ThumbnailWidth = 48, ThumbnailHeight = 69});
			docMultiMulti.Media[0].ValidationPages.Add(new ValidationPage("samplepage2.jpg", 0){Thumbnail = "samplepage2_min.jpg", Index = 11, ThumbnailWidth = 69, ThumbnailHeight = 48});
			docMultiMulti.Media[0].ValidationPages.Add(new ValidationPage("samplepage2.jpg", 0){Thumbnail = "samplepage2_min.jpg", Index = 12, ThumbnailWidth = 69, ThumbnailHeight = 48});
			docMultiMulti.Media[0].ValidationPages.Add(new ValidationPage("samplepage2.jpg", 0){Thumbnail = "samplepage2_min.jpg", Index = 13, ThumbnailWidth = 69, ThumbnailHeight = 48});
			docMultiMulti.Media[0].ValidationPages.Add(new ValidationPage("samplepage2.jpg", 0){Thumbnail = "samplepage2_min.jpg", Index = 14, ThumbnailWidth = 69, ThumbnailHeight = 48});
			docMultiMulti.Media[0].ValidationPages.Add(new ValidationPage("samplepage2.jpg", 0){Thumbnail = "samplepage2_min.jpg", Index = 15, ThumbnailWidth = 69, ThumbnailHeight = 48});
			docMultiMulti.Media[0].ValidationPages.Add(new ValidationPage("samplepage2.jpg", 0){Thumbnail = "samplepage2_min.jpg", Index = 16, ThumbnailWidth = 69, ThumbnailHeight = 48});
			docMultiMulti.Media[0].PageCount = 17;

			docProcess.Attachments.Add(docMulti);
			docProcess.Attachments.Add(docSingle);
			docProcess.Attachments.Add(docMultiMulti);

			// Each export document gets one empty result per document field, marked as changed in
			// validation.
			foreach (var exportDoc in docProcess.CurrentExportDocuments)
			{
				foreach (var f in Settings.DocumentValFields)
				{
					var tempResult = new ExtractionResult { ExtractionField = new ExtractionField { Name = f.Name } };
					tempResult.Alternatives.Add(new Alternative { Value = "", IsValidationModified = true });
					exportDoc.ExtractionResults.Results.Add(tempResult);
				}
			}

			// Batch fields get empty results at process level, not marked as changed.
			docProcess.ExtractionResults = new ExtractionResults();
			foreach (var f in Settings.BatchValFields)
			{
				var tempResult = new ExtractionResult { ExtractionField = new ExtractionField { Name = f.Name } };
				tempResult.Alternatives.Add(new Alternative { Value = "" });
				docProcess.ExtractionResults.Results.Add(tempResult);
			}

			// Locators, databases, formatters and rules are copied from the shared collections
			// when they belong to this settings' project or to the loaded configuration.
			LocatorsCollection.AllItems.Where(p => p.ProjectId == Settings.ProjectId || p.ProjectId == Global.LoadedConfigId).ToList().ForEach(p => docProcess.StoredLocators.Add(p));
			DatabasesCollection.AllItems.Where(p => p.ProjectId == Settings.ProjectId || p.ProjectId == Global.LoadedConfigId).ToList().ForEach(p => docProcess.StoredDatabases.Add(p));
			FieldFormattersCollection.AllItems.Where(p => p.ProjectId == Settings.ProjectId || p.ProjectId == Global.LoadedConfigId).ToList().ForEach(p => docProcess.StoredFormatters.Add(p));
			ValidationRulesCollection.AllItems.Where(p => p.ProjectId == Settings.ProjectId || p.ProjectId == Global.LoadedConfigId).ToList().ForEach(p => docProcess.StoredValidationRules.Add(p));

			// Profiles from the mappings are stored only for multi-profile settings.
			if (Settings.ProfileType == ValidationProfileTypes.Multi)
			{
				Settings.ProfileMappings.ForEach(p => docProcess.StoredProfiles.Add(p.Profile));
			}

			// Each export document also gets an empty DOCUMENTTYPES result, added after the field
			// results.
			foreach (var exportDoc in docProcess.CurrentExportDocuments)
			{
				var tempResult = new ExtractionResult { ExtractionField = new ExtractionField { Name = "DOCUMENTTYPES" } };
				tempResult.Alternatives.Add(new Alternative { Value = "", IsValidationModified = true });
				exportDoc.ExtractionResults.Results.Add(tempResult);
			}

			// The validator gets a progress sink nobody observes and a token that never cancels,
			// so it runs to completion or throws.
			var validator = new Brateria.Enterprise.Activities.Validation.Validator(new Progress<ProgressMessage>(), 0, CancellationToken.None);
			try
			{
				// Only document fields are validated, once per attached document; any exception
				// shows a popup and ends the preview before the file is written or the server
				// started.
				foreach (var doc in docProcess.Attachments) {
					validator.ValidateFields(Settings, doc.ExtractionResults, doc, Settings.DocumentValFields, false, docProcess);
				}
			}
			catch (Exception e)
			{
				MessageHandler.SendPopupError("Document validation preview failed", e.Message);
				return;
			}
			// The temp folder is created under the loaded project folder when it does not exist
			// yet.
			var tempFolder = System.IO.Path.Combine(Global.LoadedProjectFolder, "temp");
			if (!System.IO.Directory.Exists(tempFolder))
			{
				System.IO.Directory.CreateDirectory(tempFolder);
			}

			// The current settings go in as a stored profile just before serialization, so the
			// written process carries them next to any mapped profiles.
			docProcess.StoredProfiles.Add(Settings);			
			Common.Crypto.SerializeDocProcess(System.IO.Path.Combine(tempFolder, "validationpreview.json"), docProcess);

			//Start server
			var serverPath = MainViewModels.MainViewModels.MainSettings.ValidationPreviewPath;
			var serverName = Path.GetFileNameWithoutExtension(serverPath);
			// Running instances are matched by the file name without extension, so any process
			// with that name counts as the server already running.
			var serverIsRunning = Process.GetProcessesByName(serverName);

			if (serverIsRunning.Length == 0)
			{
				var validationPreviewProc = new Process();
				validationPreviewProc.StartInfo.FileName = serverPath;
				validationPreviewProc.StartInfo.WorkingDirectory = Path.GetDirectoryName(serverPath);				
				validationPreviewProc.StartInfo.UseShellExecute = false;

				validationPreviewProc.Start();				
			}

			var browserIsOpen = false;

			var mainBrowserPath = GetSystemDefaultBrowser();
			// The browser process name comes from the default browser's executable path, for
			// example "c:\apps\browser.exe" gives "browser".
			var mainBrowserName = Path.GetFileNameWithoutExtension(mainBrowserPath);

			var openBrowsers = Process.GetProcessesByName(mainBrowserName);
			foreach (var proc in openBrowsers)
			{
				//Find window with expected title and focus
				if (proc.MainWindowTitle.Contains("Brateria Preview", StringComparison.InvariantCultureIgnoreCase))
				{
					SetForegroundWindow(proc.MainWindowHandle);
					browserIsOpen = true;
				}
			}

			// With a preview window focused, Ctrl+R is sent to the foreground window to reload it
			// instead of opening another.
			if (browserIsOpen)
			{
				//Reload if open
				System.Windows.Forms.SendKeys.SendWait("^r");
			}
			else
			{
				//Open in new window
				var projPath = Uri.EscapeDataString(Global.LoadedProjectFolder);
				var startInfo = new ProcessStartInfo
				{
					FileName = "http://localhost:5000/validation/" + projPath + "/",
					UseShellExecute = true
				};

				// UseShellExecute hands the URL to the shell, which opens it with the registered
				// browser.
				Process.Start(startInfo);
			}
		}

		/// <summary>
        /// Returns the string path of the Default Browser installed
        /// </summary>
        internal string GetSystemDefaultBrowser()
        {
            // Reads the per-user .htm choice, then that handler's open command from the classes
            // root.
            var name = string.Empty;
            RegistryKey regKey = null;

            try
            {
            	//set the Registry location path            
                var regDefault = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.htm\UserChoice", false);                
                var stringDefault = regDefault.GetValue("ProgId");
                regKey = Registry.ClassesRoot.OpenSubKey(stringDefault+ @"\shell\open\command", false);

                // The command is lowercased and its quotes are stripped before the executable path
                // is cut out.
                name = regKey.GetValue(null).ToString()
                    .ToLower().Replace("\"", "");

                // Text after the last ".exe" is cut off, so "c:\b\browser.exe --arg %1" becomes
                // "c:\b\browser.exe".
                if (!name.EndsWith("exe"))
                    name = name.Substring(0, name.LastIndexOf(".exe") + 4);
            }
            catch (Exception ex)
            {
                // On any failure the method returns this message text instead of a path, and the
                // caller uses it as it would use a path.
                name = string.Format("ERROR: An exception of type: {0} occurred in method: {1} in the following module: {2}", ex.GetType(), ex.TargetSite, GetType());
            }
            finally
            {
                // Only the key found under the classes root is closed here.
                if (regKey != null) regKey.Close();
            }

            return name;
        }

		/// <summary>
		/// Built once; a template with no tabs gets the default layout, otherwise the saved tabs
		/// are wrapped in design items.
		/// </summary>
		public RadObservableCollection<DesignTabItem> TemplateItems
		{
			get
			{
				if (_templateItems == null)
				{
					_templateItems = new RadObservableCollection<DesignTabItem>();
					// Here only Batch reads BatchTemplate and any other value reads
					// DocumentTemplate.
					if (FieldType == FieldTypes.Batch ? !Settings.BatchTemplate.Tabs.Any() : !Settings.DocumentTemplate.Tabs.Any())
					{
						LoadCanvasDefaultTemplate();
					}
					else
					{
						LoadCanvasSavedTemplate();
					}

				}
				return _templateItems;
			}
		}

		private void LoadCanvasSavedTemplate()
		{
			var template = FieldType == FieldTypes.Batch ? Settings.BatchTemplate : Settings.DocumentTemplate;
			_templateItems.Clear();
			foreach (var tab in template.Tabs)
			{
				// Each saved tab gets the fields not held by a table, as CurrentFieldsNoTable
				// computes them when the tab is created.
				_templateItems.Add(new DesignTabItem(tab, CurrentFieldsNoTable, this));
			}
		}

		/// <summary>
		/// Two empty tabs; the first gets a group and is filled with every non-table field whose
		/// own FieldType equals the dialog's.
		/// </summary>
		private void LoadCanvasDefaultTemplate()
		{
			_templateItems.Clear();
			_templateItems.Add(new DesignTabItem(new ValidationFormTab(), this) { Name = "TabItem1" });
			_templateItems.Add(new DesignTabItem(new ValidationFormTab(), this) { Name = "TabItem2" });

			// Called from the lazy getter after _templateItems is assigned, so reading
			// TemplateItems here does not rebuild it again.
			SelectedTemplateItem = TemplateItems.First();

			(SelectedTemplateItem as DesignTabItem).AddGroup();
			// Expects AddGroup to have made an expander the first child of the tab.
			var designExpander = SelectedTemplateItem.Children.First() as DesignExpander;

			foreach (var f in CurrentFieldsNoTable.Where(q => q.FieldType == FieldType))
			{
				designExpander.AddItem(new DesignTextBox(f, this,
					new ValidationFormTextBox { Name = f.Name }));
				
			}

			// The list is raised again so fields now placed in the first tab drop out of
			// AvailableList.
			OnPropertyChanged("AvailableList");
		}

		/// <summary>
		/// Depth-first search through nested containers that returns the container directly holding
		/// the field, or null when no branch holds it.
		/// </summary>
		private DesignContainer GetParent(DesignField field, DesignContainer temp)
		{
			if (temp.Children.Contains(field))
			{
				return temp;
			}

			foreach (DesignBaseItem item in temp.Children)
			{
				var container = item as DesignContainer;
				if (container != null)
				{
					var result = GetParent(field, container);
					if (result != null)
					{
						return result;
					}
				}
			}

			return null;
		}

		public void ChangeFieldType(DesignField field, DesignFieldTypes newFieldType)
		{
			// The recorded Parent may not hold the field; IndexOf then gives -1 and every tab is
			// searched instead.
			var parent = field.Parent as DesignContainer;
			var index = parent.Children.IndexOf(field);

			//If missing parent, search all tabs with parents	
			if(index == -1)
			{
				foreach (DesignTabItem tab in _templateItems)
				{
					parent = GetParent(field, tab);
					if (parent != null)
					{
						// The found container is written back as Parent, so later lookups start
						// from it directly.
						field.Parent = parent;
						index = parent.Children.IndexOf(field);
						break;
					}
				};			
			}

			parent.RemoveItem(field);

			DesignField newItem;

			// Any other value throws.
			switch (newFieldType)
			{
				case DesignFieldTypes.Checkbox:
					// The replacement keeps the old item's name and underlying field, so only the
					// control kind changes.
					newItem = new DesignCheckbox(field.Field, this, new ValidationFormCheckbox { Name = field.Name });
					break;
				case DesignFieldTypes.Textbox:
					newItem = new DesignTextBox(field.Field, this, new ValidationFormTextBox { Name = field.Name });
					break;
				case DesignFieldTypes.Combobox:
					newItem = new DesignCombobox(field.Field, this, new ValidationFormCombobox { Name = field.Name });
					break;
				default:
					throw new Exception("Unhandled design field type: " + newFieldType);
			}

			newItem.Field = field.Field;
			// Inserting at the old index keeps the field's place among its siblings, and selecting
			// it refreshes both commands.
			parent.InsertItem(index, newItem);
			SelectedTemplateItem = newItem;
		}

		/// <summary>
		/// Created empty on first read; items are removed from it in RemoveItem.
		/// </summary>
		public List<DesignBaseItem> AllElements
		{
			get
			{
				if (_allElements == null)
				{
					_allElements = new List<DesignBaseItem>();
				}

				return _allElements;
			}
		}

		public DesignBaseItem SelectedTemplateItem
		{
			get { return _selectedTemplateItem; }
			set
			{
				_selectedTemplateItem = value;
				OnPropertyChanged("SelectedTemplateItem");

				// The enabled state of both commands depends on this selection, so both are
				// re-queried.
				AddFieldCommand.InvalidateCanExecute();
				RemoveFieldCommand.InvalidateCanExecute();
			}
		}

		public ValidationField SelectedAvailableItem
		{
			get { return _selectedAvailableItem; }
			set
			{
				_selectedAvailableItem = value;
				OnPropertyChanged("SelectedAvailableItem");

				// Only adding depends on the available selection.
				AddFieldCommand.InvalidateCanExecute();
			}
		}

		/// <summary>
		/// Tabs are removed from the top-level collection and every other item from its parent
		/// container; AvailableList is raised afterwards so freed fields are offered again.
		/// </summary>
		internal void RemoveItem(DesignBaseItem item)
		{
			AllElements.Remove(item);
			if (item is DesignTabItem)
			{
				TemplateItems.Remove(item as DesignTabItem);
			}
			else
			{
				(item.Parent as DesignContainer)?.RemoveItem(item);
			}

			OnPropertyChanged("AvailableList");
		}
	}
}

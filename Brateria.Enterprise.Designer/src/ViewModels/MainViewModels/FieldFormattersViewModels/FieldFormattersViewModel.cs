/*
 * Backs one tree node in the designer that lists the field formatters of a single group: simple,
 * date, script or amount, fixed by the enum passed to the constructor. Reading Items rebuilds the
 * list from the matching FieldFormattersCollection list, wrapping each formatter in a
 * FieldFormatterViewModel with a text naming the profiles and locators that reference it. Adds and
 * removes on that observable collection are mirrored into the settings list by
 * items_CollectionChanged, so editing the view-model list edits the settings. ComposeContextMenu
 * builds the commands, and RunContext dispatches them by string to add, edit, remove, copy, paste
 * or replace-by actions. The clipboard format key joins the group name with the assembly version,
 * so only data copied from the same group in the same build counts as pasteable.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Scripting;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.FieldFormattersViewModels
{
	public class FieldFormattersViewModel : TreeViewHeaderViewModel
	{
		/// <summary>
		/// Name, Icon, RefreshCollection and AddItem all switch on this value, and each throws
		/// NotImplementedException for a value outside these four.
		/// </summary>
		public enum ItemGroups
		{
			Simple = 0,
			Date = 1,
			Script = 2,
			Amount = 3
		}

		private FieldFormatterViewModel _selectedItem;

		private readonly ItemGroups _itemGroup;

		private RadObservableCollection<FieldFormatterViewModel> _items;

		private CoreSettings _settings;

		public CoreSettings BaseSettings
		{
			get
			{
				return _settings;
			}
			set
			{
				_settings = value;
				OnPropertyChanged("BaseSettings");
			}
		}

		public FieldFormatterViewModel SelectedItem
		{
			get
			{
				return _selectedItem;
			}
			set
			{
				_selectedItem = value;
				OnPropertyChanged("SelectedItem");
			}
		}

		/// <summary>
		/// Returns "" when nothing is selected. The setter does nothing without a selection or when
		/// the name is unchanged; otherwise it renames the selected formatter and raises
		/// notifications for both this property and SelectedItem.
		/// </summary>
		public string SelectedItemValue
		{
			get
			{
				if (_selectedItem != null)
				{
					return _selectedItem.Name;
				}
				return "";
			}
			set
			{
				if (_selectedItem != null && !_selectedItem.Name.Equals(value))
				{
					_selectedItem.Name = value;
					OnPropertyChanged("SelectedItemValue");
					OnPropertyChanged("SelectedItem");
				}
			}
		}

		public ItemGroups ProfileGroup
		{
			get
			{
				return _itemGroup;
			}
		}

		/// <summary>
		/// The getter never reads base.Name and always returns the localized group title, so a
		/// value written through the setter is not what the getter returns.
		/// </summary>
		public override string Name
		{
			get
			{
				return _itemGroup switch
				{
					ItemGroups.Simple => Brateria.Enterprise.Designer.Properties.Resources.FieldFormatterGroup_Standard, 
					ItemGroups.Date => Brateria.Enterprise.Designer.Properties.Resources.FieldFormatterGroup_Date, 
					ItemGroups.Script => Brateria.Enterprise.Designer.Properties.Resources.FieldFormatterGroup_Script, 
					ItemGroups.Amount => Brateria.Enterprise.Designer.Properties.Resources.FieldFormatterGroup_Amount, 
					_ => throw new NotImplementedException("Field formatter group '" + _itemGroup.ToString() + "' not handled"), 
				};
			}
			set
			{
				base.Name = value;
			}
		}

		public override string Icon
		{
			get
			{
				return _itemGroup switch
				{
					ItemGroups.Simple => "/Brateria.Enterprise.Designer;component/Images/a.validationrulesimple.png", 
					ItemGroups.Date => "/Brateria.Enterprise.Designer;component/Images/a.validationruledate.png", 
					ItemGroups.Script => "/Brateria.Enterprise.Designer;component/Images/a.script.png", 
					ItemGroups.Amount => "/Brateria.Enterprise.Designer;component/Images/a.currency.png", 
					_ => throw new NotImplementedException("Field formatter group '" + _itemGroup.ToString() + "' not handled"), 
				};
			}
			set
			{
				base.Icon = value;
			}
		}

		/// <summary>
		/// The collection is created and the handler attached only once, but every read calls
		/// RefreshCollection, so each access replaces the contents with freshly built view models.
		/// </summary>
		public virtual RadObservableCollection<FieldFormatterViewModel> Items
		{
			get
			{
				if (_items == null)
				{
					_items = new RadObservableCollection<FieldFormatterViewModel>();
					_items.CollectionChanged += items_CollectionChanged;
				}
				// This call must come after creation, because RefreshCollection returns early
				// while _items is null.
				RefreshCollection();
				return _items;
			}
		}

		/// <summary>
		/// Only stores the settings and group; no items are built until Items is first read.
		/// </summary>
		public FieldFormattersViewModel(CoreSettings settings, ItemGroups itemGroup)
			: base(true, "", null)
		{
			_settings = settings;
			_itemGroup = itemGroup;
		}

		/// <summary>
		/// Keeps the settings list that each view model carries in step with _items. Only the first
		/// new or old element of an event is handled. Clear raises Reset, which is ignored here, so
		/// rebuilding the view-model list never changes the settings lists. Move is the only other
		/// action and it throws.
		/// </summary>
		private void items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
			case NotifyCollectionChangedAction.Add:
			{
				// The formatter is removed and then reinserted at the view model's index, so it
				// ends up at that position without appearing twice. For example, a view model
				// appended as the fourth element of _items puts its formatter at index 3.
				List<FieldFormatterBase> formatters = ((FieldFormatterViewModel)e.NewItems[0]).Items;
				int index = _items.IndexOf((FieldFormatterViewModel)e.NewItems[0]);
				formatters.Remove(((FieldFormatterViewModel)e.NewItems[0]).Item);
				formatters.Insert(index, ((FieldFormatterViewModel)e.NewItems[0]).Item);
				break;
			}
			case NotifyCollectionChangedAction.Remove:
			{
				List<FieldFormatterBase> formatters = ((FieldFormatterViewModel)e.OldItems[0]).Items;
				FieldFormatterBase item = ((FieldFormatterViewModel)e.OldItems[0]).Item;
				formatters.Remove(item);
				// Script formatters also own a script document. That document is dropped by the
				// formatter's name.
				if (item is IScriptObject)
				{
					ScriptHandler.DocumentRemove(item.Name);
				}
				break;
			}
			default:
				throw new Exception("Unhandled Field formatter observablecollection action: " + e.Action.ToString());
			case NotifyCollectionChangedAction.Replace:
			case NotifyCollectionChangedAction.Reset:
				break;
			}
		}

		/// <summary>
		/// Does nothing until Items has been read once. Notifications are suspended during the
		/// rebuild so the per-item Add branch of items_CollectionChanged, which repositions
		/// formatters in the settings lists, does not run for each restored element.
		/// </summary>
		public void RefreshCollection()
		{
			if (_items == null)
			{
				return;
			}
			_items.SuspendNotifications();
			_items.Clear();
			switch (ProfileGroup)
			{
			case ItemGroups.Simple:
				_items.AddRange(GenerateItemsList(FieldFormattersCollection.SimpleFieldFormatters, "Standard"));
				break;
			case ItemGroups.Date:
				_items.AddRange(GenerateItemsList(FieldFormattersCollection.DateFieldFormatters, "Date"));
				break;
			case ItemGroups.Script:
				_items.AddRange(GenerateItemsList(FieldFormattersCollection.ScriptFieldFormatters, "Script"));
				break;
			case ItemGroups.Amount:
				_items.AddRange(GenerateItemsList(FieldFormattersCollection.AmountFieldFormatters, "Amount"));
				break;
			default:
				throw new NotImplementedException("Formatter group '" + _itemGroup.ToString() + "' not handled");
			}
			_items.ResumeNotifications();
		}

		/// <summary>
		/// Creates a formatter of the node's group with a name not used by any formatter in any
		/// group, compared case-insensitively. The numbering starts at the group's count plus one.
		/// With two standard formatters named "&lt;fmtStandard 1&gt;" and "&lt;fmtStandard 3&gt;",
		/// num is 3. The first retry uses 3 before incrementing, so "&lt;fmtStandard 3&gt;" is
		/// tested twice before "&lt;fmtStandard 4&gt;" is accepted.
		/// </summary>
		private void AddItem()
		{
			FieldFormatterBase fieldFormatterBase = null;
			int num = 1;
			switch (_itemGroup)
			{
			case ItemGroups.Simple:
			{
				fieldFormatterBase = new FieldFormatterSimple();
				num = FieldFormattersCollection.SimpleFieldFormatters.Count + 1;
				fieldFormatterBase.Name = "<fmtStandard " + num + ">";
				while (FieldFormattersCollection.AllItems.Any((FieldFormatterBase p) => p.Name.Equals(fieldFormatterBase.Name, StringComparison.InvariantCultureIgnoreCase)))
				{
					fieldFormatterBase.Name = "<fmtStandard " + num++ + ">";
				}
				// Reading Items first rebuilds the list from the settings, so the new view model
				// is appended at the end. The Add handler then inserts the formatter at an index
				// equal to the settings list's count, which is how it enters
				// FieldFormattersCollection.
				Items.Add(new FieldFormatterViewModel(this, fieldFormatterBase, "Simple Field formatters", "", FieldFormattersCollection.SimpleFieldFormatters));
				break;
			}
			case ItemGroups.Date:
			{
				fieldFormatterBase = new FieldFormatterDate();
				num = FieldFormattersCollection.DateFieldFormatters.Count + 1;
				fieldFormatterBase.Name = "<fmtDate " + num + ">";
				while (FieldFormattersCollection.AllItems.Any((FieldFormatterBase p) => p.Name.Equals(fieldFormatterBase.Name, StringComparison.InvariantCultureIgnoreCase)))
				{
					fieldFormatterBase.Name = "<fmtDate " + num++ + ">";
				}
				Items.Add(new FieldFormatterViewModel(this, fieldFormatterBase, "Date Field formatters", "", FieldFormattersCollection.DateFieldFormatters));
				break;
			}
			case ItemGroups.Amount:
			{
				fieldFormatterBase = new FieldFormatterAmount();
				num = FieldFormattersCollection.AmountFieldFormatters.Count + 1;
				fieldFormatterBase.Name = "<fmtAmount " + num + ">";
				while (FieldFormattersCollection.AllItems.Any((FieldFormatterBase p) => p.Name.Equals(fieldFormatterBase.Name, StringComparison.InvariantCultureIgnoreCase)))
				{
					fieldFormatterBase.Name = "<fmtAmount " + num++ + ">";
				}
				Items.Add(new FieldFormatterViewModel(this, fieldFormatterBase, "Amount Field formatters", "", FieldFormattersCollection.AmountFieldFormatters));
				break;
			}
			// Script names carry no angle brackets. They must also not collide with a name for
			// which ScriptHandler.ClassNameExists is true.
			case ItemGroups.Script:
			{
				fieldFormatterBase = new FieldFormatterScript();
				num = FieldFormattersCollection.ScriptFieldFormatters.Count + 1;
				string name = "ScriptFormatter" + num;
				while (FieldFormattersCollection.AllItems.Any((FieldFormatterBase p) => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase)) || ScriptHandler.ClassNameExists(name))
				{
					name = "ScriptFormatter" + num++;
				}
				fieldFormatterBase.Name = name;
				Items.Add(new FieldFormatterViewModel(this, fieldFormatterBase, "Script Field formatters", "", FieldFormattersCollection.ScriptFieldFormatters));
				break;
			}
			default:
				throw new NotImplementedException("Formatter group '" + _itemGroup.ToString() + "' not handled");
			}
			MessageHandler.SendMessage("New field formatter added: " + fieldFormatterBase.Name);
		}

		/// <summary>
		/// The formatter is put into stored form only around the clipboard write and is restored
		/// right after. Any exception becomes an error popup titled with the selected item's name.
		/// </summary>
		private void CopyItem()
		{
			try
			{
				if (SelectedItem != null)
				{
					SelectedItem.Item.StoreItems();
					Clipboard.SetData(_itemGroup.ToString() + Assembly.GetExecutingAssembly().GetName().Version, SelectedItem.Item);
					SelectedItem.Item.UnStoreItems();
				}
			}
			catch (Exception ex)
			{
				MessageHandler.SendPopupError(string.Format(Resources.Message_FieldFormatter_Title, SelectedItem.Name), string.Format(Resources.Message_Error_FieldFormatterCopy, ex.Message));
			}
		}

		/// <summary>
		/// Requires data under this group's versioned key and a selection, because paste converts
		/// the data to the selected item's runtime type.
		/// </summary>
		private bool CanPasteItem
		{
			get
			{
				if (Clipboard.ContainsData(_itemGroup.ToString() + Assembly.GetExecutingAssembly().GetName().Version))
				{
					return SelectedItem != null;
				}
				return false;
			}
		}

		/// <summary>
		/// Pastes a copied formatter, resolving name or component conflicts through a dialog when
		/// CollectConflicts reports a root conflict. pastedName stays "" unless the dialog is
		/// confirmed, so the error title shows a name only in that case.
		/// </summary>
		private void PasteItemWithDialog()
		{
			string pastedName = "";
			try
			{
				if (!CanPasteItem)
				{
					return;
				}
				Type type = SelectedItem.Item.GetType();
				dynamic obj = Convert.ChangeType(Clipboard.GetData(_itemGroup.ToString() + Assembly.GetExecutingAssembly().GetName().Version), type);
				if (obj == null)
				{
					MessageHandler.SendPopupError("Paste error", "Clipboard data could not be read.");
					return;
				}
				// A new Id keeps the pasted copy from sharing identity with the formatter it was
				// copied from.
				obj.Id = Guid.NewGuid();
				(PasteComponentItem rootConflict, List<PasteComponentItem> secondaryConflicts) = PasteProfileDialogViewModel.CollectConflicts(obj as ISettingsObject);
				if (rootConflict != null)
				{
					PasteProfileDialogViewModel pasteProfileDialogViewModel = new PasteProfileDialogViewModel(rootConflict, secondaryConflicts);
					PasteProfileDialog pasteProfileDialog = new PasteProfileDialog
					{
						DataContext = pasteProfileDialogViewModel,
						Owner = Application.Current.MainWindow
					};
					pasteProfileDialog.ShowDialog();
					// Cancelling returns here, but the finally block still clears
					// UpdatedStoredIds.
					if (!pasteProfileDialogViewModel.Confirmed)
					{
						return;
					}
					obj.Name = pasteProfileDialogViewModel.PastedName;
					pastedName = pasteProfileDialogViewModel.PastedName;
					pasteProfileDialogViewModel.ApplyToCollections();
				}
				else
				{
					// Without conflicts, an empty id map is set so that UnStoreItems runs with a
					// fresh map rather than null.
					Common.Global.UpdatedStoredIds = new Dictionary<Guid, Guid>();
				}
				obj.UnStoreItems();
				MessageHandler.SendMessage("Field formatter '" + obj.Name + "' pasted");
			}
			catch (Exception ex)
			{
				MessageHandler.SendPopupError(string.Format(Resources.Message_FieldFormatter_Title, pastedName), string.Format(Resources.Message_Error_FIeldFormatterPaste, ex.Message));
			}
			finally
			{
				// The id map lives only for the duration of one paste and is reset on every exit
				// path.
				Common.Global.UpdatedStoredIds = null;
			}
		}

		/// <summary>
		/// Refuses removal while any profile, locator or validation rule still references the Id.
		/// _items is used directly, so the collection is not rebuilt before the removal. The Remove
		/// handler then deletes the formatter from its settings list, and also drops its script
		/// document for script formatters.
		/// </summary>
		private void RemoveItem()
		{
			if (SelectedItem != null)
			{
				if (CoreSettings.IsComponentInUse(SelectedItem.Id))
				{
					MessageHandler.SendPopupError("Cannot remove component", "The component is still in use in other profiles, locators or validation rules. Please remove all links before removing.");
					return;
				}
				_items.Remove(SelectedItem);
				MessageHandler.SendMessage("Field formatter Removed");
			}
		}

		/// <summary>
		/// Builds one view model per formatter, sorted by name. Each view model gets the same
		/// source list, which items_CollectionChanged later edits. The usage text joins entries
		/// with " ; ", for example "Validation[P1] ; Sorting[P2]", and is "" when nothing
		/// references the formatter.
		/// </summary>
		protected virtual List<FieldFormatterViewModel> GenerateItemsList(List<FieldFormatterBase> items, string typeDesc)
		{
			List<FieldFormatterViewModel> list = new List<FieldFormatterViewModel>();
			string text = "";
			foreach (FieldFormatterBase item in items.OrderBy((FieldFormatterBase p) => p.Name))
			{
				text = "";
				foreach (SettingsProfile validationProfile in ProfilesCollection.ValidationSettingsProfiles.Where((SettingsProfile x) => x.HasComponentId(item.Id)))
				{
					text = text + (text.Equals("") ? "" : " ; ") + "Validation[" + validationProfile.Name + "]";
				}
				foreach (SettingsProfile classificationProfile in ProfilesCollection.ClassificationSettingsProfiles.Where((SettingsProfile x) => x.HasComponentId(item.Id)))
				{
					text = text + (text.Equals("") ? "" : " ; ") + "Classification[" + classificationProfile.Name + "]";
				}
				foreach (SettingsProfile sortProfile in ProfilesCollection.SortSettingsProfiles.Where((SettingsProfile x) => x.HasComponentId(item.Id)))
				{
					text = text + (text.Equals("") ? "" : " ; ") + "Sorting[" + sortProfile.Name + "]";
				}
				foreach (SettingsProfile conditionProfile in ProfilesCollection.FlowConditionSettingsProfiles.Where((SettingsProfile x) => x.HasComponentId(item.Id)))
				{
					text = text + (text.Equals("") ? "" : " ; ") + "Condition[" + conditionProfile.Name + "]";
				}
				foreach (BaseLocator locator in LocatorsCollection.AllItems.Where((BaseLocator x) => x.HasComponentId(item.Id)))
				{
					text = text + (text.Equals("") ? "" : " ; ") + locator.LocatorType.ToString() + "[" + locator.Name + "]";
				}
				list.Add(new FieldFormatterViewModel(this, item, typeDesc, text, items));
			}
			return list;
		}

		/// <summary>
		/// Points every reference to the selected formatter's Id at newId across all profiles, flow
		/// profiles, locators and validation rules. It needs a selection, and it refreshes
		/// afterwards so the usage texts reflect the change.
		/// </summary>
		protected virtual void ReplaceProfile(Guid newId)
		{
			Guid oldId = SelectedItem.Id;
			Enumerable.ToList(ProfilesCollection.AllProfiles).ForEach(delegate(SettingsProfile p)
			{
				p.ReplaceComponentId(oldId, newId);
			});
			Enumerable.ToList(ProfilesCollection.AllFlowProfiles).ForEach(delegate(SettingsProfile p)
			{
				p.ReplaceComponentId(oldId, newId);
			});
			LocatorsCollection.AllItems.ForEach(delegate(BaseLocator p)
			{
				p.ReplaceComponentId(oldId, newId);
			});
			ValidationRulesCollection.AllItems.ForEach(delegate(ValidationRuleBase p)
			{
				p.ReplaceComponentId(oldId, newId);
			});
			RefreshCollection();
		}

		/// <summary>
		/// Script-group edit, add and remove are enabled only in advanced mode, and copy and paste
		/// are advanced-only for every group. Remove is enabled only when the selected formatter's
		/// LinkedTo is empty. Replace-by needs links and a non-empty list, and it lists every other
		/// formatter of the list by name.
		/// </summary>
		public override void ComposeContextMenu()
		{
			base.ContextMenuItems.Clear();
			base.ContextMenuItems.Add(new ContextMenuItem("EDIT", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_Edit, RunContextCommand, SelectedItem != null && (MainViewModels.MainSettings.IsAdvancedMode || _itemGroup != ItemGroups.Script), "/Brateria.Enterprise.Designer;component/Images/a.edit.png"));
			base.ContextMenuItems.Add(new ContextMenuItem(isSeparator: true));
			base.ContextMenuItems.Add(new ContextMenuItem("ADD", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_Add, RunContextCommand, MainViewModels.MainSettings.IsAdvancedMode || _itemGroup != ItemGroups.Script, "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
			base.ContextMenuItems.Add(new ContextMenuItem("REMOVE", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_Remove, RunContextCommand, SelectedItem != null && _selectedItem.LinkedTo.Length == 0 && (MainViewModels.MainSettings.IsAdvancedMode || _itemGroup != ItemGroups.Script), "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
			base.ContextMenuItems.Add(new ContextMenuItem(isSeparator: true));
			base.ContextMenuItems.Add(new ContextMenuItem("COPY", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_Copy, RunContextCommand, MainViewModels.MainSettings.IsAdvancedMode && SelectedItem != null, "/Brateria.Enterprise.Designer;component/Images/a.copy.png"));
			base.ContextMenuItems.Add(new ContextMenuItem("PASTE", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_Paste, RunContextCommand, MainViewModels.MainSettings.IsAdvancedMode && CanPasteItem, "/Brateria.Enterprise.Designer;component/Images/a.paste.png"));
			base.ContextMenuItems.Add(new ContextMenuItem(isSeparator: true));
			ContextMenuItem contextMenuItem = new ContextMenuItem("REPLACEBY", Brateria.Enterprise.Designer.Properties.Resources.ContextMenu_ReplaceBy, null, SelectedItem != null && _selectedItem.LinkedTo.Length != 0 && _selectedItem.Items.Count > 0);
			if (SelectedItem != null)
			{
				foreach (FieldFormatterBase item in SelectedItem.Items.OrderBy((FieldFormatterBase p) => p.Name))
				{
					if (item != _selectedItem.Item)
					{
						// The command string carries the target Id after the prefix, and
						// RunContext parses it back.
						contextMenuItem.SubItems.Add(new ContextMenuItem("REPLACEBY" + item.Id.ToString(), item.Name, RunContextCommand, isEnabled: true));
					}
				}
			}
			base.ContextMenuItems.Add(contextMenuItem);
		}

		/// <summary>
		/// Commands are compared upper-cased, and an unknown command is ignored. Editing is
		/// followed by a refresh so the changed formatter is shown.
		/// </summary>
		protected override void RunContext(string param)
		{
			switch (param.ToUpper())
			{
			case "ADD":
				AddItem();
				break;
			case "COPY":
				CopyItem();
				break;
			case "PASTE":
				PasteItemWithDialog();
				break;
			case "REMOVE":
				RemoveItem();
				break;
			case "EDIT":
				SelectedItem.EditItem();
				RefreshCollection();
				break;
			}
			// Replace-by commands are matched by prefix after the switch. Guid.Parse accepts the
			// upper-cased hex, so "REPLACEBY" followed by an Id yields that Id unchanged.
			if (param.ToUpper().StartsWith("REPLACEBY"))
			{
				Guid newId = Guid.Parse(param.ToUpper().Replace("REPLACEBY", ""));
				ReplaceProfile(newId);
			}
		}
	}
}

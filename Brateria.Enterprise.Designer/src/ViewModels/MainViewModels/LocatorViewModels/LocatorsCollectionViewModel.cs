/*
 * Acts as the "Locators" root node of a tree, with one child LocatorsViewModel for each locator
 * group. The children are built lazily from Settings the first time TreeViewItems is read while
 * the collection is empty. Assigning Settings empties the collection and raises a notification, so
 * the next read rebuilds the children against the new settings.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;

using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

public sealed class LocatorsCollectionViewModel : TreeViewItemViewModel
{
	private CoreSettings _settings;
	private RadObservableCollection<LocatorsViewModel> _treeViewItems;

	public LocatorsCollectionViewModel()
	{
		Name = "Locators";
	}

	/// <summary>
	/// The shared instance is created eagerly, and its Settings stays null until assigned.
	/// </summary>
	public static LocatorsCollectionViewModel Instance { get; } = new();

	public CoreSettings Settings
	{
		get => _settings;
		set
		{
			_settings = value;
			// The getter rebuilds only when the collection is empty, so clearing it is what forces
			// the new settings to be used.
			_treeViewItems?.Clear();
			OnPropertyChanged("TreeViewItems");
		}
	}

	public RadObservableCollection<LocatorsViewModel> TreeViewItems
	{
		get
		{
			if (_treeViewItems == null)
			{
				_treeViewItems = [];
			}

			// While Settings is null this returns an empty collection, and no children are built.
			if (!_treeViewItems.Any() && Settings != null)
			{
				// Notifications are suspended so the 19 adds do not each update bound views. They
				// are resumed after the last add. The order of the adds is the order in which the
				// groups appear.
				_treeViewItems.SuspendNotifications();
				_treeViewItems.Clear();
				_treeViewItems.Add(new LocatorsViewModel(_settings, LocatorsViewModel.LocatorGroups.Barcode));
				_treeViewItems.Add(new LocatorsViewModel(_settings, LocatorsViewModel.LocatorGroups.Classifier));
				_treeViewItems.Add(new LocatorsViewModel(_settings, LocatorsViewModel.LocatorGroups.Combo));
				_treeViewItems.Add(new LocatorsViewModel(_settings, LocatorsViewModel.LocatorGroups.ContentMatch));
				_treeViewItems.Add(new LocatorsViewModel(_settings, LocatorsViewModel.LocatorGroups.SelectionList));
				_treeViewItems.Add(new LocatorsViewModel(_settings, LocatorsViewModel.LocatorGroups.SelectionListModel));
				_treeViewItems.Add(new LocatorsViewModel(_settings, LocatorsViewModel.LocatorGroups.OnnxClassifier));
				_treeViewItems.Add(new LocatorsViewModel(_settings, LocatorsViewModel.LocatorGroups.Database));
				_treeViewItems.Add(new LocatorsViewModel(_settings, LocatorsViewModel.LocatorGroups.Format));
				_treeViewItems.Add(new LocatorsViewModel(_settings, LocatorsViewModel.LocatorGroups.FunctionFile));
				_treeViewItems.Add(new LocatorsViewModel(_settings, LocatorsViewModel.LocatorGroups.Invoice));
				_treeViewItems.Add(new LocatorsViewModel(_settings, LocatorsViewModel.LocatorGroups.MailHeader));
				_treeViewItems.Add(new LocatorsViewModel(_settings, LocatorsViewModel.LocatorGroups.Nlp));
				_treeViewItems.Add(new LocatorsViewModel(_settings, LocatorsViewModel.LocatorGroups.Person));
				_treeViewItems.Add(new LocatorsViewModel(_settings, LocatorsViewModel.LocatorGroups.Script));
				_treeViewItems.Add(new LocatorsViewModel(_settings, LocatorsViewModel.LocatorGroups.Signature));
				_treeViewItems.Add(new LocatorsViewModel(_settings, LocatorsViewModel.LocatorGroups.Table));
				_treeViewItems.Add(new LocatorsViewModel(_settings, LocatorsViewModel.LocatorGroups.Trainable));
				_treeViewItems.Add(new LocatorsViewModel(_settings, LocatorsViewModel.LocatorGroups.Zone));

				_treeViewItems.ResumeNotifications();
			}
			return _treeViewItems;
		}
	}

	/// <summary>
	/// This is a plain auto-property, so assigning it raises no change notification.
	/// </summary>
	public TreeViewItemViewModel SelectedItem { get; set; }
}

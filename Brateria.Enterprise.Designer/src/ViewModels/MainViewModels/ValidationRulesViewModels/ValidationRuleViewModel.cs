/*
 * A tree node for one validation rule, holding the rule, the shared list it belongs to and a
 * LinkedTo label. Renames are trimmed and checked against every rule in
 * ValidationRulesCollection.AllItems, ignoring case; script rules must also pass the script
 * class-name rules, and each refusal shows a popup. EditItem loads a copy of the rule by Id, picks
 * the editor view model from the rule's type, and shows a settings dialog or activates one already
 * open under the same title. Closing that dialog reloads Item by Id and puts this node back in the
 * parent's Items.
 */
using Microsoft.Win32;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Scripting;
using Telerik.Windows.Controls;
using System.Windows;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels;

public class ValidationRuleViewModel : TreeViewItemViewModel, IGuidIdentified, ISettingsObjectViewModel
{
    #region Fields

    private readonly List<ValidationRuleBase> _items;
    private string _linkedTo;
    private readonly string _typeDesc;

    #endregion Fields

    #region Constructors

    public ValidationRuleViewModel(TreeViewItemViewModel parent, ValidationRuleBase item, string typeDesc, string linkedTo, List<ValidationRuleBase> items)
        : base(parent)
    {
        Item = item;
        _typeDesc = typeDesc;
        _linkedTo = linkedTo;
        _items = items;
    }

    #endregion Constructors

    #region Properties

    public List<ValidationRuleBase> Items => _items;

    public ISettingsObject SettingsObject => Item;

    public ValidationRuleBase Item { get; set; }

    #endregion Properties

    public override string Name
    {
        get => Item.Name;
        set
        {
            value = value?.Trim();
            // The first test is case-sensitive and the duplicate test is not. Renaming 'Rule' to
            // 'rule' therefore reaches the duplicate test and passes, because Item itself is
            // skipped.
            if (Item.Name is null || !Item.Name.Equals(value))
            {
                if (!ValidationRulesCollection.AllItems.Any(p => p.Name.Equals(value, StringComparison.InvariantCultureIgnoreCase) && p != Item))
                {
                    // Script rules are renamed only in advanced mode, and only when ScriptHandler
                    // reports that the name is not already a class name and is a valid class name.
                    // The existence check runs first, so a taken name gets that message even if it
                    // is also invalid.
                    if (Item is ValidationRuleScript)
                    {
                        if (MainSettings.IsAdvancedMode)
                        {
                            if (ScriptHandler.ClassNameExists(value))
                            {
                                MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_ObjectName_Title, string.Format(Designer.Properties.Resources.Message_Error_ScriptNameExists, value));
                            }
                            else if (ScriptHandler.IsValidClassName(value))
                            {
                                Item.Name = value;
                            }
                            else
                            {
                                MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_ObjectName_Title, string.Format(Designer.Properties.Resources.Message_Error_CClassNameNotValid, value));
                            }
                        }
                        else
                        {
                            MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_ObjectName_Title, Designer.Properties.Resources.Message_Error_RenameActivitiesWithScriptingNotInStandardMode);
                        }
                    }
                    else
                    {
                        Item.Name = value;
                    }
                }
                else
                {
                    MessageHandler.SendPopupError.Invoke(Designer.Properties.Resources.Message_ObjectName_Title, string.Format(Designer.Properties.Resources.Message_Error_ValidationRuleExists, value));
                }
                // This is raised on success and refusal alike so the binding shows Item.Name,
                // which keeps its old value when the rename is refused.
                OnPropertyChanged(nameof(Name));
            }
        }
    }

    public string Description
    {
        get => Item.Description;
        set
        {
            if (Item.Description is null || !Item.Description.Equals(value))
            {
                Item.Description = value;
                OnPropertyChanged(nameof(Description));
            }
        }
    }

    public Guid Id
    {
        get => Item.Id;
        set
        {
            if (!Item.Id.Equals(value))
            {
                Item.Id = value;
                OnPropertyChanged(nameof(Id));
            }
        }
    }

    public string LinkedTo
    {
        get => _linkedTo;
        set
        {
            _linkedTo = value;
            OnPropertyChanged(nameof(LinkedTo));
        }
    }

    internal void RemoveItem()
    {
        // Removes the rule only from the list given at construction.
        _items.Remove(Item);
    }

    public void EditItem()
    {
        MessageHandler.SendMessage.Invoke(string.Format(Designer.Properties.Resources.Message_EditProfile, Name));
        var tmp = ValidationRulesCollection.LoadSettingsCopy(Id, Items);

        // tmp becomes the single constructor argument, so every view model type chosen below needs
        // a constructor that accepts it.
        List<object> parameters = [tmp];
        Type type = typeof(object);
        var verticalScrollBarVisibility = ScrollBarVisibility.Auto;

        // Each rule type maps to its own editor view model. A type not listed throws, so a new
        // ValidationRuleTypes value needs a case here.
        switch (tmp.ValidationRuleType)
        {
            case ValidationRuleTypes.Date:
                type = typeof(ValidationRuleDateViewModel);
                break;

            case ValidationRuleTypes.Function:
                type = typeof(ValidationRuleFunctionViewModel);
                break;

            case ValidationRuleTypes.List:
                type = typeof(ValidationRuleListViewModel);
                break;

            case ValidationRuleTypes.Lookup:
                type = typeof(ValidationRuleLookupViewModel);
                break;

            case ValidationRuleTypes.Regex:
                type = typeof(ValidationRuleRegexViewModel);
                break;

            case ValidationRuleTypes.Simple:
                type = typeof(ValidationRuleSimpleViewModel);
                break;

            case ValidationRuleTypes.Script:
                type = typeof(ValidationRuleScriptViewModel);
                // The dialog's vertical scroll bar is disabled only for script rules; every other
                // type keeps Auto.
                verticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                break;

            case ValidationRuleTypes.Invoice:
                type = typeof(ValidationRuleInvoiceViewModel);
                break;

            default:
                throw new Exception("Unhandled validation rule type: " + tmp.ValidationRuleType.ToString());
        }
        var settingsObject = (ValidationRuleBaseViewModel)Activator.CreateInstance(type, args: [.. parameters]);

        SettingsDialogViewModel vm = new(settingsObject, this, tmp.GetType().ToString(), Items)
        {
            ScrollBarVisibility = verticalScrollBarVisibility
        };

        // An open window whose title equals the dialog name is brought forward rather than opening
        // a second dialog.
        var dc = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Title.Equals(vm.DialogName));
        if (dc is null)
        {
            SettingsDialog view = new();
            view.PreviewClosed += Dialog_PreviewClosed;
            view.DataContext = vm;
            view.Owner = Application.Current.Windows[0];

            // Script and Lookup editors open maximized; other types open at the window's default
            // size.
            if (tmp.ValidationRuleType is ValidationRuleTypes.Script or ValidationRuleTypes.Lookup)
            {
                view.WindowState = WindowState.Maximized;
            }
            view.Show();
        }
        else
        {
            dc.Activate();
        }
    }

    private void Dialog_PreviewClosed(object? sender, WindowPreviewClosedEventArgs e)
    {
        // The edits were made on the copy, so Item is fetched again by Id from AllItems. First
        // throws if no rule has that Id any more.
        Item = ValidationRulesCollection.AllItems.First(p => p.Id.Equals(Item.Id));
        for (int i = 0; i < (Parent as ValidationRulesViewModel).Items.Count; i++)
        {
            // The parent slot holding the same Id is assigned this node again.
            if (Id.Equals((Parent as ValidationRulesViewModel).Items[i].Id))
            {
                (Parent as ValidationRulesViewModel).Items[i] = this;
            }
        }

        (sender as SettingsDialog).PreviewClosed -= Dialog_PreviewClosed;
        // The handler is removed just before this line, so a later close does not run it again.
        // Focus then goes to Application.Current.Windows[0], the same index used as the dialog's
        // owner when it opened.
        Application.Current.Windows[0].Activate();
    }
}

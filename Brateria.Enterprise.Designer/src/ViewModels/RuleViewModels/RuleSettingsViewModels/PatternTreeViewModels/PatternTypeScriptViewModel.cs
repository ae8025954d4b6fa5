/*
 * Lets the user pick, create, rename, edit and remove the script class used by a script pattern
 * type. Script class names are reread from the RulePatterns folder through ScriptHandler on every
 * read of ScriptNamesList. The selection is kept as the class name on PatternTypeScript, and
 * ScriptNameIndex translates between that name and its list position. Four lazily built commands
 * open the dialogs; all require advanced mode, and rename, edit and remove also need a script
 * selected. Whenever the script class changes, the commands' CanExecute must be invalidated by
 * hand, since nothing else re-evaluates them.
 */
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using Brateria.Enterprise.Designer.Views;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Core.Settings;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels.PatternTreeViewModels
{
    public class PatternTypeScriptViewModel : PatternTypeSimpleViewModel
    {
        /// <summary>
        /// Folder holding the rule pattern scripts, plus the name passed with it when a document is
        /// loaded for creating or editing.
        /// </summary>
        const string FolderName = "RulePatterns";
        const string DefaultName = "SampleRulePattern";

        RadObservableCollection<string> _scriptNamesList;
        DelegateCommand _newScriptCommand;
        DelegateCommand _renameScriptCommand;
        DelegateCommand _removeScriptCommand;
        DelegateCommand _editScriptCommand;
        public PatternTypeScriptViewModel(TreeViewItemViewModel parent, PatternTypeSimple patternType) : base(parent, patternType)
        {
            // A typed auto-property, set once here, shadows the base property; it is null if the
            // pattern is not a PatternTypeScript.
            PatternType = patternType as PatternTypeScript;
        }

        public PatternTypeScript PatternType { get; set; }

        public int ScriptNameIndex
        {
            get
            {
                if (string.IsNullOrWhiteSpace(PatternType.ScriptClass))
                {
                    // new script or None
                    return -1;
                }
                else
                {
                    // ScriptNamesList is evaluated first, so the folder is reread and
                    // _scriptNamesList filled before the FirstOrDefault argument searches it.
                    return ScriptNamesList.IndexOf(_scriptNamesList.FirstOrDefault(p => p.Equals(PatternType.ScriptClass)));
                }
            }
            set
            {
                // An index of -1 clears the selection in the view but leaves ScriptClass as it is.
                // Any other index must lie within the last loaded list.
                if (value > -1)
                {
                    PatternType.ScriptClass = _scriptNamesList[value];
                }
                OnPropertyChanged("ScriptNameIndex");
                // Command availability depends on ScriptClass, so each command is re-evaluated
                // after every set.
                RenameScriptCommand.InvalidateCanExecute();
                EditScriptCommand.InvalidateCanExecute();
                RemoveScriptCommand.InvalidateCanExecute();
            }
        }

        public RadObservableCollection<string> ScriptNamesList
        {
            get
            {
                if (_scriptNamesList == null)
                {
                    _scriptNamesList = new RadObservableCollection<string>();
                }
                // Notifications are suspended while the list is cleared and refilled, so bound
                // views are not updated name by name.
                _scriptNamesList.SuspendNotifications();
                _scriptNamesList.Clear();
                ScriptHandler.GetClassesFromFolder(FolderName).ForEach(p => _scriptNamesList.Add(p));
                _scriptNamesList.ResumeNotifications();
                return _scriptNamesList;
            }
        }
        public bool CanRemoveScript
        {
            get
            {
                // Don't remove if script is None (new pattern) or value is empty (don't have a script anyway to remove)
                if (string.IsNullOrWhiteSpace(PatternType.ScriptClass))
                {
                    return false;
                }

                // Don't remove if the script is used elsewhere in the rule profiles
                int count = 0;
                // Each rule profile's pattern reports how often it uses the class, and one use in
                // total is allowed. Example: if this pattern and one other use the class, the
                // count reaches 2 and removal is refused.
                foreach (RuleSettings s in ProfilesCollection.RuleProfiles)
                {
                    count += s.Pattern.HasScriptCnt(PatternType.ScriptClass);
                    if (count > 1)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        public DelegateCommand NewScriptCommand
        {
            get
            {
                if (_newScriptCommand == null)
                {
                    // Built on first access and reused, so InvalidateCanExecute calls reach the
                    // same instance the view is bound to.
                    _newScriptCommand = new DelegateCommand(
                        p =>
                        {
                            NewScript();
                        },
                        p => { return MainSettings.IsAdvancedMode; }
                    );
                }

                return _newScriptCommand;
            }
        }

        public DelegateCommand RenameScriptCommand
        {
            get
            {
                if (_renameScriptCommand == null)
                {
                    _renameScriptCommand = new DelegateCommand(
                        p =>
                        {
                            RenameScript();
                        },
                        p => { return (MainSettings.IsAdvancedMode && !string.IsNullOrWhiteSpace(PatternType.ScriptClass)); }
                    );
                }

                return _renameScriptCommand;
            }
        }

        public DelegateCommand RemoveScriptCommand
        {
            get
            {
                if (_removeScriptCommand == null)
                {
                    _removeScriptCommand = new DelegateCommand(
                        p =>
                        {
                            RemoveScript();
                        },
                        p => { return (MainSettings.IsAdvancedMode && CanRemoveScript); }
                    );
                }

                return _removeScriptCommand;
            }
        }

        public DelegateCommand EditScriptCommand
        {
            get
            {
                if (_editScriptCommand == null)
                {
                    _editScriptCommand = new DelegateCommand(
                        p =>
                        {
                            EditScript();
                        },
                        p => { return (MainSettings.IsAdvancedMode && !string.IsNullOrWhiteSpace(PatternType.ScriptClass)); }
                    );
                }

                return _editScriptCommand;
            }
        }

        void NewScript()
        {
            // The dialog opens with an empty name and is owned by the application's first window.
            var vm = new ScriptNameDialogViewModel("Create new script", "");
            var dlg = new ScriptNameDialog
            {
                Owner = Application.Current.Windows[0],
                DataContext = vm
            };
            dlg.ShowDialog();
            // Unless the dialog is confirmed, the script list and selection stay unchanged.
            if (dlg.DialogResult != true)
            {
                return;
            }

            ScriptHandler.DocumentLoadNoReturn(vm.ScriptName, FolderName, DefaultName);
            // The list is reread so the new name can be found. If the name is absent, FindIndex
            // gives -1 and ScriptClass stays as it was.
            OnPropertyChanged("ScriptNamesList");
            List<string> scriptNamesList = ScriptNamesList.ToList<string>();
            ScriptNameIndex = scriptNamesList.FindIndex(delegate (string p) { return p.Equals(vm.ScriptName); });
        }

        void RenameScript()
        {
            var vm = new ScriptNameDialogViewModel("Rename Script", PatternType.ScriptClass);
            var dlg = new ScriptNameDialog
            {
                Owner = Application.Current.Windows[0],
                DataContext = vm
            };
            dlg.ShowDialog();
            // The old name is read before any change, so the profiles can be rewritten from it
            // afterwards.
            var oldValue = PatternType.ScriptClass;
            if (dlg.DialogResult == true)
            {
                // Rename script
                ScriptHandler.UpdateDocumentName(oldValue, vm.ScriptName, null);

                // Get the new index in the script name list
                List<string> array = ScriptNamesList.ToList<string>();
                // The index is reset to -1 and then set again, so the view gets the cleared
                // selection before the new one. The second set also stores the new name in
                // ScriptClass when it is listed.
                ScriptNameIndex = -1;
                ScriptNameIndex = array.FindIndex(delegate (string p) { return p.Equals(vm.ScriptName); });

                // Update all profiles with the new name of the script
                foreach (RuleSettings s in ProfilesCollection.RuleProfiles)
                {
                    // Each profile's pattern is asked to replace the old class name with the new
                    // one.
                    s.Pattern.ReplaceScript(oldValue, vm.ScriptName);
                }
            }
        }

        void RemoveScript()
        {
            // Through the command this runs only when CanRemoveScript holds, so at most one use of
            // the class exists across all profiles.
            ScriptHandler.DocumentRemove(PatternType.ScriptClass, null);
            PatternType.ScriptClass = null;
            ScriptNameIndex = -1;
            EditScriptCommand.InvalidateCanExecute();
            RenameScriptCommand.InvalidateCanExecute();
            RemoveScriptCommand.InvalidateCanExecute();
        }

        void EditScript()
        {
            // The editor opens maximized over the application's first window, with the save-as and
            // test controls hidden.
            var vm = new ScriptEditorDialogViewModel(PatternType.ScriptClass, FolderName, DefaultName)
            {
                SaveAsVisibility = Visibility.Collapsed,
                TestScriptVisibility = Visibility.Collapsed
            };
            var dlg = new ScriptDialog
            {
                DataContext = vm,
                Owner = Application.Current.Windows[0],
                WindowState = WindowState.Maximized
            };
            dlg.ShowDialog();
        }
    }
}

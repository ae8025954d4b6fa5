using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Helpers;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow;
using Brateria.Enterprise.Designer.Views.Dialogs;
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Diagrams.Extensions.ViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;
using Brateria.Enterprise.Activities.Validation;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleFlow
{
    public class RulesflowViewModel : TreeViewItemViewModel
    {
        protected CancellationTokenSource cts;

        private readonly DispatcherTimer _dispatcherTimerAlert;        

        private Visibility _alertMessageVisibility = Visibility.Hidden;
        private Visibility _alertErrorVisibility = Visibility.Hidden;

        public RulesflowViewModel(BaseAccountSettings account, TreeViewItemViewModel parent) : base(parent, false)
        {
            Icon = "/Brateria.Enterprise.Designer;component/Images/a.combo.png";
            Account = account;
            Name = Resources.RulesFlow_Title;

            //Assign messages
            MessageHandler.SendRulesFlowMessage += msg => HandleMessage(msg);
            MessageHandler.SendRulesFlowError += msg => HandleError(msg);

            //Timer
            _dispatcherTimerAlert = new DispatcherTimer();
            _dispatcherTimerAlert.Tick += DispatcherTimerAlert_Tick;
            _dispatcherTimerAlert.Interval = new TimeSpan(0, 0, 8);           
        }

        #region PUBLIC PROPERTIES

        private BaseAccountSettings _account;
        public BaseAccountSettings Account 
        { 
            get 
            { 
                return _account; 
            } 
            set 
            { 
                _account = value;

                if(_account != null)
                {
                    GraphSource = new RulesflowGraphSource(_account.Rulesflow as Rulesflow);
                }
                                
            } 
        }

        public RulesflowGraphSource GraphSource { get; private set; }

        private bool _isBusy;
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    OnPropertyChanged("IsBusy");
                }
            }
        }

        private string _busyContent;
        public string BusyContent
        {
            get { return _busyContent; }
            set
            {
                if (_busyContent != value)
                {
                    _busyContent = value;
                    OnPropertyChanged("BusyContent");
                }
            }
        }

        //COMMANDS
        private DelegateCommand _addRuleCommand;
        public DelegateCommand AddRuleCommand
        {
            get
            {
                return _addRuleCommand ?? (_addRuleCommand = new DelegateCommand(p =>
                                {
                                    AddRuleCondition();
                                }, (p) => { return true; }));
            }
        }

        private DelegateCommand _addWorkflowCommand;
        public DelegateCommand AddWorkflowCommand
        {
            get
            {
                return _addWorkflowCommand ?? (_addWorkflowCommand = new DelegateCommand(p =>
                                {
                                    AddWorkflow();
                                }, (p) => { return true; }));
            }
        }

        private DelegateCommand _addCompletionProcessedCommand;
        public DelegateCommand AddCompletionProcessedCommand
        {
            get
            {
                return _addCompletionProcessedCommand ?? (_addCompletionProcessedCommand = new DelegateCommand(p =>
                {
                    AddCompletionProcessed();
                }, (p) => { return true; }));
            }
        }

        private DelegateCommand _addCompletionErrorCommand;
        public DelegateCommand AddCompletionErrorCommand
        {
            get
            {
                return _addCompletionErrorCommand ?? (_addCompletionErrorCommand = new DelegateCommand(p =>
                {
                    AddCompletionError();
                }, (p) => { return !Account.Rulesflow.Activities.Any(a => a.ActivityType == ActivityTypes.CompletionError); }));
            }
        }

        private DelegateCommand _addIgnoreCommand;
        public DelegateCommand AddIgnoreCommand
        {
            get
            {
                return _addIgnoreCommand ?? (_addIgnoreCommand = new DelegateCommand(p =>
                                {
                                    AddIgnore();
                                }, (p) => { return true; }));
            }
        }

        private DelegateCommand _refreshWorkflowCommand;
        public DelegateCommand RefreshWorkflowCommand
        {
            get { return _refreshWorkflowCommand ?? (_refreshWorkflowCommand = new DelegateCommand((p) => GraphSource.Refresh(), (p) => true)); }
        }

        #endregion


        private void AddWorkflow()
        {
            ActivityContainer container = new ActivityContainer
            {
                Name = "New Workflow",
                ActivityType = ActivityTypes.Workflow
            };

            int count = 1;
            string defName = container.Name;
            while (Account.Rulesflow.Activities.Any(p => p.Name.Equals(defName, StringComparison.OrdinalIgnoreCase)))
                defName = container.Name + "_" + count++;
            container.Name = defName;

            container.ActivitySettingsId = ProfilesCollection.WorkflowProfiles.First().Id;

            container.DesignPositionX = 20;
            container.DesignPositionY = 70;

            GraphSource.AddNode(new RuleProcessNode(container, Account.Rulesflow as Rulesflow));
            MessageHandler.SendRulesFlowMessage("Added new process node: " + container.Name);
        }

        private void AddRuleCondition()
        {
            ActivityContainer container = new ActivityContainer
            {
                Name = "New Rule",
                ActivityType = ActivityTypes.RuleCondition
            };

            int count = 1;
            string defName = container.Name;
            while (Account.Rulesflow.Activities.Any(p => p.Name.Equals(defName, StringComparison.OrdinalIgnoreCase)))
                defName = container.Name + "_" + count++;
            container.Name = defName;

            container.ActivitySettingsId = ProfilesCollection.RuleProfiles.First().Id;
            container.EndPoints.Add(new WorkflowEndPoint { Description = "Y" });
            container.EndPoints.Add(new WorkflowEndPoint { Description = "N" });

            container.DesignPositionX = 20;
            container.DesignPositionY = 70;

            GraphSource.AddNode(new RuleConditionNode(container, Account.Rulesflow as Rulesflow));
            MessageHandler.SendRulesFlowMessage("Added new condition node: " + container.Name);
        }

        private void AddCompletionProcessed()
        {
            ActivityContainer container = new ActivityContainer
            {
                Name = "CompletionProcessed",                
                ActivityType = ActivityTypes.CompletionProcessed
            };

            int count = 1;
            string defName = container.Name;
            while (Account.Rulesflow.Activities.Any(p => p.Name.Equals(defName, StringComparison.OrdinalIgnoreCase)))
                defName = container.Name + "_" + count++;
            container.Name = defName;

            container.ActivitySettingsId = ProfilesCollection.CompletionProcessedSettingsProfiles[0].Id;

            container.DesignPositionX = 20;
            container.DesignPositionY = 70;

            GraphSource.AddNode(new RuleCompletionNode(container, Account.Rulesflow as Rulesflow));
            MessageHandler.SendRulesFlowMessage("Added new completion node: " + container.Name);
        }

        private void AddCompletionError()
        {
            ActivityContainer container = new ActivityContainer
            {
                Name = "CompletionError",
                ActivityType = ActivityTypes.CompletionError
            };

            int count = 1;
            string defName = container.Name;
            while (Account.Rulesflow.Activities.Any(p => p.Name.Equals(defName, StringComparison.OrdinalIgnoreCase)))
                defName = container.Name + "_" + count++;
            container.Name = defName;

            container.ActivitySettingsId = ProfilesCollection.CompletionErrorSettingsProfiles[0].Id;

            container.DesignPositionX = 20;
            container.DesignPositionY = 70;

            GraphSource.AddNode(new RuleCompletionNode(container, Account.Rulesflow as Rulesflow));
            MessageHandler.SendRulesFlowMessage("Added new completion error node: " + container.Name);
        }

        private void AddIgnore()
        {
            ActivityContainer container = new ActivityContainer
            {
                Name = "Ignore",
                ActivityType = ActivityTypes.Ignore
            };

            int count = 1;
            string defName = container.Name;
            while (Account.Rulesflow.Activities.Any(p => p.Name.Equals(defName, StringComparison.OrdinalIgnoreCase)))
                defName = container.Name + "_" + count++;
            container.Name = defName;

            container.DesignPositionX = 20;
            container.DesignPositionY = 70;

            GraphSource.AddNode(new RuleIgnoreNode(container, Account.Rulesflow as Rulesflow));
            MessageHandler.SendRulesFlowMessage("Add new ignore node: " + container.Name);
        }

        protected void SendMessage(ProgressMessage message)
        {
            BusyContent = message.Text;

            switch (message.Type)
            {
                case ProgressTypes.Error:
                    MessageHandler.SendError(message.Text);
                    break;
                default:
                    MessageHandler.SendMessage(message.Text);
                    break;
            }
        }

        public void EditActivity(ActivityContainer container, RuleNodeBase node)
        {
            //Do not edit if no settings or no activity type
            if (container.ActivitySettingsId == Guid.Empty || container.ActivityType == ActivityTypes.Import)
            {
                MessageHandler.SendRulesFlowError("The '" + container.Name + "' node has no settings");
                return;
            }

            //Create clone copy
            SettingsProfile cloneSetting = ObjectCopier.Clone(container.ActivitySettings);
            BaseProfileSelectViewModel profileModel = GenerateProfileSelectViewModel(container);
            ActivityContainerSettingsDialogViewModel dialogVm = new ActivityContainerSettingsDialogViewModel(container, profileModel, node);            
            dialogVm.SettingsVm.EditProfileCommand.Execute(null);                        

            var exsisting = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Title.Equals(dialogVm.DialogName));
            if (exsisting == null)
            {
                ActivityContainerSettingsDialog dialog = new ActivityContainerSettingsDialog
                {
                    DataContext = dialogVm,
                    Owner = Application.Current.Windows[0],
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                dialog.PreviewClosed += Dialog_PreviewClosed;

                if (container.ActivitySettings is Brateria.Enterprise.Core.Settings.Workflow)
                {
                    dialog.WindowState = WindowState.Maximized;
                    dialog.ShowDialog();
                    return;
                }
                else
                    dialog.Show();

                dialog.Width = Math.Min(SystemParameters.PrimaryScreenWidth * 0.8, 800);
                if (dialog.ActualHeight > SystemParameters.PrimaryScreenHeight * 0.8)
                    dialog.Height = SystemParameters.PrimaryScreenHeight * 0.8;
                if (dialog.Top < 30)
                    dialog.Top = 30;
                
            }
            else
                exsisting.Activate();            
        }

        private void Dialog_PreviewClosed(object sender, WindowPreviewClosedEventArgs e)
        {            
            var dialog = sender as ActivityContainerSettingsDialog;
            ((dialog.DataContext as ActivityContainerSettingsDialogViewModel)?.Node as RuleNodeBase)?.RefreshView();
            dialog.PreviewClosed -= Dialog_PreviewClosed;

            //Activate Main windows
            Application.Current.Windows[0].Activate();
        }

        private BaseProfileSelectViewModel GenerateProfileSelectViewModel(ActivityContainer container)
        {
            switch (container.ActivityType)
            {
                case ActivityTypes.RuleCondition:
                    return new BaseProfileSelectViewModel("Rule Condition", container, ProfilesCollection.RuleProfiles, typeof(RuleSettingsViewModel), Account, this)
                    {
                        Icon = "/Brateria.Enterprise.Designer;component/Images/a.import.png",
                    };
                case ActivityTypes.Workflow:
                    return new BaseProfileSelectViewModel("Workflow", container, ProfilesCollection.WorkflowProfiles, typeof(WorkflowViewModel), Account, this)
                    {
                        Icon = "/Brateria.Enterprise.Designer;component/Images/a.archive.png",
                    };
                case ActivityTypes.CompletionProcessed:                    
                    return new BaseProfileSelectViewModel("Completion", container, ProfilesCollection.CompletionProcessedSettingsProfiles, typeof(CompletionViewModel), Account, this)
                    {
                        Icon = "/Brateria.Enterprise.Designer;component/Images/a.completion.png",
                    };
                case ActivityTypes.CompletionError:
                    return new BaseProfileSelectViewModel("CompletionError", container, ProfilesCollection.CompletionErrorSettingsProfiles, typeof(CompletionViewModel), Account, this)
                    {
                        Icon = "/Brateria.Enterprise.Designer;component/Images/a.completion.png",
                    };
                default:
                    throw new Exception("Unhandled container activity type: " + container.ActivityType.ToString());
            }
        }

        #region Alert message
        public Visibility AlertMessageVisibility
        {
            get { return _alertMessageVisibility; }
            set { _alertMessageVisibility = value; OnPropertyChanged("AlertMessageVisibility"); }
        }
        public Visibility AlertErrorVisibility
        {
            get { return _alertErrorVisibility; }
            set { _alertErrorVisibility = value; OnPropertyChanged("AlertErrorVisibility"); }
        }

        private string _alertText;
        public string AlertText
        {
            get { return _alertText; }
            set
            {
                _alertText = value; OnPropertyChanged("AlertText");
            }
        }


        private void HandleError(string msg)
        {
            AlertText = msg;
            AlertErrorVisibility = Visibility.Visible;
            AlertMessageVisibility = Visibility.Hidden;

            _dispatcherTimerAlert.Stop();
        }

        private void HandleMessage(string msg)
        {
            _dispatcherTimerAlert.Stop();

            AlertText = msg;
            AlertErrorVisibility = Visibility.Hidden;
            AlertMessageVisibility = Visibility.Visible;
            _dispatcherTimerAlert.Start();
        }

        private void DispatcherTimerAlert_Tick(object sender, EventArgs e)
        {
            _dispatcherTimerAlert.Stop();
            AlertMessageVisibility = Visibility.Hidden;
        }
        #endregion


    }
}

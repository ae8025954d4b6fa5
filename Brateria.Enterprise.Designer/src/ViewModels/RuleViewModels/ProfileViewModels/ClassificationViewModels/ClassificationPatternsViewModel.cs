/*
 * Exposes a list of classification patterns as an observable collection of tree items and keeps
 * the two in step. The collection is built lazily from the list. After that, adds and removes on
 * it are mirrored into the list by a change handler. Patterns are added through the context menu's
 * ADD command, which creates a pattern with default settings. The view model also holds a test
 * string.
 */
#region using

using System;
using System.Collections.Generic;
using Telerik.Windows.Data;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ClassificationViewModels.PatternTreeViewModels;
using Brateria.Enterprise.Designer.Properties;

#endregion

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ClassificationViewModels
{
    public sealed class ClassificationPatternsViewModel : TreeViewItemViewModel
    {
        private RadObservableCollection<ClassificationPatternTreeViewModel> _patternTreeViewItems;
        private string _patternTestValue;

        /// <summary>
        /// The caller's list is stored rather than copied, so edits made here change the caller's
        /// list.
        /// </summary>
        public ClassificationPatternsViewModel(List<ClassificationPattern> patterns, ClassificationViewModel parent)
        {
            Patterns = patterns;
            Parent = parent;
            // Reading the property builds the tree items from Patterns before the handler is
            // attached, so that first fill does not re-add patterns. Patterns must therefore be
            // set before this line.
            PatternTreeViewItems.CollectionChanged += Children_CollectionChanged;
        }

        /// <summary>
        /// Only the first item of NewItems or OldItems is handled. Move and Replace reach the
        /// default branch and throw, and Reset leaves Patterns unchanged.
        /// </summary>
        private void Children_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    // The position is taken from the base class's Children, not from
                    // PatternTreeViewItems.
                    int idx = Children.IndexOf((TreeViewItemViewModel)e.NewItems[0]);
                    // Removing the pattern first means re-adding the same pattern leaves a single
                    // entry. A negative index appends, and any other index inserts at that
                    // position.
                    Patterns.Remove(((ClassificationPatternTreeViewModel)e.NewItems[0]).Pattern);
                    if (idx < 0)
                        Patterns.Add(((ClassificationPatternTreeViewModel)e.NewItems[0]).Pattern);
                    else
                        Patterns.Insert(idx, ((ClassificationPatternTreeViewModel)e.NewItems[0]).Pattern);
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    Patterns.Remove(((e.OldItems[0] as ClassificationPatternTreeViewModel).Pattern));
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    break;
                default:
                    throw new Exception(@"Unhandled accounts observablecollection action: " + e.Action.ToString());
            }
        }
        private List<ClassificationPattern> Patterns { get; set; }
        public ClassificationPatternTreeViewModel SelectedPattern { get; set; }
        public RadObservableCollection<ClassificationPatternTreeViewModel> PatternTreeViewItems
        {
            get
            {
                if (_patternTreeViewItems == null)
                {
                    _patternTreeViewItems = new RadObservableCollection<ClassificationPatternTreeViewModel>();
                    foreach (var p in Patterns)
                    {
                        _patternTreeViewItems.Add(new ClassificationPatternTreeViewModel(this, p));
                    }
                }
                return _patternTreeViewItems;
            }
        }
        public string PatternTestValue
        {
            get
            {
                return _patternTestValue;
            }
            set
            {
                // The comparison is ordinal and accepts null, so notification is raised only when
                // the text actually changes.
                if (!string.Equals(_patternTestValue, value))
                {
                    _patternTestValue = value;
                    OnPropertyChanged("PatternTestValue");
                }
            }
        }

        /// <summary>
        /// Error messages go to SendError, and every other progress type goes to SendMessage.
        /// </summary>
        private void SendMessage(ProgressMessage message)
        {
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

        #region Context sensitive menu

        public override void ComposeContextMenuTree()
        {
            // The menu is rebuilt from scratch on each call, so it always holds just the one ADD
            // entry.
            ContextMenuItems.Clear();
            ContextMenuItems.Add(new ContextMenuItem(@"ADD", Resources.ContextMenu_Add, RunContextCommand, true, @"/Brateria.Enterprise.Designer;component/Images/a.plus.png"));
        }

        protected override void RunContext(string param)
        {
            // The command is upper-cased, so "add" also matches. Any unknown command is ignored.
            switch (param.ToUpper())
            {
                case @"ADD":
                    AddPattern();
                    break;
            }
        }

        #endregion

        public void AddPattern()
        {
            var newItem = new ClassificationPattern()
            {
                ClassificationType = ClassificationTypes.All,
                MatchLogic = MatchLogic.Condition,
                ClassificationTypeObject = new Activities.Classification.Settings.ClassificationType.ClassificationTypeAll(),
            };
            // Adding to the observable collection fires the change handler, which also places the
            // new pattern into Patterns.
            PatternTreeViewItems.Add(new ClassificationPatternTreeViewModel(this, newItem));
        }
    }
}

// Stand-in for Telerik UI for WPF: the MVVM helpers (ViewModelBase, DelegateCommand, RadObservableCollection).
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Input;

namespace Telerik.Windows.Controls
{
    /// <summary>Base of view models: property change notification and the dispose pattern.</summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Raises PropertyChanged for the property the expression reads, as in <c>() =&gt; Name</c>.</summary>
        protected void OnPropertyChanged<T>(System.Linq.Expressions.Expression<Func<T>> propertyExpression)
        {
            this.OnPropertyChanged(((System.Linq.Expressions.MemberExpression)propertyExpression.Body).Member.Name);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>A command that runs a delegate; CanExecute asks the predicate, if one is given.</summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        public DelegateCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public DelegateCommand(Action<object> execute, Predicate<object> canExecute)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return this.canExecute == null || this.canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            this.execute(parameter);
        }

        /// <summary>Makes bound controls ask CanExecute again.</summary>
        public void InvalidateCanExecute()
        {
            this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Telerik.Windows.Data
{
    /// <summary>
    /// An ObservableCollection whose notifications can be suspended: while suspended, changes raise nothing, and
    /// ResumeNotifications raises one Reset.
    /// </summary>
    public class RadObservableCollection<T> : ObservableCollection<T>
    {
        private bool notificationsSuspended;

        public RadObservableCollection()
        {
        }

        public RadObservableCollection(IEnumerable<T> collection)
            : base(collection)
        {
        }

        public void SuspendNotifications()
        {
            this.notificationsSuspended = true;
        }

        public void ResumeNotifications()
        {
            this.notificationsSuspended = false;
            this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(this.Count)));
            this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void AddRange(IEnumerable<T> items)
        {
            this.InsertRange(items, this.Count);
        }

        /// <summary>Inserts the items at index, in their order.</summary>
        public void InsertRange(IEnumerable<T> items, int index)
        {
            this.Change(() =>
            {
                foreach (var item in items.ToList())
                {
                    this.Insert(index++, item);
                }
            });
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!this.notificationsSuspended)
            {
                base.OnCollectionChanged(e);
            }
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (!this.notificationsSuspended)
            {
                base.OnPropertyChanged(e);
            }
        }

        // A range change raises one Reset, unless the caller has suspended the notifications itself.
        private void Change(Action change)
        {
            bool wasSuspended = this.notificationsSuspended;
            this.notificationsSuspended = true;
            change();
            if (!wasSuspended)
            {
                this.ResumeNotifications();
            }
        }
    }
}

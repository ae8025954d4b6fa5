/*
 * Code-behind for a service control that sets the view model's EnableServiceCheck while the
 * control is loaded and clears it on unload. The view model is kept in _vm between those two
 * events. A static extension class adds Refresh, which makes a UI element's pending rendering run.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;

namespace Brateria.Enterprise.Designer.Views.MainViews
{
    /// <summary>
    /// Interaction logic for ServiceView.xaml
    /// </summary>
    public partial class ServiceView : UserControl
    {
        /// <summary>
        /// Null until a Loaded handler runs and again after unload, so the unload handler checks it
        /// before use.
        /// </summary>
        ServiceViewModel _vm = null;

        #region Constructor

        public ServiceView()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _vm = (ServiceViewModel)this.DataContext;
        }
        #endregion Constructor

        #region EventHandler Methods

        #region Button-Handler
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_vm != null)
                _vm.EnableServiceCheck = false;
            _vm = null;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext != null)
            {
                _vm = this.DataContext as ServiceViewModel;
                _vm.EnableServiceCheck = true;
            }
        }

        #endregion Button-Handler
        #endregion EventHandler Methods
    }

    public static class ExtensionMethods
    {
        private static readonly Action _emptyDelegate = delegate { };

        public static void Refresh(this UIElement uiElement)
        {
            try
            {
                // Invoking an empty delegate synchronously at Render priority returns only after
                // the dispatcher has processed queued work of that priority or higher, so pending
                // layout and drawing are flushed. Any exception is swallowed.
                uiElement.Dispatcher.Invoke(DispatcherPriority.Render, _emptyDelegate);
            }
            catch (Exception)
            {
            }
        }
    }
}

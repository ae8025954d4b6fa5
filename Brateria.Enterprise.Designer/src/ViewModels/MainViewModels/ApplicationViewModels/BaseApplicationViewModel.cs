/*
 * Builds the root node of the designer's settings tree. Each LoadChildren call rebuilds its child
 * nodes from the shared CoreSettings. Which children appear depends on whether the process runs as
 * a Windows administrator and whether advanced mode is on.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using System.Reflection;
using System.Security.Principal;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.ConfigurationViewModels;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.LicenseViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ApplicationViewModels
{
    public class BaseApplicationViewModel : TreeViewItemViewModel
    {
        #region Constructors

        /// <summary>
        /// A null parent is passed to the base, so this node has no parent and sits at the top of
        /// the tree. The settings object is handed on to every child built in LoadChildren.
        /// </summary>
        public BaseApplicationViewModel(CoreSettings settings)
            : base(null, false, "")
        {
            Icon = "/Brateria.Enterprise.Designer;component/Images/Structure_16.png";
            Settings = settings;
        }

        #endregion

        #region Overrides

        public override void LoadChildren()
        {
            Children.SuspendNotifications();
            // Clearing first means repeated loads replace the children instead of appending
            // duplicates.
            Children.Clear();
            Children.Add(new BaseConfigurationViewModel(Settings, this));
            // The service node is added only when the current Windows user is in the built-in
            // Administrators role.
            if (IsAdministrator())
                Children.Add(new ServiceViewModel(Settings, this));
            Children.Add(new LoggingViewModel(Settings, this));
            // Advanced mode is read at load time, so switching it shows or hides scripting only
            // after the children are loaded again.
            if (MainViewModels.MainSettings.IsAdvancedMode)
                Children.Add(new ScriptingViewModel(Settings, this));
            Children.Add(new LicenseViewModel(Settings, this));
            Children.ResumeNotifications();
        }

        #endregion

        #region Properties

        public CoreSettings Settings { get; set; }

        /// <summary>
        /// This reads the version of the assembly that contains this code, formatted by
        /// Version.ToString as four dot-separated parts.
        /// </summary>
        public string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        #endregion

        #region Methods: Helpers

        protected bool IsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        #endregion
    }
}

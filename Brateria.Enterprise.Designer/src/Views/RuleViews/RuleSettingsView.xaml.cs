/*
 * Code-behind for the rule settings view, which only loads its markup.
 */
namespace Brateria.Enterprise.Designer.Views.RuleViews
{
    public partial class RuleSettingsView
    {
        public RuleSettingsView()
        {
            this.InitializeComponent();
        }
    }
}

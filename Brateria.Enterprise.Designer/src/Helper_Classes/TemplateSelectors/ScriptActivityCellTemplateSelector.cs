/*
 * Shows an ActivityScriptProperty's value cell with the PasswordBox template when its Encrypt flag
 * is set, and with the TextBox template otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using Brateria.Enterprise.Activities.Scripting.Settings;

namespace Brateria.Enterprise.Designer.Helper_Classes.TemplateSelectors
{
    public class ScriptActivityCellTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Each item is expected to be an ActivityScriptProperty, since the result of the
            // as-cast is read without a null check.
            ActivityScriptProperty scriptItem = item as ActivityScriptProperty;
            if (!scriptItem.Encrypt)
                return TextBox;
            else
                return PasswordBox;
        }

        public DataTemplate TextBox { get; set; }
        public DataTemplate PasswordBox { get; set; }
    }
}

/*
 * Describes one grid column for scripts: the bound property name, the label shown, visibility and
 * a search value.
 */
namespace Brateria.Enterprise.Scripting.Objects
{
    public class SCGridHeader
    {
        public SCGridHeader(string bindingName, string label)
        {
            Label = label;
            BindingName = bindingName;
            IsVisible = true;
        }
        /// <summary>
        /// Uses the binding name as the label; both constructors make the column visible, and
        /// SearchValue starts null.
        /// </summary>
        public SCGridHeader(string bindingName)
        {
            Label = bindingName;
            BindingName = bindingName;
            IsVisible = true;
        }
        public string Label { get; set; }
        public string BindingName { get; set; }
        public bool IsVisible { get; set; }
        public string SearchValue { get; set; }
    }

}

/*
 * Pairs an integer index with a description text; both are set in the constructor and stay
 * writable.
 */
namespace Brateria.Enterprise.Portal.Data.ZoneSelection
{
    public class DropDownItem
    {
        public DropDownItem(int index, string description)
        {
            Index = index;
            Description = description;
        }

        #region Props
        public int Index { get; set; }
        public string Description { get; set; }
        #endregion
    }
}

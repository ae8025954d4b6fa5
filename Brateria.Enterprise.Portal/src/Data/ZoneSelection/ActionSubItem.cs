/*
 * Pairs a key with a display name; ActionItem keeps these in its Items list.
 */
namespace Brateria.Enterprise.Portal.Data.ZoneSelection
{
    public class ActionSubItem
    {
        public ActionSubItem(string key, string name)
        {
            Key = key;
            Name = name;
        }
        #region Props
        public string Key { get; set; }
        public string Name { get; set; }
        #endregion
    }
}

/*
 * Plain data holder for a script's name, folder name and LinkedTo value, with no behaviour.
 */
namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels
{
    public class ScriptItemViewModel
    {
        public string Name { get; set; }
        public string FolderName { get; set; }

        public string LinkedTo { get; set; }
    }
}

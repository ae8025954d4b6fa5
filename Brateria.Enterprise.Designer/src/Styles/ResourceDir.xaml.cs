/*
 * Declares MainResources, a resource dictionary with an empty constructor.
 */
namespace Brateria.Enterprise.Designer.Styles;

public partial class MainResources : System.Windows.ResourceDictionary
{
    public MainResources()
    {
    }
}

namespace Brateria.Enterprise.ValidationPreview.Services
{
    /// <summary>
    /// The busy indicator of a circuit; the view models hold it while they work.
    /// </summary>
    public class SpinnerService
    {
    }
}

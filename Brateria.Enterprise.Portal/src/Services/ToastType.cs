namespace Brateria.Enterprise.Portal.Services
{
    /// <summary>
    /// The kind of a toast, which sets its colour.
    /// </summary>
    public enum ToastType
    {
        Success,
        Warning,
        Error
    }
}

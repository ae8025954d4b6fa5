namespace Brateria.Enterprise.Core.Exceptions;

/// <summary>
/// Has only parameterless and message constructors, so callers cannot attach an inner exception.
/// </summary>
[Serializable]
public class ServiceNotInstalledException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ServiceNotInstalledException"/> class.
    /// </summary>
    public ServiceNotInstalledException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ServiceNotInstalledException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public ServiceNotInstalledException(string message)
        : base(message)
    {
    }
}

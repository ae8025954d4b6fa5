using System.Collections.Generic;

namespace Brateria.Enterprise.Security.CredentialStore
{
    /// <summary>
    /// Abstraction over platform-specific secret storage.
    /// </summary>
    public interface ISecretStore
    {
        /// <summary>
        /// Gets whether the underlying secret store is available on this system.
        /// </summary>
        bool IsAvailable { get; }

        /// <summary>
        /// The Windows implementation returns an empty string for a missing key, so absence and an
        /// empty value look alike.
        /// </summary>
        string GetSecret(string key);

        void StoreSecret(string key, string value, string comment = null);

        bool RemoveSecret(string key);

        IEnumerable<string> ListSecrets();
    }
}

/*
 * Runs a console subcommand that writes, reads and lists secrets through
 * SecretConfigurationManager. HandleSecretsCommand acts only when the first argument is exactly
 * "secrets". It resolves the manager from the host, lowercases the action and dispatches to set,
 * get, list, keyvault or help, and unknown actions show help. Plain set writes to the Windows
 * credential store when it is available and otherwise to Key Vault; the keyvault subcommands go to
 * the vault directly after checking that it is configured. Displayed values are masked with
 * asterisks, and exceptions after the manager is resolved are printed rather than rethrown.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Brateria.Enterprise.Security.Tools;

public class SecretsManagementTool
{
    public static async Task HandleSecretsCommand(string[] args, IHost host, string applicationName, string[] commonSecretKeys)
    {
        // Returns with no output when there are fewer than two arguments or the first is not
        // exactly "secrets"; the match is case-sensitive, so "Secrets list" does nothing.
        if (args.Length < 2 || args[0] != "secrets") return;

        // This is resolved outside the try, so a host without AddBrateriaSecurity throws to the
        // caller instead of printing "Error:".
        var secretMgr = host.Services.GetRequiredService<SecretConfigurationManager>();
        // Only the action is lowercased, and keys and values in later arguments are passed on
        // unchanged.
        string action = args[1].ToLowerInvariant();

        try
        {
            switch (action)
            {
                case "set":
                    // Extra arguments after the value are ignored. With too few arguments, usage
                    // is printed and nothing is stored.
                    if (args.Length >= 4)
                        await SetSecret(secretMgr, args[2], args[3]);
                    else
                        Console.WriteLine("Usage: secrets set <key> <value>");
                    break;

                case "get":
                    if (args.Length >= 3)
                        await GetSecret(secretMgr, args[2]);
                    else
                        Console.WriteLine("Usage: secrets get <key>");
                    break;

                case "list":
                    await ListSecrets(secretMgr, commonSecretKeys);
                    break;

                case "keyvault":
                    await HandleKeyVaultCommand(secretMgr, args);
                    break;

                // Both "help" and any unrecognized action print help rather than an error.
                case "help":
                default:
                    ShowHelp(applicationName, commonSecretKeys);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from any branch end here as a one-line message, so the caller does not
            // see them.
            Console.WriteLine($"Error: {ex.Message}");
        }
    }

    private static async Task HandleKeyVaultCommand(SecretConfigurationManager secretManager, string[] args)
    {
        // args[2] is the subaction. With fewer than three arguments, usage is shown before the
        // vault check.
        if (args.Length < 3)
        {
            ShowKeyVaultUsage();
            return;
        }

        // The availability check runs before the subaction is parsed, so with no vault even an
        // unknown subaction prints the not-configured message.
        if (!secretManager.IsKeyVaultAvailable)
        {
            Console.WriteLine("Azure Key Vault is not configured. Configure KeyVault:VaultUri first.");
            return;
        }

        string subAction = args[2].ToLowerInvariant();
        switch (subAction)
        {
            case "set":
                if (args.Length >= 5)
                {
                    await secretManager.StoreSecretInKeyVaultAsync(args[3], args[4]);
                    Console.WriteLine($"Secret '{args[3]}' has been stored securely in Azure Key Vault.");
                }
                else
                {
                    Console.WriteLine("Usage: secrets keyvault set <key> <value>");
                }
                break;

            case "get":
                if (args.Length >= 4)
                {
                    string? secret = await secretManager.GetSecretFromKeyVaultAsync(args[3]);
                    // Only a masked form is printed: one asterisk per character up to 20, e.g. a
                    // 32-character secret shows 20 asterisks and a 5-character one shows 5.
                    Console.WriteLine(secret != null ? $"Secret '{args[3]}': {new string('*', Math.Min(secret.Length, 20))}" : $"Secret '{args[3]}' not found in Azure Key Vault.");
                }
                else
                {
                    Console.WriteLine("Usage: secrets keyvault get <key>");
                }
                break;

            case "list":
                // Prints names only, and an empty result prints nothing.
                var secrets = await secretManager.ListKeyVaultSecretsAsync();
                foreach (var key in secrets)
                {
                    Console.WriteLine($"- {key}");
                }
                break;

            case "remove":
                if (args.Length >= 4)
                {
                    bool removed = await secretManager.RemoveSecretFromKeyVaultAsync(args[3]);
                    Console.WriteLine(removed ? $"Secret '{args[3]}' has been removed from Azure Key Vault." : $"Secret '{args[3]}' not found in Azure Key Vault.");
                }
                else
                {
                    Console.WriteLine("Usage: secrets keyvault remove <key>");
                }
                break;

            default:
                ShowKeyVaultUsage();
                break;
        }
    }

    /// <summary>
    /// Has its own catch, so storage failures print fallback guidance here instead of reaching the
    /// outer Error handler.
    /// </summary>
    private static async Task SetSecret(SecretConfigurationManager secretManager, string key, string value)
    {
        try
        {
            // Store in most secure available method
            if (secretManager.IsCredentialManagerAvailable)
            {
                secretManager.StoreSecretInCredentialManager(key, value);
                Console.WriteLine($"Secret '{key}' has been stored securely in Windows Credential Manager.");
            }
            else if (secretManager.IsKeyVaultAvailable)
            {
                await secretManager.StoreSecretInKeyVaultAsync(key, value);
                Console.WriteLine($"Secret '{key}' has been stored securely in Azure Key Vault.");
            }
            else
            {
                Console.WriteLine("Warning: No secure storage method available.");
                Console.WriteLine("Consider configuring Azure Key Vault or use user secrets for development:");
                // The hint masks the value as up to eight asterisks followed by an ellipsis, e.g.
                // a 3-character value shows three asterisks.
                Console.WriteLine($"dotnet user-secrets set \"{key}\" \"{new string('*', Math.Min(value.Length, 8))}...\"");
                return;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to store secret: {ex.Message}");
            Console.WriteLine("Fallback: Use user secrets for development:");
            Console.WriteLine($"dotnet user-secrets set \"{key}\" \"your-secret-value\"");
        }
    }

    private static async Task GetSecret(SecretConfigurationManager secretManager, string key)
    {
        try
        {
            // Only InvalidOperationException is treated as not found; any other exception reaches
            // the outer handler.
            string secret = secretManager.GetSecret(key);
            Console.WriteLine($"Secret '{key}': {new string('*', Math.Min(secret.Length, 20))}");
        }
        catch (InvalidOperationException)
        {
            // Secret not found - this is expected behavior
            Console.WriteLine($"Secret '{key}' not found.");
        }

        // Awaiting an already completed task keeps the async signature without adding any real
        // wait.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Prints the supplied common keys first, then the names held in each available store.
    /// </summary>
    private static async Task ListSecrets(SecretConfigurationManager secretManager, string[] commonSecretKeys)
    {
        Console.WriteLine("Available secret keys (commonly used):");
        foreach (var key in commonSecretKeys)
        {
            Console.WriteLine($"- {key}");
        }

        Console.WriteLine();

        // List secrets from Credential Manager
        if (secretManager.IsCredentialManagerAvailable)
        {
            try
            {
                // ToList enumerates once, so Any and the loop below do not query the store twice.
                var credKeys = secretManager.ListCredentialManagerSecrets().ToList();
                if (credKeys.Any())
                {
                    Console.WriteLine("Secrets stored in Windows Credential Manager:");
                    foreach (var key in credKeys)
                    {
                        Console.WriteLine($"- {key}");
                    }
                    Console.WriteLine();
                }
            }
            catch (Exception ex)
            {
                // A failure here is reported as a warning and does not stop the Key Vault listing
                // below.
                Console.WriteLine($"Warning: Could not list Credential Manager secrets: {ex.Message}");
            }
        }

        if (secretManager.IsKeyVaultAvailable)
        {
            try
            {
                var kvKeys = await secretManager.ListKeyVaultSecretsAsync();
                if (kvKeys.Any())
                {
                    Console.WriteLine("Secrets stored in Azure Key Vault:");
                    foreach (var key in kvKeys)
                    {
                        Console.WriteLine($"- {key}");
                    }
                    Console.WriteLine();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: Could not list Key Vault secrets: {ex.Message}");
            }
        }
    }

    private static void ShowHelp(string applicationName, string[] commonSecretKeys)
    {
        Console.WriteLine($"Brateria {applicationName} - Secrets Management Tool");
        // The underline repeats '=' to the title's length, e.g. applicationName "Portal" gives a
        // 41-character title and 41 '=' signs.
        Console.WriteLine("=".PadRight($"Brateria {applicationName} - Secrets Management Tool".Length, '='));
        Console.WriteLine();
        Console.WriteLine("Commands:");
        Console.WriteLine("  secrets set <key> <value>  - Store a secret securely");
        Console.WriteLine("  secrets get <key>          - Retrieve a secret (masked)");
        Console.WriteLine("  secrets list               - List available secret keys");
        Console.WriteLine("  secrets help               - Show this help");
        Console.WriteLine();
        Console.WriteLine("Examples:");
        // Examples are printed only when common keys were supplied, so First() never runs on an
        // empty array.
        if (commonSecretKeys.Any())
        {
            var firstKey = commonSecretKeys.First();
            Console.WriteLine($"  dotnet run -- secrets set \"{firstKey}\" \"your-secret-here\"");
            Console.WriteLine($"  dotnet run -- secrets get \"{firstKey}\"");
        }
        Console.WriteLine();
        Console.WriteLine("Storage Methods (in order of precedence):");
        Console.WriteLine("  1. Windows Credential Manager (Windows only)");
        Console.WriteLine("  2. User Secrets (development)");
        Console.WriteLine("  3. Azure Key Vault (production)");
        Console.WriteLine();
        Console.WriteLine("User Secrets (development only):");
        if (commonSecretKeys.Any())
        {
            var example = commonSecretKeys.First();
            Console.WriteLine($"  dotnet user-secrets set \"{example}\" \"your-secret-here\"");
        }
        Console.WriteLine();
        Console.WriteLine("Azure Key Vault (production):");
        Console.WriteLine("  Configure KeyVault:VaultUri in appsettings.json");
        Console.WriteLine("  Ensure proper Azure authentication is configured");
        Console.WriteLine("  dotnet run -- secrets keyvault set \"Authentication:AzureAd:ClientSecret\" \"your-secret-here\"");
    }

    /// <summary>
    /// Shared by the too-few-arguments and unknown-subaction paths in HandleKeyVaultCommand.
    /// </summary>
    private static void ShowKeyVaultUsage()
    {
        Console.WriteLine("Azure Key Vault commands:");
        Console.WriteLine("  secrets keyvault set <key> <value>");
        Console.WriteLine("  secrets keyvault get <key>");
        Console.WriteLine("  secrets keyvault list");
        Console.WriteLine("  secrets keyvault remove <key>");
    }
}

/*
 * Builds a list of named inventory database connections from configuration once, when the object
 * is constructed, and lets callers look one up by name. Loading merges three list-shaped
 * configuration sections and falls back to a single connection string only when those give
 * nothing. It then drops entries without a connection string, names the unnamed ones, trims values
 * and keeps one entry per name.
 */
using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.Portal.Data.Inventory;

namespace Brateria.Enterprise.Portal.Services;

public sealed class InventoryRepositoryCatalog : IInventoryRepositoryCatalog
{
    public InventoryRepositoryCatalog(IConfiguration configuration)
    {
        Repositories = LoadRepositories(configuration);
    }

    public IReadOnlyList<InventoryRepositoryItem> Repositories { get; }

    public bool HasRepositories => Repositories.Count > 0;

    public InventoryRepositoryItem? Find(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            // A blank name yields the first entry, or null when nothing was configured.
            return Repositories.FirstOrDefault();
        }

        return Repositories.FirstOrDefault(repository => repository.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    private static IReadOnlyList<InventoryRepositoryItem> LoadRepositories(IConfiguration configuration)
    {
        List<InventoryRepositoryItem> repositories = [];

        AddConfiguredRepositories(repositories, configuration.GetSection("Repositories"));
        // Earlier sections win on duplicate names, because grouping below keeps the first entry
        // per name.
        AddConfiguredRepositories(repositories, configuration.GetSection("Repository:Repositories"));
        AddConfiguredRepositories(repositories, configuration.GetSection("Repository"));

        if (repositories.Count == 0)
        {
            var connectionString = configuration["Repository:ConnectionString"]
                ?? configuration["ConnectionStrings:Repository"];

            if (!string.IsNullOrWhiteSpace(connectionString))
            {
                repositories.Add(new InventoryRepositoryItem
                {
                    Name = configuration["Repository:Name"] ?? "Inventory",
                    ConnectionString = connectionString
                });
            }
        }

        // The index counts entries left after filtering, so for [named "A" without a connection
        // string, unnamed with one] the unnamed entry becomes "Inventory 1".
        return repositories
            .Where(repository => !string.IsNullOrWhiteSpace(repository.ConnectionString))
            .Select((repository, index) => new InventoryRepositoryItem
            {
                Name = string.IsNullOrWhiteSpace(repository.Name) ? $"Inventory {index + 1}" : repository.Name.Trim(),
                ConnectionString = repository.ConnectionString.Trim()
            })
            .GroupBy(repository => repository.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }

    private static void AddConfiguredRepositories(List<InventoryRepositoryItem> repositories, IConfigurationSection section)
    {
        if (!section.Exists())
        {
            return;
        }

        var configuredRepositories = section.Get<List<InventoryRepositoryItem>>();
        // A section that exists but cannot bind to a list adds nothing.
        if (configuredRepositories is null)
        {
            return;
        }

        repositories.AddRange(configuredRepositories);
    }
}

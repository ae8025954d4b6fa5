/*
 * Declares reading, writing and removing a named text setting per user id; values may be null.
 */
namespace Brateria.Enterprise.Portal.Services;

public interface IUserSettingsService
{
    Task<string?> GetAsync(int userId, string settingName);

    Task SetAsync(int userId, string settingName, string? value);

    Task RemoveAsync(int userId, string settingName);
}

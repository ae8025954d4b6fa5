/*
 * Stores named string settings for each user in the database and keeps a read cache of them inside
 * each instance. Each call checks its arguments, opens its own short-lived context from the
 * factory and disposes of it on exit. GetAsync fills the cache on a miss, while SetAsync and
 * RemoveAsync update the cache only after the database call succeeds. Database errors are logged
 * and swallowed, so callers get null or a silent no-op instead of an exception.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Processing.Contracts;
using Brateria.Enterprise.Structures.DbContexts;
using Serilog;

namespace Brateria.Enterprise.Portal.Services;

/// <inheritdoc/>
public class UserSettingsService : IUserSettingsService
{
    private readonly IDbContextFactory<SqlDbContext> _factory;

    // In-process read cache keyed by userId|settingName. Entries are overwritten whenever
    // a setting is written or removed by this service instance.
    private readonly Dictionary<string, string> _cache = new();

    public UserSettingsService(IDbContextFactory<SqlDbContext> factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Joins the two parts with a bar, so user 7 and "Theme" give "7|Theme".
    /// </summary>
    private static string CacheKey(int userId, string settingName) => $"{userId}|{settingName}";

    /// <inheritdoc/>
    public async Task<string?> GetAsync(int userId, string settingName)
    {
        // Invalid input returns null without touching the cache or the database.
        if (userId <= 0 || string.IsNullOrWhiteSpace(settingName))
        {
            return null;
        }

        var key = CacheKey(userId, settingName);
        // A cached null also counts as a hit, so a setting that is missing or was removed is
        // answered without a query until this instance writes it again.
        if (_cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        try
        {
            await using var context = await _factory.CreateDbContextAsync();

            var setting = await context.UserSettings
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.UserId == userId && p.SettingName == settingName);

            // The result is stored even when no row exists, so the absence is cached as null.
            _cache[key] = setting?.SettingValue;

            return setting?.SettingValue;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to read user setting {SettingName} for user {UserId}", settingName, userId);
            return null;
        }
    }

    /// <inheritdoc/>
    public async Task SetAsync(int userId, string settingName, string? value)
    {
        // Only this method rejects names longer than 255 characters; GetAsync and RemoveAsync do
        // not check length.
        if (userId <= 0 || string.IsNullOrWhiteSpace(settingName) || settingName.Length > 255)
        {
            return;
        }

        try
        {
            await using var context = await _factory.CreateDbContextAsync();

            // The row is loaded with tracking, so assigning SettingValue below is saved by
            // SaveChangesAsync.
            var setting = await context.UserSettings
                .FirstOrDefaultAsync(p => p.UserId == userId && p.SettingName == settingName);

            if (setting is null)
            {
                context.UserSettings.Add(new UserSetting
                {
                    UserId = userId,
                    SettingName = settingName,
                    SettingValue = value
                });
            }
            else
            {
                setting.SettingValue = value;
            }

            await context.SaveChangesAsync();

            // This runs only after the save succeeds, so a failed write keeps the previous cached
            // value.
            _cache[CacheKey(userId, settingName)] = value;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to store user setting {SettingName} for user {UserId}", settingName, userId);
        }
    }

    /// <inheritdoc/>
    public async Task RemoveAsync(int userId, string settingName)
    {
        if (userId <= 0 || string.IsNullOrWhiteSpace(settingName))
        {
            return;
        }

        try
        {
            await using var context = await _factory.CreateDbContextAsync();

            var setting = await context.UserSettings
                .FirstOrDefaultAsync(p => p.UserId == userId && p.SettingName == settingName);

            if (setting is not null)
            {
                context.UserSettings.Remove(setting);
                await context.SaveChangesAsync();
            }

            // The key is marked absent even when no row existed, so later reads return null from
            // the cache.
            _cache[CacheKey(userId, settingName)] = null;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to remove user setting {SettingName} for user {UserId}", settingName, userId);
        }
    }
}

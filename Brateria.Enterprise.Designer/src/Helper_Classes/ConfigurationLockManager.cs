/*
 * Keeps one Designer session from editing a configuration file that another session is using, by
 * writing a JSON lock file beside it. TryAcquireLock records the session in _currentLock and in
 * the lock file, asking the user through a dialog when another lock exists. Before a save,
 * ValidateAndHandleSaveConflict compares the file's session id with ours and offers to take the
 * lock back. ReleaseLock deletes the file and clears the in-memory lock, and the single shared
 * instance gives every caller the same _currentLock.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.Views.Dialogs;

namespace Brateria.Enterprise.Designer.Helper_Classes
{
    /// <summary>
    /// Manages configuration file locking to prevent concurrent access
    /// </summary>
    public class ConfigurationLockManager
    {
        /// <summary>
        /// Created on first access to Instance, with a second null check inside the lock so two
        /// racing threads cannot both construct it.
        /// </summary>
        private static ConfigurationLockManager _instance;
        /// <summary>
        /// Lock this session holds; null before any acquire or after release, which
        /// ValidateSessionLock treats as nothing to defend.
        /// </summary>
        private ConfigurationLockInfo? _currentLock;

        public static ConfigurationLockManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new ConfigurationLockManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Attempts to acquire a lock for the specified configuration file
        /// </summary>
        /// <param name="configPath">Path to the configuration file</param>
        /// <param name="forceUnlock">Whether to force unlock if already locked</param>
        /// <returns>The outcome of the lock attempt</returns>
        public LockResult TryAcquireLock(string configPath, bool forceUnlock = false)
        {
            // A path that does not exist yet needs no lock, and _currentLock is left as it was.
            if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath))
            {
                return LockResult.Success; // New file, no lock needed
            }

            var lockPath = GetLockFilePath(configPath);
            
            // Check if lock file already exists
            if (File.Exists(lockPath))
            {
                try
                {
                    // A damaged file that fails to read or deserialize throws into the catch
                    // below, which deletes it and falls through to taking a fresh lock.
                    var existingLock = ReadLockFile(lockPath);
                    // A caller that passes forceUnlock skips the dialog and simply replaces the
                    // existing lock.
                    if (!forceUnlock)
                    {
                        // Read-only and cancel return without touching the lock file, while force
                        // unlock falls through and overwrites it with this session.
                        var result = ShowLockDialog(existingLock);
                        switch (result)
                        {
                            case ConfigurationLockDialogResult.ReadOnly:
                                return LockResult.ReadOnlyAccess;
                            case ConfigurationLockDialogResult.ForceUnlock:
                                forceUnlock = true;
                                break;
                            case ConfigurationLockDialogResult.Cancel:
                                return LockResult.AlreadyLocked;
                        }
                    }
                }
                catch (Exception)
                {
                    // Corrupted lock file, delete it
                    try { File.Delete(lockPath); } catch { }
                }
            }

            // Create new lock
            _currentLock = new ConfigurationLockInfo
            {
                SessionId = Guid.NewGuid().ToString(),
                LockTime = DateTime.Now,
                MachineName = Environment.MachineName,
                UserName = WindowsIdentity.GetCurrent().Name,
                ConfigurationPath = configPath
            };

            // Each call generates a new session id, so a session that took the lock earlier no
            // longer matches the file after this write.
            try
            {
                WriteLockFile(lockPath, _currentLock);
                // ForcedAccess follows whenever forceUnlock is set, by the argument or the dialog,
                // even if no lock file existed; a corrupt lock that was deleted still yields
                // Success.
                return forceUnlock ? LockResult.ForcedAccess : LockResult.Success;
            }
            catch (Exception)
            {
                return LockResult.Success; // Failed to create lock, proceed anyway
            }
        }

        /// <summary>
        /// Validates that the current session still owns the lock
        /// </summary>
        public bool ValidateSessionLock(string configPath)
        {
            // Returns true when this session holds no lock, so saving a file opened without one is
            // not blocked. Otherwise a missing, unreadable or foreign lock file counts as lost
            // ownership.
            if (_currentLock == null || string.IsNullOrEmpty(configPath))
                return true;

            var lockPath = GetLockFilePath(configPath);
            if (!File.Exists(lockPath))
                return false;

            try
            {
                var existingLock = ReadLockFile(lockPath);
                return existingLock.SessionId == _currentLock.SessionId;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Validates lock ownership before save operation and handles interruptions
        /// </summary>
        public bool ValidateAndHandleSaveConflict(string configPath)
        {
            if (ValidateSessionLock(configPath))
                return true;

            // Lock has been taken over by another session/process
            bool result = false;

            // Dispatcher.Invoke runs the dialog synchronously on the UI thread, so this method can
            // be called from any thread and still read result afterwards.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var viewModel = new ConfigurationSaveConflictDialogViewModel();
                var dialog = new ConfigurationSaveConflictDialog
                {
                    DataContext = viewModel,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };

                // Set owner properly
                try
                {
                    var mainWindow = Application.Current.MainWindow;
                    if (mainWindow != null && mainWindow.IsVisible)
                    {
                        dialog.Owner = mainWindow;
                        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    }
                }
                catch (Exception)
                {
                    // Keep CenterScreen if owner setup fails
                }

                dialog.ShowDialog();

                // Force save rewrites the lock under a new session id without showing the lock
                // dialog; the lock result is not checked, so the save proceeds either way.
                if (viewModel.Result == ConfigurationSaveConflictResult.ForceSave)
                {
                    // Re-acquire lock and proceed with save
                    TryAcquireLock(configPath, forceUnlock: true);
                    result = true;
                    return;
                }

                result = false; // User chose to cancel save
            });

            return result;
        }

        /// <summary>
        /// Releases the lock for the specified configuration
        /// </summary>
        public void ReleaseLock(string configPath)
        {
            if (string.IsNullOrEmpty(configPath))
                return;

            // Only the exact path string given to TryAcquireLock releases the lock; unlike
            // HasLockForConfiguration, no full-path or case-insensitive comparison is made.
            if (_currentLock != null && _currentLock.ConfigurationPath == configPath)
            {
                var lockPath = GetLockFilePath(configPath);
                try
                {
                    if (File.Exists(lockPath))
                    {
                        File.Delete(lockPath);
                    }
                }
                catch (Exception)
                {
                    // Ignore cleanup errors
                }
                
                // Cleared even if deleting the file failed, so the session stops claiming
                // ownership.
                _currentLock = null;
            }
        }

        /// <summary>
        /// Gets current lock information
        /// </summary>
        public ConfigurationLockInfo? CurrentLock => _currentLock;

        /// <summary>
        /// Checks if the current session owns the lock for the specified configuration
        /// </summary>
        public bool HasLockForConfiguration(string configPath)
        {
            // Both paths are expanded to full paths and compared ignoring case, so relative and
            // absolute spellings of one file match.
            return _currentLock != null && 
                   !string.IsNullOrEmpty(_currentLock.ConfigurationPath) &&
                   Path.GetFullPath(_currentLock.ConfigurationPath).Equals(Path.GetFullPath(configPath), 
                       StringComparison.OrdinalIgnoreCase);
        }

        private string GetLockFilePath(string configPath)
        {
            // Example: plant.xml maps to plant.lck in the same folder.
            return Path.ChangeExtension(configPath, ".lck");
        }

        private ConfigurationLockInfo ReadLockFile(string lockPath)
        {
            var json = File.ReadAllText(lockPath);
            return JsonSerializer.Deserialize<ConfigurationLockInfo>(json)!;
        }

        private void WriteLockFile(string lockPath, ConfigurationLockInfo lockInfo)
        {
            var json = JsonSerializer.Serialize(lockInfo, new JsonSerializerOptions 
            { 
                WriteIndented = true 
            });
            File.WriteAllText(lockPath, json);
        }

        private ConfigurationLockDialogResult ShowLockDialog(ConfigurationLockInfo existingLock)
        {
            // Cancel stands until the view model's result is read after ShowDialog returns.
            var result = ConfigurationLockDialogResult.Cancel;
            
            Application.Current.Dispatcher.Invoke(() =>
            {
                var viewModel = new ConfigurationLockDialogViewModel(existingLock);
                var dialog = new ConfigurationLockDialog
                {
                    DataContext = viewModel,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };

                // Set owner to main window explicitly
                try
                {
                    var mainWindow = Application.Current.MainWindow;
                    if (mainWindow != null && mainWindow.IsVisible)
                    {
                        dialog.Owner = mainWindow;
                        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    }
                }
                catch (Exception)
                {
                    // Keep CenterScreen if owner setup fails
                }
                
                dialog.ShowDialog();
                result = viewModel.Result;
            });
            
            return result;
        }

        /// <summary>
        /// Shape of the lock file's JSON. LockTime is the local time of the machine that took the
        /// lock, and SessionId is what the ownership checks compare.
        /// </summary>
        public class ConfigurationLockInfo
        {
            public string SessionId { get; set; }
            public DateTime LockTime { get; set; }
            public string MachineName { get; set; }
            public string UserName { get; set; }
            public string? ConfigurationPath { get; set; }
        }

        /// <summary>
        /// Success is also returned for a path with no file yet and when writing the lock file
        /// fails.
        /// </summary>
        public enum LockResult
        {
            Success,
            AlreadyLocked,
            ReadOnlyAccess,
            ForcedAccess
        }

        /// <summary>
        /// Guards only the creation of the singleton instance.
        /// </summary>
        private static readonly object _lock = new object();
    }
}

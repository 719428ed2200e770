using Microsoft.VisualStudio.Settings;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Settings;
using System;
using System.Text.Json;
using System.Threading;
using SettingsManager = Microsoft.VisualStudio.Shell.Settings.ShellSettingsManager;
namespace PriteDor.Extension.Utilities
{
    /// <summary>
    /// 扩展状态管理器
    /// 用于管理扩展的状态数据，支持跨会话持久化
    /// </summary>
    public class ExtensionStateManager
    {
        // 使用 WritableSettingsStore 进行持久化存储
        private readonly WritableSettingsStore _settingsStore;
        /// <summary>
        /// All keys live under this one collection in the user-scope settings store.
        /// </summary>
        private const string CollectionPath = "PriteDorExtension";
        /// <summary>
        /// Every read and write waits at most 5 seconds for the lock, then throws TimeoutException.
        /// </summary>
        private const int LockTimeoutMs = 5000;
        public const string COPILOT_STATUS_BAR_COMMAND_KEY = "CopilotStatusBarCommand";
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        /// <summary>
        /// Lazy gives thread-safe one-time construction; if the constructor throws, Lazy caches
        /// that exception and every later Instance access rethrows it.
        /// </summary>
        private static readonly Lazy<ExtensionStateManager> _instance = new Lazy<ExtensionStateManager>(() => new ExtensionStateManager());

        /// <summary>
        /// Gets the singleton instance of ExtensionStateManager
        /// </summary>
        public static ExtensionStateManager Instance => _instance.Value;

        /// <summary>
        /// Initializes a new instance of the ExtensionStateManager class
        /// </summary>
        private ExtensionStateManager()
        {
            try
            {

                // GlobalProvider must already be initialized by the shell when the first Instance
                // access happens.
                SettingsManager settingsManager = new SettingsManager(ServiceProvider.GlobalProvider);
                _settingsStore = settingsManager.GetWritableSettingsStore(SettingsScope.UserSettings); 

                // 确保集合存在
                ExecuteWithWriteLock(() =>
                {
                    if (!_settingsStore.CollectionExists(CollectionPath))
                    {
                        _settingsStore.CreateCollection(CollectionPath);
                    }
                });
            }
            catch (Exception ex)
            {
                PriteDor.Extension.Logging.Logger.Error(typeof(ExtensionStateManager), $"Initialization failed: {ex.Message}");
                // Rethrown so a store that cannot be opened is never used half-initialized.
                throw;
            }
        }

        /// <summary>
        /// Executes an action within a read lock
        /// </summary>
        /// <param name="action">Action to execute</param>
        /// <exception cref="TimeoutException">Thrown when unable to acquire lock within timeout</exception>
        private void ExecuteWithReadLock(Action action)
        {
            // ReaderWriterLockSlim is non-recursive by default, so a locked action must not call
            // another locked member of this class.
            if (!_lock.TryEnterReadLock(LockTimeoutMs))
                throw new TimeoutException("Failed to acquire read lock within timeout");

            try
            {
                action();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Executes a function within a read lock
        /// </summary>
        /// <typeparam name="T">Return type of the function</typeparam>
        /// <param name="func">Function to execute</param>
        /// <returns>Result of the function</returns>
        /// <exception cref="TimeoutException">Thrown when unable to acquire lock within timeout</exception>
        private T ExecuteWithReadLock<T>(Func<T> func)
        {
            if (!_lock.TryEnterReadLock(LockTimeoutMs))
                throw new TimeoutException("Failed to acquire read lock within timeout");

            try
            {
                return func();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Executes an action within a write lock
        /// </summary>
        /// <param name="action">Action to execute</param>
        /// <exception cref="TimeoutException">Thrown when unable to acquire lock within timeout</exception>
        private void ExecuteWithWriteLock(Action action)
        {
            if (!_lock.TryEnterWriteLock(LockTimeoutMs))
                throw new TimeoutException("Failed to acquire write lock within timeout");

            try
            {
                action();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Executes a function within a write lock
        /// </summary>
        /// <typeparam name="T">Return type of the function</typeparam>
        /// <param name="func">Function to execute</param>
        /// <returns>Result of the function</returns>
        /// <exception cref="TimeoutException">Thrown when unable to acquire lock within timeout</exception>
        private T ExecuteWithWriteLock<T>(Func<T> func)
        {
            if (!_lock.TryEnterWriteLock(LockTimeoutMs))
                throw new TimeoutException("Failed to acquire write lock within timeout");

            try
            {
                return func();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Safely serializes an object to JSON with error handling
        /// </summary>
        /// <typeparam name="T">Type of object to serialize</typeparam>
        /// <param name="value">Object to serialize</param>
        /// <returns>JSON string</returns>
        /// <exception cref="InvalidOperationException">Thrown when serialization fails</exception>
        private string SafeSerialize<T>(T value)
        {
            try
            {
                // Uses System.Text.Json, while JsonUtilities uses Newtonsoft; attribute names and
                // casing rules differ between the two.
                return System.Text.Json.JsonSerializer.Serialize(value);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to serialize object of type {typeof(T).Name}", ex);
            }
        }

        /// <summary>
        /// Safely deserializes JSON to an object with error handling
        /// </summary>
        /// <typeparam name="T">Type to deserialize to</typeparam>
        /// <param name="jsonString">JSON string to deserialize</param>
        /// <returns>Deserialized object or default value if deserialization fails</returns>
        private T SafeDeserialize<T>(string jsonString)
        {
            // A missing or empty stored value reads back as default(T), e.g. null or 0.
            if (string.IsNullOrEmpty(jsonString))
                return default(T);

            try
            {
                // Parse or conversion errors become default(T) so a corrupted entry never escapes
                // as an exception.
                return System.Text.Json.JsonSerializer.Deserialize<T>(jsonString);
            }
            catch (JsonException)
            {
                // JSON格式错误，返回默认值
                return default(T);
            }
            catch (Exception)
            {
                // 其他错误，返回默认值
                return default(T);
            }
        }

        /// <summary>
        /// Saves a value to persistent storage
        /// </summary>
        /// <typeparam name="T">Type of value to save</typeparam>
        /// <param name="key">Storage key</param>
        /// <param name="value">Value to save</param>
        /// <exception cref="ArgumentException">Thrown when key is null or empty</exception>
        /// <exception cref="InvalidOperationException">Thrown when serialization fails</exception>
        /// <exception cref="TimeoutException">Thrown when unable to acquire lock</exception>
        public void Set<T>(string key, T value)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be null or empty", nameof(key));

            ExecuteWithWriteLock(() =>
            {
                // Serialization failure surfaces as InvalidOperationException after the write lock
                // is released by the finally.
                var jsonString = SafeSerialize(value);
                _settingsStore.SetString(CollectionPath, key, jsonString);
            });
        }

        /// <summary>
        /// Gets a value from persistent storage
        /// </summary>
        /// <typeparam name="T">Type of value to retrieve</typeparam>
        /// <param name="key">Storage key</param>
        /// <param name="defaultValue">Default value to return if key is not found</param>
        /// <returns>Stored value or default value</returns>
        /// <exception cref="ArgumentException">Thrown when key is null or empty</exception>
        /// <exception cref="TimeoutException">Thrown when unable to acquire lock</exception>
        public T Get<T>(string key, T defaultValue = default)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be null or empty", nameof(key));

            return ExecuteWithReadLock(() =>
            {
                // The existence check and the read happen under the same read lock, so no writer
                // can delete the key between them.
                if (!_settingsStore.PropertyExists(CollectionPath, key))
                    return defaultValue;

                try
                {
                    var jsonString = _settingsStore.GetString(CollectionPath, key);
                    var result = SafeDeserialize<T>(jsonString);
                    // A stored JSON "null" also yields defaultValue; for value types a stored 0 or
                    // false is returned as is.
                    return result != null ? result : defaultValue;
                }
                catch (Exception)
                {
                    return defaultValue;
                }
            });
        }

        /// <summary>
        /// Saves a string value to persistent storage
        /// </summary>
        /// <param name="key">Storage key</param>
        /// <param name="value">String value to save</param>
        /// <exception cref="ArgumentException">Thrown when key is null or empty</exception>
        /// <exception cref="TimeoutException">Thrown when unable to acquire lock</exception>
        public void SetString(string key, string value)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be null or empty", nameof(key));

            ExecuteWithWriteLock(() =>
            {
                // Null is stored as empty string, so GetString cannot tell a saved null from a
                // saved "".
                _settingsStore.SetString(CollectionPath, key, value ?? string.Empty);
            });
        }

        /// <summary>
        /// Gets a string value from persistent storage
        /// </summary>
        /// <param name="key">Storage key</param>
        /// <param name="defaultValue">Default value to return if key is not found</param>
        /// <returns>Stored string value or default value</returns>
        /// <exception cref="ArgumentException">Thrown when key is null or empty</exception>
        /// <exception cref="TimeoutException">Thrown when unable to acquire lock</exception>
        public string GetString(string key, string defaultValue = "")
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be null or empty", nameof(key));

            return ExecuteWithReadLock(() =>
            {
                if (!_settingsStore.PropertyExists(CollectionPath, key))
                    return defaultValue;

                try
                {
                    // Reading a key written with SetInt or SetBool may throw; the catch below maps
                    // that to defaultValue.
                    return _settingsStore.GetString(CollectionPath, key);
                }
                catch (Exception)
                {
                    return defaultValue;
                }
            });
        }

        /// <summary>
        /// Saves an integer value to persistent storage
        /// </summary>
        /// <param name="key">Storage key</param>
        /// <param name="value">Integer value to save</param>
        /// <exception cref="ArgumentException">Thrown when key is null or empty</exception>
        /// <exception cref="TimeoutException">Thrown when unable to acquire lock</exception>
        public void SetInt(string key, int value)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be null or empty", nameof(key));

            ExecuteWithWriteLock(() =>
            {
                _settingsStore.SetInt32(CollectionPath, key, value);
            });
        }

        /// <summary>
        /// Gets an integer value from persistent storage
        /// </summary>
        /// <param name="key">Storage key</param>
        /// <param name="defaultValue">Default value to return if key is not found</param>
        /// <returns>Stored integer value or default value</returns>
        /// <exception cref="ArgumentException">Thrown when key is null or empty</exception>
        /// <exception cref="TimeoutException">Thrown when unable to acquire lock</exception>
        public int GetInt(string key, int defaultValue = 0)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be null or empty", nameof(key));

            return ExecuteWithReadLock(() =>
            {
                if (!_settingsStore.PropertyExists(CollectionPath, key))
                    return defaultValue;

                try
                {
                    // A key saved as a string throws here and yields defaultValue.
                    return _settingsStore.GetInt32(CollectionPath, key);
                }
                catch (Exception)
                {
                    return defaultValue;
                }
            });
        }

        /// <summary>
        /// Saves a boolean value to persistent storage
        /// </summary>
        /// <param name="key">Storage key</param>
        /// <param name="value">Boolean value to save</param>
        /// <exception cref="ArgumentException">Thrown when key is null or empty</exception>
        /// <exception cref="TimeoutException">Thrown when unable to acquire lock</exception>
        public void SetBool(string key, bool value)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be null or empty", nameof(key));

            ExecuteWithWriteLock(() =>
            {
                _settingsStore.SetBoolean(CollectionPath, key, value);
            });
        }

        /// <summary>
        /// Gets a boolean value from persistent storage
        /// </summary>
        /// <param name="key">Storage key</param>
        /// <param name="defaultValue">Default value to return if key is not found</param>
        /// <returns>Stored boolean value or default value</returns>
        /// <exception cref="ArgumentException">Thrown when key is null or empty</exception>
        /// <exception cref="TimeoutException">Thrown when unable to acquire lock</exception>
        public bool GetBool(string key, bool defaultValue = false)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be null or empty", nameof(key));

            return ExecuteWithReadLock(() =>
            {
                if (!_settingsStore.PropertyExists(CollectionPath, key))
                    return defaultValue;

                try
                {
                    return _settingsStore.GetBoolean(CollectionPath, key);
                }
                catch (Exception)
                {
                    return defaultValue;
                }
            });
        }

        /// <summary>
        /// Checks if a key exists in persistent storage
        /// </summary>
        /// <param name="key">Storage key to check</param>
        /// <returns>True if key exists, false otherwise</returns>
        /// <exception cref="ArgumentException">Thrown when key is null or empty</exception>
        public bool Contains(string key)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be null or empty", nameof(key));

            return ExecuteWithReadLock(() =>
            {
                try
                {
                    return _settingsStore.PropertyExists(CollectionPath, key);
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Removes a value from persistent storage
        /// </summary>
        /// <param name="key">Storage key to remove</param>
        /// <returns>True if removal was successful, false otherwise</returns>
        /// <exception cref="ArgumentException">Thrown when key is null or empty</exception>
        public bool Remove(string key)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key cannot be null or empty", nameof(key));

            return ExecuteWithWriteLock(() =>
            {
                // A missing key reports false without touching the store.
                if (!_settingsStore.PropertyExists(CollectionPath, key))
                    return false;

                try
                {
                    _settingsStore.DeleteProperty(CollectionPath, key);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Clears all data from persistent storage
        /// </summary>
        public void Clear()
        {
            ExecuteWithWriteLock(() =>
            {
                try
                {
                    // Delete the entire collection to clear all properties
                    if (_settingsStore.CollectionExists(CollectionPath))
                    {
                        // Deleting and recreating the collection removes every key in one step; if
                        // it does not exist nothing is created.
                        _settingsStore.DeleteCollection(CollectionPath);
                        // Recreate the empty collection
                        _settingsStore.CreateCollection(CollectionPath);
                    }
                }
                catch (Exception ex)
                {
                    PriteDor.Extension.Logging.Logger.Error(typeof(ExtensionStateManager), $"Error clearing storage: {ex.Message}");
                    throw;
                }
            });
        }

        /// <summary>
        /// Disposes the ReaderWriterLockSlim
        /// </summary>
        public void Dispose()
        {
            // After disposal every Get/Set fails with ObjectDisposedException, yet Instance still
            // returns this object.
            _lock?.Dispose();
        }
    }
}

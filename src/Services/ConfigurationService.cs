/*
 * Keeps one Configuration object in memory and keeps its StartWithWindows flag in step with a
 * value named PrinterManager under the current user's Run key in the registry. Loading reads the
 * configuration and then overwrites the flag with what the registry says. Saving works the other
 * way: it writes or deletes the registry value when the flag differs, then persists the object.
 * Each method that changes a setting alters the held object and then calls SaveConfiguration, so
 * every change is written at once. Registry failures are caught and logged to the console rather
 * than thrown.
 */
using System;
using Microsoft.Win32;
using PrinterManager.Models;

namespace PrinterManager.Services
{
    public class ConfigurationService
    {
        private const string StartupRegistryKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string AppName = "PrinterManager";
        /// <summary>
        /// Replaced wholesale by UpdateConfiguration, which may pass null; most methods below check
        /// for null before using it.
        /// </summary>
        private Configuration _configuration;

        public ConfigurationService()
        {
            // Load configuration on initialization
            LoadConfiguration();
        }

        /// <summary>
        /// Returns the held instance itself, so edits made by the caller change the live
        /// configuration but reach disk only on the next save.
        /// </summary>
        public Configuration GetConfiguration()
        {
            // Return the current configuration
            return _configuration;
        }

        public void LoadConfiguration()
        {
            // Load configuration from file
            _configuration = Configuration.Load();
            
            // Check if startup setting matches registry
            bool isStartupEnabled = IsStartWithWindowsEnabled();
            // The registry wins on load: if the file says true but the Run value has been removed,
            // the flag becomes false in memory only, and the file is not rewritten here.
            if (_configuration.StartWithWindows != isStartupEnabled)
            {
                _configuration.StartWithWindows = isStartupEnabled;
            }
        }

        public void SaveConfiguration()
        {
            // Save configuration to file
            if (_configuration != null)
            {
                // Check if startup setting needs to be updated
                bool isStartupEnabled = IsStartWithWindowsEnabled();
                // On save the in-memory flag wins, and the registry is touched only when it
                // disagrees, so an unchanged flag causes no registry write.
                if (_configuration.StartWithWindows != isStartupEnabled)
                {
                    SetStartWithWindows(_configuration.StartWithWindows);
                }
                
                // Runs even if the registry update failed, because SetStartWithWindows swallows
                // its own errors; the next LoadConfiguration then resets the flag from the
                // registry.
                _configuration.Save();
            }
        }

        /// <summary>
        /// Keeps the passed reference rather than a copy and saves at once; with null nothing is
        /// saved and GetConfiguration returns null afterwards.
        /// </summary>
        public void UpdateConfiguration(Configuration configuration)
        {
            // Update configuration with new values
            _configuration = configuration;
            
            // Save the updated configuration
            SaveConfiguration();
        }

        /// <summary>
        /// True whenever a value named AppName exists under the Run key, whatever its content; a
        /// missing key, a missing value or any exception gives false.
        /// </summary>
        private bool IsStartWithWindowsEnabled()
        {
            try
            {
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(StartupRegistryKey, false))
                {
                    if (registryKey != null)
                    {
                        object value = registryKey.GetValue(AppName);
                        return value != null;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"检查开机启动设置时出错: {ex.Message}");
            }
            return false;
        }

        private void SetStartWithWindows(bool enable)
        {
            try
            {
                // Opened for writing; if the key does not exist nothing is written and no error is
                // raised.
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(StartupRegistryKey, true))
                {
                    if (registryKey != null)
                    {
                        if (enable)
                        {
                            // 获取可执行文件路径（加引号和自启动参数，与AutoStartupService写入的一致）
                            string executablePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                            // Quoted so a path containing spaces stays one argument; this replaces
                            // any existing value of the same name.
                            registryKey.SetValue(AppName, $"\"{executablePath}\" --autostart");
                        }
                        else
                        {
                            // 从注册表中删除项
                            registryKey.DeleteValue(AppName, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"设置开机启动时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true once the Device value is written, even with no configuration to update; a
        /// missing key or any exception, including one from the configuration save, gives false.
        /// </summary>
        public bool SetSystemDefaultPrinter(string printerName)
        {
            try
            {
                // 在Windows中设置默认打印机的注册表路径
                const string printerKey = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Windows";
                
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(printerKey, true))
                {
                    if (registryKey != null)
                    {
                        registryKey.SetValue("Device", $"{printerName},winspool,Ne00:");
                        
                        // 更新本地配置
                        if (_configuration != null)
                        {
                            _configuration.DefaultPrinter = printerName;
                            SaveConfiguration();
                        }
                        
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"设置系统默认打印机时出错: {ex.Message}");
            }
            
            return false;
        }

        public void AddFavoriteNetworkPrinter(string printerName)
        {
            // 添加网络打印机到收藏
            if (_configuration != null && !string.IsNullOrEmpty(printerName) && 
                !_configuration.FavoriteNetworkPrinters.Contains(printerName))
            {
                _configuration.FavoriteNetworkPrinters.Add(printerName);
                SaveConfiguration();
            }
        }

        public void RemoveFavoriteNetworkPrinter(string printerName)
        {
            // 从收藏中移除网络打印机
            if (_configuration != null && !string.IsNullOrEmpty(printerName) && 
                _configuration.FavoriteNetworkPrinters.Contains(printerName))
            {
                _configuration.FavoriteNetworkPrinters.Remove(printerName);
                SaveConfiguration();
            }
        }
        
        public void SetDomain(string domain)
        {
            // 设置域名为固定值，不允许修改
        }
        
        public void SetStoreId(string storeId)
        {
            // Null becomes an empty string. The missing-configuration case and any save error are
            // both rewrapped as a plain Exception with the original as InnerException.
            try
            {
                if (_configuration != null)
                {
                    _configuration.StoreId = storeId ?? string.Empty;
                    SaveConfiguration();
                }
                else
                {
                    throw new InvalidOperationException("配置对象为空，无法设置门店ID");
                }
            }
            catch (Exception ex)
            {
                string errorMessage = $"设置门店ID失败: {ex.Message}";
                Console.WriteLine(errorMessage);
                throw new Exception(errorMessage, ex);
            }
        }
        
        /// <summary>
        /// Returns a constant and never reads the configuration, so no stored setting affects it.
        /// </summary>
        public string GetDomain()
        {
            // 返回固定的域名，确保为正式环境域名
            return "https://pos.shop.example";
        }
        
        public string GetStoreId()
        {
            // 返回门店ID
            return _configuration == null ? string.Empty : _configuration.StoreId;
        }
    }
}

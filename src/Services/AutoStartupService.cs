/*
 * Registers, checks and removes a per-user startup entry under the current user's Run registry
 * key. The entry launches the assembly holding this class with an --autostart flag, and the class
 * also reports whether the running process was started with that flag. The value written by
 * EnableAutoStartup is what IsAutoStartupEnabled compares against and what
 * IsStartedFromAutoStartup looks for on the command line. Every method returns false on an
 * exception, and all but the last also log it.
 */
using Microsoft.Win32;
using System;
using System.Reflection;
using PrinterManager.Services;

namespace PrinterManager.Services
{
    /// <summary>
    /// 开机自启动服务
    /// </summary>
    public class AutoStartupService
    {
        /// <summary>
        /// 应用在注册表中的键名
        /// </summary>
        private const string APP_NAME = "PrinterManager";
        
        /// <summary>
        /// 注册表启动项路径
        /// </summary>
        private const string REGISTRY_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        
        /// <summary>
        /// 检查是否已注册开机自启动
        /// </summary>
        /// <returns>如果已注册返回 true，否则返回 false</returns>
        public static bool IsAutoStartupEnabled()
        {
            try
            {
                // The key is opened read-only under the current user. A missing key or a missing
                // value both count as not registered.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY, false))
                {
                    if (key != null)
                    {
                        object value = key.GetValue(APP_NAME);
                        if (value != null)
                        {
                            // Location is the file path of the assembly that holds this class.
                            string currentPath = Assembly.GetExecutingAssembly().Location;
                            string registeredPath = value.ToString();
                            // The stored value is the quoted path followed by --autostart, so a
                            // substring test is used instead of equality. If the assembly now sits
                            // at a different path, the old entry no longer matches and false is
                            // returned, the same as not registered.
                            if (registeredPath.Contains(currentPath))
                            {
                                return true;
                            }
                            else
                            {
                                LogService.LogInfo($"检测到自启动路径过期，将自动更新");
                                return false;
                            }
                        }
                    }
                }
                
                return false;
            }
            catch (Exception ex)
            {
                LogService.LogError($"检查自启动状态失败: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// 启用开机自启动
        /// </summary>
        /// <returns>如果成功启用返回 true，否则返回 false</returns>
        public static bool EnableAutoStartup()
        {
            try
            {
                string appPath = Assembly.GetExecutingAssembly().Location; 
                // The path is quoted so a folder name containing spaces stays one argument. The
                // trailing flag is what IsStartedFromAutoStartup detects.
                string appPathWithArgs = $"\"{appPath}\" --autostart";
                
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY, true))
                {
                    // If the Run key cannot be opened, nothing is written and the method still
                    // returns true.
                    if (key != null)
                    {
                        key.SetValue(APP_NAME, appPathWithArgs);
                    }
                }
                
                return true;
            }
            catch (Exception ex)
            {
                LogService.LogError($"启用自启动失败: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// 禁用开机自启动
        /// </summary>
        /// <returns>如果成功禁用返回 true，否则返回 false</returns>
        public static bool DisableAutoStartup()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY, true))
                {
                    // Only an existing value is deleted, so disabling when nothing is registered
                    // also logs and returns true.
                    if (key != null && key.GetValue(APP_NAME) != null)
                    {
                        key.DeleteValue(APP_NAME);
                    }
                }
                
                LogService.LogInfo("开机自启动已禁用");
                return true;
            }
            catch (Exception ex)
            {
                LogService.LogError($"禁用自启动失败: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// 检查应用程序是否是从开机自启动启动的
        /// </summary>
        /// <returns>如果是从开机自启动启动的返回 true，否则返回 false</returns>
        public static bool IsStartedFromAutoStartup()
        {
            try
            {
                // 获取启动参数
                string[] args = Environment.GetCommandLineArgs();
                // GetCommandLineArgs includes the program path as its first element. The match is
                // exact apart from letter case, so --autostart must appear as an argument of its
                // own.
                foreach (string arg in args)
                {
                    if (arg.Equals("--autostart", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}

/*
 * Keeps the user's preferences in one observable object and persists it as XML under the
 * application's Config folder. Each setter stores the new value and raises PropertyChanged so that
 * bound views can update. Load builds an instance from the file or falls back to defaults, and
 * Save writes the whole object back. Changes made through the setters reach disk only when Save is
 * called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using PrinterManager.Services;

namespace PrinterManager.Models
{
    /// <summary>
    /// 应用程序配置模型
    /// 存储用户偏好设置
    /// </summary>
    public class Configuration : INotifyPropertyChanged
    {

        /// <summary>
        /// Resolved once from the application base directory, so the file is Config\config.xml
        /// beside the executable. AudioConfigService uses the same folder for its JSON file.
        /// </summary>
        private static readonly string ConfigFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "config.xml");
        /// <summary>
        /// 自动刷新间隔（秒）
        /// </summary>
        private int _autoRefreshInterval = 60;
        /// <summary>
        /// The value is in seconds and defaults to 60. No range check is applied, so any int,
        /// including zero or a negative number, is stored and announced.
        /// </summary>
        public int AutoRefreshInterval
        {
            get { return _autoRefreshInterval; }
            set 
            { 
                // The equality guard skips both the store and the notification when the value is
                // unchanged, so assigning the same value again raises no event.
                if (_autoRefreshInterval != value)
                {
                    _autoRefreshInterval = value; 
                    OnPropertyChanged(nameof(AutoRefreshInterval));
                }
            }
        }
        
        /// <summary>
        /// 是否启用自动刷新
        /// </summary>
        private bool _autoRefreshEnabled = true;
        public bool AutoRefreshEnabled
        {
            get { return _autoRefreshEnabled; }
            set 
            { 
                if (_autoRefreshEnabled != value)
                {
                    _autoRefreshEnabled = value; 
                    OnPropertyChanged(nameof(AutoRefreshEnabled));
                }
            }
        }
        
        /// <summary>
        /// 是否启用开机自启动
        /// </summary>
        private bool _startWithWindows;
        public bool StartWithWindows
        {
            get { return _startWithWindows; }
            set 
            { 
                if (_startWithWindows != value)
                {
                    _startWithWindows = value; 
                    OnPropertyChanged(nameof(StartWithWindows));
                }
            }
        }
        
        /// <summary>
        /// 是否最小化到系统托盘
        /// </summary>
        private bool _minimizeToTray = true;
        public bool MinimizeToTray
        {
            get { return _minimizeToTray; }
            set 
            { 
                if (_minimizeToTray != value)
                {
                    _minimizeToTray = value; 
                    OnPropertyChanged(nameof(MinimizeToTray));
                }
            }
        }
        
        /// <summary>
        /// 默认打印机名称
        /// </summary>
        private string _defaultPrinter = string.Empty;
        public string DefaultPrinter
        {
            get { return _defaultPrinter; }
            set 
            { 
                // C# string inequality is ordinal, so a change only in letter case still counts as
                // a change and is announced.
                if (_defaultPrinter != value)
                {
                    _defaultPrinter = value; 
                    OnPropertyChanged(nameof(DefaultPrinter));
                }
            }
        }
        
        /// <summary>
        /// 收藏的网络打印机列表
        /// </summary>
        private List<string> _favoriteNetworkPrinters = new List<string>();
        public List<string> FavoriteNetworkPrinters
        {
            get { return _favoriteNetworkPrinters; }
            set 
            { 
                // Unlike the other setters, this one has no equality guard and fires on every
                // assignment. Adding to or removing from the existing list raises nothing.
                _favoriteNetworkPrinters = value; 
                OnPropertyChanged(nameof(FavoriteNetworkPrinters));
            }
        }
        
        /// <summary>
        /// 绑定的域名（通常为小程序的开发服务器域名或业务域名）
        /// 用于定位本地打印服务及后续业务接口的根地址
        /// </summary>
        private string _domain = string.Empty;
        public string Domain
        {
            get { return _domain; }
            set 
            { 
                if (_domain != value)
                {
                    _domain = value; 
                    OnPropertyChanged(nameof(Domain));
                }
            }
        }
        
        /// <summary>
        /// 门店唯一标识（由远程接口下发或手动配置）
        /// 用于获取针对该门店的打印任务与可用打印机信息
        /// </summary>
        private string _storeId = string.Empty;
        public string StoreId
        {
            get { return _storeId; }
            set 
            { 
                if (_storeId != value)
                {
                    _storeId = value; 
                    OnPropertyChanged(nameof(StoreId));
                }
            }
        }
        /// <summary>
        /// 保存配置到文件
        /// </summary>
        public void Save()
        {
            try
            {
                // 确保配置目录存在
                string configDirectory = Path.GetDirectoryName(ConfigFilePath);
                if (!Directory.Exists(configDirectory))
                {
                    Directory.CreateDirectory(configDirectory);
                }
                
                // 使用XmlSerializer序列化配置
                XmlSerializer serializer = new XmlSerializer(typeof(Configuration));
                // FileMode.Create truncates an existing file, so the new XML fully replaces the
                // old contents.
                using (FileStream fs = new FileStream(ConfigFilePath, FileMode.Create))
                {
                    serializer.Serialize(fs, this);
                }
            }
            catch (Exception ex) // 捕获异常
            {
                // 记录详细的错误信息
                string errorMessage = $"保存配置文件失败: {ex.Message}";
                LogService.LogError(errorMessage);
                Console.WriteLine(errorMessage);
                // After logging, the error is rethrown with the original as its inner exception.
                // Callers of Save must therefore handle failure themselves, unlike callers of
                // Load.
                throw new Exception($"无法保存配置文件: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// 从文件加载配置
        /// </summary>
        /// <returns>加载的配置对象</returns>
        public static Configuration Load()
        {
            try
            {
                // A missing file is not an error: control drops to the default object below
                // without logging anything.
                if (File.Exists(ConfigFilePath))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(Configuration));
                    using (FileStream fs = new FileStream(ConfigFilePath, FileMode.Open))
                    {
                        // XmlSerializer creates the object through the parameterless constructor
                        // and then assigns only what the file contains. A setting absent from the
                        // file keeps its field initializer, for example AutoRefreshInterval stays
                        // 60.
                        return (Configuration)serializer.Deserialize(fs);
                    }
                }
            }
            catch (Exception ex)
            {
                // A malformed or unreadable file is logged and swallowed. The caller gets
                // defaults, and the file stays as it is until the next Save overwrites it.
                string errorMessage = $"加载配置文件失败: {ex.Message}";
                LogService.LogError(errorMessage);
                Console.WriteLine(errorMessage);
            }
            
            // 加载失败时返回默认配置
            return new Configuration();
        }
        
        /// <summary>
        /// 属性变更通知
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

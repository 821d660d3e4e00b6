/*
 * Raises PropertyChanged so WPF bindings refresh. When OnPropertyChanged is called with no
 * argument from a setter, CallerMemberName supplies that property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using PrinterManager.Models;
using PrinterManager.Services;

namespace PrinterManager.ViewModels
{
    /// <summary>
    /// 系统设置（门店ID、开机自启动、播报设置）
    /// </summary>
    public class ConfigViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private readonly ConfigurationService _configService;
        private string _storeId;
        private bool _startWithWindows;

        public ConfigViewModel(ConfigurationService configService)
        {
            _configService = configService;
            _storeId = configService.GetStoreId();
            _startWithWindows = AutoStartupService.IsAutoStartupEnabled();
            Audio = AudioConfigService.LoadAudioSettings();
        }

        /// <summary>
        /// 门店ID
        /// </summary>
        public string StoreId
        {
            get { return _storeId; }
            set { _storeId = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// 开机自启动
        /// </summary>
        public bool StartWithWindows
        {
            get { return _startWithWindows; }
            set { _startWithWindows = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// 播报设置
        /// </summary>
        public AudioSettings Audio { get; }

        /// <summary>
        /// 配置对象（自动刷新等设置）
        /// </summary>
        public Configuration Configuration => _configService.GetConfiguration();

        /// <summary>
        /// 保存设置，失败时抛出异常
        /// </summary>
        public void Save()
        {
            // 先让配置与选择一致，保存配置时就不会再改写注册表中的启动项
            Configuration.StartWithWindows = StartWithWindows;
            if (StartWithWindows)
            {
                AutoStartupService.EnableAutoStartup();
            }
            else
            {
                AutoStartupService.DisableAutoStartup();
            }
            _configService.SetStoreId(StoreId);
            AudioConfigService.SaveAudioSettings(Audio);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

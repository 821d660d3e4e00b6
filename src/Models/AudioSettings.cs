/*
 * Holds the alert choices for four order kinds and for a printer disconnect, each as an enabled
 * flag, a play count and an audio file name. A new AudioSettings always has all five items filled
 * in, so callers can read any of them without a null check. AudioConfigService reads and writes
 * these same five property names as its JSON keys.
 */
namespace PrinterManager.Models
{
    /// <summary>
    /// 音频播报设置
    /// </summary>
    public class AudioSettings
    {
        /// <summary>
        /// 堂食外卖订单播报设置
        /// </summary>
        public AudioItemSetting GeneralOrder { get; set; }
        
        /// <summary>
        /// 桌码点餐订单播报设置
        /// </summary>
        public AudioItemSetting TableOrder { get; set; }
        
        /// <summary>
        /// 到店自取订单播报设置
        /// </summary>
        public AudioItemSetting SelfPickupOrder { get; set; }
        
        /// <summary>
        /// 到店外卖订单播报设置
        /// </summary>
        public AudioItemSetting TakeoutOrder { get; set; }
        
        /// <summary>
        /// 打印机断开设置
        /// </summary>
        public AudioItemSetting PrinterDisconnected { get; set; }
        
        /// <summary>
        /// 构造函数
        /// </summary>
        public AudioSettings()
        {
            // All four order alerts start switched off with two plays. Only the file name differs
            // between them.
            GeneralOrder = new AudioItemSetting
            {
                IsEnabled = false,
                PlayCount = 2,
                AudioFile = "eatin_order.mp3"
            };
            
            TableOrder = new AudioItemSetting
            {
                IsEnabled = false,
                PlayCount = 2,
                AudioFile = "table_order.mp3"
            };
            
            SelfPickupOrder = new AudioItemSetting
            {
                IsEnabled = false,
                PlayCount = 2,
                AudioFile = "selfpickup_order.mp3"
            };
            
            TakeoutOrder = new AudioItemSetting
            {
                IsEnabled = false,
                PlayCount = 2,
                AudioFile = "takeout_order.mp3"
            };
            
            // The disconnect alert is the only item enabled in a freshly constructed settings
            // object. File names are stored as bare names, not paths.
            PrinterDisconnected = new AudioItemSetting
            {
                IsEnabled = true,
                PlayCount = 2,
                AudioFile = "break.mp3"
            };
        }
    }
    
    /// <summary>
    /// 音频项设置
    /// </summary>
    public class AudioItemSetting
    {
        /// <summary>
        /// 是否启用
        /// </summary>
        public bool IsEnabled { get; set; }
        
        /// <summary>
        /// 播放次数，默认2次
        /// </summary>
        public int PlayCount { get; set; }
        
        /// <summary>
        /// 音频文件名称
        /// </summary>
        public string AudioFile { get; set; }
    }
}

using System;

namespace PrinterManager.Models
{
    /// <summary>
    /// 打印机模型
    /// 由打印机管理列表保存到 Config/printers.json
    /// </summary>
    public class Printer
    {
        /// <summary>
        /// 打印机唯一标识（新建时自动生成）
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// 打印机名称（USB打印机为系统中的打印机名称）
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 打印机类型
        /// </summary>
        public PrinterType Type { get; set; }

        /// <summary>
        /// 打印机状态
        /// </summary>
        public PrinterStatus Status { get; set; }

        /// <summary>
        /// 网口打印机IP地址
        /// </summary>
        public string IPAddress { get; set; }

        /// <summary>
        /// 端口（网口打印机为端口号，默认9100）
        /// </summary>
        public string Port { get; set; }

        /// <summary>
        /// 驱动程序名称
        /// </summary>
        public string Driver { get; set; }

        /// <summary>
        /// 位置
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// 纸张宽度（58 或 80，单位毫米）
        /// </summary>
        public int PaperWidth { get; set; }

        /// <summary>
        /// 是否为系统默认打印机
        /// </summary>
        public bool IsDefault { get; set; }
    }
}

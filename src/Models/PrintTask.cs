/*
 * Describes the print-task payload received from the server, plus a separate flat record used by
 * the task list screen. PrintTaskResponse wraps a result code, a message, a total count and a
 * timestamp around a list of PrintTask. Each PrintTask names its target printer by type and SN,
 * gives the number of copies, and carries a list of PrintContentItem lines. Each line holds text
 * plus integer formatting codes such as bold, alignment, underline and width or height
 * enlargement. PrintJsonInfo optionally adds device identity, and creation and update times stay
 * as the strings received.
 */
using System;
using System.Collections.Generic;

namespace PrinterManager.Models
{
    /// <summary>
    /// 打印任务模型
    /// 对应远程服务器返回的打印任务数据结构
    /// </summary>
    public class PrintTask
    {
        /// <summary>
        /// 打印任务ID
        /// </summary>
        public int Id { get; set; }
        
        /// <summary>
        /// 应用ID
        /// </summary>
        public int AppId { get; set; }
        
        /// <summary>
        /// 门店ID
        /// </summary>
        public int StoreId { get; set; }
        
        /// <summary>
        /// 唯一标识
        /// </summary>
        public string UniKey { get; set; }
        
        /// <summary>
        /// 打印类型（6: USB打印机，7: 以太网打印机）
        /// </summary>
        public int PrintType { get; set; }
        
        /// <summary>
        /// 打印机SN
        /// </summary>
        public string PrintSn { get; set; }
        
        /// <summary>
        /// 打印份数
        /// </summary>
        public int PrintNum { get; set; }
        
        /// <summary>
        /// 打印内容数组
        /// </summary>
        public List<PrintContentItem> PrintContent { get; set; }
        
        /// <summary>
        /// 状态
        /// </summary>
        public int Status { get; set; }
        
        /// <summary>
        /// 错误次数
        /// </summary>
        public int ErrorNum { get; set; }
        
        /// <summary>
        /// 创建时间
        /// </summary>
        public string CreateTime { get; set; }
        
        /// <summary>
        /// 更新时间
        /// </summary>
        public string UpdateTime { get; set; }
        
        /// <summary>
        /// 行号
        /// </summary>
        public int RowNum { get; set; }
        
        /// <summary>
        /// 打印机状态信息（可能为null）
        /// </summary>
        public PrintJsonInfo PrintJson { get; set; }
        
        /// <summary>
        /// 构造函数
        /// </summary>
        public PrintTask()
        {
            // Starting with an empty list means a task built in code can be iterated for its
            // content lines without a null check.
            PrintContent = new List<PrintContentItem>();
        }
    }
    
    /// <summary>
    /// 打印内容项
    /// </summary>
    public class PrintContentItem
    {
        /// <summary>
        /// 是否加粗（1: 是，0: 否）
        /// </summary>
        public int Bold { get; set; }
        
        /// <summary>
        /// 打印文本
        /// </summary>
        public string Text { get; set; }
        
        /// <summary>
        /// 内容类型（1: 文本，2: 图片，3: 二维码，4: 条码）
        /// </summary>
        public int Type { get; set; }
        
        /// <summary>
        /// 对齐方式（0: 左对齐，1: 居中，2: 右对齐）
        /// </summary>
        public int Align { get; set; }
        
        /// <summary>
        /// 是否下划线（1: 是，0: 否）
        /// </summary>
        public int Underline { get; set; }
        
        /// <summary>
        /// 宽度放大倍数（1-8）
        /// </summary>
        public int WidthEnlarge { get; set; }
        
        /// <summary>
        /// 高度放大倍数（1-8）
        /// </summary>
        public int HeightEnlarge { get; set; }
        
        /// <summary>
        /// 尺寸因子（方便快捷设置2x/3x字体）
        /// </summary>
        public int Size { get; set; }
        
        /// <summary>
        /// 纠错级别（仅二维码类型有效）
        /// </summary>
        public int Level { get; set; }
    }
    
    /// <summary>
    /// 打印机状态信息
    /// </summary>
    public class PrintJsonInfo
    {
        /// <summary>
        /// 厂商ID
        /// </summary>
        public int VendorId { get; set; }
        
        /// <summary>
        /// 产品ID
        /// </summary>
        public int ProductId { get; set; }
        
        /// <summary>
        /// 设备名称
        /// </summary>
        public string DeviceName { get; set; }
        
        /// <summary>
        /// 厂商
        /// </summary>
        public string Manufacturer { get; set; }
        
        /// <summary>
        /// 产品名称
        /// </summary>
        public string ProductName { get; set; }
    }
    
    /// <summary>
    /// 打印任务响应
    /// </summary>
    public class PrintTaskResponse
    {
        /// <summary>
        /// 追踪ID
        /// </summary>
        public string TraceId { get; set; }
        
        /// <summary>
        /// 响应码
        /// </summary>
        public int Code { get; set; }
        
        /// <summary>
        /// 响应消息
        /// </summary>
        public string Msg { get; set; }
        
        /// <summary>
        /// 打印任务列表
        /// </summary>
        public List<PrintTask> Data { get; set; }
        
        /// <summary>
        /// 总数量
        /// </summary>
        public int Total { get; set; }
        
        /// <summary>
        /// 当前时间戳
        /// </summary>
        public long Now { get; set; }
        
        /// <summary>
        /// 构造函数
        /// </summary>
        public PrintTaskResponse()
        {
            // Data likewise starts as an empty list, not null, so a count on a fresh response
            // reads 0 until something assigns a list.
            Data = new List<PrintTask>();
        }
    }
    
    /// <summary>
    /// 打印任务信息模型
    /// 表示打印任务管理界面中的一条任务记录
    /// </summary>
    public class PrintTaskInfo
    {
        /// <summary>
        /// 序号
        /// </summary>
        public int SequenceNumber { get; set; }
        
        /// <summary>
        /// 打印时间
        /// </summary>
        public DateTime PrintTime { get; set; }
        
        /// <summary>
        /// 打印机名称
        /// </summary>
        public string PrinterName { get; set; }
        
        /// <summary>
        /// 打印类型（订单/小票/标签等）
        /// </summary>
        public string PrintType { get; set; }
        
        /// <summary>
        /// 订单号
        /// </summary>
        public string OrderNumber { get; set; }
        
        /// <summary>
        /// 订单渠道
        /// </summary>
        public string OrderChannel { get; set; }
        
        /// <summary>
        /// 状态（成功/失败/进行中等）
        /// </summary>
        public string Status { get; set; }
        
        /// <summary>
        /// 任务处理状态（已完成、处理中、取消中、已丢弃）
        /// </summary>
        public TaskProcessStatus ProcessStatus { get; set; } = TaskProcessStatus.Completed;
        
        /// <summary>
        /// 异常处理补打次数（默认为0）
        /// </summary>
        public int ReprintCount { get; set; } = 0;
        
        /// <summary>
        /// 任务ID
        /// </summary>
        public string TaskId { get; set; }
        
        /// <summary>
        /// 原始数据
        /// </summary>
        public string OriginalData { get; set; }
        
        /// <summary>
        /// 构造函数
        /// </summary>
        public PrintTaskInfo()
        {
            // Each record is stamped with local time when it is constructed, and PrintTime keeps
            // that time unless a caller overwrites it.
            PrintTime = DateTime.Now;
            // Status defaults to the success text, so a record reads as successful until a caller
            // sets another value.
            Status = "成功";
            // Completed and zero match the property initializers, so a fresh record reads as
            // finished with no reprints.
            ProcessStatus = TaskProcessStatus.Completed;
            ReprintCount = 0;
            // All text fields start as empty strings, so a newly constructed record has no null
            // text for display bindings.
            PrinterName = "";
            PrintType = "";
            OrderNumber = "";
            OrderChannel = "";
            // TaskId is a string, unlike the int Id on PrintTask.
            TaskId = "";
            // OriginalData starts empty, and nothing in these models copies a PrintTask into a
            // PrintTaskInfo.
            OriginalData = "";
        }
    }
}

/*
 * Represents one print job as a bindable object that raises change notification from every stored
 * property. Progress, StatusText and FormattedSize have no backing fields and are computed on
 * read. To cover them, the Pages, CompletedPages, Status and Size setters raise a second
 * notification for the derived property.
 */
using System;
using System.ComponentModel;

namespace PrinterManager.Models
{
    /// <summary>
    /// 打印任务模型
    /// 表示一个打印作业
    /// </summary>
    public class PrintJob : INotifyPropertyChanged
    {
        /// <summary>
        /// 任务ID
        /// </summary>
        private string _id;
        public string Id
        {
            get { return _id; }
            set 
            { 
                // Each setter compares first and notifies only on a real change. The same pattern
                // repeats for every stored property below.
                if (_id != value)
                {
                    _id = value; 
                    OnPropertyChanged(nameof(Id));
                }
            }
        }
        
        /// <summary>
        /// 文档名称
        /// </summary>
        private string _documentName;
        public string DocumentName
        {
            get { return _documentName; }
            set 
            { 
                if (_documentName != value)
                {
                    _documentName = value; 
                    OnPropertyChanged(nameof(DocumentName));
                }
            }
        }
        
        /// <summary>
        /// 打印机名称
        /// </summary>
        private string _printerName;
        public string PrinterName
        {
            get { return _printerName; }
            set 
            { 
                if (_printerName != value)
                {
                    _printerName = value; 
                    OnPropertyChanged(nameof(PrinterName));
                }
            }
        }
        
        /// <summary>
        /// 提交用户
        /// </summary>
        private string _submittedBy;
        public string SubmittedBy
        {
            get { return _submittedBy; }
            set 
            { 
                if (_submittedBy != value)
                {
                    _submittedBy = value; 
                    OnPropertyChanged(nameof(SubmittedBy));
                }
            }
        }
        
        /// <summary>
        /// 提交时间
        /// </summary>
        private DateTime _submittedTime;
        public DateTime SubmittedTime
        {
            get { return _submittedTime; }
            set 
            { 
                // DateTime equality compares ticks only, so a time that differs only in its Kind
                // counts as unchanged and raises nothing.
                if (_submittedTime != value)
                {
                    _submittedTime = value; 
                    OnPropertyChanged(nameof(SubmittedTime));
                }
            }
        }
        
        /// <summary>
        /// 页数
        /// </summary>
        private int _pages;
        public int Pages
        {
            get { return _pages; }
            set 
            { 
                if (_pages != value)
                {
                    _pages = value; 
                    OnPropertyChanged(nameof(Pages));
                    OnPropertyChanged(nameof(Progress));
                }
            }
        }
        
        /// <summary>
        /// 已完成页数
        /// </summary>
        private int _completedPages;
        public int CompletedPages
        {
            get { return _completedPages; }
            set 
            { 
                if (_completedPages != value)
                {
                    _completedPages = value; 
                    OnPropertyChanged(nameof(CompletedPages));
                    // Progress depends on CompletedPages, so it is announced here as well, and
                    // bound progress displays re-read it as pages complete.
                    OnPropertyChanged(nameof(Progress));
                }
            }
        }
        
        /// <summary>
        /// 状态
        /// </summary>
        private PrintJobStatus _status;
        public PrintJobStatus Status
        {
            get { return _status; }
            set 
            { 
                if (_status != value)
                {
                    _status = value; 
                    OnPropertyChanged(nameof(Status));
                    // StatusText is derived from Status, so it is announced alongside it.
                    OnPropertyChanged(nameof(StatusText));
                }
            }
        }
        
        /// <summary>
        /// 文件大小（KB）
        /// </summary>
        private int _size;
        public int Size
        {
            get { return _size; }
            set 
            { 
                if (_size != value)
                {
                    _size = value; 
                    OnPropertyChanged(nameof(Size));
                    OnPropertyChanged(nameof(FormattedSize));
                }
            }
        }
        
        /// <summary>
        /// 进度百分比
        /// </summary>
        public int Progress
        {
            get
            {
                // Guards the division below: a page count of zero or less reports 0 instead of
                // throwing.
                if (Pages <= 0)
                    return 0;
                // Integer division truncates, so 1 of 3 pages gives 33 and 3 of 4 gives 75.
                // Math.Min caps the result at 100 when more pages complete than were counted, so 5
                // of 4 gives 100.
                return Math.Min(100, (CompletedPages * 100) / Pages);
            }
        }
        
        /// <summary>
        /// 状态文本
        /// </summary>
        public string StatusText
        {
            get
            {
                // Maps each status to its Chinese display text. Any status without a case here
                // shows the unknown-status text.
                switch (Status)
                {
                    case PrintJobStatus.Printing:
                        return "打印中";
                    case PrintJobStatus.Paused:
                        return "已暂停";
                    case PrintJobStatus.Error:
                        return "错误";
                    case PrintJobStatus.Deleting:
                        return "正在删除";
                    case PrintJobStatus.Spooling:
                        return "正在后台处理";
                    case PrintJobStatus.Completed:
                        return "已完成";
                    case PrintJobStatus.Deleted:
                        return "已删除";
                    default:
                        return "未知状态";
                }
            }
        }
        
        /// <summary>
        /// 文件大小格式化
        /// </summary>
        public string FormattedSize
        {
            get
            {
                // Size is held in KB. Values below 1024 show as KB. Larger values are divided by
                // 1024.0 and shown in MB with two decimals, so 512 shows "512 KB" and 1536 shows
                // "1.50 MB". The decimal separator follows the current culture.
                if (Size < 1024)
                    return $"{Size} KB";
                else
                    return $"{Size / 1024.0:F2} MB";
            }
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

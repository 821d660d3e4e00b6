/*
 * Implements INotifyPropertyChanged for binding. Calling OnPropertyChanged without an argument
 * inside a property setter passes that property's name through CallerMemberName.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using PrinterManager.Models;
using PrinterManager.Services;
using PrinterManager.Views;

namespace PrinterManager.ViewModels
{
    /// <summary>
    /// 主窗口：创建并连接各服务，维护打印机、打印任务和打印队列列表
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        // 服务事件来自线程池，列表和状态的更新都转到创建者的线程（没有同步上下文时直接执行）
        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private readonly ConfigurationService _configService = new ConfigurationService();
        private readonly PrinterDiscoveryService _discoveryService = new PrinterDiscoveryService();
        private readonly PrintService _printService = new PrintService();
        private readonly PrintJobService _printJobService = new PrintJobService();
        private readonly USBPrinterMonitor _usbMonitor = new USBPrinterMonitor();
        private readonly PrintTaskService _printTaskService;
        private readonly TaskDataExtractor _taskExtractor;
        // USB打印机监测的定时器读取的就是这个列表
        private readonly List<string> _usbPrinterNames = new List<string>();
        private string _statusText = "打印服务已停止";
        private bool _isServiceRunning;

        public MainViewModel()
        {
            _printTaskService = new PrintTaskService(_discoveryService);
            _taskExtractor = new TaskDataExtractor(_discoveryService);
            Config = new ConfigViewModel(_configService);

            _printTaskService.StoreId = _configService.GetStoreId();
            _printTaskService.SetUSBPrinterMonitor(_usbMonitor);
            _printTaskService.StatusChanged += (s, text) => Post(() => StatusText = text);
            _printTaskService.ErrorOccurred += (s, text) => Post(() => StatusText = text);
            _printTaskService.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "IsRunning")
                {
                    bool running = _printTaskService.IsRunning;
                    Post(() => IsServiceRunning = running);
                }
            };
            _printTaskService.TaskReceived += OnTaskReceived;
            _printTaskService.TaskStatusUpdated += OnTaskStatusUpdated;
            _usbMonitor.PrinterStatusChanged += OnPrinterStatusChanged;
        }

        public ObservableCollection<PrinterViewModel> Printers { get; } = new ObservableCollection<PrinterViewModel>();

        /// <summary>
        /// 打印任务（最新的在前）
        /// </summary>
        public ObservableCollection<PrintTaskInfo> Tasks { get; } = new ObservableCollection<PrintTaskInfo>();

        /// <summary>
        /// 打印队列中的作业
        /// </summary>
        public ObservableCollection<PrintJob> PrintJobs { get; } = new ObservableCollection<PrintJob>();

        public ConfigViewModel Config { get; }

        public string StatusText
        {
            get { return _statusText; }
            private set { _statusText = value; OnPropertyChanged(); }
        }

        public bool IsServiceRunning
        {
            get { return _isServiceRunning; }
            private set { _isServiceRunning = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// 程序启动：清理旧数据，加载打印机和当天任务，有门店ID时启动打印服务
        /// </summary>
        public void Start()
        {
            LogService.CleanOldLogs();
            TaskDataService.CleanOldTaskData();

            foreach (var printer in _discoveryService.GetManagedPrinters())
            {
                Printers.Add(new PrinterViewModel(printer));
                if (printer.Type == PrinterType.USB)
                {
                    _usbPrinterNames.Add(printer.Name);
                }
            }
            _usbMonitor.StartMonitoring(_usbPrinterNames);
            foreach (var row in Printers.Where(p => p.Printer.Type == PrinterType.USB))
            {
                ShowUsbStatus(row);
            }

            foreach (var data in TaskDataService.GetTodayTaskData())
            {
                foreach (var task in _taskExtractor.ExtractTaskInfoList(data.OriginalData, false))
                {
                    task.PrintTime = data.SaveTime;
                    Tasks.Add(task);
                }
            }

            if (!string.IsNullOrEmpty(_printTaskService.StoreId))
            {
                _printTaskService.StartService();
            }
        }

        public void StartService()
        {
            _printTaskService.StartService();
        }

        public void StopService()
        {
            _printTaskService.StopService();
        }

        /// <summary>
        /// 添加对话框选中的打印机，返回已存在而跳过的打印机名称
        /// </summary>
        public List<string> AddPrinters(List<SelectedPrinterInfo> selectedPrinters)
        {
            var skipped = new List<string>();
            foreach (var info in selectedPrinters)
            {
                var printer = new Printer
                {
                    Name = info.PrinterName,
                    Type = info.IsUsbPrinter ? PrinterType.USB : PrinterType.Network,
                    IPAddress = info.IPAddress,
                    PaperWidth = info.PaperWidth
                };
                if (_discoveryService.IsPrinterExists(printer))
                {
                    skipped.Add(info.PrinterName);
                    continue;
                }

                _discoveryService.AddPrinter(printer);
                var row = new PrinterViewModel(printer);
                Printers.Add(row);
                if (printer.Type == PrinterType.USB)
                {
                    _usbPrinterNames.Add(printer.Name);
                    _usbMonitor.AddPrinter(printer.Name);
                    ShowUsbStatus(row);
                }
                LogService.LogInfo($"添加打印机: {printer.Name}");
            }
            return skipped;
        }

        public void RemovePrinter(PrinterViewModel row)
        {
            if (!_discoveryService.RemovePrinter(row.Printer.Id))
            {
                return;
            }
            Printers.Remove(row);
            if (row.Printer.Type == PrinterType.USB)
            {
                _usbPrinterNames.Remove(row.Name);
                _usbMonitor.RemovePrinter(row.Name);
            }
            LogService.LogInfo($"删除打印机: {row.Name}");
        }

        public bool TestPrint(PrinterViewModel row)
        {
            return _printService.ExecuteTestPrint(row.Printer);
        }

        /// <summary>
        /// 补打：用保存的任务数据重新打印，找不到数据时返回false
        /// </summary>
        public bool Reprint(PrintTaskInfo task)
        {
            string data = TaskDataService.LoadTaskData(task.TaskId);
            if (data == null)
            {
                return false;
            }
            task.ReprintCount++;
            Post(() => RefreshRow(task));
            LogService.LogPrintTask($"补打任务 ID={task.TaskId}，第{task.ReprintCount}次");
            _printTaskService.ProcessPrintTasks(data);
            return true;
        }

        /// <summary>
        /// 刷新打印队列：指定打印机的作业，未指定时为全部作业
        /// </summary>
        public void RefreshPrintJobs(PrinterViewModel row)
        {
            var jobs = row == null ? _printJobService.GetAllPrintJobs() : _printJobService.GetPrintJobs(row.Name);
            PrintJobs.Clear();
            foreach (var job in jobs)
            {
                PrintJobs.Add(job);
            }
        }

        public bool PausePrintJob(PrinterViewModel row, PrintJob job)
        {
            bool result = _printJobService.PausePrintJob(job.PrinterName, job.Id);
            RefreshPrintJobs(row);
            return result;
        }

        public bool ResumePrintJob(PrinterViewModel row, PrintJob job)
        {
            bool result = _printJobService.ResumePrintJob(job.PrinterName, job.Id);
            RefreshPrintJobs(row);
            return result;
        }

        public bool CancelPrintJob(PrinterViewModel row, PrintJob job)
        {
            bool result = _printJobService.CancelPrintJob(job.PrinterName, job.Id);
            RefreshPrintJobs(row);
            return result;
        }

        /// <summary>
        /// 保存系统设置，并把新的门店ID交给打印服务
        /// </summary>
        public void SaveConfig()
        {
            Config.Save();
            _printTaskService.StoreId = Config.StoreId;
        }

        public void Dispose()
        {
            _printTaskService.Dispose();
            _usbMonitor.Dispose();
        }

        private void OnTaskReceived(object sender, PrintTaskEventArgs e)
        {
            var tasks = _taskExtractor.ExtractTaskInfoList(e.TaskData);
            if (tasks.Count > 0)
            {
                Post(() => tasks.ForEach(task => Tasks.Insert(0, task)));
            }
        }

        private void OnTaskStatusUpdated(string taskId, TaskProcessStatus status, string statusText)
        {
            Post(() =>
            {
                var task = Tasks.FirstOrDefault(t => t.TaskId == taskId);
                if (task != null)
                {
                    task.ProcessStatus = status;
                    task.Status = statusText;
                    RefreshRow(task);
                }
            });
        }

        private void OnPrinterStatusChanged(object sender, USBPrinterStatusEventArgs e)
        {
            Post(() =>
            {
                foreach (var row in Printers.Where(p => p.Printer.Type == PrinterType.USB && p.Name == e.PrinterName))
                {
                    row.Status = e.IsOnline ? PrinterStatus.Online : PrinterStatus.Offline;
                }
            });
            if (e.IsOnline)
            {
                _printTaskService.ProcessPendingTasks(e.PrinterName);
            }
        }

        private void ShowUsbStatus(PrinterViewModel row)
        {
            row.Status = _usbMonitor.GetPrinterStatus(row.Name) ? PrinterStatus.Online : PrinterStatus.Offline;
        }

        // PrintTaskInfo 没有变更通知，替换列表项让界面重新显示这一行
        private void RefreshRow(PrintTaskInfo task)
        {
            int index = Tasks.IndexOf(task);
            if (index >= 0)
            {
                Tasks[index] = task;
            }
        }

        private void Post(Action action)
        {
            if (_context == null)
            {
                action();
            }
            else
            {
                _context.Post(_ => action(), null);
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

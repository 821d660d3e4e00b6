/*
 * Polls named USB printers on a timer and raises PrinterStatusChanged when one goes online or
 * offline. StartMonitoring checks every name once and reports any that start offline. It then
 * hands the same list object to a System.Threading.Timer, which calls CheckPrinterStatus every
 * three seconds on a thread-pool thread. Each poll compares a fresh CheckUSBPrinterStatus result
 * with the cached value and raises the event only when it differs. The cache is shared with
 * AddPrinter, RemovePrinter and GetPrinterStatus, and every access to it takes a lock on the
 * dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Management;

namespace PrinterManager.Services
{
    /// <summary>
    /// USB打印机状态变化事件参数
    /// </summary>
    public class USBPrinterStatusEventArgs : EventArgs
    {
        /// <summary>
        /// The name as listed among installed printers; that list is matched ignoring case.
        /// </summary>
        public string PrinterName { get; set; }
        /// <summary>
        /// True only when CheckUSBPrinterStatus passed all of its checks, or when its WMI path
        /// threw for an installed printer.
        /// </summary>
        public bool IsOnline { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// USB打印机监测服务
    /// </summary>
    public class USBPrinterMonitor : IDisposable
    {
        /// <summary>
        /// Null while not monitoring; replaced on each StartMonitoring.
        /// </summary>
        private Timer _monitorTimer;
        private readonly int _checkIntervalMs = 3000; // 3秒检查一次
        /// <summary>
        /// Maps printer name to last known online state. The default comparer is case-sensitive,
        /// unlike the installed-printer match.
        /// </summary>
        private Dictionary<string, bool> _printerStatusCache;
        /// <summary>
        /// Once set, public methods return early and any later timer tick exits at its first check.
        /// </summary>
        private bool _isDisposed = false;

        /// <summary>
        /// USB打印机状态变化事件
        /// </summary>
        public event EventHandler<USBPrinterStatusEventArgs> PrinterStatusChanged;

        public USBPrinterMonitor()
        {
            _printerStatusCache = new Dictionary<string, bool>();
        }

        /// <summary>
        /// 开始监测指定的USB打印机
        /// </summary>
        /// <param name="printerNames">要监测的打印机名称列表</param>
        public void StartMonitoring(List<string> printerNames)
        {
            if (_isDisposed) return;

            try
            {
                // 停止之前的监测
                if (_monitorTimer != null)
                {
                    // Stopping first leaves this instance with a single timer.
                    StopMonitoring();
                }

                // 清空缓存并进行初始检查（缓存也被定时器线程读写，访问时加锁）
                lock (_printerStatusCache) _printerStatusCache.Clear();
                // The list object itself becomes the timer's state. Names the caller later adds to
                // or removes from that same list are polled on following ticks, and the first tick
                // comes 3000 ms after start.
                foreach (var printerName in printerNames)
                {
                    // Checks run synchronously on the caller's thread, and each one may run a WMI
                    // query, so start-up takes longer the more names there are.
                    var isOnline = CheckUSBPrinterStatus(printerName);
                    lock (_printerStatusCache) _printerStatusCache[printerName] = isOnline;
                    
                    // 如果打印机初始状态为断开，立即触发事件
                    if (!isOnline && PrinterStatusChanged != null)
                    {
                        // Only printers that start offline are reported; online ones are just
                        // cached, so subscribers hear nothing until their first change. This event
                        // is raised on the caller's thread.
                        PrinterStatusChanged(this, new USBPrinterStatusEventArgs
                        {
                            PrinterName = printerName,
                            IsOnline = false,
                            Timestamp = DateTime.Now
                        });
                    }
                }

                // 启动定时器（传递完整的打印机列表）
                _monitorTimer = new Timer(CheckPrinterStatus, printerNames, _checkIntervalMs, _checkIntervalMs);
            }
            catch (Exception ex)
            {
                LogService.LogError("启动USB打印机监测失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 停止监测
        /// </summary>
        public void StopMonitoring()
        {
            try
            {
                if (_monitorTimer != null)
                {
                    // Disposing the timer stops future ticks; a callback already running is not
                    // waited for.
                    _monitorTimer.Dispose();
                    _monitorTimer = null;
                }
            }
            catch (Exception ex)
            {
                LogService.LogError("停止USB打印机监测失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 添加新的监测打印机
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        public void AddPrinter(string printerName)
        {
            if (_isDisposed || string.IsNullOrEmpty(printerName)) return;

            try
            {
                // 检查打印机初始状态
                var isOnline = CheckUSBPrinterStatus(printerName);
                // Only the cache is updated. The timer polls the list passed to StartMonitoring,
                // so this name is polled only if it is also in that list.
                lock (_printerStatusCache) _printerStatusCache[printerName] = isOnline;
                
                // 如果打印机初始状态为断开，立即触发事件
                if (!isOnline)
                {
                    // Same offline-only initial report as StartMonitoring, plus a log line in
                    // either case.
                    if (PrinterStatusChanged != null)
                    {
                        PrinterStatusChanged(this, new USBPrinterStatusEventArgs
                        {
                            PrinterName = printerName,
                            IsOnline = false,
                            Timestamp = DateTime.Now
                        });
                    }
                    LogService.LogInfo($"USB打印机状态检测: {printerName} -> 断开 (新添加时检测)");
                }
                else
                {
                    LogService.LogInfo($"USB打印机状态检测: {printerName} -> 在线 (新添加时检测)");
                }
            }
            catch (Exception ex)
            {
                LogService.LogError("添加USB打印机监测失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 移除打印机监测
        /// </summary>
        public void RemovePrinter(string printerName)
        {
            if (_isDisposed || string.IsNullOrEmpty(printerName)) return;

            try
            {
                lock (_printerStatusCache)
                {
                    if (_printerStatusCache.ContainsKey(printerName))
                    {
                        // If the name is still in the timer's list, the next poll finds no entry,
                        // takes the current status as the previous one, and raises no event for
                        // that poll.
                        _printerStatusCache.Remove(printerName);
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.LogError("移除USB打印机监测失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 获取打印机当前状态
        /// </summary>
        public bool GetPrinterStatus(string printerName)
        {
            if (_isDisposed || string.IsNullOrEmpty(printerName)) return false;

            lock (_printerStatusCache)
            {
                // A cached name returns its last polled state without querying.
                if (_printerStatusCache.ContainsKey(printerName))
                {
                    return _printerStatusCache[printerName];
                }
            }

            // An unknown name gets a live check that is not stored, so each call repeats the WMI
            // query.
            return CheckUSBPrinterStatus(printerName);
        }

        /// <summary>
        /// 检查打印机状态的定时器回调 - 直接检查传入的打印机列表
        /// </summary>
        private void CheckPrinterStatus(object state)
        {
            // Ticks that fire after Dispose stop here.
            if (_isDisposed) return;

            try
            {
                // 从state获取当前监测的打印机列表，这样可以立即检测新添加的打印机
                var printersToCheck = state as List<string>;
                if (printersToCheck == null) return;

                foreach (var printerName in printersToCheck)
                {
                    // The check runs outside the lock, so a slow WMI query does not block other
                    // cache users.
                    var currentStatus = CheckUSBPrinterStatus(printerName);
                    
                    // 确保当前打印机有状态记录
                    bool previousStatus = false;
                    
                    // Ticks can overlap when the checks outlast the three-second period. Reading
                    // the previous value and storing the new one in one locked block keeps that
                    // update atomic per name.
                    lock (_printerStatusCache)
                    {
                        if (_printerStatusCache.ContainsKey(printerName))
                        {
                            previousStatus = _printerStatusCache[printerName];
                        }
                        else
                        {
                            // 新发现的打印机，以当前状态为准
                            previousStatus = currentStatus;
                        }

                        // 记录当前状态（状态未改变时也更新，确保一致性）
                        _printerStatusCache[printerName] = currentStatus;
                    }

                    // 检查状态是否发生变化
                    if (currentStatus != previousStatus)
                    {
                        // 触发状态变化事件
                        if (PrinterStatusChanged != null)
                        {
                            // Raised outside the lock on the timer's thread-pool thread, not on
                            // the thread that called StartMonitoring.
                            PrinterStatusChanged(this, new USBPrinterStatusEventArgs
                            {
                                PrinterName = printerName,
                                IsOnline = currentStatus,
                                Timestamp = DateTime.Now
                            });
                        }

                        string statusText = currentStatus ? "在线" : "断开";
                        LogService.LogInfo($"USB打印机状态变化: {printerName} -> {statusText}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.LogError("检查USB打印机状态失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 检查USB打印机状态
        /// </summary>
        private bool CheckUSBPrinterStatus(string printerName)
        {
            try
            {
                // 首先检查打印机是否在系统中安装
                bool printerInstalled = false;
                // A name must match an installed printer, ignoring case. If it does not, the
                // result is offline and no WMI query runs.
                foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                {
                    if (printer.Equals(printerName, StringComparison.OrdinalIgnoreCase))
                    {
                        printerInstalled = true;
                        break;
                    }
                }
                if (!printerInstalled) return false;

                // 使用WMI查询USB打印机状态
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_Printer WHERE Name = '" + printerName.Replace("\\", "\\\\").Replace("'", "''") + "'"))
                using (var results = searcher.Get())
                {
                    // The name is placed in a WQL string literal with backslashes and single
                    // quotes doubled. Only the first returned object is examined, and an empty
                    // result falls through to false.
                    foreach (ManagementObject printer in results)
                    {
                        using (printer)
                        {
                            // 获取打印机离线标志与可用性
                            var workOffline = printer["WorkOffline"];
                            var availability = printer["Availability"];
                        
                            // 检查是否离线
                            if (workOffline != null && (bool)workOffline)
                            {
                                // A WorkOffline flag set to true means offline regardless of the
                                // other properties.
                                return false;
                            }
                        
                            // 检查可用性状态
                            if (availability != null)
                            {
                                // Availability must equal 3; a null value skips this check.
                                int availabilityInt = Convert.ToInt32(availability);
                                // 3 = 可用, 其他 = 不可用
                                if (availabilityInt != 3)
                                {
                                    return false;
                                }
                            }
                        
                            // 检查端口类型是否为USB
                            var portName = printer["PortName"];
                            // A port not starting with "USB" is reported offline even if the
                            // printer is otherwise available; a null port skips this check.
                            if (portName != null)
                            {
                                string port = portName.ToString();
                                // USB端口通常以USB开头，如USB001, USB002等
                                if (!port.StartsWith("USB", StringComparison.OrdinalIgnoreCase))
                                {
                                    return false;
                                }
                            }
                        
                            return true; // 打印机在线且状态正常
                        }
                    }
                }
                
                // 如果没有找到具体的打印机对象，返回false
                return false;
            }
            catch (Exception)
            {
                // Reached on any exception in the primary path. Here an installed printer counts
                // as online, and a name not in the list counts as offline.
                try
                {
                    // 最后的备用方法：检查打印机是否在安装列表中
                    foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                    {
                        if (printer.Equals(printerName, StringComparison.OrdinalIgnoreCase))
                        {
                            // 打印机已安装，但无法确定USB连接状态
                            // 为了安全起见，假设为在线状态（避免误报）
                            return true;
                        }
                    }
                    return false; // 打印机未安装
                }
                catch
                {
                    return false; // 所有检查都失败，返回离线
                }
            }
        }


        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // A second call does nothing. The timer is stopped and the cache cleared before the
            // flag is set.
            if (!_isDisposed)
            {
                StopMonitoring();
                if (_printerStatusCache != null)
                {
                    lock (_printerStatusCache) _printerStatusCache.Clear();
                }
                _isDisposed = true;
            }
        }
    }
}

/*
 * Holds print jobs that are waiting for a printer, in one process-wide instance with a list per
 * printer name. Callers add a job with its raw data, then read a copy, take and clear a whole
 * list, or remove one job by id. Count and presence checks read the same lists. Every method takes
 * the same lock, so no list changes while another method reads it, and copies are returned so
 * callers can iterate outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace PrinterManager.Services
{
    /// <summary>
    /// 待处理打印任务管理器（单例模式）
    /// </summary>
    public class PendingTaskManager
    {
        private static PendingTaskManager _instance;
        /// <summary>
        /// Guards every access to _pendingTasks; each public method below takes it before touching
        /// the dictionary.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// The key is the printer name exactly as callers pass it, compared ordinally, so names
        /// that differ only in case get separate queues. Each list keeps insertion order, so the
        /// oldest job is first.
        /// </summary>
        private readonly Dictionary<string, List<PendingPrintTask>> _pendingTasks;

        public static PendingTaskManager Instance
        {
            get
            {
                // Creates the instance on first access; the constructor is private, so this getter
                // is the only way to obtain one.
                if (_instance == null)
                {
                    _instance = new PendingTaskManager();
                }
                return _instance;
            }
        }

        private PendingTaskManager()
        {
            _pendingTasks = new Dictionary<string, List<PendingPrintTask>>();
        }

        /// <summary>
        /// 添加待处理任务
        /// </summary>
        public void AddPendingTask(string printerName, PrinterManager.Models.PrintTask task, string originalData)
        {
            lock (_lockObject)
            {
                // The first job for a printer creates its list; later jobs append to it.
                if (!_pendingTasks.ContainsKey(printerName))
                {
                    _pendingTasks[printerName] = new List<PendingPrintTask>();
                }

                // AddedTime is the local time of queueing. Entries are never merged, so adding the
                // same task twice queues it twice.
                var pendingTask = new PendingPrintTask
                {
                    Task = task,
                    OriginalData = originalData,
                    AddedTime = DateTime.Now,
                    PrinterName = printerName
                };

                _pendingTasks[printerName].Add(pendingTask);
            }
        }

        /// <summary>
        /// 获取打印机的待处理任务
        /// </summary>
        public List<PendingPrintTask> GetPendingTasks(string printerName)
        {
            lock (_lockObject)
            {
                if (_pendingTasks.ContainsKey(printerName))
                {
                    // Returns a copy, so the caller can enumerate or alter the list without
                    // touching the queue; the PendingPrintTask objects themselves are shared with
                    // the manager.
                    return new List<PendingPrintTask>(_pendingTasks[printerName]);
                }
                return new List<PendingPrintTask>();
            }
        }

        /// <summary>
        /// 移除并返回所有待处理任务
        /// </summary>
        public List<PendingPrintTask> RemoveAllPendingTasks(string printerName)
        {
            lock (_lockObject)
            {
                if (_pendingTasks.ContainsKey(printerName))
                {
                    var tasks = new List<PendingPrintTask>(_pendingTasks[printerName]);
                    // The copy is taken before Clear so the returned tasks survive. The key stays
                    // with an empty list, so later counts for this printer return 0 and a later
                    // add reuses that list.
                    _pendingTasks[printerName].Clear();
                    return tasks;
                }
                return new List<PendingPrintTask>();
            }
        }

        /// <summary>
        /// 移除指定的待处理任务
        /// </summary>
        public bool RemovePendingTask(string printerName, int taskId)
        {
            lock (_lockObject)
            {
                if (_pendingTasks.ContainsKey(printerName))
                {
                    // Matches on Task.Id and removes only the first match. If the same id was
                    // queued twice, one entry remains and a second call removes it.
                    var task = _pendingTasks[printerName].FirstOrDefault(t => t.Task.Id == taskId);
                    if (task != null)
                    {
                        _pendingTasks[printerName].Remove(task);
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// 获取所有待处理任务数量
        /// </summary>
        public int GetTotalPendingTaskCount()
        {
            lock (_lockObject)
            {
                int count = 0;
                // Sums every printer's list, including emptied ones that add 0; for example, lists
                // of 2, 0 and 3 give 5.
                foreach (var taskList in _pendingTasks.Values)
                {
                    count += taskList.Count;
                }
                return count;
            }
        }

        /// <summary>
        /// 获取指定打印机的待处理任务数量
        /// </summary>
        public int GetPendingTaskCount(string printerName)
        {
            lock (_lockObject)
            {
                if (_pendingTasks.ContainsKey(printerName))
                {
                    return _pendingTasks[printerName].Count;
                }
                return 0;
            }
        }

        /// <summary>
        /// 检查是否有待处理任务
        /// </summary>
        public bool HasPendingTasks(string printerName = null)
        {
            lock (_lockObject)
            {
                // The lock is re-entrant, so the count methods can lock again from inside it
                // without blocking. A null or empty name means all printers.
                if (string.IsNullOrEmpty(printerName))
                {
                    return GetTotalPendingTaskCount() > 0;
                }
                return GetPendingTaskCount(printerName) > 0;
            }
        }
    }

    /// <summary>
    /// 待处理打印任务
    /// </summary>
    public class PendingPrintTask
    {
        /// <summary>
        /// OriginalData is the raw text given to AddPendingTask, kept beside the model object.
        /// PrinterName repeats the dictionary key.
        /// </summary>
        public PrinterManager.Models.PrintTask Task { get; set; }
        public string OriginalData { get; set; }
        public DateTime AddedTime { get; set; }
        public string PrinterName { get; set; }
    }
}

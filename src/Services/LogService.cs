/*
 * Writes timestamped, levelled lines to one UTF-8 file per day in a Logs folder beside the
 * executable, and raises LogAdded after each write so a UI can show it. All five public level
 * methods funnel into WriteLog, which uses one lock for file access. Helpers return today's file
 * path, read that file back, and delete files created more than fifteen days earlier. Failures in
 * writing, cleaning or reading are swallowed, so logging never throws to callers.
 */
using System;
using System.IO;
using System.Text;

namespace PrinterManager.Services
{
    /// <summary>
    /// 日志记录服务
    /// </summary>
    public static class LogService
    {
        private static readonly string LogDirectory;
        private static readonly object LogLock = new object();

        /// <summary>
        /// 静态构造函数
        /// </summary>
        static LogService()
        {
            // BaseDirectory is the application folder, so logs go to its Logs subfolder. If
            // creating the folder fails, each later write fails and is swallowed like any other.
            LogDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            
            // 确保日志目录存在
            try
            {
                if (!Directory.Exists(LogDirectory))
                {
                    Directory.CreateDirectory(LogDirectory);
                }
            }
            catch (Exception)
            {
                // 静默处理，日志写入失败不影响主程序
            }
        }

        /// <summary>
        /// 记录信息级别日志
        /// </summary>
        public static void LogInfo(string message)
        {
            WriteLog("INFO", message);
        }

        /// <summary>
        /// 记录错误级别日志
        /// </summary>
        public static void LogError(string message)
        {
            WriteLog("ERROR", message);
        }

        /// <summary>
        /// 记录警告级别日志
        /// </summary>
        public static void LogWarning(string message)
        {
            WriteLog("WARNING", message);
        }

        /// <summary>
        /// 记录打印任务日志
        /// </summary>
        public static void LogPrintTask(string message)
        {
            WriteLog("TASK", message);
        }

        /// <summary>
        /// 记录服务状态日志
        /// </summary>
        public static void LogServiceStatus(string message)
        {
            WriteLog("SERVICE", message);
        }

        /// <summary>
        /// 写入日志文件
        /// </summary>
        private static void WriteLog(string level, string message)
        {
            // Everything, including the LogAdded raise, is in one try. The event therefore fires
            // only after a successful write, runs on the logging thread outside the lock, and any
            // exception from a handler is swallowed as well.
            try
            {
                // The timestamp is read before the lock and the file name inside it, from separate
                // clock reads. Near midnight an entry can carry one day's time but land in the
                // next day's file.
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Gives lines such as "[yyyy-MM-dd HH:mm:ss] [ERROR] message text".
                var logEntry = $"[{timestamp}] [{level}] {message}";

                // 写入文件
                lock (LogLock)
                {
                    var logFileName = $"PrintManager_{DateTime.Now:yyyy-MM-dd}.log";
                    var logFilePath = Path.Combine(LogDirectory, logFileName);
                    
                    // Opens in append mode and closes after every line, so the file is not held
                    // open between writes. The lock stops two threads in this process from
                    // appending at once.
                    using (var writer = new StreamWriter(logFilePath, true, Encoding.UTF8))
                    {
                        writer.WriteLine(logEntry);
                    }
                }

                // 触发日志事件（可选，用于UI显示）
                LogAdded?.Invoke(null, new LogEventArgs(level, message, logEntry));
            }
            catch (Exception)
            {
                // 静默处理日志写入异常，避免影响主程序
            }
        }

        /// <summary>
        /// 获取今日日志文件路径
        /// </summary>
        public static string GetTodayLogFile()
        {
            var logFileName = $"PrintManager_{DateTime.Now:yyyy-MM-dd}.log";
            return Path.Combine(LogDirectory, logFileName);
        }

        /// <summary>
        /// 获取日志目录路径
        /// </summary>
        public static string GetLogDirectory()
        {
            return LogDirectory;
        }

        /// <summary>
        /// 清理旧日志文件（保留最近15天）
        /// </summary>
        public static void CleanOldLogs()
        {
            try
            {
                if (!Directory.Exists(LogDirectory))
                    return;

                // Deletion goes by file creation time, not the date in the name. A file created
                // sixteen days ago is older than the cutoff and is deleted; one created fourteen
                // days ago is kept.
                var cutoffDate = DateTime.Now.AddDays(-15);
                // Only names starting with PrintManager_ and ending in .log match, so other files
                // in the folder are untouched.
                var logFiles = Directory.GetFiles(LogDirectory, "PrintManager_*.log");

                foreach (var logFile in logFiles)
                {
                    var fileInfo = new FileInfo(logFile);
                    if (fileInfo.CreationTime < cutoffDate)
                    {
                        File.Delete(logFile);
                    }
                }
            }
            catch (Exception)
            {
                // 静默处理清理异常
            }
        }

        /// <summary>
        /// 读取今日日志
        /// </summary>
        public static string ReadTodayLog()
        {
            try
            {
                var logFilePath = GetTodayLogFile();
                if (File.Exists(logFilePath))
                {
                    // Returns the whole file. An empty string comes back both when today's file is
                    // missing and when reading fails, so callers cannot tell the two apart. The
                    // write lock keeps the read from meeting a line being appended.
                    lock (LogLock)
                    {
                        return File.ReadAllText(logFilePath, Encoding.UTF8);
                    }
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 日志事件
        /// </summary>
        public static event EventHandler<LogEventArgs> LogAdded;
    }

    /// <summary>
    /// 日志事件参数
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        public string Level { get; private set; }
        public string Message { get; private set; }
        /// <summary>
        /// FormattedMessage is the exact line written to the file; Message is the caller's raw
        /// text.
        /// </summary>
        public string FormattedMessage { get; private set; }

        public LogEventArgs(string level, string message, string formattedMessage)
        {
            Level = level;
            Message = message;
            FormattedMessage = formattedMessage;
        }
    }
}

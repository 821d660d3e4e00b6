/*
 * Stores each print task's JSON as a timestamped file in a TaskData folder under the application's
 * base directory, and reads it back. Each file is a small wrapper object written by
 * ConvertTaskDataToJson: taskId, saveTime and status come first, and the raw task JSON is embedded
 * last as originalData. ParseTaskDataFromJson reverses that using string searches. All members are
 * static and share the directory resolved once by the static constructor, and file names follow
 * the form task_{id}_{yyyyMMdd_HHmmss}.json, which lookups, listing and daily reads depend on.
 */
using System;
using System.Collections.Generic;

namespace PrinterManager.Services
{
    /// <summary>
    /// 任务数据存储结构
    /// </summary>
    public class TaskDataStorage
    {
        public string TaskId { get; set; }
        /// <summary>
        /// Local time of the save. After a round trip through a file it keeps only whole seconds.
        /// </summary>
        public DateTime SaveTime { get; set; }
        /// <summary>
        /// Raw JSON object text, written into the file without quotes.
        /// </summary>
        public string OriginalData { get; set; }
        public string Status { get; set; }
    }

    /// <summary>
    /// 任务数据管理服务
    /// </summary>
    public class TaskDataService
    {
        /// <summary>
        /// Set once in the static constructor. If creating the folder fails, the path is kept
        /// anyway and each later file operation fails and logs on its own.
        /// </summary>
        private static readonly string _taskDataDirectory;
        
        static TaskDataService()
        {
            // 初始化存储目录
            string appPath = AppDomain.CurrentDomain.BaseDirectory;
            _taskDataDirectory = System.IO.Path.Combine(appPath, "TaskData");
            
            try
            {
                if (!System.IO.Directory.Exists(_taskDataDirectory))
                {
                    System.IO.Directory.CreateDirectory(_taskDataDirectory);
                }
            }
            catch (Exception ex)
            {
                LogService.LogError($"创建任务数据目录失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 保存任务数据
        /// </summary>
        /// <param name="taskId">任务ID</param>
        /// <param name="originalJsonData">原始JSON数据</param>
        public static void SaveTaskData(string taskId, string originalJsonData)
        {
            try
            {
                // The name encodes the id and the local time to the second. Two saves of the same
                // id within one second hit the same path, and WriteAllText replaces the earlier
                // file.
                string fileName = $"task_{taskId}_{DateTime.Now:yyyyMMdd_HHmmss}.json";
                string filePath = System.IO.Path.Combine(_taskDataDirectory, fileName);
                
                var taskData = new TaskDataStorage
                {
                    TaskId = taskId,
                    SaveTime = DateTime.Now,
                    OriginalData = originalJsonData,
                    Status = "saved"
                };
                
                // OriginalData is embedded raw, so only a JSON object can be recovered by
                // ParseTaskDataFromJson's brace scan.
                string jsonContent = ConvertTaskDataToJson(taskData);
                System.IO.File.WriteAllText(filePath, jsonContent, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                LogService.LogError($"保存任务数据失败 (TaskID: {taskId}): {ex.Message}");
            }
        }
        
        /// <summary>
        /// 加载任务数据
        /// </summary>
        /// <param name="taskId">任务ID</param>
        public static string LoadTaskData(string taskId)
        {
            try
            {
                // 查找对应的任务文件
                var files = System.IO.Directory.GetFiles(_taskDataDirectory, $"task_{taskId}_*.json");
                // The pattern keeps the underscore after the id, so id "1" does not match
                // task_12_… files. With no match, a warning is logged and null returned.
                if (files.Length == 0)
                {
                    LogService.LogWarning($"未找到任务数据文件 (TaskID: {taskId})");
                    return null;
                }
                
                // 使用最新的文件（按修改时间排序）
                string latestFile = files[0];
                // Picks the file with the latest write time. Example: three saves for one id leave
                // three files, and the one written last is read.
                DateTime latestTime = DateTime.MinValue;
                foreach (var file in files)
                {
                    var fileInfo = new System.IO.FileInfo(file);
                    if (fileInfo.LastWriteTime > latestTime)
                    {
                        latestTime = fileInfo.LastWriteTime;
                        latestFile = file;
                    }
                }
                
                string jsonContent = System.IO.File.ReadAllText(latestFile, System.Text.Encoding.UTF8);
                var taskData = ParseTaskDataFromJson(jsonContent);
                
                // Null when parsing failed, or when no originalData object was found in the file.
                return taskData?.OriginalData;
            }
            catch (Exception ex)
            {
                LogService.LogError($"加载任务数据失败 (TaskID: {taskId}): {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// 获取所有已保存的任务ID列表
        /// </summary>
        public static List<string> GetSavedTaskIds()
        {
            var taskIds = new List<string>();
            
            try
            {
                var files = System.IO.Directory.GetFiles(_taskDataDirectory, "task_*.json");
                foreach (var file in files)
                {
                    string fileName = System.IO.Path.GetFileNameWithoutExtension(file);
                    // 格式: task_TASK_ID_yyyyMMdd_HHmmss
                    var parts = fileName.Split('_');
                    // A name like task_42_<date>_<time> splits into task, 42, date and time, and
                    // parts[1] is the id. An id containing an underscore is cut at its first
                    // underscore.
                    if (parts.Length >= 2)
                    {
                        string taskId = parts[1];
                        // Several files for the same id collapse into one entry, kept in the order
                        // GetFiles returned them.
                        if (!taskIds.Contains(taskId))
                        {
                            taskIds.Add(taskId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.LogError($"获取保存的任务列表失败: {ex.Message}");
            }
            
            return taskIds;
        }
        
        /// <summary>
        /// 清理过期的任务数据
        /// </summary>
        /// <param name="daysToKeep">保留天数</param>
        public static void CleanOldTaskData(int daysToKeep = 30)
        {
            try
            {
                // Age is judged by each file's last write time, not the time in its name. Example:
                // with 30, a file written 31 days ago is deleted and one written 29 days ago is
                // kept.
                DateTime cutoffDate = DateTime.Now.AddDays(-daysToKeep);
                var files = System.IO.Directory.GetFiles(_taskDataDirectory, "task_*.json");
                
                foreach (var file in files)
                {
                    var fileInfo = new System.IO.FileInfo(file);
                    if (fileInfo.LastWriteTime < cutoffDate)
                    {
                        // A delete that throws jumps to the outer catch, which ends the loop, so
                        // later files are not checked on this call.
                        System.IO.File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.LogError($"清理过期任务数据失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 获取任务数据文件目录
        /// </summary>
        public static string GetTaskDataDirectory()
        {
            return _taskDataDirectory;
        }
        
        /// <summary>
        /// 将TaskDataStorage转换为JSON字符串
        /// </summary>
        private static string ConvertTaskDataToJson(TaskDataStorage taskData)
        {
            var result = new System.Text.StringBuilder();
            result.AppendLine("{");
            // TaskId and Status are written inside quotes without escaping.
            result.AppendLine($"  \"taskId\": \"{taskData.TaskId}\",");
            result.AppendLine($"  \"saveTime\": \"{taskData.SaveTime:yyyy-MM-dd HH:mm:ss}\",");
            result.AppendLine($"  \"status\": \"{taskData.Status}\",");
            // originalData is written unquoted and last, so the first-match lookups in
            // ParseTaskDataFromJson find the header's taskId, status and saveTime before any
            // same-named key inside the task.
            result.AppendLine($"  \"originalData\": {taskData.OriginalData}");
            result.AppendLine("}");
            return result.ToString();
        }
        
        /// <summary>
        /// 从简单JSON字符串解析TaskDataStorage
        /// </summary>
        private static TaskDataStorage ParseTaskDataFromJson(string json)
        {
            try
            {
                var taskData = new TaskDataStorage();
                
                // 提取taskId
                taskData.TaskId = ExtractJsonStringValue(json, "taskId");
                
                // 提取status
                taskData.Status = ExtractJsonStringValue(json, "status");
                
                // 提取saveTime
                string saveTimeText = ExtractJsonStringValue(json, "saveTime");
                DateTime saveTime;
                // An unparseable or missing saveTime becomes the read time.
                if (DateTime.TryParse(saveTimeText, out saveTime))
                {
                    taskData.SaveTime = saveTime;
                }
                else
                {
                    taskData.SaveTime = DateTime.Now;
                }
                
                // 提取originalData对象
                int startIndex = json.IndexOf("\"originalData\":");
                if (startIndex != -1)
                {
                    // The embedded object starts at the first '{' after the key.
                    int objectStart = json.IndexOf("{", startIndex);
                    if (objectStart != -1)
                    {
                        // 简单的内容提取（考虑基本的嵌套）
                        int braceCount = 0;
                        // Stays at objectStart if the braces never balance, in which case the
                        // extracted text is just "{".
                        int objectEnd = objectStart;
                        bool inString = false;
                        
                        for (int i = objectStart; i < json.Length; i++)
                        {
                            // 字符串里的花括号不计数（跳过转义字符）
                            if (inString)
                            {
                                // Inside a string a backslash skips the next character, so an
                                // escaped quote does not end the string and braces in text are not
                                // counted.
                                if (json[i] == '\\') i++;
                                else if (json[i] == '"') inString = false;
                                continue;
                            }
                            if (json[i] == '"') inString = true;
                            else if (json[i] == '{') braceCount++;
                            else if (json[i] == '}') braceCount--;
                            
                            // Checked after every character outside a string. The first character
                            // is the '{' that raises the count to 1, so the loop stops at its
                            // matching '}'.
                            if (braceCount == 0)
                            {
                                objectEnd = i;
                                break;
                            }
                        }
                        
                        taskData.OriginalData = json.Substring(objectStart, objectEnd - objectStart + 1);
                    }
                }
                
                return taskData;
            }
            catch (Exception ex)
            {
                LogService.LogError($"解析任务数据JSON失败: {ex.Message}");
                // Callers treat null as "no data": LoadTaskData returns null and GetTodayTaskData
                // skips the file.
                return null;
            }
        }
        
        /// <summary>
        /// 提取JSON字符串值
        /// </summary>
        private static string ExtractJsonStringValue(string json, string key)
        {
            try
            {
                // Unlike the extractor's version, whitespace after the colon is allowed. There is
                // no escape handling, though: the value ends at the next quote and is returned
                // raw.
                string searchKey = $"\"{key}\":";
                int startIndex = json.IndexOf(searchKey);
                if (startIndex == -1) return "";
                
                startIndex += searchKey.Length;
                while (startIndex < json.Length && char.IsWhiteSpace(json[startIndex]))
                    startIndex++;
                // A non-string value, or no value at all, gives "".
                if (startIndex >= json.Length || json[startIndex] != '"') return "";
                
                startIndex++;
                int endIndex = json.IndexOf("\"", startIndex);
                if (endIndex == -1) return "";
                
                return json.Substring(startIndex, endIndex - startIndex);
            }
            catch
            {
                return "";
            }
        }
        
        /// <summary>
        /// 获取当天的打印任务数据
        /// </summary>
        public static List<TaskDataStorage> GetTodayTaskData()
        {
            // Collects every file saved today. The result is sorted newest first by parsed
            // SaveTime, and an unparseable saveTime became the read time, so such an entry sorts
            // to the top.
            var todayTasks = new List<TaskDataStorage>();
            
            try
            {
                string todayString = DateTime.Now.ToString("yyyyMMdd");
                // Today is the local date matched against the date in the file name, so a file
                // saved just before midnight belongs to the previous day.
                var allFiles = System.IO.Directory.GetFiles(_taskDataDirectory, $"task_*_{todayString}_*.json");
                
                foreach (var file in allFiles)
                {
                    try
                    {
                        string jsonContent = System.IO.File.ReadAllText(file, System.Text.Encoding.UTF8);
                        var taskData = ParseTaskDataFromJson(jsonContent);
                        
                        if (taskData != null)
                        {
                            todayTasks.Add(taskData);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An unreadable file is logged as a warning and skipped; the rest are
                        // still read.
                        LogService.LogWarning($"读取任务数据文件失败 ({System.IO.Path.GetFileName(file)}): {ex.Message}");
                    }
                }
                
                // 按保存时间排序，最新的在前面
                todayTasks.Sort((a, b) => b.SaveTime.CompareTo(a.SaveTime));
            }
            catch (Exception ex)
            {
                LogService.LogError($"获取当天任务数据失败: {ex.Message}");
            }
            
            return todayTasks;
        }
    }
}

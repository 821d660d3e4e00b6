/*
 * Turns a print-task response into PrintTaskInfo records by scanning the JSON text by hand instead
 * of using a JSON library. ExtractTaskInfoList drives the flow. ParseJsonTasks cuts the "data"
 * array into top-level objects, and ParseJsonTask reads id, print_sn, print_type and the text
 * lines of print_content from each one. ConvertToTaskInfo then turns those into display fields and
 * an initial status that depends on the pending-task queue. When saving is on,
 * CreateSingleTaskJson wraps each converted task as a one-task response and TaskDataService writes
 * it, so it can later be loaded by its id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrinterManager.Models;

namespace PrinterManager.Services
{
    /// <summary>
    /// 任务数据提取服务
    /// </summary>
    public class TaskDataExtractor
    {
        /// <summary>
        /// Read only by GetPrinterDisplayName, to find friendly names of managed network printers.
        /// </summary>
        private readonly PrinterDiscoveryService _printerService;

        /// <summary>
        /// The service is stored as given. If it is null, the network-printer lookup throws, and
        /// GetPrinterDisplayName's catch turns that into the unknown-printer label.
        /// </summary>
        public TaskDataExtractor(PrinterDiscoveryService printerService)
        {
            _printerService = printerService;
        }

        /// <summary>
        /// 从JSON数据中提取任务信息列表（支持多个任务），并为每个任务单独保存数据
        /// </summary>
        public List<PrintTaskInfo> ExtractTaskInfoList(string jsonData)
        {
            // Convenience overload that saves every converted task's data.
            return ExtractTaskInfoList(jsonData, true);
        }

        /// <summary>
        /// 从JSON数据中提取任务信息列表（支持多个任务）
        /// </summary>
        /// <param name="jsonData">完整的JSON数据</param>
        /// <param name="saveData">是否为每个任务单独保存数据</param>
        public List<PrintTaskInfo> ExtractTaskInfoList(string jsonData, bool saveData)
        {
            // The catch sits outside the loop, so anything thrown mid-loop ends extraction but
            // keeps the tasks already added to this list.
            var taskList = new List<PrintTaskInfo>();

            try
            {
                var parsedTasks = this.ParseJsonTasks(jsonData);
                foreach (var parsedTask in parsedTasks)
                {
                    var taskInfo = this.ConvertToTaskInfo(parsedTask);
                    // ConvertToTaskInfo returns null when it fails. Such tasks are left out of the
                    // result and no file is written for them.
                    if (taskInfo != null)
                    {
                        taskList.Add(taskInfo);

                        // 为每个任务单独保存原始数据
                        if (saveData)
                        {
                            // Only this task's own object is saved, inside a fresh envelope, so
                            // loading by TaskId gives back exactly this task rather than the whole
                            // batch.
                            var singleTaskJsonData = this.CreateSingleTaskJson(parsedTask, jsonData);
                            // The file name is built from TaskId. A task whose id was missing or
                            // not an integer gets id "0", shares that name prefix with others like
                            // it, and is told apart only by the timestamp.
                            TaskDataService.SaveTaskData(taskInfo.TaskId, singleTaskJsonData);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.LogError("提取任务信息列表失败: " + ex.Message);
            }

            return taskList;
        }

        /// <summary>
        /// 简单的JSON解析方法（不依赖外部库）
        /// </summary>
        private List<ParsedTask> ParseJsonTasks(string jsonData)
        {
            // Every exit returns a list, possibly empty. A null jsonData throws at the first
            // IndexOf, is caught and logged, and gives an empty list.
            var tasks = new List<ParsedTask>();
            
            try
            {
                // 查找data数组的开始位置
                int dataStart = jsonData.IndexOf("\"data\":");
                // Only the first "data": match is used, with the colon directly after the key. If
                // it is absent, the result is empty rather than an error.
                if (dataStart == -1) return tasks;
                
                // 找到data数组的开始括号
                int arrayStart = jsonData.IndexOf("[", dataStart);
                // The opening bracket is the first '[' anywhere after the key. Whitespace between
                // the colon and the bracket is allowed.
                if (arrayStart == -1) return tasks;
                
                // 取整个JSON中最后一个结束括号作为data数组的结束位置
                int arrayEnd = jsonData.LastIndexOf("]");
                // The end is the last ']' in the whole text. In the envelope that
                // CreateSingleTaskJson writes, only scalar fields follow the array, so that
                // bracket is the array's own close.
                if (arrayEnd == -1 || arrayEnd <= arrayStart) return tasks;
                
                // 提取data数组的内容
                string dataArray = jsonData.Substring(arrayStart + 1, arrayEnd - arrayStart - 1);
                
                // 按任务分割：取出最外层的JSON对象
                var taskObjects = SplitJsonObjects(dataArray);
                
                // Each top-level object becomes one task, in array order. An object whose parse
                // throws yields null and is skipped.
                foreach (var taskJson in taskObjects)
                {
                    var parsedTask = ParseJsonTask(taskJson);
                    if (parsedTask != null)
                    {
                        tasks.Add(parsedTask);
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.LogError($"解析JSON任务失败: {ex.Message}");
            }
            
            return tasks;
        }

        /// <summary>
        /// 分割JSON对象数组
        /// </summary>
        private List<string> SplitJsonObjects(string dataArray)
        {
            // Walks the text one character at a time, tracking brace depth and whether it is
            // inside a string, and emits each object whose depth returns to zero. Example:
            // {"a":{"b":1}},{"c":"}"} yields {"a":{"b":1}} and {"c":"}"}; the brace inside the
            // string is not counted and the comma between the objects is dropped.
            var objects = new List<string>();
            var current = new System.Text.StringBuilder();
            int braceCount = 0;
            bool inString = false;
            // Set by a backslash, so an escaped quote such as \" inside a string cannot end it.
            bool escaped = false;
            
            for (int i = 0; i < dataArray.Length; i++)
            {
                char c = dataArray[i];
                
                // The character after a backslash is copied as is and can neither toggle inString
                // nor change the depth.
                if (escaped)
                {
                    current.Append(c);
                    escaped = false;
                    continue;
                }
                
                if (c == '\\')
                {
                    current.Append(c);
                    escaped = true;
                    continue;
                }
                
                if (c == '"')
                {
                    // A quote toggles string state only when it is not escaped. Braces met while
                    // inString is true fall into the branch below and are copied without being
                    // counted.
                    inString = !inString;
                    current.Append(c);
                    continue;
                }
                
                if (inString)
                {
                    current.Append(c);
                    continue;
                }
                
                if (c == '{')
                {
                    // A depth-zero '{' starts a new object, so the buffer is reset and nothing
                    // left over from between objects is carried into it.
                    if (braceCount == 0)
                    {
                        current.Clear();
                    }
                    braceCount++;
                    current.Append(c);
                }
                else if (c == '}')
                {
                    current.Append(c);
                    braceCount--;
                    
                    // Depth back at zero completes an object. An object still open when the input
                    // ends is never added.
                    if (braceCount == 0)
                    {
                        objects.Add(current.ToString());
                        current.Clear();
                    }
                }
                else if (braceCount > 0)
                {
                    // Only characters inside an object are kept. Commas and whitespace between
                    // top-level objects fall through every branch and are dropped.
                    current.Append(c);
                }
            }
            
            return objects;
        }

        /// <summary>
        /// 解析单个JSON任务
        /// </summary>
        private ParsedTask ParseJsonTask(string taskJson)
        {
            try
            {
                // Missing keys leave defaults: 0 for id and print_type, "" for print_sn, and an
                // empty content list. So a task without "id" ends up with Id 0.
                var task = new ParsedTask();
                
                // 提取ID
                task.Id = ExtractJsonIntValue(taskJson, "id");
                
                // 提取print_sn
                task.PrintSn = ExtractJsonStringValue(taskJson, "print_sn");
                
                // 提取print_type
                task.PrintType = ExtractJsonIntValue(taskJson, "print_type");
                
                // 提取print_content中的text字段
                task.PrintContent = ExtractJsonPrintContent(taskJson);
                
                // 保存原始JSON数据
                task.RawJsonData = taskJson;
                
                // RawJsonData keeps the object text exactly as it was cut, escapes and whitespace
                // included, and CreateSingleTaskJson reuses it as is.
                return task;
            }
            catch (Exception ex)
            {
                LogService.LogError($"解析单个JSON任务失败: {ex.Message}");
                // ParseJsonTasks filters this null out.
                return null;
            }
        }

        /// <summary>
        /// 提取print_content中的text值
        /// </summary>
        private List<string> ExtractJsonPrintContent(string taskJson)
        {
            // Returns only the non-empty text values, in array order. Any failure along the way
            // gives the lines collected so far, or none.
            var contents = new List<string>();
            
            try
            {
                // 查找print_content字段
                int contentStart = taskJson.IndexOf("\"print_content\":");
                // The colon must follow the key directly, as in ParseJsonTasks.
                if (contentStart == -1) return contents;
                
                // 找到print_content数组的开始
                int arrayStart = taskJson.IndexOf("[", contentStart);
                if (arrayStart == -1) return contents;
                
                // 找到匹配的结束括号，考虑嵌套数组
                int arrayEnd = FindJsonMatchingBracket(taskJson, arrayStart);
                // Unlike the data array in ParseJsonTasks, the end here is the matching bracket,
                // so nested arrays and brackets inside strings do not cut the content short. -1
                // means the array never closes, and no lines are returned.
                if (arrayEnd == -1) return contents;
                
                string contentArray = taskJson.Substring(arrayStart + 1, arrayEnd - arrayStart - 1);
                
                // 分割每个content对象
                var contentObjects = SplitJsonContentObjects(contentArray);
                
                foreach (var contentObj in contentObjects)
                {
                    // "text" is looked up inside each content object separately, so each object
                    // contributes at most one line.
                    var text = ExtractJsonStringValue(contentObj, "text");
                    // Empty or missing text is skipped. The list's indexes therefore need not
                    // match the positions of the content objects, and index 0 is the first
                    // non-empty line that ExtractPrintType uses.
                    if (!string.IsNullOrEmpty(text))
                    {
                        contents.Add(text);
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.LogError($"提取打印内容失败: {ex.Message}");
            }
            
            return contents;
        }

        /// <summary>
        /// 查找匹配的JSON括号位置
        /// </summary>
        private int FindJsonMatchingBracket(string text, int startPos)
        {
            // startPos is expected to hold the opening '[', which raises the count to 1. The index
            // returned is the bracket that brings the count back to zero. Example: in [1,[2],"]"]
            // from 0, the counts go 1, 2, 1, the quoted ']' is skipped, and the final ']' at index
            // 10 is returned.
            int bracketCount = 0;
            bool inString = false;
            bool escaped = false;
            
            for (int i = startPos; i < text.Length; i++)
            {
                char c = text[i];
                
                // Backslashes are honoured even outside strings; the character after one is
                // skipped entirely.
                if (escaped)
                {
                    escaped = false;
                    continue;
                }
                
                if (c == '\\')
                {
                    escaped = true;
                    continue;
                }
                
                if (c == '"')
                {
                    inString = !inString;
                    continue;
                }
                
                if (inString) continue;
                
                // Only square brackets are counted; braces do not affect the match.
                if (c == '[')
                {
                    bracketCount++;
                }
                else if (c == ']')
                {
                    bracketCount--;
                    if (bracketCount == 0)
                    {
                        return i;
                    }
                }
            }
            
            // -1 when the text ends before the brackets balance.
            return -1;
        }

        /// <summary>
        /// 分割content对象
        /// </summary>
        private List<string> SplitJsonContentObjects(string contentArray)
        {
            // Uses the same scanning rules as SplitJsonObjects, applied to the body of the
            // print_content array. Each returned string is one content object.
            var objects = new List<string>();
            var current = new System.Text.StringBuilder();
            int braceCount = 0;
            bool inString = false;
            bool escaped = false;
            
            for (int i = 0; i < contentArray.Length; i++)
            {
                char c = contentArray[i];
                
                if (escaped)
                {
                    current.Append(c);
                    escaped = false;
                    continue;
                }
                
                if (c == '\\')
                {
                    current.Append(c);
                    escaped = true;
                    continue;
                }
                
                if (c == '"')
                {
                    inString = !inString;
                    current.Append(c);
                    continue;
                }
                
                if (inString)
                {
                    current.Append(c);
                    continue;
                }
                
                if (c == '{')
                {
                    if (braceCount == 0)
                    {
                        current.Clear();
                    }
                    braceCount++;
                    current.Append(c);
                }
                else if (c == '}')
                {
                    current.Append(c);
                    braceCount--;
                    
                    if (braceCount == 0)
                    {
                        objects.Add(current.ToString());
                        current.Clear();
                    }
                }
                else if (braceCount > 0)
                {
                    current.Append(c);
                }
            }
            
            return objects;
        }

        /// <summary>
        /// 从JSON字符串中提取字符串值
        /// </summary>
        private string ExtractJsonStringValue(string json, string key)
        {
            try
            {
                // The opening quote must follow the colon directly, so "text": "x" with a space
                // gives "". The first occurrence anywhere in json wins, including one inside a
                // nested object.
                string searchKey = $"\"{key}\":\"";
                int startIndex = json.IndexOf(searchKey);
                if (startIndex == -1) return "";
                
                startIndex += searchKey.Length;
                // 跳过转义字符找到结束引号，再还原转义
                int endIndex = startIndex;
                // A backslash skips the next character so an escaped quote does not end the value.
                // Example: a\"b" stops at the quote after b and gives the raw text a\"b, which
                // unescapes to a"b.
                while (endIndex < json.Length && json[endIndex] != '"')
                    endIndex += json[endIndex] == '\\' ? 2 : 1;
                // No closing quote before the end gives "".
                if (endIndex >= json.Length) return "";
                
                return System.Text.RegularExpressions.Regex.Unescape(json.Substring(startIndex, endIndex - startIndex));
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 从JSON字符串中提取整数值
        /// </summary>
        private int ExtractJsonIntValue(string json, string key)
        {
            try
            {
                // The value runs from the colon to the next comma or closing brace and is trimmed,
                // so whitespace is allowed. Example: "print_type": 2} gives " 2", trimmed to 2.
                string searchKey = $"\"{key}\":";
                int startIndex = json.IndexOf(searchKey);
                if (startIndex == -1) return 0;
                
                startIndex += searchKey.Length;
                
                // 值到下一个逗号或右花括号为止
                int commaIndex = json.IndexOf(",", startIndex);
                int braceIndex = json.IndexOf("}", startIndex);
                // The earlier of the two delimiters ends the value; a delimiter that is missing
                // counts as int.MaxValue so it never wins.
                int endIndex = Math.Min(commaIndex == -1 ? int.MaxValue : commaIndex,
                                        braceIndex == -1 ? int.MaxValue : braceIndex);
                
                // Neither delimiter exists after the key, so there is no value to read.
                if (endIndex == int.MaxValue) return 0;
                
                string valueStr = json.Substring(startIndex, endIndex - startIndex).Trim();
                // Anything that is not a plain integer gives 0, including quoted numbers. Example:
                // "id":"17" yields the text "17" with its quotes, TryParse fails, and the result
                // is 0.
                return int.TryParse(valueStr, out int result) ? result : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 将解析的任务转换为PrintTaskInfo对象
        /// </summary>
        private PrintTaskInfo ConvertToTaskInfo(ParsedTask task)
        {
            try
            {
                var taskInfo = new PrintTaskInfo();
                // The one parsed id supplies both the sequence number and the string TaskId used
                // to name saved files.
                taskInfo.SequenceNumber = task.Id;
                taskInfo.TaskId = task.Id.ToString();
                // PrintTime is the moment of extraction; the payload carries no time for it.
                taskInfo.PrintTime = DateTime.Now;
                
                // 确定打印机显示名称
                taskInfo.PrinterName = this.GetPrinterDisplayName(task.PrintSn, task.PrintType);
                
                // 提取打印类型和订单号
                taskInfo.PrintType = this.ExtractPrintType(task.PrintContent);
                // Order number and channel are found by independent passes over the same text
                // lines.
                taskInfo.OrderNumber = this.ExtractOrderNumber(task.PrintContent);
                taskInfo.OrderChannel = this.ExtractOrderChannel(task.PrintContent);
                
                // 根据打印机是否已有待处理任务，设置初始状态
                if (task.PrintType == 2) // USB打印机
                {
                    // 检查USB打印机是否有待处理任务
                    var hasPendingTasks = PendingTaskManager.Instance.HasPendingTasks(task.PrintSn);
                    // For print types 1 and 2, a printer identified by print_sn that already has
                    // pending tasks gets this task as WaitingForPrinter; otherwise it starts as
                    // Processing.
                    if (hasPendingTasks)
                    {
                        taskInfo.Status = "等待打印机在线";
                        taskInfo.ProcessStatus = TaskProcessStatus.WaitingForPrinter;
                    }
                    else
                    {
                        taskInfo.Status = "处理中";
                        taskInfo.ProcessStatus = TaskProcessStatus.Processing;
                    }
                }
                else if (task.PrintType == 1) // 网口打印机
                {
                    // 检查网口打印机是否有待处理任务
                    var hasPendingTasks = PendingTaskManager.Instance.HasPendingTasks(task.PrintSn);
                    if (hasPendingTasks)
                    {
                        taskInfo.Status = "等待打印机在线";
                        taskInfo.ProcessStatus = TaskProcessStatus.WaitingForPrinter;
                    }
                    else
                    {
                        taskInfo.Status = "处理中";
                        taskInfo.ProcessStatus = TaskProcessStatus.Processing;
                    }
                }
                else
                {
                    // Any other print type starts as Processing without consulting the pending
                    // queue.
                    taskInfo.Status = "处理中";
                    taskInfo.ProcessStatus = TaskProcessStatus.Processing;
                }
                
                // 初始化重打印次数
                taskInfo.ReprintCount = 0;
                
                return taskInfo;
            }
            catch (Exception ex)
            {
                LogService.LogError($"转换任务信息失败: {ex.Message}");
                // The caller drops null results, so a failed conversion loses only this task.
                return null;
            }
        }

        /// <summary>
        /// 获取打印机显示名称
        /// </summary>
        private string GetPrinterDisplayName(string printSn, int printType)
        {
            try
            {
                // For type 1, print_sn is compared with the IP addresses of managed network
                // printers, and the first match's Name is used; with no match a generic network
                // label is returned. Type 2 returns print_sn unchanged, which may be "". Other
                // types, and any exception, give the unknown-printer label.
                if (printType == 1) // 网口打印机
                {
                    // 尝试从已发现的打印机中获取友好名称
                    var networkPrinters = this._printerService.GetManagedPrinters();
                    var printer = networkPrinters.FirstOrDefault(p => 
                        p.Type == PrinterType.Network && p.IPAddress == printSn);
                    
                    return printer != null ? printer.Name : "网口打印机";
                }
                else if (printType == 2) // USB打印机
                {
                    // USB打印机直接使用printSn作为名称
                    return printSn;
                }
                else
                {
                    return "未知打印机";
                }
            }
            catch
            {
                return "未知打印机";
            }
        }

        /// <summary>
        /// 提取打印类型
        /// </summary>
        private string ExtractPrintType(List<string> printContent)
        {
            try
            {
                // The first text line, trimmed, is the type label. No lines at all, or a first
                // line of only whitespace, gives the unknown-type label.
                if (printContent.Count > 0)
                {
                    var firstContent = printContent[0].Trim();
                    return string.IsNullOrEmpty(firstContent) ? "未知类型" : firstContent;
                }
                return "未知类型";
            }
            catch
            {
                return "未知类型";
            }
        }

        /// <summary>
        /// 提取订单号（优先取餐号，如果没有则取桌台号）
        /// </summary>
        private string ExtractOrderNumber(List<string> printContent)
        {
            try
            {
                // Every line is checked against both keywords. A later matching line overwrites an
                // earlier value, and one line can set both.
                string pickupNumber = "";
                string tableNumber = "";
                
                foreach (var content in printContent)
                {
                    var trimmedContent = content.Trim();
                    
                    // 查找取餐号
                    if (trimmedContent.Contains("取餐号"))
                    {
                        var colonIndex = trimmedContent.IndexOf(":");
                        // Only the ASCII ':' is searched for, and only text after the first one is
                        // taken. The colon must not be the line's last character.
                        if (colonIndex != -1 && colonIndex < trimmedContent.Length - 1)
                        {
                            pickupNumber = trimmedContent.Substring(colonIndex + 1).Trim();
                        }
                    }
                    
                    // 查找桌台号
                    if (trimmedContent.Contains("桌台"))
                    {
                        var colonIndex = trimmedContent.IndexOf(":");
                        if (colonIndex != -1 && colonIndex < trimmedContent.Length - 1)
                        {
                            tableNumber = trimmedContent.Substring(colonIndex + 1).Trim();
                        }
                    }
                }
                
                // 返回值：取餐号/桌台号 或 仅取餐号 或 仅桌台号 或 无
                if (!string.IsNullOrEmpty(pickupNumber) && !string.IsNullOrEmpty(tableNumber))
                {
                    // Example: the lines "取餐号:A12" and "桌台: 5" give "A12" and "5", joined as
                    // "A12/5". With only one of them found, that one alone is returned.
                    return pickupNumber + "/" + tableNumber;
                }
                else if (!string.IsNullOrEmpty(pickupNumber))
                {
                    return pickupNumber;
                }
                else if (!string.IsNullOrEmpty(tableNumber))
                {
                    return tableNumber;
                }
                else
                {
                    return "无";
                }
            }
            catch
            {
                return "无";
            }
        }

        /// <summary>
        /// 提取下单渠道
        /// </summary>
        private string ExtractOrderChannel(List<string> printContent)
        {
            try
            {
                // The first line that contains the keyword and has text after its first ASCII
                // colon wins. A keyword line without a usable colon is skipped and the search goes
                // on.
                foreach (var content in printContent)
                {
                    var trimmedContent = content.Trim();
                    
                    // 查找下单渠道
                    if (trimmedContent.Contains("下单渠道"))
                    {
                        var colonIndex = trimmedContent.IndexOf(":");
                        if (colonIndex != -1 && colonIndex < trimmedContent.Length - 1)
                        {
                            return trimmedContent.Substring(colonIndex + 1).Trim();
                        }
                    }
                }
                
                return "无";
            }
            catch
            {
                return "无";
            }
        }

        /// <summary>
        /// 创建包含单个任务的JSON数据
        /// </summary>
        private string CreateSingleTaskJson(ParsedTask task, string originalJsonData)
        {
            try
            {
                // 使用存储的原始任务JSON
                if (string.IsNullOrEmpty(task.RawJsonData))
                {
                    // Without raw text, the whole original batch is saved under this task's id.
                    LogService.LogWarning($"任务ID {task.Id} 缺少原始JSON数据");
                    return originalJsonData;
                }
                
                // 构建完整的JSON
                var result = new System.Text.StringBuilder();
                // The envelope matches the shape that ParseJsonTasks reads: the raw object is the
                // only "data" element, total is 1, trace_id is empty, and now is the current Unix
                // time in seconds.
                result.AppendLine("{");
                result.AppendLine("  \"trace_id\": \"\",");
                result.AppendLine("  \"code\": 200,");
                result.AppendLine("  \"msg\": \"success\",");
                result.AppendLine("  \"data\": [");
                // The raw object is inserted verbatim between the array brackets.
                result.AppendLine("    " + task.RawJsonData);
                result.AppendLine("  ],");
                result.AppendLine("  \"total\": 1,");
                result.AppendLine($"  \"now\": {DateTimeOffset.Now.ToUnixTimeSeconds()}");
                result.AppendLine("}");
                
                return result.ToString();
            }
            catch (Exception ex)
            {
                LogService.LogError($"为任务ID {task.Id} 创建单独JSON失败: {ex.Message}");
                // 如果创建失败，返回原始完整JSON
                return originalJsonData;
            }
        }
    }

    /// <summary>
    /// 简单的任务数据类（因为我们不使用Newtonsoft.Json）
    /// </summary>
    public class ParsedTask
    {
        /// <summary>
        /// Filled by ParseJsonTask. Missing keys leave Id and PrintType at 0 and PrintSn as "".
        /// </summary>
        public int Id { get; set; }
        public string PrintSn { get; set; }
        public int PrintType { get; set; }
        /// <summary>
        /// Only non-empty text values, in content order.
        /// </summary>
        public List<string> PrintContent { get; set; }
        /// <summary>
        /// The object's text exactly as it was cut from the data array.
        /// </summary>
        public string RawJsonData { get; set; }
        
        public ParsedTask()
        {
            // Created up front so the content helpers can iterate without a null check, even when
            // nothing was extracted.
            PrintContent = new List<string>();
        }
    }
}

/*
 * Reads a JSON payload of print jobs with hand-written character scanners instead of a JSON
 * library, turns each job into an ESC/POS byte stream, and sends it to a USB printer through
 * ESCPOSPrinter or to a network printer over raw TCP. ProcessPrintTasks parses the batch, and
 * ProcessSingleTask picks the printer, prints, and reports each outcome through
 * OnTaskStatusUpdated. Jobs whose printer is offline are parked in PendingTaskManager under their
 * print_sn, together with their JSON. ProcessPendingTasks drains those jobs later, and a 5-second
 * timer started in the constructor does this for reachable network printers. SetUSBPrinterMonitor
 * is optional, and without it USB jobs are printed with no online check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrinterManager.Models;

namespace PrinterManager.Services
{
    /// <summary>
    /// 打印任务处理服务
    /// </summary>
    public class PrintTaskProcessor
    {
        /// <summary>
        /// Queried on every lookup by FindUSBPrinter, FindNetworkPrinter and RetryNetworkPrinters,
        /// so changes to the managed printer list take effect on the next task or timer tick.
        /// </summary>
        private PrinterDiscoveryService _printerService;
        /// <summary>
        /// Used only for USB sends in ExecutePrintTask; network output goes over a TcpClient opened
        /// in this class.
        /// </summary>
        private ESCPOSPrinter _escposPrinter;
        /// <summary>
        /// Stays null until SetUSBPrinterMonitor is called; while it is null, ProcessSingleTask
        /// skips the USB online check and prints directly.
        /// </summary>
        private USBPrinterMonitor _usbPrinterMonitor; // 添加USB打印机监控引用
        /// <summary>
        /// Fires RetryNetworkPrinters on a thread-pool thread every 5 seconds until Dispose; it
        /// runs alongside whatever thread calls ProcessPrintTasks.
        /// </summary>
        private System.Threading.Timer _networkRetryTimer; // 网口打印机重试定时器

        // 事件：任务状态更新
        public event Action<string, TaskProcessStatus, string> OnTaskStatusUpdated;

        /// <summary>
        /// The retry timer starts here with a 5-second first delay, so polling can begin before
        /// SetUSBPrinterMonitor is called or any task arrives; printerService must be usable by
        /// then, because the callback queries it on every tick.
        /// </summary>
        public PrintTaskProcessor(PrinterDiscoveryService printerService)
        {
            // Not null-checked; a null service only shows up later as exceptions logged by the
            // lookups and the retry callback.
            _printerService = printerService;
            _escposPrinter = new ESCPOSPrinter();
            // Due time and period are both 5 seconds; System.Threading.Timer does not wait for one
            // callback to finish before starting the next.
            _networkRetryTimer = new System.Threading.Timer(RetryNetworkPrinters, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// 设置USB打印机监控服务引用
        /// </summary>
        public void SetUSBPrinterMonitor(USBPrinterMonitor usbPrinterMonitor)
        {
            // Can be called at any time and replaces any earlier reference; passing null turns the
            // USB online check off again.
            _usbPrinterMonitor = usbPrinterMonitor;
        }

        /// <summary>
        /// 处理打印任务JSON数据
        /// </summary>
        /// <param name="jsonData">打印任务JSON数据</param>
        public void ProcessPrintTasks(string jsonData)
        {
            // Errors that escape the steps below are logged and not rethrown; ProcessSingleTask
            // catches its own exceptions, so one failing task does not stop the rest of the batch.
            try
            {
                // 计算打印任务数量用于日志
                int taskCount = CountPrintTasks(jsonData);
                // The count is used only for this log line and is found by a separate scan; a
                // payload with no "data" array or no objects logs nothing and yields an empty task
                // list.
                if (taskCount > 0)
                {
                    LogService.LogPrintTask($"收到{taskCount}个打印任务");
                }
                
                // 解析打印任务
                List<PrintTask> tasks = ParsePrintTasks(jsonData);
                
                // 逐个处理打印任务
                foreach (var task in tasks)
                {
                    // Every task gets the whole batch payload, so each task from this batch that
                    // ends up parked stores the same multi-task JSON string.
                    ProcessSingleTask(task, jsonData);
                }
            }
            catch (Exception ex)
            {
                LogService.LogError($"处理打印任务失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 计算打印任务数量
        /// </summary>
        /// <param name="jsonData">JSON数据</param>
        /// <returns>任务数量</returns>
        private int CountPrintTasks(string jsonData)
        {
            // Scans the data array with the same string and escape rules as SplitTaskObjects and
            // counts each time brace depth returns to zero. Example: {"a":"}"},{"b":{"c":1}} gives
            // 2, because the quoted brace is ignored and the nested object only brings depth from
            // 2 back to 1.
            try
            {
                // 提取data数组
                string dataArray = ExtractDataArray(jsonData);
                if (string.IsNullOrEmpty(dataArray))
                {
                    return 0;
                }

                // 计算花括号对的数量来确定任务数量
                int taskCount = 0;
                // Only braces outside string literals change the depth, and a task is counted on
                // each closing brace that brings depth back to zero.
                int braceDepth = 0;
                bool inString = false;
                bool escapeNext = false;

                // A backslash skips the next character whether or not it is inside a string, so an
                // escaped quote never toggles inString.
                for (int i = 0; i < dataArray.Length; i++)
                {
                    char c = dataArray[i];

                    if (escapeNext)
                    {
                        escapeNext = false;
                        continue;
                    }

                    if (c == '\\')
                    {
                        escapeNext = true;
                        continue;
                    }

                    // Quote characters flip inString, and while inString is set every brace is
                    // passed over.
                    if (c == '"')
                    {
                        inString = !inString;
                        continue;
                    }

                    if (inString)
                    {
                        continue;
                    }

                    if (c == '{')
                    {
                        braceDepth++;
                    }
                    else if (c == '}')
                    {
                        // Depth can drop below zero on an unmatched closing brace; after that,
                        // later objects no longer bring it back to zero and are not counted.
                        braceDepth--;
                        if (braceDepth == 0)
                        {
                            taskCount++;
                        }
                    }
                }

                return taskCount;
            }
            catch (Exception ex)
            {
                LogService.LogError($"计算打印任务数量失败: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// 解析打印任务JSON
        /// </summary>
        /// <param name="jsonData">JSON数据</param>
        /// <returns>打印任务列表</returns>
        private List<PrintTask> ParsePrintTasks(string jsonData)
        {
            // Always returns a list and never null: it is empty when "data" or its brackets are
            // missing, and tasks added before an exception are still returned.
            var tasks = new List<PrintTask>();
            
            try
            {
                // 简单的JSON解析（不依赖第三方库）
                // 这里使用简单的字符串解析方式，实际项目中建议使用JSON库
                
                // 提取data数组
                string dataArray = ExtractDataArray(jsonData);
                if (string.IsNullOrEmpty(dataArray))
                    return tasks;
                
                // 分割任务对象
                var taskObjects = SplitTaskObjects(dataArray);
                
                foreach (var taskJson in taskObjects)
                {
                    var task = ParseSingleTask(taskJson);
                    // ParseSingleTask returns null only when its own parsing threw; such tasks are
                    // dropped after that method logs them.
                    if (task != null)
                    {
                        tasks.Add(task);
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.LogError($"解析打印任务JSON失败: {ex.Message}");
            }
            
            return tasks;
        }
        
        /// <summary>
        /// 提取data数组
        /// </summary>
        /// <param name="jsonData">完整JSON数据</param>
        /// <returns>data数组内容</returns>
        private string ExtractDataArray(string jsonData)
        {
            // 查找 "data": [ 的位置
            int dataStart = jsonData.IndexOf("\"data\":");
            // The key must appear exactly as "data": with no space before the colon; otherwise the
            // payload is treated as having no tasks.
            if (dataStart == -1)
                return "";
            
            // 找到数组开始的 [
            int arrayStart = jsonData.IndexOf("[", dataStart);
            // Takes the first '[' after the key, which may be further along if the value is not an
            // array.
            if (arrayStart == -1)
                return "";
            
            // 找到数组结束的 ]
            int arrayEnd = jsonData.LastIndexOf("]");
            // The array is taken to end at the last ']' in the whole payload, not at the bracket
            // matching arrayStart; anything between the two is passed on as part of the array.
            if (arrayEnd == -1 || arrayEnd <= arrayStart)
                return "";
            
            // 提取数组内容
            return jsonData.Substring(arrayStart + 1, arrayEnd - arrayStart - 1);
        }
        
        /// <summary>
        /// 分割任务对象
        /// </summary>
        /// <param name="dataArray">data数组内容</param>
        /// <returns>任务对象列表</returns>
        private List<string> SplitTaskObjects(string dataArray)
        {
            // Returns the exact text of each top-level {...} in order, including nested objects
            // and arrays; commas and whitespace between objects are dropped, and an unclosed
            // trailing object is never added.
            var tasks = new List<string>();
            
            // 使用更智能的解析方式，正确处理嵌套的JSON对象
            int braceDepth = 0;
            // One builder is reused for every object and is cleared both when an object starts and
            // after it is stored.
            var currentTask = new System.Text.StringBuilder();
            bool inString = false;
            bool escapeNext = false;
            
            for (int i = 0; i < dataArray.Length; i++)
            {
                char c = dataArray[i];
                
                // 处理转义字符
                if (escapeNext)
                {
                    // An escaped character is kept as written, because ExtractStringValue later
                    // unescapes values itself.
                    currentTask.Append(c);
                    escapeNext = false;
                    continue;
                }
                
                if (c == '\\')
                {
                    currentTask.Append(c);
                    escapeNext = true;
                    continue;
                }
                
                // 处理字符串内的内容（不解析其中的花括号）
                if (c == '"')
                {
                    // Quotes and string contents are appended at any depth, including depth 0
                    // between objects.
                    inString = !inString;
                    currentTask.Append(c);
                    continue;
                }
                
                if (inString)
                {
                    currentTask.Append(c);
                    continue;
                }
                
                // 处理花括号（只在非字符串状态下处理）
                if (c == '{')
                {
                    // Clearing at depth 0 discards characters that the escape and string branches
                    // appended between objects, so each stored object starts at its own '{'.
                    if (braceDepth == 0)
                    {
                        // 开始新的任务对象
                        currentTask.Clear();
                    }
                    braceDepth++;
                    currentTask.Append(c);
                }
                else if (c == '}')
                {
                    currentTask.Append(c);
                    braceDepth--;
                    
                    // Returning to depth 0 closes one top-level object. Example: {"p":[{"x":1}]}
                    // goes 1, 2, 1, 0 and is stored once, at its final brace.
                    if (braceDepth == 0)
                    {
                        // 任务对象结束，添加到列表
                        tasks.Add(currentTask.ToString());
                        currentTask.Clear();
                    }
                }
                else if (braceDepth > 0)
                {
                    // Characters outside braces that are neither quotes nor escapes are appended
                    // only while inside an object, which is how separators are dropped.
                    currentTask.Append(c);
                }
            }
            
            return tasks;
        }
        
        /// <summary>
        /// 解析单个任务
        /// </summary>
        /// <param name="taskJson">任务JSON字符串</param>
        /// <returns>打印任务对象</returns>
        private PrintTask ParseSingleTask(string taskJson)
        {
            // Each key is found by its first occurrence anywhere in the object text, nested
            // print_content items included, so results depend on key order when an item uses the
            // same key name. Missing keys give 0 or "" and do not fail; a missing print_type is 0
            // and is later rejected as unsupported.
            try
            {
                var task = new PrintTask();
                
                // 解析基本字段
                task.Id = ExtractIntValue(taskJson, "id");
                task.PrintSn = ExtractStringValue(taskJson, "print_sn");
                task.PrintType = ExtractIntValue(taskJson, "print_type");
                task.PrintNum = ExtractIntValue(taskJson, "print_num");
                
                // 解析打印内容数组
                task.PrintContent = ParsePrintContent(taskJson);
                
                // The task is returned even when print_content is absent or empty; it then prints
                // only the init sequence and the paper cut.
                return task;
            }
            catch (Exception ex)
            {
                LogService.LogError($"解析单个任务失败: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// 解析打印内容数组
        /// </summary>
        /// <param name="taskJson">任务JSON</param>
        /// <returns>打印内容列表</returns>
        private List<PrintContentItem> ParsePrintContent(string taskJson)
        {
            // Uses FindMatchingBracket instead of the last ']' because the task object can hold
            // further arrays after print_content. Example:
            // "print_content":[{"text":"[x]"}],"tags":[] ends at the ']' after the object, and the
            // quoted "[x]" is skipped.
            var items = new List<PrintContentItem>();
            
            try
            {
                // 查找 "print_content": [ 的位置
                int contentStart = taskJson.IndexOf("\"print_content\":");
                // Needs the exact "print_content": form with no space before the colon; without it
                // the task has no items.
                if (contentStart == -1)
                    return items;
                
                // 查找第一个 [
                int arrayStart = taskJson.IndexOf("[", contentStart);
                if (arrayStart == -1)
                    return items;
                
                // 查找匹配的 ]
                int arrayEnd = FindMatchingBracket(taskJson, arrayStart);
                // An unbalanced array gives -1, and the task keeps an empty item list instead of
                // failing.
                if (arrayEnd == -1)
                    return items;
                
                // 提取数组内容
                string contentArray = taskJson.Substring(arrayStart + 1, arrayEnd - arrayStart - 1);
                
                // 分割内容对象
                var contentObjects = SplitContentObjects(contentArray);
                
                foreach (var contentJson in contentObjects)
                {
                    // ParseContentItem returns null for the "[]" marker and for items whose
                    // parsing threw; both are left out of the list.
                    var item = ParseContentItem(contentJson);
                    if (item != null)
                    {
                        items.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.LogError($"解析打印内容失败: {ex.Message}");
            }
            
            return items;
        }
        
        /// <summary>
        /// 查找匹配的括号
        /// </summary>
        /// <param name="text">文本</param>
        /// <param name="startPos">开始位置</param>
        /// <returns>匹配的结束位置</returns>
        private int FindMatchingBracket(string text, int startPos)
        {
            // startPos must point at the opening '[' itself so that depth becomes 1 on the first
            // character; only square brackets are counted, and braces are ignored.
            int depth = 0;
            bool inString = false;
            bool escapeNext = false;
            
            for (int i = startPos; i < text.Length; i++)
            {
                char c = text[i];
                
                // 处理转义字符
                if (escapeNext)
                {
                    escapeNext = false;
                    continue;
                }
                
                // A backslash skips the next character so that escaped quotes inside strings do
                // not end the string early.
                if (c == '\\')
                {
                    escapeNext = true;
                    continue;
                }
                
                // 处理字符串
                if (c == '"')
                {
                    inString = !inString;
                    continue;
                }
                
                if (inString)
                    continue;
                
                // 处理括号
                if (c == '[')
                {
                    depth++;
                }
                else if (c == ']')
                {
                    depth--;
                    if (depth == 0)
                    {
                        // Returns the index of the first unquoted ']' that brings depth back to
                        // zero, which is the bracket matching startPos.
                        return i;
                    }
                }
            }
            
            // Reached when the text ends first, meaning the brackets never balance from startPos.
            return -1;
        }
        
        /// <summary>
        /// 分割任务内容对象
        /// </summary>
        /// <param name="contentArray">打印内容数组</param>
        /// <returns>内容对象列表</returns>
        private List<string> SplitContentObjects(string contentArray)
        {
            // Splits the print_content array text into top-level objects with the same scanner as
            // SplitTaskObjects, and also emits a literal "[]" marker for nested arrays met between
            // objects.
            var objects = new List<string>();
            
            // 使用更智能的解析方式，正确处理嵌套的JSON对象
            int braceDepth = 0;
            var currentObject = new System.Text.StringBuilder();
            bool inString = false;
            bool escapeNext = false;
            
            for (int i = 0; i < contentArray.Length; i++)
            {
                char c = contentArray[i];
                
                // 处理转义字符
                if (escapeNext)
                {
                    // Escaped characters are kept with their backslash so that ExtractStringValue
                    // can unescape them later.
                    currentObject.Append(c);
                    escapeNext = false;
                    continue;
                }
                
                if (c == '\\')
                {
                    currentObject.Append(c);
                    escapeNext = true;
                    continue;
                }
                
                // 处理字符串内的内容（不解析其中的花括号）
                if (c == '"')
                {
                    // Quotes and string contents are appended at any depth, so braces inside text
                    // such as "{total}" do not split objects.
                    inString = !inString;
                    currentObject.Append(c);
                    continue;
                }
                
                if (inString)
                {
                    currentObject.Append(c);
                    continue;
                }
                
                // 处理花括号（只在非字符串状态下处理）
                if (c == '{')
                {
                    if (braceDepth == 0)
                    {
                        // Drops characters left over from strings or escapes seen between objects
                        // before a new object starts.
                        currentObject.Clear();
                    }
                    braceDepth++;
                    currentObject.Append(c);
                }
                else if (c == '}')
                {
                    currentObject.Append(c);
                    braceDepth--;
                    
                    if (braceDepth == 0)
                    {
                        // Each complete top-level object becomes one entry, in array order, which
                        // is also print order.
                        objects.Add(currentObject.ToString());
                        currentObject.Clear();
                    }
                }
                else if (braceDepth > 0)
                {
                    currentObject.Append(c);
                }
                else if (c == '[' && currentObject.Length == 0)
                {
                    // 处理空数组情况
                    objects.Add("[]");
                }
            }
            
            return objects;
        }
        
        /// <summary>
        /// 解析内容项
        /// </summary>
        /// <param name="contentJson">内容JSON字符串</param>
        /// <returns>打印内容项</returns>
        private PrintContentItem ParseContentItem(string contentJson)
        {
            // 跳过空数组项
            if (contentJson == "[]")
            {
                // The marker from SplitContentObjects stands for a nested array, not a printable
                // item, so it is dropped here.
                return null;
            }
            
            try
            {
                // Missing keys default to 0 or "". An item with no "type" therefore has Type 0,
                // and GenerateESCPOSCommands skips it because only types 1 and 3 are handled.
                var item = new PrintContentItem();
                
                // 解析各个字段
                item.Bold = ExtractIntValue(contentJson, "bold");
                item.Text = ExtractStringValue(contentJson, "text");
                item.Type = ExtractIntValue(contentJson, "type");
                item.Align = ExtractIntValue(contentJson, "align");
                item.Underline = ExtractIntValue(contentJson, "underline");
                item.WidthEnlarge = ExtractIntValue(contentJson, "widthEnlarge");
                item.HeightEnlarge = ExtractIntValue(contentJson, "heightEnlarge");
                item.Size = ExtractIntValue(contentJson, "size");
                item.Level = ExtractIntValue(contentJson, "level");
                
                // 对于空内容的项目，仍然保留，因为可能是空行或图片项
                return item;
            }
            catch
            {
                // Any exception, including one from Regex.Unescape in ExtractStringValue, drops
                // only this item and is not logged.
                return null;
            }
        }
        
        /// <summary>
        /// 提取字符串值
        /// </summary>
        /// <param name="json">JSON字符串</param>
        /// <param name="key">键名</param>
        /// <returns>字符串值</returns>
        private string ExtractStringValue(string json, string key)
        {
            // Matches only "key":" with no whitespace around the colon and a quoted value; "text":
            // "x" or a non-string value yields "". The leading quote keeps a key such as "subtext"
            // from matching "text".
            string pattern = "\"" + key + "\":\"";
            int start = json.IndexOf(pattern);
            if (start == -1)
                return "";
            
            start += pattern.Length;
            // 跳过转义字符找到结束引号，再还原转义（\" \\ \n \uXXXX 等）
            int end = start;
            // A backslash jumps two characters, so an escaped quote does not end the value.
            // Example: "text":"a\"b" stops at the final quote, and the raw value a\"b unescapes to
            // a"b.
            while (end < json.Length && json[end] != '"')
                end += json[end] == '\\' ? 2 : 1;
            // A value with no closing quote yields "" instead of a partial string.
            if (end >= json.Length)
                return "";
            
            // Regex.Unescape reverses the escapes kept by the splitters; any exception it throws
            // goes to the catch in ParseContentItem or ParseSingleTask.
            return System.Text.RegularExpressions.Regex.Unescape(json.Substring(start, end - start));
        }
        
        /// <summary>
        /// 提取整数值
        /// </summary>
        /// <param name="json">JSON字符串</param>
        /// <param name="key">键名</param>
        /// <returns>整数值</returns>
        private int ExtractIntValue(string json, string key)
        {
            // Unlike ExtractStringValue, this allows whitespace after the colon. It reads a run of
            // digits and minus signs, then uses int.TryParse; anything that does not parse gives
            // 0. Examples: 2.5 gives 2, "3" in quotes gives 0, true or null gives 0, and a value
            // beyond int range gives 0.
            string pattern = "\"" + key + "\":";
            int start = json.IndexOf(pattern);
            if (start == -1)
                return 0;
            
            start += pattern.Length;
            
            // 跳过空格
            while (start < json.Length && char.IsWhiteSpace(json[start]))
                start++;
            
            // A key at the very end of the text with no value gives 0.
            if (start >= json.Length)
                return 0;
            
            // 提取数字
            var numStr = new System.Text.StringBuilder();
            for (int i = start; i < json.Length; i++)
            {
                char c = json[i];
                // A minus sign is accepted anywhere in the run, so 1-2 is collected whole, fails
                // to parse and gives 0.
                if (char.IsDigit(c) || c == '-')
                {
                    numStr.Append(c);
                }
                else
                {
                    break;
                }
            }
            
            if (int.TryParse(numStr.ToString(), out int result))
                return result;
            
            return 0;
        }
        
        /// <summary>
        /// 处理单个打印任务
        /// </summary>
        /// <param name="task">打印任务</param>
        private void ProcessSingleTask(PrintTask task)
        {
            // Passes no original payload, so a task parked from this overload stores JSON rebuilt
            // by CreateSingleTaskJsonFromTask.
            ProcessSingleTask(task, null);
        }

        /// <summary>
        /// 处理单个打印任务
        /// </summary>
        /// <param name="task">打印任务</param>
        /// <param name="originalJsonData">原始JSON数据（用于等待状态）</param>
        private void ProcessSingleTask(PrintTask task, string originalJsonData)
        {
            // print_type selects the route: 2 means a USB printer looked up by name, 1 means a
            // network printer looked up by IP address, and any other value is rejected. The early
            // returns for a missing printer or an unsupported type only log and raise no
            // OnTaskStatusUpdated event.
            try
            {
                LogService.LogPrintTask($"开始处理任务 ID={task.Id}");

                // 查找对应的打印机
                Printer targetPrinter = null;
                
                if (task.PrintType == 2) // USB打印机
                {
                    targetPrinter = FindUSBPrinter(task.PrintSn);
                    if (targetPrinter == null)
                    {
                        LogService.LogError($"任务 ID={task.Id} 打印失败，原因：USB打印机不存在 ({task.PrintSn})");
                        return;
                    }
                    
                    // 检查USB打印机在线状态
                    if (_usbPrinterMonitor != null)
                    {
                        // The pending entry is keyed by PrintSn, which is the printer name for
                        // USB, so ProcessPendingTasks must be called with that same name; nothing
                        // in this class does so on its own, because the timer only handles network
                        // printers.
                        bool isOnline = _usbPrinterMonitor.GetPrinterStatus(task.PrintSn);
                        if (!isOnline)
                        {
                            // 保存原始JSON数据用于等待状态
                            string jsonForPending = originalJsonData ?? CreateSingleTaskJsonFromTask(task);
                            PendingTaskManager.Instance.AddPendingTask(task.PrintSn, task, jsonForPending);
                            
                            // 更新UI状态为等待打印机在线
                            OnTaskStatusUpdated?.Invoke(task.Id.ToString(), TaskProcessStatus.WaitingForPrinter, "等待打印机在线");
                            return;
                        }
                    }
                }
                else if (task.PrintType == 1) // 网口打印机
                {
                    // Network tasks are printed without a check beforehand; a failed send is
                    // checked further down instead.
                    targetPrinter = FindNetworkPrinter(task.PrintSn);
                    if (targetPrinter == null)
                    {
                        LogService.LogError($"任务 ID={task.Id} 打印失败，原因：网口打印机不存在 ({task.PrintSn})");
                        return;
                    }
                    
                    // 对于网口打印机，我们不需要额外的在线检查
                    // 因为我们在下面已经添加了连接测试的逻辑
                }
                else
                {
                    LogService.LogError($"任务 ID={task.Id} 打印失败，原因：不支持的打印机类型 ({task.PrintType})");
                    return;
                }
                
                // 执行打印任务
                bool printSuccess = ExecutePrintTask(targetPrinter, task);

                if (printSuccess)
                {
                    OnTaskStatusUpdated?.Invoke(task.Id.ToString(), TaskProcessStatus.Completed, "成功");
                    LogService.LogPrintTask($"任务 ID={task.Id} 打印成功");
                }
                else
                {
                    // 如果是网口打印机打印失败，可能是连接问题，也应该进入等待状态
                    if (task.PrintType == 1)
                    {
                        // A failed network print gets a second connection test to tell an
                        // unreachable printer apart from other failures. Example: a printer that
                        // is powered off fails both connects and is parked as WaitingForPrinter
                        // for the timer to retry; a printer that accepts the connection but fails
                        // the write is marked Failed.
                        var networkPrinter = FindNetworkPrinter(task.PrintSn);
                        bool connectionFailed = false;
                        
                        // If the printer has left the managed list since the first lookup,
                        // connectionFailed stays false and the task is marked Failed, not parked.
                        if (networkPrinter != null)
                        {
                            connectionFailed = !TestNetworkPrinterConnection(networkPrinter);
                        }
                        
                        if (connectionFailed)
                        {
                            // 保存原始JSON数据用于等待状态
                            string jsonForPending = originalJsonData ?? CreateSingleTaskJsonFromTask(task);
                            // A task retried through ProcessPendingTasks that fails this way again
                            // is parked again, so it keeps cycling until the printer accepts the
                            // job.
                            PendingTaskManager.Instance.AddPendingTask(task.PrintSn, task, jsonForPending);
                            
                            // 更新UI状态为等待打印机在线
                            OnTaskStatusUpdated?.Invoke(task.Id.ToString(), TaskProcessStatus.WaitingForPrinter, "等待打印机在线");
                        }
                        else
                        {
                            OnTaskStatusUpdated?.Invoke(task.Id.ToString(), TaskProcessStatus.Failed, "失败");
                            LogService.LogError($"任务 ID={task.Id} 网口打印机打印失败");
                        }
                    }
                    else
                    {
                        OnTaskStatusUpdated?.Invoke(task.Id.ToString(), TaskProcessStatus.Failed, "失败");
                        LogService.LogError($"任务 ID={task.Id} 打印失败");
                    }
                }
            }
            catch (Exception ex)
            {
                // An unexpected exception is only logged here, so the task gets no status event.
                LogService.LogError($"处理任务 ID={task.Id} 异常: {ex.Message}");
            }
        }

        /// <summary>
        /// 查找USB打印机
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        /// <returns>打印机对象</returns>
        private Printer FindUSBPrinter(string printerName)
        {
            // Returns the first USB printer whose name matches PrintSn exactly, using an ordinal,
            // case-sensitive string comparison.
            var printers = _printerService.GetManagedPrinters();
            foreach (var printer in printers)
            {
                if (printer.Type == PrinterType.USB && printer.Name == printerName)
                {
                    return printer;
                }
            }
            return null;
        }

        /// <summary>
        /// 查找网口打印机
        /// </summary>
        /// <param name="ipAddress">IP地址</param>
        /// <returns>打印机对象</returns>
        private Printer FindNetworkPrinter(string ipAddress)
        {
            // Matches the IP address as an exact string, so the same address written differently
            // will not match.
            var printers = _printerService.GetManagedPrinters();
            foreach (var printer in printers)
            {
                if (printer.Type == PrinterType.Network && printer.IPAddress == ipAddress)
                {
                    return printer;
                }
            }
            return null;
        }

        /// <summary>
        /// 执行打印任务
        /// </summary>
        /// <param name="printer">打印机</param>
        /// <param name="task">打印任务</param>
        /// <returns>是否成功</returns>
        private bool ExecutePrintTask(Printer printer, PrintTask task)
        {
            // The commands are built once and the same byte array is repeated PrintNum times, each
            // copy carrying its own init and cut. Example: PrintNum 3 with a 120-byte job sends
            // 360 bytes in one write; PrintNum 0 or a negative value sends one copy.
            try
            {
                // 生成ESC/POS命令，按打印份数重复（未给出份数时打印一份）
                byte[] escposCommands = Enumerable.Repeat(GenerateESCPOSCommands(task), Math.Max(1, task.PrintNum)).SelectMany(copy => copy).ToArray();

                // 根据打印机类型选择相应的打印方法
                if (printer.Type == PrinterType.USB)
                {
                    // USB打印机直接发送
                    return _escposPrinter.SendToPrinter(printer.Name, escposCommands);
                }
                else if (printer.Type == PrinterType.Network)
                {
                    // 网口打印机通过TCP/IP发送
                    return SendToNetworkPrinter(printer, escposCommands);
                }
                else
                {
                    // Reached only when the managed printer's own Type is neither USB nor Network.
                    LogService.LogError($"不支持的打印机类型: {printer.Type}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from command generation, such as text encoding, and from the USB send
                // end here as false.
                LogService.LogError($"执行打印任务失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 向网口打印机发送打印命令
        /// </summary>
        /// <param name="printer">打印机</param>
        /// <param name="commands">ESC/POS命令</param>
        /// <returns>是否成功</returns>
        private bool SendToNetworkPrinter(Printer printer, byte[] commands)
        {
            // Uses port 9100 unless printer.Port holds a parsable integer, and opens a new TCP
            // connection for every job.
            try
            {
                string ipAddress = printer.IPAddress;
                int port = 9100; // 默认端口
                
                // 如果打印机信息中包含端口号，则使用该端口
                if (!string.IsNullOrEmpty(printer.Port) && int.TryParse(printer.Port, out int parsedPort))
                {
                    port = parsedPort;
                }

                using (var client = new System.Net.Sockets.TcpClient())
                {
                    // 设置更短的超时时间
                    client.ReceiveTimeout = 1000; // 1秒超时（极快响应）
                    // These socket timeouts only cover later socket calls; the connect has its own
                    // 1-second wait below, and writes use the stream timeouts.
                    client.SendTimeout = 1000; // 1秒发送超时
                    
                    // 使用Task.Wait来实现超时控制
                    var connectTask = client.ConnectAsync(ipAddress, port);
                    // Waits at most 1 second for the connect. A refused connection comes out of
                    // Wait as an AggregateException, so it reaches the general catch and not the
                    // SocketException catch.
                    if (!connectTask.Wait(1000)) // 1秒超时（极快响应）
                    {
                        LogService.LogError($"连接网口打印机 {ipAddress}:{port} 超时");
                        return false;
                    }

                    using (var stream = client.GetStream())
                    {
                        // 设置数据传输超时
                        stream.ReadTimeout = 2000;
                        stream.WriteTimeout = 2000;
                        
                        // 发送打印命令
                        stream.Write(commands, 0, commands.Length);
                        // Success means the bytes were written to the socket; no reply is read
                        // from the printer, so it does not confirm that anything printed.
                        stream.Flush();
                    }
                }

                // True is returned once the stream and client are disposed without an exception.
                return true;
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                LogService.LogError($"网口打印机 {printer.IPAddress} 连接失败: {ex.Message}");
                return false;
            }
            catch (TimeoutException ex)
            {
                LogService.LogError($"网口打印机 {printer.IPAddress} 连接超时: {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                LogService.LogError($"网口打印机 {printer.IPAddress} 发送命令失败: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// 生成标准ESC/POS命令
        /// </summary>
        /// <param name="task">打印任务</param>
        /// <returns>ESC/POS命令字节数组</returns>
        private byte[] GenerateESCPOSCommands(PrintTask task)
        {
            // Output order is the init sequence, then each item in list order, then one
            // feed-and-cut. Items are written one after another into a single buffer, and text, QR
            // and cut share one printer state.
            var commands = new List<byte>();
            
            // 1. 初始化打印机 - Epson标准
            commands.AddRange(new byte[] { 0x1B, 0x40 }); // ESC @
            
            // 2. 设置字符代码表 - 启用GBK字符集（替代中文模式）
            commands.AddRange(new byte[] { 0x1C, 0x43, 0x01 }); // FS C n
            
            // 3. 启用汉字模式
            commands.AddRange(new byte[] { 0x1C, 0x26 }); // FS &
            
            // 处理打印内容
            foreach (var content in task.PrintContent)
            {
                // For text, alignment and size are always sent. Bold and underline are sent only
                // when they equal 1. After the line feed, only the settings that were turned on
                // are turned off again, and alignment is set back to case 1.
                if (content.Type == 1) // 文本
                {
                    // 设置对齐方式
                    commands.AddRange(GetEpsonAlignCommand(content.Align));
                    
                    // 设置字体大小
                    commands.AddRange(GetEpsonFontSizeCommand(content.WidthEnlarge, content.HeightEnlarge));
                    
                    // 设置粗体
                    if (content.Bold == 1)
                        commands.AddRange(GetEpsonBoldCommand(true));
                    
                    // 设置下划线
                    if (content.Underline == 1)
                        commands.AddRange(new byte[] { 0x1B, 0x2D, 0x01, 0x1C, 0x2D, 0x01 }); // ESC - 1（西文）、FS - 1（汉字）
                    
                    // 添加文本内容
                    commands.AddRange(GetEpsonTextCommand(content.Text));
                    
                    // 换行
                    commands.AddRange(new byte[] { 0x0A }); // LF
                    
                    // 重置格式
                    if (content.Bold == 1)
                        commands.AddRange(GetEpsonBoldCommand(false));
                    
                    // Only a value of exactly 1 turns underline on or off; other values leave it
                    // unchanged.
                    if (content.Underline == 1)
                        commands.AddRange(new byte[] { 0x1B, 0x2D, 0x00, 0x1C, 0x2D, 0x00 }); // ESC - 0、FS - 0
                    
                    // 重置字体大小
                    if (content.WidthEnlarge > 0 || content.HeightEnlarge > 0)
                        commands.AddRange(GetEpsonFontSizeCommand(0, 0));
                    
                    // 重置对齐
                    commands.AddRange(GetEpsonAlignCommand(1));
                }
                else if (content.Type == 3) // 二维码
                {
                    // 设置对齐方式
                    commands.AddRange(GetEpsonAlignCommand(2));
                    
                    // 添加二维码
                    commands.AddRange(GetEpsonQRCodeCommand(content.Text, content.Size, content.Level));
                    
                    // 换行
                    commands.AddRange(new byte[] { 0x0A }); // LF
                    
                    // 重置对齐
                    commands.AddRange(GetEpsonAlignCommand(1));
                }
            }
            
            // 切纸 - Epson标准
            commands.AddRange(GetEpsonFeedAndCutCommand());
            
            // The feed and cut are appended once per job, so each copy made in ExecutePrintTask
            // ends with its own cut.
            return commands.ToArray();
        }
        
        /// <summary>
        /// 获取Epson对齐命令
        /// </summary>
        /// <param name="align">对齐方式 (1=左对齐, 2=居中, 3=右对齐)</param>
        /// <returns>对齐命令字节数组</returns>
        private byte[] GetEpsonAlignCommand(int align)
        {
            // Maps the task's 1, 2 and 3 to the command values 0, 1 and 2; 0 and any other value
            // fall back to left alignment.
            byte alignValue = 0;
            switch (align)
            {
                case 1:
                    alignValue = 0; // 左对齐
                    break;
                case 2:
                    alignValue = 1; // 居中
                    break;
                case 3:
                    alignValue = 2; // 右对齐
                    break;
                default:
                    alignValue = 0; // 默认左对齐
                    break;
            }
            
            return new byte[] { 0x1B, 0x61, alignValue };
        }
        
        /// <summary>
        /// 获取Epson字体大小命令
        /// </summary>
        /// <param name="widthEnlarge">宽度放大倍数</param>
        /// <param name="heightEnlarge">高度放大倍数</param>
        /// <returns>字体大小命令字节数组</returns>
        private byte[] GetEpsonFontSizeCommand(int widthEnlarge, int heightEnlarge)
        {
            // Height goes into the low 4 bits and width into the high 4 bits. Example: width 1 and
            // height 2 give 0x12. Zero or negative values leave their bits clear, so (0,0) gives
            // 0.
            var command = new List<byte>();
            
            // 使用GS ! 命令设置字体大小
            byte fontSize = 0;
            
            // 高度放大 (低4位)
            if (heightEnlarge > 0)
            {
                // Values are not masked to 4 bits: a height of 17 (0x11) also sets the lowest
                // width bit, and a width of 16 or more is lost when cast to a byte.
                fontSize |= (byte)(heightEnlarge);
            }
            
            // 宽度放大 (高4位)
            if (widthEnlarge > 0)
            {
                fontSize |= (byte)(widthEnlarge << 4);
            }
            
            command.AddRange(new byte[] { 0x1D, 0x21, fontSize });
            
            return command.ToArray();
        }
        
        /// <summary>
        /// 获取Epson粗体命令
        /// </summary>
        /// <param name="bold">是否粗体</param>
        /// <returns>粗体命令字节数组</returns>
        private byte[] GetEpsonBoldCommand(bool bold)
        {
            // Builds one command for both cases; only the last byte changes, 1 for on and 0 for
            // off.
            return new byte[] { 0x1B, 0x45, (byte)(bold ? 1 : 0) };
        }
        
        /// <summary>
        /// 获取Epson文本命令
        /// </summary>
        /// <param name="text">文本内容</param>
        /// <returns>文本字节数组</returns>
        private byte[] GetEpsonTextCommand(string text)
        {
            // Null or empty text adds no bytes, so a text item with no text prints just its line
            // feed.
            if (string.IsNullOrEmpty(text))
                return new byte[0];
            
            // 使用GBK编码，适合中文打印机
            var encoding = System.Text.Encoding.GetEncoding("GBK");
            // GBK must be available to Encoding.GetEncoding; on .NET Core and later, this needs
            // CodePagesEncodingProvider registered first. Otherwise it throws, and
            // ExecutePrintTask returns false.
            return encoding.GetBytes(text);
        }
        
        /// <summary>
        /// 获取Epson二维码命令
        /// </summary>
        /// <param name="text">二维码文本</param>
        /// <param name="size">二维码大小 (1-16)</param>
        /// <param name="level">纠错级别 (48=L, 49=M, 50=Q, 51=H)</param>
        /// <returns>二维码命令字节数组</returns>
        private byte[] GetEpsonQRCodeCommand(string text, int size, int level)
        {
            // Falls back to plain text only when building the QR bytes throws; the fallback prints
            // a marker line, the QR content itself and a notice, all GBK-encoded.
            try
            {
                // 使用标准ESC/POS二维码命令（这个是打印机能识别的格式）
                return GenerateStandardESCPOSQRCode(text, size, level).ToArray();
            }
            catch (Exception ex)
            {
                LogService.LogError($"生成二维码命令失败: {ex.Message}");
                // 降级到文本形式
                var fallback = new List<byte>();
                fallback.AddRange(GetEpsonTextCommand("◆二维码◆"));
                fallback.AddRange(new byte[] { 0x0A });
                fallback.AddRange(GetEpsonTextCommand(text));
                fallback.AddRange(new byte[] { 0x0A });
                fallback.AddRange(GetEpsonTextCommand("(打印机暂不支持二维码)"));
                return fallback.ToArray();
            }
        }
        
        /// <summary>
        /// 生成标准ESC/POS二维码命令
        /// </summary>
        /// <param name="text">二维码内容</param>
        /// <param name="size">尺寸 (1-16)</param>
        /// <param name="level">纠错级别 (48=L, 49=M, 50=Q, 51=H)</param>
        /// <returns>二维码命令</returns>
        private List<byte> GenerateStandardESCPOSQRCode(string text, int size, int level)
        {
            // Emits five commands in this order: model, module size, error-correction level, store
            // data, then print the stored symbol.
            var commands = new List<byte>();
            
            // 1. 设置模型：GS ( k 04 00 49 65 50 00
            commands.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00 });
            
            // 2. 设置尺寸：GS ( k 03 00 49 67 n
            // size: 1-16
            int adjustedSize = Math.Max(1, Math.Min(16, size > 0 ? size : 8));
            // A size of zero or less, including a missing "size" key, becomes 8, and values are
            // clamped to 1..16. Example: 20 becomes 16.
            commands.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, (byte)adjustedSize });
            
            // 3. 设置纠错级别：GS ( k 03 00 49 69 n
            // level: 48(L), 49(M), 50(Q), 51(H)
            byte errorLevel = 48; // 默认L
            // Only 49, 50 and 51 are passed through; 0 from a missing "level" key and any other
            // value become 48.
            if (level == 49) errorLevel = 49; // M
            else if (level == 50) errorLevel = 50; // Q
            else if (level == 51) errorLevel = 51; // H
            
            commands.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, errorLevel });
            
            // 4. 存储数据：GS ( k pL pH 49 80 30 [data]
            // 数据长度 = 前缀(3字节) + 文本长度
            var textBytes = System.Text.Encoding.UTF8.GetBytes(text);
            // The 16-bit length counts the three bytes that follow it plus the data, sent low byte
            // first. Example: 20 bytes of text give 23, sent as 0x17 0x00; 300 bytes give 303,
            // sent as 0x2F 0x01. Text over 65532 bytes would wrap this length.
            int dataLength = textBytes.Length + 3; // 前缀3字节 + 数据
            byte lengthLow = (byte)(dataLength & 0xFF);
            byte lengthHigh = (byte)((dataLength >> 8) & 0xFF);
            
            commands.AddRange(new byte[] { 0x1D, 0x28, 0x6B, lengthLow, lengthHigh, 0x31, 0x50, 0x30 }); // 49=二维码
            // QR data is UTF-8 encoded, while plain text elsewhere is GBK-encoded.
            commands.AddRange(textBytes);
            
            // 5. 打印：GS ( k 03 00 49 81 30
            commands.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30 });
            
            return commands;
        }

        /// <summary>
        /// 生成EPSON标准切纸命令
        /// </summary>
        /// <returns>切纸命令</returns>
        private byte[] GetEpsonFeedAndCutCommand()
        {
            // Feeds 6 lines and then cuts, so the last printed line clears the cutter.
            var command = new List<byte>();
            
            // 进纸命令 - Epson标准
            command.AddRange(new byte[] { 0x1B, 0x64, 0x06 }); // ESC d n (n=6行)
            
            // 切纸命令 - Epson完整切纸
            command.AddRange(new byte[] { 0x1D, 0x56, 0x00 }); // GS V 0 (完整切纸)
            
            return command.ToArray();
        }

        /// <summary>
        /// 从单个打印任务创建JSON数据
        /// </summary>
        /// <param name="task">打印任务</param>
        /// <returns>JSON字符串</returns>
        private string CreateSingleTaskJsonFromTask(PrintTask task)
        {
            // Builds an envelope in the same shape ExtractDataArray and ParseSingleTask read, with
            // keys written with no space before the colon, so a parked task can be parsed again.
            // The trace_id, status, timestamp and total fields are written but never read by this
            // class.
            try
            {
                var jsonBuilder = new System.Text.StringBuilder();
                jsonBuilder.Append("{");
                jsonBuilder.AppendFormat("\"trace_id\":\"\",\"code\":200,\"msg\":\"success\",\"data\":[");
                jsonBuilder.Append("{");
                jsonBuilder.AppendFormat("\"id\":{0},", task.Id);
                jsonBuilder.AppendFormat("\"print_type\":{0},", task.PrintType);
                // PrintSn is written as it is, without escaping.
                jsonBuilder.AppendFormat("\"print_sn\":\"{0}\",", task.PrintSn);
                jsonBuilder.AppendFormat("\"print_num\":{0},", task.PrintNum);
                jsonBuilder.Append("\"print_content\":[");

                for (int i = 0; i < task.PrintContent.Count; i++)
                {
                    var content = task.PrintContent[i];
                    if (i > 0) jsonBuilder.Append(",");
                    
                    jsonBuilder.Append("{");
                    jsonBuilder.AppendFormat("\"bold\":{0},", content.Bold);
                    // Only double quotes in Text are escaped, and ExtractStringValue turns them
                    // back into quotes on re-parse; a null Text would throw and make this method
                    // return "".
                    jsonBuilder.AppendFormat("\"text\":\"{0}\",", content.Text.Replace("\"", "\\\""));
                    jsonBuilder.AppendFormat("\"type\":{0},", content.Type);
                    jsonBuilder.AppendFormat("\"align\":{0},", content.Align);
                    jsonBuilder.AppendFormat("\"underline\":{0},", content.Underline);
                    jsonBuilder.AppendFormat("\"widthEnlarge\":{0},", content.WidthEnlarge);
                    jsonBuilder.AppendFormat("\"heightEnlarge\":{0}", content.HeightEnlarge);
                    
                    // size and level are written only when positive; a missing key parses back to
                    // 0, so a round trip keeps their values.
                    if (content.Size > 0)
                        jsonBuilder.AppendFormat(",\"size\":{0}", content.Size);
                    
                    if (content.Level > 0)
                        jsonBuilder.AppendFormat(",\"level\":{0}", content.Level);
                    
                    jsonBuilder.Append("}");
                }

                jsonBuilder.Append("],");
                jsonBuilder.AppendFormat("\"status\":0,\"error_num\":0,");
                // Local time is used for both timestamps; they are informational only.
                jsonBuilder.AppendFormat("\"create_time\":\"{0}\",", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                jsonBuilder.AppendFormat("\"update_time\":\"{0}\"", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                jsonBuilder.Append("}");
                jsonBuilder.Append("],\"total\":1,");
                jsonBuilder.AppendFormat("\"now\":{0}", DateTimeOffset.Now.ToUnixTimeSeconds());
                jsonBuilder.Append("}");

                return jsonBuilder.ToString();
            }
            catch (Exception ex)
            {
                LogService.LogError($"创建单任务JSON失败: {ex.Message}");
                // On failure the task is still parked, but with an empty JSON string.
                return "";
            }
        }

        /// <summary>
        /// 处理指定打印机的所有待处理任务
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        public void ProcessPendingTasks(string printerName)
        {
            try
            {
                // All tasks for this key are removed before any are retried, so a task that fails
                // again and is re-added by ProcessSingleTask is left for the next drain and is not
                // processed twice in this one. The key is the printer name for USB and the IP
                // address for network printers.
                var pendingTasks = PendingTaskManager.Instance.RemoveAllPendingTasks(printerName);
                if (pendingTasks.Count > 0)
                {
                    LogService.LogInfo($"打印机 {printerName} 已恢复在线，开始处理 {pendingTasks.Count} 个待处理任务");
                    
                    foreach (var pendingTask in pendingTasks)
                    {
                        try
                        {
                            // 重新尝试打印待处理的任务
                            ProcessSingleTask(pendingTask.Task, pendingTask.OriginalData);
                        }
                        catch (Exception ex)
                        {
                            // The per-task catch lets the remaining tasks in the drain go ahead.
                            LogService.LogError($"处理待处理任务 ID={pendingTask.Task.Id} 失败: {ex.Message}");
                            // 更新任务状态为失败
                            OnTaskStatusUpdated?.Invoke(pendingTask.Task.Id.ToString(), TaskProcessStatus.Failed, "失败");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.LogError($"处理打印机 {printerName} 的待处理任务失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 重试网口打印机连接
        /// </summary>
        /// <param name="state">定时器状态</param>
        private void RetryNetworkPrinters(object state)
        {
            // Runs every 5 seconds on a timer thread. For each managed network printer with tasks
            // pending under its IP address, it tests the connection and drains the queue once the
            // printer accepts a connection.
            try
            {
                // 获取所有网口打印机
                var printers = _printerService.GetManagedPrinters();
                var networkPrinters = new List<Printer>();
                
                foreach (var printer in printers)
                {
                    if (printer.Type == PrinterType.Network)
                    {
                        networkPrinters.Add(printer);
                    }
                }
                
                // 检查每个网口打印机是否有待处理任务
                foreach (var printer in networkPrinters)
                {
                    // Checking the pending count first means idle printers are never probed.
                    var pendingTasks = PendingTaskManager.Instance.GetPendingTasks(printer.IPAddress);
                    if (pendingTasks.Count > 0)
                    {
                        // 尝试连接打印机
                        if (TestNetworkPrinterConnection(printer))
                        {
                            // 打印机连接成功，开始打印待处理任务
                            ProcessPendingTasks(printer.IPAddress);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.LogError($"网口打印机重试检查失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 测试网口打印机连接
        /// </summary>
        /// <param name="printer">打印机</param>
        /// <returns>连接是否成功</returns>
        private bool TestNetworkPrinterConnection(Printer printer)
        {
            // Uses the same port rule as SendToNetworkPrinter and only opens and closes a
            // connection, sending no data.
            try
            {
                string ipAddress = printer.IPAddress;
                int port = 9100; // 默认端口
                
                // 如果打印机信息中包含端口号，则使用该端口
                if (!string.IsNullOrEmpty(printer.Port) && int.TryParse(printer.Port, out int parsedPort))
                {
                    port = parsedPort;
                }

                using (var client = new System.Net.Sockets.TcpClient())
                {
                    // 设置更短的超时时间用于快速检查
                    client.ReceiveTimeout = 1000;
                    client.SendTimeout = 1000;
                    
                    // 异步连接测试
                    var connectTask = client.ConnectAsync(ipAddress, port);
                    // Connects that take longer than 1 second count as offline; a refused or
                    // failed connect makes Wait throw, and the catch below returns false.
                    if (!connectTask.Wait(1000))
                    {
                        return false;
                    }
                    
                    return client.Connected;
                }
            }
            catch
            {
                // Any exception during the test counts as offline.
                return false;
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Only stops the retry timer, and a callback that is already running may still finish.
            // Setting the field to null makes a second call do nothing.
            if (_networkRetryTimer != null)
            {
                _networkRetryTimer.Dispose();
                _networkRetryTimer = null;
            }
        }
    }
}

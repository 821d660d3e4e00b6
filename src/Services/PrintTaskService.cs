/*
 * Polls an order endpoint every two seconds for a store's print jobs and passes each successful
 * response body both to TaskReceived subscribers and to a PrintTaskProcessor. StartService resets
 * the network state, rebuilds the HttpClient and starts a Timer whose ticks queue FetchPrintTasks
 * on the thread pool. Every failed poll goes through HandleNetworkFailure, which counts failures
 * in a row and enters a 10-second backoff at three, while HandleNetworkSuccess clears that state.
 * The shared HttpClient is rebuilt on start, after five minutes without a successful poll, and on
 * HttpRequestExceptions once more than three failures in a row are counted. Dispose stops the
 * timer and releases the client and the processor.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PrinterManager.Config;
using PrinterManager.Models;

namespace PrinterManager.Services
{
    /// <summary>
    /// 打印任务服务
    /// </summary>
    public class PrintTaskService : INotifyPropertyChanged
    {
        /// <summary>
        /// Timer period in milliseconds. The callback queues the fetch and returns without awaiting
        /// it, so a new tick starts whether or not the previous request, which may take up to 12
        /// seconds, has finished.
        /// </summary>
        private const int POLLING_INTERVAL = 2000; // 轮询间隔：2秒
        /// <summary>
        /// Compared with consecutiveFailures after it is incremented, so the third failure in a row
        /// (count 3) turns on backoff, while counts 1 and 2 only report retrying.
        /// </summary>
        private const int MAX_FAILURES_BEFORE_BACKOFF = 3; // 最大失败次数后进入退避模式
        /// <summary>
        /// Replaced as a whole by InitializeHttpClient, which disposes the previous instance first.
        /// FetchPrintTasks reads it from thread-pool threads.
        /// </summary>
        private HttpClient httpClient;
        private Timer pollingTimer;
        /// <summary>
        /// Backing field for IsRunning. PollingCallback checks it on every tick, so ticks that fire
        /// after StopService return at once.
        /// </summary>
        private bool isRunning;
        private string storeId;
        /// <summary>
        /// Incremented by every failure path, including a missing store ID. It goes back to zero
        /// only in StartService and on a successful response.
        /// </summary>
        private int consecutiveFailures = 0; // 连续失败计数
        /// <summary>
        /// While true, polls within 10 seconds of lastFailureTime are skipped. Example: failures on
        /// ticks at 0, 2 and 4 s turn it on at 4 s, ticks at 6–12 s are skipped and the tick at 14
        /// s sends a request.
        /// </summary>
        private bool isInBackoffMode = false; // 是否处于退避模式
        /// <summary>
        /// DateTime.MinValue means no failure has been recorded since start or since the last
        /// recovery.
        /// </summary>
        private DateTime lastFailureTime = DateTime.MinValue; // 上次失败时间
        /// <summary>
        /// Counts every tick that passes the running check, including ticks that FetchPrintTasks
        /// later skips for backoff.
        /// </summary>
        private int totalPollCount = 0; // 总轮询次数
        private int successfulPollCount = 0; // 成功轮询次数
        /// <summary>
        /// MinValue disables the five-minute rebuild check in PollingCallback, so that check only
        /// runs after at least one success.
        /// </summary>
        private DateTime lastSuccessfulPoll = DateTime.MinValue; // 上次成功轮询时间
        
        // 任务处理器
        private PrintTaskProcessor _taskProcessor;
        
        /// <summary>
        /// 服务运行状态属性
        /// </summary>
        public bool IsRunning
        {
            get { return isRunning; }
            private set
            {
                // Events fire only on an actual change. StartService and StopService send their
                // own status text right after this, so each transition raises StatusChanged twice.
                if (isRunning != value)
                {
                    isRunning = value;
                    OnPropertyChanged("IsRunning");
                    OnStatusChanged(value ? "打印服务运行中..." : "打印服务已停止");
                }
            }
        }
        
        /// <summary>
        /// 门店ID属性
        /// </summary>
        public string StoreId
        {
            get { return storeId; }
            set
            {
                // FetchPrintTasks reads StoreId for each request, so a change while running takes
                // effect on the next poll.
                if (storeId != value)
                {
                    storeId = value;
                    OnPropertyChanged("StoreId");
                }
            }
        }
        
        /// <summary>
        /// 域名属性
        /// </summary>
        public string Domain
        {
            get { return "https://pos.order-service.example"; }
        }
        
        /// <summary>
        /// 打印任务事件
        /// </summary>
        public event EventHandler<PrintTaskEventArgs> TaskReceived;
        /// <summary>
        /// These events are raised from timer and thread-pool threads as well as from the caller's
        /// thread, so handlers must not assume they run on a UI thread.
        /// </summary>
        public event EventHandler<string> StatusChanged;
        public event EventHandler<string> ErrorOccurred;
        /// <summary>
        /// Only relays processor updates after SetUSBPrinterMonitor has subscribed to the
        /// processor's event.
        /// </summary>
        public event Action<string, TaskProcessStatus, string> TaskStatusUpdated;
        
        /// <summary>
        /// 服务状态属性变更事件
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="printerService">打印机服务</param>
        public PrintTaskService(PrinterDiscoveryService printerService)
        {
            _taskProcessor = new PrintTaskProcessor(printerService);
            InitializeHttpClient();
        }
        
        /// <summary>
        /// 初始化HttpClient
        /// </summary>
        private void InitializeHttpClient()
        {
            // Exceptions are logged and not rethrown, so StartService and the fetch path carry on
            // even if construction fails.
            try
            {
                if (httpClient != null)
                {
                    // Disposing the old client closes its pooled connections, so the next request
                    // opens fresh ones.
                    httpClient.Dispose();
                }
                
                // 创建HttpClient处理器
                var handler = new HttpClientHandler()
                {
                    // 最大连接数
                    MaxConnectionsPerServer = 10,
                    
                    // 禁止自动重定向
                    AllowAutoRedirect = false
                };
                
                // The client takes ownership of the handler and disposes it along with itself.
                httpClient = new HttpClient(handler);
                // The 15-second client timeout is longer than the 12-second token used per
                // request, so that token normally cancels first.
                httpClient.Timeout = TimeSpan.FromSeconds(15); // 总超时15秒
                
                // 添加通用请求头
                httpClient.DefaultRequestHeaders.Add("Connection", "keep-alive");
                // Default headers apply to every request from this instance and are added again to
                // each rebuilt client.
                httpClient.DefaultRequestHeaders.Add("User-Agent", "PrinterManager/1.0");
                
                LogService.LogInfo("HttpClient已重新初始化");
            }
            catch (Exception ex)
            {
                LogService.LogError("初始化HttpClient失败: " + ex.Message);
            }
        }
        
        /// <summary>
        /// 设置USB打印机监听器
        /// </summary>
        /// <param name="usbPrinterMonitor">USB打印机监听器</param>
        public void SetUSBPrinterMonitor(USBPrinterMonitor usbPrinterMonitor)
        {
            // Each call adds another handler to the processor event, so calling this twice relays
            // every status update twice.
            _taskProcessor.SetUSBPrinterMonitor(usbPrinterMonitor);
            
            // 订阅任务状态更新事件
            _taskProcessor.OnTaskStatusUpdated += (taskId, status, statusText) => 
            {
                TaskStatusUpdated?.Invoke(taskId, status, statusText);
            };
        }
        
        /// <summary>
        /// 处理等待中的任务
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        public void ProcessPendingTasks(string printerName)
        {
            _taskProcessor.ProcessPendingTasks(printerName);
        }
        
        /// <summary>
        /// 处理打印任务数据（补打）
        /// </summary>
        /// <param name="jsonData">打印任务JSON数据</param>
        public void ProcessPrintTasks(string jsonData)
        {
            _taskProcessor.ProcessPrintTasks(jsonData);
        }
        
        /// <summary>
        /// 启动服务
        /// </summary>
        public void StartService()
        {
            if (IsRunning)
            {
                OnStatusChanged("打印服务已在运行中");
                return;
            }
            
            // Without a store ID the service does not start. The error event is raised and
            // IsRunning stays false.
            if (string.IsNullOrEmpty(StoreId))
            {
                OnErrorOccurred("门店ID不能为空，请先在系统设置中配置门店ID");
                return;
            }
            
            try
            {
                // 重置网络状态
                consecutiveFailures = 0;
                // Clearing backoff and failure state here means a stale backoff from an earlier
                // run cannot delay the first poll.
                isInBackoffMode = false;
                lastFailureTime = DateTime.MinValue;
                lastSuccessfulPoll = DateTime.MinValue;
                totalPollCount = 0;
                successfulPollCount = 0;
                
                // 重新初始化HttpClient
                InitializeHttpClient();
                
                // 启动轮询定时器 - 每2秒轮询一次，保证实时性
                pollingTimer = new Timer(PollingCallback, null, 0, POLLING_INTERVAL);
                
                // Set after the timer is created. With a due time of zero, the first tick can run
                // before this line and return at the running check, in which case the first
                // request goes out on the next tick two seconds later.
                IsRunning = true;
                OnStatusChanged($"服务运行中 (门店ID: {StoreId}) - 监听中");
                LogService.LogServiceStatus("打印任务服务启动成功");
            }
            catch (Exception ex)
            {
                OnErrorOccurred("启动打印服务失败: " + ex.Message);
            }
        }
        
        /// <summary>
        /// 停止服务
        /// </summary>
        public void StopService()
        {
            if (!IsRunning)
            {
                OnStatusChanged("打印服务未运行");
                return;
            }
            
            try
            {
                // 停止轮询定时器
                pollingTimer?.Dispose();
                pollingTimer = null;
                
                // Callbacks or fetches already under way may still finish and raise events after
                // this. Ticks that start later return at the running check.
                IsRunning = false;
                OnStatusChanged("打印服务已停止");
                LogService.LogServiceStatus("打印任务服务已停止");
            }
            catch (Exception ex)
            {
                OnErrorOccurred("停止打印服务失败: " + ex.Message);
            }
        }
        
        /// <summary>
        /// 轮询回调方法（由定时器调用）
        /// </summary>
        /// <param name="state">状态参数</param>
        private void PollingCallback(object state)
        {
            if (!IsRunning) return;
            
            try
            {
                // 统计轮询次数
                totalPollCount++;
                
                // 如果超过一段时间没有成功轮询，强制重新初始化连接
                if (lastSuccessfulPoll != DateTime.MinValue && 
                    (DateTime.Now - lastSuccessfulPoll).TotalMinutes > 5)
                {
                    LogService.LogWarning("超过5分钟未成功轮询，重新初始化HttpClient");
                    InitializeHttpClient();
                    // Going back to MinValue turns the five-minute check off until the next
                    // success. Continued failures then cause one rebuild, not one on every tick.
                    lastSuccessfulPoll = DateTime.MinValue; // 重置，继续尝试
                }
                
                // The async lambda returns void, so any exception escaping it would not be
                // observed by a caller. The inner try therefore catches and reports everything
                // from the fetch.
                ThreadPool.QueueUserWorkItem(async _ =>
                {
                    try
                    {
                        await FetchPrintTasks();
                    }
                    catch (Exception ex)
                    {
                        LogService.LogError("异步轮询任务执行失败: " + ex.Message);
                        OnErrorOccurred("轮询任务执行失败: " + ex.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                LogService.LogError("轮询回调方法失败: " + ex.Message);
                OnErrorOccurred("轮询任务失败: " + ex.Message);
            }
        }
        
        /// <summary>
        /// 获取打印任务（增强版网络错误处理）
        /// </summary>
        private async Task FetchPrintTasks()
        {
            try
            {
                // 检查基本配置
                if (string.IsNullOrEmpty(StoreId))
                {
                    // Counted like a network failure, so a store ID that stays cleared while
                    // running also leads to backoff.
                    HandleNetworkFailure("配置不完整，请检查系统设置中的门店ID配置");
                    return;
                }
                
                // 如果处于退避模式且距离失败时间过短，跳过本次轮询
                if (isInBackoffMode && (DateTime.Now - lastFailureTime).TotalSeconds < 10)
                {
                    // A skipped tick leaves the failure count and lastFailureTime unchanged, so
                    // the 10-second window runs from the last real failure.
                    OnStatusChanged($"服务运行中 (门店ID: {StoreId}) - 网络重连中...");
                    return;
                }
                
                // 检查HttpClient是否可用
                if (httpClient == null)
                {
                    // Creation is retried here. If it still leaves the field null, the tick is
                    // counted as a failure.
                    InitializeHttpClient();
                    if (httpClient == null)
                    {
                        HandleNetworkFailure("HttpClient初始化失败");
                        return;
                    }
                }
                
                // 构建请求URL
                var printWaitUrl = DomainConfig.PrintWaitUrl;
                
                // 使用POST请求
                using (var request = new HttpRequestMessage(HttpMethod.Post, printWaitUrl))
                {
                    // 添加必要的请求头 - 使用Storeid头部（大写S）
                    request.Headers.Add("Storeid", StoreId);
                    // 添加X-Token头
                    request.Headers.Add("X-Token", "1");
                    
                    // 创建超时令牌 - 12秒
                    using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
                    {
                        // 发送请求
                        var response = await httpClient.SendAsync(request, timeoutCts.Token);
                        
                        if (response.IsSuccessStatusCode)
                        {
                            // 网络成功，重置失败计数
                            HandleNetworkSuccess();
                            
                            // 读取响应内容
                            string responseContent = await response.Content.ReadAsStringAsync();
                            
                            // 无论空值还是数据，都调用回调方法
                            // 空值表示无新任务（正常情况）
                            // 数据表示有新任务（正常情况）
                            bool hasTask = HasPrintTask(responseContent);
                            
                            // 根据是否有任务显示不同状态
                            if (hasTask)
                            {
                                OnStatusChanged($"服务运行中 (门店ID: {StoreId}) - 处理中");
                            }
                            else
                            {
                                OnStatusChanged($"服务运行中 (门店ID: {StoreId}) - 监听中");
                            }
                            
                            // Called for every successful response, including ones with no tasks.
                            // hasTask only chooses the status text shown.
                            OnTaskReceived(responseContent);
                        }
                        else
                        {
                            HandleNetworkFailure($"HTTP请求失败: {(int)response.StatusCode} - {response.ReasonPhrase}");
                        }
                    }
                }
            }
            catch (TaskCanceledException ex)
            {
                // A cancellation whose token reports cancellation is reported as a timeout. Any
                // other cancellation is reported with its own message.
                if (ex.CancellationToken.IsCancellationRequested)
                {
                    HandleNetworkFailure("请求超时，网络连接中断");
                }
                else
                {
                    HandleNetworkFailure("请求被取消: " + ex.Message);
                }
            }
            catch (HttpRequestException ex)
            {
                HandleNetworkFailure("网络连接失败: " + ex.Message);
                
                // 连续网络失败时尝试重建HttpClient
                if (consecutiveFailures > 3)
                {
                    LogService.LogInfo("连续网络失败，重建HttpClient");
                    InitializeHttpClient();
                }
            }
            catch (Exception ex)
            {
                HandleNetworkFailure("获取打印任务失败: " + ex.Message);
            }
        }
        
        /// <summary>
        /// 处理网络成功
        /// </summary>
        private void HandleNetworkSuccess()
        {
            // Updates lastSuccessfulPoll on every success, which pushes back the five-minute
            // rebuild check.
            successfulPollCount++;
            lastSuccessfulPoll = DateTime.Now;
            
            // 从退避模式恢复
            if (consecutiveFailures > 0 || isInBackoffMode)
            {
                // Logged only when leaving a failure state, not on every normal success.
                LogService.LogServiceStatus("网络连接已恢复，打印任务轮询正常");
                consecutiveFailures = 0;
                isInBackoffMode = false;
                lastFailureTime = DateTime.MinValue;
            }
        }
        
        /// <summary>
        /// 处理网络失败
        /// </summary>
        /// <param name="errorMessage">错误信息</param>
        private void HandleNetworkFailure(string errorMessage)
        {
            consecutiveFailures++;
            lastFailureTime = DateTime.Now;
            
            if (consecutiveFailures >= MAX_FAILURES_BEFORE_BACKOFF)
            {
                isInBackoffMode = true;
                // Logged on every failure at or past the threshold, and each one also moves
                // lastFailureTime, which restarts the 10-second skip window.
                LogService.LogWarning($"连续{consecutiveFailures}次网络失败，进入退避模式: {errorMessage}");
                OnStatusChanged($"服务运行中 (门店ID: {StoreId}) - 网络异常");
            }
            else
            {
                // 单次网络失败不应该影响整体任务，只记录重试信息
                if (consecutiveFailures == 1)
                {
                    // Only the first failure in a run is logged. The second only updates the
                    // status.
                    LogService.LogWarning("网络连接失败: " + errorMessage);
                }
                OnStatusChanged($"服务运行中 (门店ID: {StoreId}) - 重试中");
            }
            
            // 无论如何都要通知错误，但不一定进入退避模式
            OnErrorOccurred(errorMessage);
        }
        
        /// <summary>
        /// 判断是否有打印任务
        /// </summary>
        /// <param name="responseContent">响应内容</param>
        /// <returns>是否有打印任务</returns>
        private bool HasPrintTask(string responseContent)
        {
            try
            {
                // 检查响应内容是否为空
                if (string.IsNullOrEmpty(responseContent))
                {
                    return false;
                }
                
                // 提取data字段中的值
                int dataStart = responseContent.IndexOf("\"data\":");
                // The check is plain text search, not JSON parsing: it takes the first '[' after
                // the "data": key and the first ']' after that.
                if (dataStart == -1)
                {
                    return false;
                }
                
                // 检查data字段是否为空数组
                int arrayStart = responseContent.IndexOf("[", dataStart);
                if (arrayStart == -1)
                {
                    return false;
                }
                
                int arrayEnd = responseContent.IndexOf("]", arrayStart);
                if (arrayEnd == -1)
                {
                    return false;
                }
                
                // Example: {"data":[]} gives empty text and returns false. {"data":[{"id":1}]}
                // gives {"id":1} and returns true. Text that is only null also counts as no task.
                string arrayContent = responseContent.Substring(arrayStart + 1, arrayEnd - arrayStart - 1).Trim();
                return !string.IsNullOrEmpty(arrayContent) && arrayContent != "null";
            }
            catch
            {
                // Any unexpected error is treated as no task. That only affects the status text,
                // since the body is forwarded anyway.
                return false;
            }
        }
        
        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Stops the timer first so no new ticks use the client while it is being disposed.
                StopService();
                
                httpClient?.Dispose();
                httpClient = null;
                
                _taskProcessor?.Dispose();
            }
            catch (Exception ex)
            {
                LogService.LogError($"PrintTaskService释放资源失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 属性变更事件
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        /// <summary>
        /// 接收到打印任务时触发
        /// </summary>
        /// <param name="taskData">任务数据</param>
        protected virtual void OnTaskReceived(string taskData)
        {
            try
            {
                // 触发事件通知（保持向后兼容）
                TaskReceived?.Invoke(this, new PrintTaskEventArgs(taskData));
                
                // 直接调用任务处理器处理打印任务
                if (_taskProcessor != null)
                {
                    // The processor receives the raw response text unchanged, whether or not
                    // HasPrintTask found a task.
                    _taskProcessor.ProcessPrintTasks(taskData);
                }
            }
            catch (Exception ex)
            {
                LogService.LogError($"处理接收到的任务时发生错误: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 状态改变时触发
        /// </summary>
        /// <param name="status">状态信息</param>
        protected virtual void OnStatusChanged(string status)
        {
            // Runs on whichever thread raised the status, often a thread-pool worker during
            // polling.
            StatusChanged?.Invoke(this, status);
        }
        
        /// <summary>
        /// 发生错误时触发
        /// </summary>
        /// <param name="error">错误信息</param>
        protected virtual void OnErrorOccurred(string error)
        {
            ErrorOccurred?.Invoke(this, error);
        }
    }
    
    /// <summary>
    /// 打印任务事件参数
    /// </summary>
    public class PrintTaskEventArgs : EventArgs
    {
        /// <summary>
        /// 任务数据
        /// </summary>
        public string TaskData { get; private set; }
        
        /// <summary>
        /// TaskData holds the raw response body as received, without parsing.
        /// </summary>
        public PrintTaskEventArgs(string taskData)
        {
            TaskData = taskData;
        }
    }
}

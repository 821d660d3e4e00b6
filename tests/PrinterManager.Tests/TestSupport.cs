using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PrinterManager.Models;
using PrinterManager.Services;
using Xunit;

// 测试共用 Config、TaskData 目录和 PendingTaskManager 单例，不能并行运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrinterManager.Tests
{
    /// <summary>
    /// 测试用的门店服务器：本机 HttpListener，PRINTERMANAGER_BASE_DOMAIN 指向它
    /// </summary>
    public static class PosServer
    {
        /// <summary>
        /// Filled by the serving thread and drained by Reset, so a concurrent queue is used.
        /// </summary>
        public static readonly ConcurrentQueue<string> StoreIds = new ConcurrentQueue<string>();
        /// <summary>返回 (HTTP状态码, 响应体)，参数为请求头 Storeid</summary>
        public static Func<string, Tuple<int, string>> Respond = _ => Tuple.Create(200, Json.Envelope());
        private static readonly HttpListener Listener = new HttpListener();

        /// <summary>
        /// Runs once, on the first use of any PosServer member, so a test must touch PosServer
        /// before the code under test reads the base domain variable.
        /// </summary>
        static PosServer()
        {
            int port = FreePort();
            Environment.SetEnvironmentVariable("PRINTERMANAGER_BASE_DOMAIN", $"http://127.0.0.1:{port}");
            Listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            Listener.Start();
            // A background thread, so the endless serve loop does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>换上新的应答方式并清空已记录的 Storeid（首次调用时启动服务器、把基础地址指向本机）</summary>
        public static void Reset(Func<string, Tuple<int, string>> respond)
        {
            Respond = respond;
            // Empties the queue so assertions only see Storeid values from requests made after
            // this reset.
            while (StoreIds.TryDequeue(out _)) { }
        }

        /// <summary>把给定任务交给下一次 /print/wait，之后返回空列表</summary>
        public static void ServeOnce(params string[] tasks)
        {
            int served = 0;
            // Interlocked.Exchange returns the old value and leaves 1 behind, so only the first
            // request answered after this call gets the tasks. Respond runs for every path, not
            // just /print/wait, so that first request can be any path.
            Reset(_ => Tuple.Create(200, Interlocked.Exchange(ref served, 1) == 0 ? Json.Envelope(tasks) : Json.Envelope()));
        }

        private static void Serve()
        {
            while (true)
            {
                // Blocks until a request arrives, so requests are handled one at a time in arrival
                // order.
                var context = Listener.GetContext();
                string storeId = context.Request.Headers["Storeid"];
                // Only wait-path requests are recorded, but every request still gets the Respond
                // answer below.
                if (context.Request.Url.AbsolutePath == "/api/v2/common/local/print/wait")
                    StoreIds.Enqueue(storeId);
                var answer = Respond(storeId);
                byte[] body = Encoding.UTF8.GetBytes(answer.Item2);
                context.Response.StatusCode = answer.Item1;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused port. The probe is stopped so that
        /// HttpListener can bind the same number.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }

    /// <summary>
    /// 测试用的网口打印机：127.0.0.1 上的 TcpListener，保存每个连接收到的字节
    /// </summary>
    public sealed class PrinterListener : IDisposable
    {
        public readonly int Port;
        public readonly ConcurrentQueue<byte[]> Jobs = new ConcurrentQueue<byte[]>();
        private readonly TcpListener _listener;

        /// <summary>
        /// With the default 0 the OS picks the port, so Port is read back from the started listener
        /// rather than from the argument.
        /// </summary>
        public PrinterListener(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    // One connection is one job. CopyTo returns only when the sender closes its
                    // side, so a job is queued after the sender disconnects.
                    using (var client = _listener.AcceptTcpClient())
                    using (var buffer = new MemoryStream())
                    {
                        client.GetStream().CopyTo(buffer);
                        Jobs.Enqueue(buffer.ToArray());
                    }
                }
            }
            catch (Exception) { } // 监听已停止
        }

        public byte[] WaitForJob()
        {
            // Fails the test after 15 seconds if nothing arrives. Otherwise the oldest job is
            // taken.
            Wait.Until(() => !Jobs.IsEmpty);
            Jobs.TryDequeue(out byte[] job);
            return job;
        }

        public void Dispose() => _listener.Stop();
    }

    public static class Wait
    {
        /// <summary>
        /// Checks the condition before each 50 ms sleep and fails with a timeout assertion once the
        /// deadline has passed.
        /// </summary>
        public static void Until(Func<bool> condition, int seconds = 15)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "等待超时");
                Thread.Sleep(50);
            }
        }
    }

    public static class Bytes
    {
        /// <summary>
        /// Text searches encode their argument as GBK, so they only match output written in that
        /// encoding.
        /// </summary>
        public static readonly Encoding Gbk = Encoding.GetEncoding("GBK");

        public static bool Contains(byte[] data, byte[] part) => IndexOf(data, part) >= 0;

        public static bool Contains(byte[] data, string text) => Contains(data, Gbk.GetBytes(text));

        public static int Count(byte[] data, byte[] part)
        {
            int count = 0;
            // Restarts after the whole match, so matches never overlap. For example, part AA in
            // AAAA counts 2 (at 0 and 2), not 3.
            for (int i = IndexOf(data, part, 0); i >= 0; i = IndexOf(data, part, i + part.Length)) count++;
            return count;
        }

        public static int IndexOf(byte[] data, byte[] part, int start = 0)
        {
            // A plain scan from start. If part is longer than the remaining data, the loop does
            // not run and -1 is returned.
            for (int i = start; i <= data.Length - part.Length; i++)
                if (data.Skip(i).Take(part.Length).SequenceEqual(part)) return i;
            return -1;
        }
    }

    /// <summary>
    /// 按门店服务器的格式拼出紧凑的任务 JSON
    /// </summary>
    public static class Json
    {
        public static string Task(int id, int printType, string printSn, params string[] lines) =>
            TaskWithCopies(id, printType, printSn, 1, lines);

        /// <summary>
        /// printSn and each line are inserted verbatim, so they must already be JSON-safe. store_id
        /// is fixed at 39331, and every line gets the same bold, align and size fields.
        /// </summary>
        public static string TaskWithCopies(int id, int printType, string printSn, int printNum, params string[] lines) =>
            $"{{\"id\":{id},\"app_id\":0,\"store_id\":39331,\"print_type\":{printType},\"print_sn\":\"{printSn}\",\"print_num\":{printNum},\"print_content\":[" +
            string.Join(",", lines.Select(l => $"{{\"bold\":2,\"text\":\"{l}\",\"type\":1,\"align\":1,\"underline\":2,\"widthEnlarge\":0,\"heightEnlarge\":0}}")) +
            "],\"status\":0,\"error_num\":0}";

        /// <summary>
        /// total always equals the number of tasks passed. With no arguments, this gives an empty
        /// data array with total 0, which is the default PosServer answer.
        /// </summary>
        public static string Envelope(params string[] tasks) =>
            "{\"trace_id\":\"\",\"code\":200,\"msg\":\"success\",\"data\":[" + string.Join(",", tasks) + $"],\"total\":{tasks.Length},\"now\":1750621039}}";

        public static readonly string[] Receipt = { "【堂食订单】", "取餐号: 104", "下单渠道: 收银台", "剁椒鱼头                1  19.00" };
    }

    public static class Files
    {
        /// <summary>清空打印机列表和任务数据，返回读取空列表的打印机服务</summary>
        public static PrinterDiscoveryService FreshPrinters(params Printer[] printers)
        {
            // The saved printer list is removed before the service is constructed, so the new
            // instance starts empty before the given printers are added.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "printers.json"));
            foreach (var file in Directory.GetFiles(TaskDataService.GetTaskDataDirectory())) File.Delete(file);
            var discovery = new PrinterDiscoveryService();
            foreach (var printer in printers) discovery.AddPrinter(printer);
            return discovery;
        }

        /// <summary>
        /// Port is stored as text on Printer, hence the ToString.
        /// </summary>
        public static Printer Network(int port, int paperWidth = 80) =>
            new Printer { Name = "前台网口", Type = PrinterType.Network, IPAddress = "127.0.0.1", Port = port.ToString(), PaperWidth = paperWidth };

        public static Printer Usb(string name) => new Printer { Name = name, Type = PrinterType.USB, PaperWidth = 58 };
    }
}

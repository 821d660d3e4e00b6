/*
 * Tests the printing services against a PrinterListener that captures raw bytes and the scripted
 * PosServer. They cover the layout of the test page, printing of polled tasks and the status
 * reported for them, refusal to start and network-trouble reports, printing of copies, and
 * queueing of tasks for an offline USB printer.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using PrinterManager.Models;
using PrinterManager.Services;
using Xunit;

namespace PrinterManager.Tests
{
    public class PrintingTests
    {
        /// <summary>
        /// GS V 0 is the ESC/POS full cut. Each printed page ends with it, so counting it gives the
        /// number of copies printed.
        /// </summary>
        private static readonly byte[] Cut = { 0x1D, 0x56, 0x00 };

        [Theory]
        [InlineData(58, 32)]
        [InlineData(80, 48)]
        public void NetworkTestPrintSendsOneEscPosPage(int paperWidth, int dividerLength)
        {
            using (var printer = new PrinterListener(9100))
            {
                Assert.True(new PrintService().ExecuteTestPrint(Files.Network(9100, paperWidth)));

                byte[] page = printer.WaitForJob();
                // Each page starts with ESC @, which resets the printer before any formatting.
                Assert.Equal(new byte[] { 0x1B, 0x40 }, page.Take(2));
                Assert.True(Bytes.Contains(page, "打印中台"));
                string qr = "https://www.order-demo.example";
                // This is the QR store-data command GS ( k pL pH 31 50 30, followed by the text.
                // pL is the text length plus 3 for the cn, fn and m bytes, and pH is 0, which
                // holds only while the length plus 3 is below 256.
                Assert.True(Bytes.Contains(page, new byte[] { 0x1D, 0x28, 0x6B, (byte)(qr.Length + 3), 0x00, 0x31, 0x50, 0x30 }.Concat(Bytes.Gbk.GetBytes(qr)).ToArray()));
                Assert.True(Bytes.Contains(page, new string('-', dividerLength)));
                // A run of dividerLength + 1 dashes must be absent, which pins the divider to
                // exactly 32 dashes on 58 mm paper or 48 on 80 mm paper.
                Assert.False(Bytes.Contains(page, new string('-', dividerLength + 1)));
                Assert.Equal(Cut, page.Skip(page.Length - 3));
            }
        }

        [Fact]
        public void TestPrintToUnreachablePrinterFails()
        {
            // No PrinterListener is open on port 9100 in this test, and the failed connection
            // gives false instead of an exception.
            Assert.False(new PrintService().ExecuteTestPrint(Files.Network(9100)));
        }

        [Fact]
        public void PolledNetworkTaskIsPrintedAndReportedCompleted()
        {
            using (var printer = new PrinterListener())
            {
                var service = new PrintTaskService(Files.FreshPrinters(Files.Network(printer.Port)));
                var statuses = new ConcurrentQueue<string>();
                service.TaskStatusUpdated += (id, status, text) => statuses.Enqueue($"{id}:{status}:{text}");
                service.SetUSBPrinterMonitor(new USBPrinterMonitor());
                // 文本里的引号在JSON中转义为 \"
                PosServer.ServeOnce(Json.Task(501, 1, "127.0.0.1", Json.Receipt.Concat(new[] { "备注: 少放\\\"辣\\\"" }).ToArray()));
                service.StoreId = "39331";
                service.StartService();
                try
                {
                    byte[] receipt = printer.WaitForJob();
                    Assert.All(Json.Receipt, line => Assert.True(Bytes.Contains(receipt, line), line));
                    Assert.True(Bytes.Contains(receipt, "备注: 少放\"辣\"\n"));
                    // Status events are joined as "id:status:text", so this waits for task 501 to
                    // be reported as Completed with the text "成功".
                    Wait.Until(() => statuses.Contains("501:Completed:成功"));
                    Assert.Equal("39331", PosServer.StoreIds.First());
                }
                finally { service.Dispose(); }
            }
        }

        [Fact]
        public void EmptyStoreIdRefusesToStart()
        {
            var service = new PrintTaskService(Files.FreshPrinters());
            string error = null;
            service.ErrorOccurred += (s, e) => error = e;
            service.StartService();
            // StoreId is never set here, and StartService reports the exact message through
            // ErrorOccurred instead of starting.
            Assert.Equal("门店ID不能为空，请先在系统设置中配置门店ID", error);
            Assert.False(service.IsRunning);
            service.Dispose();
        }

        [Fact]
        public void ThreeFailedPollsReportNetworkTrouble()
        {
            // Every request gets HTTP 500. The status must end with "网络异常" only after the server
            // has recorded at least three polls.
            PosServer.Reset(_ => Tuple.Create(500, "error"));
            var service = new PrintTaskService(Files.FreshPrinters());
            string status = null;
            service.StatusChanged += (s, e) => status = e;
            service.StoreId = "39331";
            service.StartService();
            try
            {
                Wait.Until(() => status != null && status.EndsWith("网络异常"));
                Assert.True(PosServer.StoreIds.Count >= 3);
            }
            finally { service.Dispose(); }
        }

        [Theory]
        [InlineData(2)]
        [InlineData(1)]
        public void TaskPrintsPrintNumCopiesAndReportsOnce(int copies)
        {
            using (var printer = new PrinterListener())
            {
                var processor = new PrintTaskProcessor(Files.FreshPrinters(Files.Network(printer.Port)));
                var statuses = new ConcurrentQueue<TaskProcessStatus>();
                processor.OnTaskStatusUpdated += (id, status, text) => statuses.Enqueue(status);

                processor.ProcessPrintTasks(Json.Envelope(Json.TaskWithCopies(502, 1, "127.0.0.1", copies, Json.Receipt)));

                byte[] job = printer.WaitForJob();
                // With PrintNum copies, one connection carries every copy. There is one cut and
                // one pickup line per copy, yet only a single Completed status is raised.
                Assert.Equal(copies, Bytes.Count(job, Cut));
                Assert.Equal(copies, Bytes.Count(job, Bytes.Gbk.GetBytes("取餐号: 104")));
                Assert.Equal(TaskProcessStatus.Completed, statuses.Single());
                processor.Dispose();
            }
        }

        [Fact]
        public void UsbTaskForOfflinePrinterWaitsAndUnmanagedPrinterIsSkipped()
        {
            var processor = new PrintTaskProcessor(Files.FreshPrinters(Files.Usb("后厨USB")));
            var statuses = new ConcurrentQueue<string>();
            processor.OnTaskStatusUpdated += (id, status, text) => statuses.Enqueue($"{id}:{status}");
            processor.SetUSBPrinterMonitor(new USBPrinterMonitor());
            // PendingTaskManager is a shared instance. It is cleared first so that tasks left by
            // other tests do not affect the result.
            PendingTaskManager.Instance.RemoveAllPendingTasks("后厨USB");

            processor.ProcessPrintTasks(Json.Envelope(Json.Task(601, 2, "后厨USB", Json.Receipt), Json.Task(602, 2, "未添加的USB", Json.Receipt)));

            // The offline but managed USB printer gets WaitingForPrinter for task 601. Task 602
            // names a printer that is not managed, so it raises no status at all.
            Assert.Equal(new[] { "601:WaitingForPrinter" }, statuses);
            // RemoveAllPendingTasks both checks the queued task and leaves the shared queue empty
            // for later tests.
            Assert.Equal(601, PendingTaskManager.Instance.RemoveAllPendingTasks("后厨USB").Single().Task.Id);
            Assert.Equal(0, PendingTaskManager.Instance.GetPendingTaskCount("未添加的USB"));
            processor.Dispose();
        }
    }
}

/*
 * Exercises USB printing end to end. Each test registers a raw CUPS queue with lpadmin whose
 * device is a socket URI pointing at a PrinterListener. It then prints through PrintService,
 * PrintTaskProcessor or the main view model and inspects the captured bytes. Queues are removed in
 * finally blocks so a failing test does not leave them behind.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using PrinterManager.Models;
using PrinterManager.Services;
using Xunit;

namespace PrinterManager.Tests
{
    /// <summary>
    /// USB打印经 winspool.drv 替身（stubs/winspool.c）交给 CUPS；这里的“USB打印机”是设备指向测试 TcpListener 的 CUPS 队列
    /// </summary>
    public class UsbPrintingTests
    {
        /// <summary>
        /// Stderr is read to the end before WaitForExit so the child cannot stall on a full pipe.
        /// The exit code is not checked, so removing a missing queue passes quietly.
        /// </summary>
        private static void Lpadmin(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("lpadmin", arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                process.StandardError.ReadToEnd();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// -E enables the queue and accepts jobs. -m raw passes bytes through unchanged, so the
        /// listener sees exactly what the app sent.
        /// </summary>
        private static void AddQueue(string name, int port) => Lpadmin($"-p {name} -E -v socket://127.0.0.1:{port} -m raw");

        private static void RemoveQueue(string name) => Lpadmin($"-x {name}");

        [Fact]
        public void UsbTestPrintArrivesAsTestPage()
        {
            using (var printer = new PrinterListener())
            {
                AddQueue("PM_USB_TEST", printer.Port);
                try
                {
                    Assert.True(new PrintService().ExecuteTestPrint(Files.Usb("PM_USB_TEST")));
                    byte[] page = printer.WaitForJob();
                    // The page must start with ESC @ (printer initialize) and end with GS V 0
                    // (paper cut).
                    Assert.Equal(new byte[] { 0x1B, 0x40 }, page.Take(2));
                    Assert.True(Bytes.Contains(page, "打印中台"));
                    Assert.Equal(new byte[] { 0x1D, 0x56, 0x00 }, page.Skip(page.Length - 3));
                }
                finally { RemoveQueue("PM_USB_TEST"); }
            }
        }

        [Fact]
        public void UsbTaskForInstalledQueueIsPrinted()
        {
            using (var printer = new PrinterListener())
            {
                AddQueue("PM_USB_TASK", printer.Port);
                // print_sn in the task below is the queue name, which is how the task is matched
                // to this USB printer.
                var processor = new PrintTaskProcessor(Files.FreshPrinters(Files.Usb("PM_USB_TASK")));
                var statuses = new ConcurrentQueue<TaskProcessStatus>();
                processor.OnTaskStatusUpdated += (id, status, text) => statuses.Enqueue(status);
                processor.SetUSBPrinterMonitor(new USBPrinterMonitor());
                try
                {
                    processor.ProcessPrintTasks(Json.Envelope(Json.Task(1101, 2, "PM_USB_TASK", Json.Receipt)));
                    Assert.True(Bytes.Contains(printer.WaitForJob(), "取餐号: 104"));
                    // Single also asserts that exactly one status update was raised for the task.
                    Assert.Equal(TaskProcessStatus.Completed, statuses.Single());
                }
                finally
                {
                    processor.Dispose();
                    RemoveQueue("PM_USB_TASK");
                }
            }
        }

        [Fact]
        public void WaitingUsbTaskIsPrintedWhenQueueComesBack()
        {
            // Removes any leftover queue so the printer starts offline and the task must wait.
            RemoveQueue("PM_USB_BACK");
            using (var printer = new PrinterListener())
            using (var viewModel = MainViewModelTests.NewViewModel("39331", Files.Usb("PM_USB_BACK")))
            {
                PosServer.ServeOnce(Json.Task(1201, 2, "PM_USB_BACK", Json.Receipt));
                viewModel.Start();
                Assert.Equal("离线", viewModel.Printers.Single().StatusText);
                MainViewModelTests.WaitForStatus(viewModel, "1201", TaskProcessStatus.WaitingForPrinter);

                // Creating the queue while the view model runs should let the waiting task print
                // without a restart.
                AddQueue("PM_USB_BACK", printer.Port);
                try
                {
                    Assert.True(Bytes.Contains(printer.WaitForJob(), "取餐号: 104"));
                    MainViewModelTests.WaitForStatus(viewModel, "1201", TaskProcessStatus.Completed);
                    Assert.Equal("在线", viewModel.Printers.Single().StatusText);
                }
                finally { RemoveQueue("PM_USB_BACK"); }
            }
        }
    }
}

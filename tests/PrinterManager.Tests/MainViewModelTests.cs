/*
 * Tests MainViewModel end to end against local helpers: PrinterListener plays a network printer,
 * PosServer is the scripted store server, Files writes printers.json and Json builds the task
 * payloads. Each test builds its view model through NewViewModel, which writes the store ID and
 * printer list before the view model is constructed. Assertions on asynchronous results wait
 * through WaitForStatus or PrinterListener.WaitForJob instead of checking right away.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PrinterManager.Models;
using PrinterManager.Services;
using PrinterManager.ViewModels;
using PrinterManager.Views;
using Xunit;

namespace PrinterManager.Tests
{
    public class MainViewModelTests
    {
        /// <summary>门店ID写入 config.xml，打印机列表换成给定的，然后建主视图模型（无同步上下文，更新直接执行）</summary>
        internal static MainViewModel NewViewModel(string storeId, params Printer[] printers)
        {
            new ConfigurationService().SetStoreId(storeId);
            Files.FreshPrinters(printers);
            // SynchronizationContext.Current belongs to one thread, so it is cleared on the thread
            // that constructs the view model.
            SynchronizationContext.SetSynchronizationContext(null);
            return new MainViewModel();
        }

        internal static PrintTaskInfo WaitForStatus(MainViewModel viewModel, string taskId, TaskProcessStatus status)
        {
            // This waits until the task is present and has reached the given status. It then
            // returns the first task with that ID, which is the one matched because IDs identify
            // tasks.
            Wait.Until(() => viewModel.Tasks.Any(t => t.TaskId == taskId && t.ProcessStatus == status));
            return viewModel.Tasks.First(t => t.TaskId == taskId);
        }

        [Fact]
        public void StartPollsPrintsAndListsTask()
        {
            using (var printer = new PrinterListener())
            using (var viewModel = NewViewModel("39331", Files.Network(printer.Port)))
            {
                // One task with ID 701 and type 1 is queued, targeting the network printer at
                // 127.0.0.1. The receipt it prints must carry the pickup line "取餐号: 104".
                PosServer.ServeOnce(Json.Task(701, 1, "127.0.0.1", Json.Receipt));
                viewModel.Start();
                Assert.True(viewModel.IsServiceRunning);

                Assert.True(Bytes.Contains(printer.WaitForJob(), "取餐号: 104"));
                var task = WaitForStatus(viewModel, "701", TaskProcessStatus.Completed);
                Assert.Equal("104", task.OrderNumber);
                Assert.Equal("成功", task.Status);
                // The printer name in the task row is the managed printer's name, not the IP
                // address the task gave.
                Assert.Equal("前台网口", task.PrinterName);
            }
        }

        [Fact]
        public void AddSkipAndRemovePrinters()
        {
            using (var viewModel = NewViewModel("39331"))
            {
                var usb = new SelectedPrinterInfo { PrinterName = "后厨USB", PaperWidth = 58, IsUsbPrinter = true };
                var network = new SelectedPrinterInfo { PrinterName = "前台", PaperWidth = 80, IPAddress = "127.0.0.1" };
                // An empty result means neither printer was skipped. The order is kept, and a
                // newly added USB printer starts with the status text "离线".
                Assert.Empty(viewModel.AddPrinters(new List<SelectedPrinterInfo> { usb, network }));
                Assert.Equal(new[] { "USB打印机", "网口打印机" }, viewModel.Printers.Select(p => p.TypeText));
                Assert.Equal("离线", viewModel.Printers[0].StatusText);

                var again = new SelectedPrinterInfo { PrinterName = "前台2", PaperWidth = 58, IPAddress = "127.0.0.1" };
                // Only the IP address matches the earlier network printer. The name and paper
                // width differ, yet the printer is still skipped, so network duplicates are
                // detected by IP.
                Assert.Equal(new[] { "前台2" }, viewModel.AddPrinters(new List<SelectedPrinterInfo> { again }));

                viewModel.RemovePrinter(viewModel.Printers[0]);
                Assert.Equal("前台", viewModel.Printers.Single().Name);
                // A fresh PrinterDiscoveryService reads printers.json, which shows that the
                // removal was saved and not only applied in memory.
                Assert.Equal("前台", new PrinterDiscoveryService().GetManagedPrinters().Single().Name);
            }
        }

        [Fact]
        public void SavedStoreIdIsUsedOnNextPollAndEmptyOneRefusesStart()
        {
            PosServer.Reset(_ => System.Tuple.Create(200, Json.Envelope()));
            using (var viewModel = NewViewModel("1001"))
            {
                viewModel.Start();
                viewModel.Config.StoreId = "2002";
                viewModel.SaveConfig();
                Assert.Contains("<StoreId>2002</StoreId>", File.ReadAllText(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Config", "config.xml")));
                // PosServer records the Storeid header of each poll. Seeing "2002" shows that the
                // saved ID is used by the running service without a restart.
                Wait.Until(() => PosServer.StoreIds.Contains("2002"));

                viewModel.Config.StoreId = "";
                viewModel.SaveConfig();
                viewModel.StopService();
                viewModel.StartService();
                Assert.StartsWith("门店ID不能为空", viewModel.StatusText);
                Assert.False(viewModel.IsServiceRunning);
            }
        }

        [Fact]
        public void ReprintPrintsReceivedTaskAgain()
        {
            using (var printer = new PrinterListener())
            using (var viewModel = NewViewModel("39331", Files.Network(printer.Port)))
            {
                PosServer.ServeOnce(Json.Task(801, 1, "127.0.0.1", Json.Receipt));
                viewModel.Start();
                var task = WaitForStatus(viewModel, "801", TaskProcessStatus.Completed);
                // The first job is consumed here, so the WaitForJob after Reprint receives the
                // reprinted copy and not the original.
                printer.WaitForJob();

                Assert.True(viewModel.Reprint(task));
                Assert.True(Bytes.Contains(printer.WaitForJob(), "取餐号: 104"));
                Assert.Equal(1, task.ReprintCount);
                // An unknown task ID has no saved print data, so Reprint returns false.
                Assert.False(viewModel.Reprint(new PrintTaskInfo { TaskId = "404" }));
            }
        }

        [Fact]
        public void StartListsTodaysSavedTasks()
        {
            using (var viewModel = NewViewModel(""))
            {
                // The extractor saves the task data under today's date before Start. Start lists
                // that task even though the empty store ID keeps the service from running.
                new TaskDataExtractor(new PrinterDiscoveryService()).ExtractTaskInfoList(Json.Envelope(Json.Task(901, 2, "后厨USB", Json.Receipt)));
                viewModel.Start();
                Assert.Equal("104", viewModel.Tasks.Single(t => t.TaskId == "901").OrderNumber);
                Assert.False(viewModel.IsServiceRunning);
            }
        }
    }
}

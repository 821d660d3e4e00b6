/*
 * Tests the files the services keep in the Config folder under the application base directory: the
 * printer list, config.xml and the alert settings. It also covers saved task data, today's log,
 * the registry auto-start entry, and the fallback to defaults when the folders cannot be created.
 * The tests share the real folder, so each one writes the files it then reads.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using PrinterManager.Models;
using PrinterManager.Services;
using Xunit;

namespace PrinterManager.Tests
{
    public class StorageTests
    {
        private static readonly string ConfigDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");

        [Fact]
        public void ManagedPrintersPersist()
        {
            // The name holds quotes and a backslash, so reading back equal values checks the JSON
            // escaping of printers.json.
            var kept = new Printer { Name = "吧台 \"A\" C:\\new", Type = PrinterType.Network, IPAddress = "127.0.0.1", PaperWidth = 58 };
            var removed = Files.Usb("后厨USB");
            var discovery = Files.FreshPrinters(kept, removed);
            Assert.True(discovery.RemovePrinter(removed.Id));

            var printer = new PrinterDiscoveryService().GetManagedPrinters().Single();
            Assert.Equal(kept.Id, printer.Id);
            Assert.Equal(kept.Name, printer.Name);
            Assert.Equal(PrinterType.Network, printer.Type);
            Assert.Equal("127.0.0.1", printer.IPAddress);
            Assert.Equal(58, printer.PaperWidth);

            // 启动时文件被占用读不到，之后添加打印机也不能覆盖已保存的打印机
            PrinterDiscoveryService whileLocked;
            // FileShare.None keeps the constructor from reading the file. The AddPrinter that
            // follows must not overwrite the saved list with only the new printer.
            using (File.Open(Path.Combine(ConfigDirectory, "printers.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                whileLocked = new PrinterDiscoveryService();
            whileLocked.AddPrinter(Files.Usb("后厨USB"));
            Assert.Equal(kept.Id, new PrinterDiscoveryService().GetManagedPrinters().Single().Id);
        }

        [Fact]
        public void StoreIdSurvivesRestartAndMalformedConfigGivesDefaults()
        {
            new ConfigurationService().SetStoreId("39331");
            Assert.Equal("39331", new ConfigurationService().GetStoreId());

            // The file is cut off in the middle of an element. Loading it gives defaults: an empty
            // store ID and an interval of 60.
            File.WriteAllText(Path.Combine(ConfigDirectory, "config.xml"), "<Configuration><StoreId>");
            var config = new ConfigurationService().GetConfiguration();
            Assert.Equal("", config.StoreId);
            Assert.Equal(60, config.AutoRefreshInterval);
        }

        [Fact]
        public void AlertSettingsRoundTripClampAndDefault()
        {
            string file = Path.Combine(ConfigDirectory, "audio_settings.json");
            File.Delete(file);
            // Loading after a delete writes a default file. In it the printer-disconnect alert is
            // enabled and the general-order alert is disabled.
            var defaults = AudioConfigService.LoadAudioSettings();
            Assert.True(File.Exists(file));
            Assert.True(defaults.PrinterDisconnected.IsEnabled);
            Assert.False(defaults.GeneralOrder.IsEnabled);

            defaults.TableOrder.IsEnabled = true;
            defaults.TableOrder.PlayCount = 3;
            defaults.TakeoutOrder.PlayCount = 9;
            AudioConfigService.SaveAudioSettings(defaults);
            var loaded = AudioConfigService.LoadAudioSettings();
            Assert.True(loaded.TableOrder.IsEnabled);
            Assert.Equal(3, loaded.TableOrder.PlayCount);
            // A PlayCount of 9 reads back as 3, while 3 is kept as it is.
            Assert.Equal(3, loaded.TakeoutOrder.PlayCount);
            Assert.Equal("table_order.mp3", loaded.TableOrder.AudioFile);
        }

        [Fact]
        public void UnwritableAppFolderStillGivesDefaults()
        {
            // 程序目录里 Config、Logs、TaskData 的位置被同名文件占着，目录建不起来（root 下无法靠权限模拟）
            string folder = Path.Combine(Path.GetTempPath(), "pm_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Only the assemblies are copied. With empty files named Config, Logs and TaskData in
            // place, the services cannot create those folders.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            foreach (var name in new[] { "Config", "Logs", "TaskData" })
                File.WriteAllText(Path.Combine(folder, name), "");
            // A separate AppDomain whose ApplicationBase is the temporary folder makes the
            // services resolve their paths there. AppDomain.CreateDomain needs a runtime that
            // supports it, such as .NET Framework or Mono.
            var domain = AppDomain.CreateDomain("unwritable", null, new AppDomainSetup { ApplicationBase = folder });
            try
            {
                domain.DoCallBack(UseServicesInUnwritableFolder);
                // The callback runs in the other domain, so its result comes back through SetData
                // and GetData and not through a variable.
                Assert.Equal(true, domain.GetData("defaults"));
            }
            finally
            {
                // The domain is unloaded before the folder is deleted, so the copied assemblies
                // are no longer loaded.
                AppDomain.Unload(domain);
                Directory.Delete(folder, true);
            }
        }

        private static void UseServicesInUnwritableFolder()
        {
            LogService.LogInfo("程序目录不可写");
            // This first checks that the log call above did not throw. Each loader must then
            // return its empty or default result instead of failing.
            bool defaults = AudioConfigService.LoadAudioSettings().PrinterDisconnected.IsEnabled
                && TaskDataService.GetTodayTaskData().Count == 0
                && new PrinterDiscoveryService().GetManagedPrinters().Count == 0;
            AppDomain.CurrentDomain.SetData("defaults", defaults);
        }

        [Fact]
        public void AutoStartupEnableAndDisable()
        {
            // Windows 总有 Run 键，Mono 的注册表需要先建
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").Dispose();

            Assert.True(AutoStartupService.EnableAutoStartup());
            Assert.True(AutoStartupService.IsAutoStartupEnabled());
            // The Run key value named "PrinterManager" must end with "--autostart", the argument
            // that marks an auto-start launch.
            using (var run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                Assert.EndsWith("--autostart", (string)run.GetValue("PrinterManager"));

            Assert.True(AutoStartupService.DisableAutoStartup());
            Assert.False(AutoStartupService.IsAutoStartupEnabled());

            // 通过配置保存开启时写入同样的启动项
            var configService = new ConfigurationService();
            // Saving a configuration with StartWithWindows set writes the same registry entry. It
            // is disabled again afterwards so the entry does not outlive the test.
            configService.GetConfiguration().StartWithWindows = true;
            configService.SaveConfiguration();
            using (var run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                Assert.EndsWith("--autostart", (string)run.GetValue("PrinterManager"));
            Assert.True(AutoStartupService.DisableAutoStartup());
        }

        [Fact]
        public void TaskListDataIsExtractedAndSaved()
        {
            var extractor = new TaskDataExtractor(Files.FreshPrinters());
            // The extractor reads the order number, channel, printer and print type from the task.
            // It also saves the raw task JSON under the task ID.
            var info = extractor.ExtractTaskInfoList(Json.Envelope(Json.Task(1367, 2, "Xprinter XP-58", Json.Receipt))).Single();
            Assert.Equal("104", info.OrderNumber);
            Assert.Equal("收银台", info.OrderChannel);
            Assert.Equal("Xprinter XP-58", info.PrinterName);
            Assert.Equal("【堂食订单】", info.PrintType);

            string saved = TaskDataService.LoadTaskData("1367");
            Assert.Contains("\"print_sn\":\"Xprinter XP-58\"", saved);
            Assert.Equal(saved, TaskDataService.GetTodayTaskData().Single().OriginalData);
            // An unknown task ID gives null rather than an exception.
            Assert.Null(TaskDataService.LoadTaskData("404"));
        }

        [Fact]
        public void LogLineIsReadBack()
        {
            string line = "测试日志 " + Guid.NewGuid();
            LogService.LogInfo(line);
            // Each entry is written as "[INFO] message" to today's log file. ReadTodayLog returns
            // text that contains it.
            Assert.Contains($"[INFO] {line}", File.ReadAllText(LogService.GetTodayLogFile()));
            Assert.Contains(line, LogService.ReadTodayLog());
        }
    }
}

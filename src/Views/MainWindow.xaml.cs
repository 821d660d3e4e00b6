/*
 * Creates one MainViewModel as the window's data context, minimizes the window when the program
 * was launched by auto-start, and starts the view model. Button handlers read the selected row of
 * PrinterGrid, TaskGrid or JobGrid, show a prompt if nothing is selected, call the matching view
 * model method and report the result in a message box. Test print and reprint run on a pool thread
 * so the window stays responsive. An optional DispatcherTimer refreshes the job list for the
 * selected printer. On close, the timer is stopped and then the view model is disposed.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PrinterManager.Models;
using PrinterManager.Services;
using PrinterManager.ViewModels;

namespace PrinterManager.Views
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;

        public MainWindow()
        {
            InitializeComponent();
            _viewModel = new MainViewModel();
            DataContext = _viewModel;

            // The window is only minimized; the view model is still started below, so an
            // auto-start launch begins working without any user action.
            if (AutoStartupService.IsStartedFromAutoStartup())
            {
                WindowState = WindowState.Minimized;
            }

            _viewModel.Start();

            // 打印队列自动刷新
            var configuration = _viewModel.Config.Configuration;
            if (configuration.AutoRefreshEnabled)
            {
                // The interval is in seconds, so with AutoRefreshInterval 60 the job list
                // refreshes once a minute. The settings are read once here, so a changed interval
                // or switch takes effect only after the window is reopened.
                var refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(configuration.AutoRefreshInterval) };
                // The selection is read on each tick. With no printer selected it passes null,
                // exactly as the manual refresh button does.
                refreshTimer.Tick += (s, e) => _viewModel.RefreshPrintJobs(PrinterGrid.SelectedItem as PrinterViewModel);
                refreshTimer.Start();
                // This handler is subscribed before the Dispose handler below, and Closed runs
                // handlers in that order, so the timer stops before the view model is disposed.
                Closed += (s, e) => refreshTimer.Stop();
            }

            Closed += (s, e) => _viewModel.Dispose();
        }

        private void AddPrinterButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AddPrinterDialog { Owner = this };
            // Both Cancel and closing the dialog give false or null, and either one leaves the
            // printer list unchanged.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // AddPrinters returns the names of the printers it declined as already added. Those
            // names are listed one per line, while the other printers are still added.
            var skipped = _viewModel.AddPrinters(dialog.SelectedPrinters);
            if (skipped.Count > 0)
            {
                MessageBox.Show($"以下打印机已添加过，已跳过：\n{string.Join("\n", skipped)}", "提示",
                              MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void RemovePrinterButton_Click(object sender, RoutedEventArgs e)
        {
            // The pattern also fails when SelectedItem is null, so having no selection and having
            // an unexpected row type both end in the same prompt.
            if (!(PrinterGrid.SelectedItem is PrinterViewModel printer))
            {
                MessageBox.Show("请先选择一台打印机", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (MessageBox.Show($"确定删除打印机“{printer.Name}”吗？", "确认",
                                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _viewModel.RemovePrinter(printer);
            }
        }

        /// <summary>
        /// This is an async void event handler. The TestPrint I/O runs through Task.Run, and after
        /// the await the message box appears back on the UI thread. The printer captured here is
        /// used in the message, so changing the selection while the print runs does not change what
        /// is reported.
        /// </summary>
        private async void TestPrintButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(PrinterGrid.SelectedItem is PrinterViewModel printer))
            {
                MessageBox.Show("请先选择一台打印机", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            bool success = await Task.Run(() => _viewModel.TestPrint(printer));
            if (success)
            {
                MessageBox.Show($"测试打印成功！\n\n打印机：{printer.Name}\n类型：{printer.TypeText}\n纸张宽度：{printer.PaperWidth}MM",
                              "测试成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("测试打印失败，请检查打印机连接和状态。", "测试失败",
                              MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void ReprintButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(TaskGrid.SelectedItem is PrintTaskInfo task))
            {
                MessageBox.Show("请先选择一个打印任务", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Every false result is reported as missing print data. Other failures inside Reprint
            // are not told apart from it here.
            if (!await Task.Run(() => _viewModel.Reprint(task)))
            {
                MessageBox.Show("未找到该任务的打印数据，无法补打", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RefreshJobsButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.RefreshPrintJobs(PrinterGrid.SelectedItem as PrinterViewModel);
        }

        private void PauseJobButton_Click(object sender, RoutedEventArgs e)
        {
            RunJobAction(_viewModel.PausePrintJob, "暂停");
        }

        private void ResumeJobButton_Click(object sender, RoutedEventArgs e)
        {
            RunJobAction(_viewModel.ResumePrintJob, "继续");
        }

        private void CancelJobButton_Click(object sender, RoutedEventArgs e)
        {
            RunJobAction(_viewModel.CancelPrintJob, "取消");
        }

        /// <summary>
        /// This is shared by pause, resume and cancel. The selected printer may be null and is
        /// passed on unchecked. actionName is put in front of the failure text, so "暂停" gives
        /// "暂停打印作业失败".
        /// </summary>
        private void RunJobAction(Func<PrinterViewModel, PrintJob, bool> action, string actionName)
        {
            if (!(JobGrid.SelectedItem is PrintJob job))
            {
                MessageBox.Show("请先选择一个打印作业", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!action(PrinterGrid.SelectedItem as PrinterViewModel, job))
            {
                MessageBox.Show($"{actionName}打印作业失败", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SaveConfigButton_Click(object sender, RoutedEventArgs e)
        {
            // Any exception from saving the settings is shown to the user instead of escaping the
            // click handler.
            try
            {
                _viewModel.SaveConfig();
                MessageBox.Show("设置已保存", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存设置时发生错误：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void StartServiceButton_Click(object sender, RoutedEventArgs e)
        {
            // When the store ID is empty, StartService does not throw. It writes the reason into
            // StatusText and leaves the service stopped.
            _viewModel.StartService();
        }

        private void StopServiceButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.StopService();
        }
    }
}

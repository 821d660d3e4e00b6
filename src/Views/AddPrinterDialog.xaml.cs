/*
 * Builds and runs a dialog for choosing printers to add, in one of two modes that share the
 * code-built PrinterListPanel. USB mode runs a background WMI scan of installed printers and shows
 * one row per USB-port printer, so several can be checked, each with its own 58/80 mm choice.
 * Network mode shows a name, IP and paper form, with a port-9100 sweep of the local /24 subnet
 * that can fill the IP. Most handlers find a row's controls by walking the panel's fixed nesting
 * and matching Tag strings. NextButton fills the public result properties and SelectedPrinters,
 * closes with DialogResult true, and in USB mode posts the selection to a server in the
 * background.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Drawing.Printing;
using System.Management;
using PrinterManager.Models;
using System.Text;
using PrinterManager.Services;
using PrinterManager.Config;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Threading;
using System.Net.Http;

namespace PrinterManager.Views
{
    /// <summary>
    /// AddPrinterDialog.xaml 的交互逻辑
    /// </summary>
    public partial class AddPrinterDialog : Window
    {
        /// <summary>
        /// Single-selection slot used by the non-USB branch of the printer check box handlers and
        /// by GetSelectedPaperWidth. USB mode tracks its selection in the list below instead.
        /// </summary>
        private CheckBox _selectedPrinterCheckBox;
        /// <summary>
        /// Row check boxes in the order they were checked. Index 0 decides which printer
        /// TestPrintButton tests and which one becomes SelectedPrinterName.
        /// </summary>
        private List<CheckBox> _selectedUSBPrinterCheckBoxes; // USB打印机多选支持
        /// <summary>
        /// The network form controls in these fields are created by LoadNetworkPrinterConfig and
        /// set to null by ResetAllStates, so they are null in USB mode and must be null-checked
        /// anywhere that can run then.
        /// </summary>
        private TextBox _printerNameTextBox;
        private TextBox _ipAddressTextBox;
        private CheckBox _paper58mmCheckBox;
        private CheckBox _paper80mmCheckBox;
        private Button _scanButton;
        /// <summary>
        /// Guards ScanButton_Click so a second sweep cannot start. It is set just before the sweep
        /// task starts and cleared in that task's finally block.
        /// </summary>
        private bool _isScanning = false;
        /// <summary>
        /// Starts true to match the USB load the constructor begins. Background callbacks check it
        /// before touching the panel, so late USB scan results never overwrite the network form.
        /// </summary>
        private bool _isUsbMode = true; // 默认USB模式
        /// <summary>
        /// Source for the currently running USB scan. LoadInitialUSBPrinters replaces it on every
        /// load, and CancelUSBScan cancels it, disposes it and sets it to null.
        /// </summary>
        private CancellationTokenSource _usbScanCancellationTokenSource; // 用于取消USB扫描

        /// <summary>
        /// 选中的打印机名称
        /// </summary>
        public string SelectedPrinterName { get; private set; }

        /// <summary>
        /// 是否为USB打印机
        /// </summary>
        public bool IsUsbPrinter { get; private set; }

        /// <summary>
        /// 纸张宽度 (58mm 或 80mm)
        /// </summary>
        public int PaperWidth { get; private set; }

        /// <summary>
        /// 网口打印机IP地址
        /// </summary>
        public string IPAddress { get; private set; }

        /// <summary>
        /// 多选打印机列表
        /// </summary>
        public List<SelectedPrinterInfo> SelectedPrinters { get; private set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public AddPrinterDialog()
        {
            // Must run first: PrinterListPanel and both buttons come from the XAML and are used by
            // LoadInitialUSBPrinters below.
            InitializeComponent();
            // Both lists are created before the initial load because the check box handlers and
            // NextButton_Click add to them without null checks.
            SelectedPrinters = new List<SelectedPrinterInfo>();
            _selectedUSBPrinterCheckBoxes = new List<CheckBox>();
            // The dialog opens in USB mode, so the first thing the user sees is the loading
            // message followed by the USB printer rows.
            LoadInitialUSBPrinters();
        }

        /// <summary>
        /// 页面初始化时加载USB打印机列表
        /// </summary>
        private void LoadInitialUSBPrinters()
        {
            // 取消可能正在运行的USB扫描
            CancelUSBScan();

            // 重新创建面板，清除所有内容
            RecreatePanel();

            // 立即显示加载提示
            ShowLoadingMessage("正在扫描USB打印机，请稍候...");

            // 创建取消令牌
            _usbScanCancellationTokenSource = new CancellationTokenSource();
            // Keeping the token in a local lets the task keep checking the scan it was started
            // for, even after CancelUSBScan sets the field to null or a later load replaces it.
            var cancellationToken = _usbScanCancellationTokenSource.Token;

            // 在后台线程异步扫描
            Task.Run(() =>
            {
                // Cancellation is checked before and after the slow WMI enumeration, so a scan
                // abandoned by a mode switch returns without posting anything to the UI thread.
                try
                {
                    // 检查是否被取消
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    // 获取USB打印机列表
                    var usbPrinters = GetUSBPrinters();

                    // 再次检查是否被取消
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    // 扫描完成后更新UI
                    this.Dispatcher.Invoke(() =>
                    {
                        // 确保仍在USB模式下且没有被取消才更新UI
                        if (_isUsbMode && !cancellationToken.IsCancellationRequested)
                        {
                            // LoadUSBPrinterList clears the panel itself, which removes the
                            // loading message shown before the scan started.
                            LoadUSBPrinterList(usbPrinters);
                        }
                    });
                }
                catch (OperationCanceledException)
                {
                    // 扫描被取消，不需要显示错误
                }
                catch (Exception ex)
                {
                    // Errors are reported only for a scan that is still current. A cancelled scan
                    // fails silently, so a mode switch never leaves an error text on the new
                    // mode's panel.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // The panel belongs to the UI thread, so the error text must be added
                        // through the Dispatcher rather than from this pool thread.
                        this.Dispatcher.Invoke(() =>
                        {
                            if (_isUsbMode)
                            {
                                // Clearing first removes the loading message, so the panel shows
                                // only the error.
                                RecreatePanel();
                                ShowErrorMessage($"加载USB打印机失败：{ex.Message}");
                            }
                        });
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// USB打印机按钮点击
        /// </summary>
        private void UsbPrinterButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicking the already active mode's button is ignored, so an in-progress scan is not
            // cancelled and restarted.
            if (_isUsbMode) return; // 已经是USB模式

            // SwitchToUSBMode resets selections and rebuilds the panel from a fresh scan, so any
            // network form input is discarded.
            SwitchToUSBMode();
        }

        /// <summary>
        /// 切换到USB模式
        /// </summary>
        private void SwitchToUSBMode()
        {
            try
            {
                // The flag is set before LoadInitialUSBPrinters starts its task, because that
                // task's UI callback only fills the panel while _isUsbMode is true.
                _isUsbMode = true;
                // The active mode's button is highlighted light blue with a blue border and the
                // other is reset to white with a gray border.
                UsbPrinterButton.Background = Brushes.LightBlue;
                UsbPrinterButton.BorderBrush = Brushes.Blue;
                NetworkPrinterButton.Background = Brushes.White;
                NetworkPrinterButton.BorderBrush = Brushes.Gray;

                // 重置所有状态
                ResetAllStates();
                
                // 重新创建面板
                RecreatePanel();
                
                // 重新扫描打印机列表
                LoadInitialUSBPrinters();
            }
            catch (Exception ex)
            {
                // Errors from the reset or rebuild are shown inside the panel rather than in a
                // message box.
                ShowErrorMessage($"切换到USB模式失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 选择网口打印机类型
        /// </summary>
        private void NetworkPrinterButton_Click(object sender, RoutedEventArgs e)
        {
            // The network form is rebuilt only on an actual mode change, so typed input survives
            // repeated clicks on this button.
            if (!_isUsbMode) return; // 已经是网口模式

            // SwitchToNetworkMode throws away the USB selections and replaces the panel contents
            // with an empty network form.
            SwitchToNetworkMode();
        }

        /// <summary>
        /// 切换到网口打印机模式
        /// </summary>
        private void SwitchToNetworkMode()
        {
            // CancelUSBScan runs before the flag flips. Either the cancelled token or the false
            // flag stops a pending scan result from replacing the network form.
            try
            {
                // 取消可能正在运行的USB扫描
                CancelUSBScan();

                // Handlers such as PrinterCheckBox_Checked and UpdateButtonStates branch on this
                // flag from now on.
                _isUsbMode = false;
                // Same highlight scheme as SwitchToUSBMode, with the roles of the two buttons
                // swapped.
                NetworkPrinterButton.Background = Brushes.LightBlue;
                NetworkPrinterButton.BorderBrush = Brushes.Blue;
                UsbPrinterButton.Background = Brushes.White;
                UsbPrinterButton.BorderBrush = Brushes.Gray;

                // 重置所有状态
                ResetAllStates();
                
                // 重新创建面板
                RecreatePanel();
                
                // 加载网口打印机配置
                LoadNetworkPrinterConfig();
            }
            catch (Exception ex)
            {
                // 出错时回到干净状态
                RecreatePanel();
                // The panel was cleared just before this line, so the error text is the only thing
                // shown.
                ShowErrorMessage($"切换到网口打印机模式失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 加载打印机列表
        /// </summary>
        private void LoadPrinterList()
        {
            // In USB mode nothing is loaded here. Otherwise the call is the same as
            // LoadNetworkPrinterConfig, which rebuilds an empty form.
            if (_isUsbMode) return; // USB模式不需要加载打印机列表，直接显示配置界面

            // 只有网口模式需要加载打印机列表
            LoadNetworkPrinterConfig();
        }

        /// <summary>
        /// 加载USB打印机列表
        /// </summary>
        private void LoadUSBPrinterList(List<string> printers)
        {
            // Clearing removes the loading message and any rows from an earlier scan before the
            // new rows are added.
            RecreatePanel();
            
            // With zero printers only a gray hint is added and no rows exist, so nothing can be
            // checked and the buttons keep their current state.
            if (printers.Count == 0)
            {
                var noPrinterText = new TextBlock
                {
                    Text = "未检测到USB打印机，请确认打印机已正确连接并安装驱动",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Brushes.Gray,
                    Margin = new Thickness(20),
                    TextWrapping = TextWrapping.Wrap
                };
                PrinterListPanel.Children.Add(noPrinterText);
                return;
            }

            // Each row is built with a fixed nesting that the other handlers index into. The outer
            // StackPanel holds a Border, whose StackPanel holds [0] the name row, with the check
            // box first, and [1] the config Border.
            foreach (var printer in printers)
            {
                var printerContainer = new StackPanel();
                printerContainer.Margin = new Thickness(0, 2, 0, 2);

                // 创建打印机头部
                var printerHeader = new Border
                {
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(1),
                    Background = Brushes.White
                };

                var printerHeaderPanel = new StackPanel();

                // 打印机名称和复选框
                var namePanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(8)
                };

                // Tag holds the printer name, which is the key that ShowPrinterConfig,
                // HidePrinterConfig and the paper width lookups match against the config Border's
                // Tag. Those lookups stop at the first match.
                var checkBox = new CheckBox
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0),
                    Tag = printer
                };
                // The same pair of handlers serves every row; they tell rows apart only by sender
                // and its Tag.
                checkBox.Checked += PrinterCheckBox_Checked;
                checkBox.Unchecked += PrinterCheckBox_Unchecked;

                var nameText = new TextBlock
                {
                    Text = $"名称：{printer}",
                    VerticalAlignment = VerticalAlignment.Center
                };

                namePanel.Children.Add(checkBox);
                namePanel.Children.Add(nameText);

                // 打印机配置区域
                var configBorder = new Border
                {
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Background = Brushes.AliceBlue,
                    Padding = new Thickness(15, 8, 8, 8),
                    Visibility = Visibility.Collapsed,
                    Tag = printer
                };

                // The config Border carries the same printer name as its Tag and starts collapsed;
                // checking the row's check box makes it visible.
                var configPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };

                // 58 mm is checked by default, and because the handlers are attached after the
                // initializer, that initial state raises no event. The "_58mm" suffix lets the
                // paper handlers recover the name by cutting at the last underscore.
                var paper58mmCheckBox = new CheckBox
                {
                    Content = "58MM",
                    IsChecked = true,
                    Margin = new Thickness(0, 0, 20, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag = printer + "_58mm"
                };
                paper58mmCheckBox.Checked += PaperSize_Checked;
                paper58mmCheckBox.Unchecked += PaperSize_Unchecked;

                // 80 mm starts unchecked, so every row begins with exactly one paper size
                // selected.
                var paper80mmCheckBox = new CheckBox
                {
                    Content = "80MM",
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag = printer + "_80mm"
                };
                paper80mmCheckBox.Checked += PaperSize_Checked;
                paper80mmCheckBox.Unchecked += PaperSize_Unchecked;

                // The config panel must contain only these two CheckBoxes, because the paper
                // handlers cast every child of it to CheckBox.
                configPanel.Children.Add(paper58mmCheckBox);
                configPanel.Children.Add(paper80mmCheckBox);
                configBorder.Child = configPanel;

                printerHeaderPanel.Children.Add(namePanel);
                printerHeaderPanel.Children.Add(configBorder);
                printerHeader.Child = printerHeaderPanel;

                printerContainer.Children.Add(printerHeader);

                // Each row goes straight into PrinterListPanel, so every child is a StackPanel, as
                // the handlers' foreach casts require.
                PrinterListPanel.Children.Add(printerContainer);
            }
        }

        /// <summary>
        /// 打印机复选框选中事件
        /// </summary>
        private void PrinterCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Only the row check boxes created in LoadUSBPrinterList are wired to this handler, so
            // Tag is always a printer name here.
            var checkBox = sender as CheckBox;
            if (checkBox != null)
            {
                // USB模式支持多选
                if (_isUsbMode)
                {
                    // 添加到USB选中列表
                    if (!_selectedUSBPrinterCheckBoxes.Contains(checkBox))
                    {
                        _selectedUSBPrinterCheckBoxes.Add(checkBox);
                    }

                    // ShowPrinterConfig expands this row's paper options and enables both buttons.
                    // UpdateButtonStates then sets them again from the list count, which is at
                    // least one here.
                    ShowPrinterConfig(checkBox.Tag.ToString());
                    UpdateButtonStates();
                    // Returning here keeps USB mode out of the single-select logic below, so
                    // checking a row never unchecks other rows.
                    return;
                }

                // 网口模式保持单选逻辑
                // 取消其他打印机的选中状态
                foreach (StackPanel container in PrinterListPanel.Children)
                {
                    // The foreach requires every panel child to be a StackPanel. Controls are
                    // reached by position: Children[0] is the Border and, inside it, [0] the name
                    // row and [1] the config Border.
                    var border = container.Children[0] as Border;
                    if (border != null)
                    {
                        var headerPanel = border.Child as StackPanel;
                        if (headerPanel != null && headerPanel.Children.Count >= 2)
                        {
                            // 找到复选框所在的StackPanel
                            var namePanel = headerPanel.Children[0] as StackPanel;
                            var configBorder = headerPanel.Children[1] as Border;

                            if (namePanel != null && namePanel.Children.Count > 0)
                            {
                                var existingCheckBox = namePanel.Children[0] as CheckBox;
                                if (existingCheckBox != null && existingCheckBox != checkBox)
                                {
                                    // Unchecking another box raises its Unchecked handler, which
                                    // clears _selectedPrinterCheckBox and disables the buttons.
                                    // That is why the field and the buttons are set again after
                                    // this loop.
                                    existingCheckBox.IsChecked = false;
                                }
                            }

                            // 隐藏其他打印机的配置
                            if (configBorder != null && configBorder.Tag.ToString() != checkBox.Tag.ToString())
                            {
                                // Rows are compared by Tag text, so the selected printer's own
                                // config is left as it is and ShowPrinterConfig makes it visible.
                                configBorder.Visibility = Visibility.Collapsed;
                            }
                        }
                    }
                }

                // Set after the loop, because the Unchecked events raised inside the loop set this
                // field to null.
                _selectedPrinterCheckBox = checkBox;
                ShowPrinterConfig(checkBox.Tag.ToString());
            }
        }

        /// <summary>
        /// 打印机复选框取消选中事件
        /// </summary>
        private void PrinterCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // The box has already changed to unchecked when this runs, so the paired Checked
            // handler's list and visibility changes are being undone.
            var checkBox = sender as CheckBox;
            if (checkBox != null)
            {
                // USB模式支持多选
                if (_isUsbMode)
                {
                    // 从USB选中列表中移除
                    _selectedUSBPrinterCheckBoxes.Remove(checkBox);

                    // 隐藏当前打印机的配置
                    HidePrinterConfig(checkBox.Tag.ToString());

                    // 更新按钮状态
                    UpdateButtonStates();
                    // In USB mode other selections stay as they are; UpdateButtonStates disables
                    // the buttons only once the list is empty.
                    return;
                }

                // 网口模式保持单选逻辑
                // 隐藏当前打印机的配置
                foreach (StackPanel container in PrinterListPanel.Children)
                {
                    // Same positional walk as the Checked handler: Children[0] Border, then header
                    // panel child [1] as the config Border.
                    var border = container.Children[0] as Border;
                    if (border != null)
                    {
                        var headerPanel = border.Child as StackPanel;
                        if (headerPanel != null && headerPanel.Children.Count >= 2)
                        {
                            // 找到配置Border所在的位置
                            var configBorder = headerPanel.Children[1] as Border;

                            if (configBorder != null)
                            {
                                string printerName = configBorder.Tag.ToString();
                                string checkBoxTag = checkBox.Tag.ToString();

                                // Only the config whose Tag equals this box's Tag is collapsed,
                                // and the loop stops at the first match.
                                if (printerName == checkBoxTag)
                                {
                                    configBorder.Visibility = Visibility.Collapsed;
                                    break;
                                }
                            }
                        }
                    }
                }

                // In single-select mode, unchecking leaves nothing selected, so both actions are
                // disabled at once without calling UpdateButtonStates.
                _selectedPrinterCheckBox = null;
                TestPrintButton.IsEnabled = false;
                NextButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// 显示指定打印机的配置
        /// </summary>
        private void ShowPrinterConfig(string printerName)
        {
            // 显示指定打印机的配置
            foreach (StackPanel container in PrinterListPanel.Children)
            {
                // The search stops at the first row whose config Tag equals printerName. If no row
                // matches, nothing is expanded.
                var containerBorder = container.Children[0] as Border;
                if (containerBorder != null)
                {
                    var headerPanel = containerBorder.Child as StackPanel;
                    if (headerPanel != null && headerPanel.Children.Count >= 2)
                    {
                        // 配置Border现在是第二个子元素
                        var configBorder = headerPanel.Children[1] as Border;
                        if (configBorder != null)
                        {
                            string currentPrinterName = configBorder.Tag.ToString();
                            if (currentPrinterName == printerName)
                            {
                                configBorder.Visibility = Visibility.Visible;
                                break;
                            }
                        }
                    }
                }
            }

            // 启用按钮
            TestPrintButton.IsEnabled = true;
            // Both buttons are enabled whether or not a matching row was found.
            NextButton.IsEnabled = true;
        }

        /// <summary>
        /// 隐藏所有打印机配置
        /// </summary>
        private void HidePrinterConfig()
        {
            // Collapses every row's config and disables both buttons, but leaves the USB selection
            // list and the row check boxes as they are.
            foreach (StackPanel container in PrinterListPanel.Children)
            {
                var containerBorder = container.Children[0] as Border;
                if (containerBorder != null)
                {
                    var headerPanel = containerBorder.Child as StackPanel;
                    if (headerPanel != null && headerPanel.Children.Count >= 2)
                    {
                        // 配置Border现在是第二个子元素
                        var configBorder = headerPanel.Children[1] as Border;
                        if (configBorder != null)
                        {
                            configBorder.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }

            // After this, _selectedPrinterCheckBox is null as well, so UpdateButtonStates would
            // also report no single selection.
            TestPrintButton.IsEnabled = false;
            NextButton.IsEnabled = false;

            // 重置选中状态
            _selectedPrinterCheckBox = null;
        }

        /// <summary>
        /// 隐藏指定打印机的配置
        /// </summary>
        private void HidePrinterConfig(string printerName)
        {
            // Only changes visibility. Button state is left to the caller, which in USB mode calls
            // UpdateButtonStates right after this.
            foreach (StackPanel container in PrinterListPanel.Children)
            {
                var containerBorder = container.Children[0] as Border;
                if (containerBorder != null)
                {
                    var headerPanel = containerBorder.Child as StackPanel;
                    if (headerPanel != null && headerPanel.Children.Count >= 2)
                    {
                        // 配置Border现在是第二个子元素
                        var configBorder = headerPanel.Children[1] as Border;
                        if (configBorder != null)
                        {
                            string currentPrinterName = configBorder.Tag.ToString();
                            if (currentPrinterName == printerName)
                            {
                                configBorder.Visibility = Visibility.Collapsed;
                                // Stops at the first row with a matching Tag, the same rule
                                // ShowPrinterConfig uses.
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 更新按钮状态
        /// </summary>
        private void UpdateButtonStates()
        {
            // Both buttons always get the same value. USB mode counts the checked rows, and the
            // other branch tests the single-selection field.
            if (_isUsbMode)
            {
                bool hasSelection = _selectedUSBPrinterCheckBoxes.Count > 0;
                TestPrintButton.IsEnabled = hasSelection;
                NextButton.IsEnabled = hasSelection;
            }
            else
            {
                // 网口模式保持原有逻辑
                bool hasSelection = _selectedPrinterCheckBox != null;
                TestPrintButton.IsEnabled = hasSelection;
                NextButton.IsEnabled = hasSelection;
            }
        }

        /// <summary>
        /// 纸张尺寸选择变化时的处理（用于多选打印机列表）
        /// </summary>
        private void PaperSize_Checked(object sender, RoutedEventArgs e)
        {
            // Tag looks like "<printer>_58mm". A Tag-less CheckBox is ignored, and a Tag with no
            // underscore would make Substring throw.
            var checkBox = sender as CheckBox;
            if (checkBox != null && checkBox.Tag != null)
            {
                string tag = checkBox.Tag.ToString();
                // LastIndexOf takes the suffix separator even when the name has underscores, e.g.
                // "Label_A_80mm" becomes "Label_A".
                string printerName = tag.Substring(0, tag.LastIndexOf("_"));

                // 在USB列表中找到对应的打印机，确保两种纸张尺寸互斥
                foreach (StackPanel container in PrinterListPanel.Children)
                {
                    var containerBorder = container.Children[0] as Border;
                    if (containerBorder != null)
                    {
                        var headerPanel = containerBorder.Child as StackPanel;
                        if (headerPanel != null && headerPanel.Children.Count >= 2)
                        {
                            // 找到配置Border
                            var configBorder = headerPanel.Children[1] as Border;
                            // The config Border's Tag is the plain printer name, so this finds the
                            // row that owns the clicked paper box.
                            if (configBorder != null && configBorder.Tag.ToString() == printerName)
                            {
                                // 获取当前打印机的纸张尺寸选项面板
                                var configPanel = configBorder.Child as StackPanel;
                                if (configPanel == null) break;

                                // 取消另一个纸张尺寸的选择
                                foreach (CheckBox otherCheckBox in configPanel.Children)
                                {
                                    // Unchecking the sibling raises PaperSize_Unchecked, which
                                    // finds this box checked and leaves it alone. The result is
                                    // exactly one size checked, like a radio pair.
                                    if (otherCheckBox != checkBox)
                                    {
                                        otherCheckBox.IsChecked = false;
                                    }
                                }
                                // Only one row can own a given name prefix, so the walk stops once
                                // it is found.
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 纸张尺寸取消选择时的处理（用于多选打印机列表）
        /// </summary>
        private void PaperSize_Unchecked(object sender, RoutedEventArgs e)
        {
            // Recovers the printer name from the Tag the same way PaperSize_Checked does.
            var checkBox = sender as CheckBox;
            if (checkBox != null && checkBox.Tag != null)
            {
                string tag = checkBox.Tag.ToString();
                string printerName = tag.Substring(0, tag.LastIndexOf("_"));
                // Stays false unless some box in this printer's config panel is still checked.
                bool isAnyChecked = false;

                // 检查是否还有其他纸张尺寸被选中
                foreach (StackPanel container in PrinterListPanel.Children)
                {
                    var containerBorder = container.Children[0] as Border;
                    if (containerBorder != null)
                    {
                        var headerPanel = containerBorder.Child as StackPanel;
                        if (headerPanel != null && headerPanel.Children.Count >= 2)
                        {
                            // 找到配置Border
                            var configBorder = headerPanel.Children[1] as Border;
                            if (configBorder != null && configBorder.Tag.ToString() == printerName)
                            {
                                // 获取当前打印机的纸张尺寸选项面板
                                var configPanel = configBorder.Child as StackPanel;
                                if (configPanel == null) break;

                                foreach (CheckBox otherCheckBox in configPanel.Children)
                                {
                                    // The box being unchecked already reads false here, so this
                                    // effectively asks whether the sibling size is checked.
                                    if (otherCheckBox.IsChecked == true)
                                    {
                                        isAnyChecked = true;
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                    }
                }

                // 如果没有任何纸张尺寸被选中，重新选中当前被取消的（确保至少选中一种）
                if (!isAnyChecked)
                {
                    // This runs when the user clicks the only checked size. Example: 58 checked,
                    // user unchecks it, none remain, 58 is checked again. Re-checking raises
                    // PaperSize_Checked, which unchecks 80 again.
                    checkBox.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// 从多选打印机列表获取选中的纸张宽度
        /// </summary>
        private int GetSelectedPaperWidth()
        {
            // Uses the single-selection field, so with no selection, no matching row or no checked
            // size it falls through to 58.
            if (_selectedPrinterCheckBox != null)
            {
                string printerName = _selectedPrinterCheckBox.Tag.ToString();

                foreach (StackPanel container in PrinterListPanel.Children)
                {
                    var containerBorder = container.Children[0] as Border;
                    if (containerBorder != null)
                    {
                        var headerPanel = containerBorder.Child as StackPanel;
                        if (headerPanel != null && headerPanel.Children.Count >= 2)
                        {
                            // 找到配置Border
                            var configBorder = headerPanel.Children[1] as Border;
                            if (configBorder != null && configBorder.Tag.ToString() == printerName)
                            {
                                // 获取当前打印机的纸张尺寸选项面板
                                var configPanel = configBorder.Child as StackPanel;
                                if (configPanel == null) break;

                                foreach (CheckBox checkBox in configPanel.Children)
                                {
                                    if (checkBox.IsChecked == true)
                                    {
                                        // The width comes from the box's label text: "58MM" gives
                                        // 58 and any other checked box gives 80.
                                        return checkBox.Content.ToString() == "58MM" ? 58 : 80;
                                    }
                                }
                                break;
                            }
                        }
                    }
                }
            }

            return 58; // 默认58mm
        }

        /// <summary>
        /// 根据打印机名称获取选中的纸张宽度（USB专用）
        /// </summary>
        private int GetSelectedPaperWidthForPrinter(string printerName)
        {
            // Same lookup as GetSelectedPaperWidth but keyed by an explicit name, so each of
            // several checked USB rows can be read.
            try
            {
                foreach (StackPanel container in PrinterListPanel.Children)
                {
                    var containerBorder = container.Children[0] as Border;
                    if (containerBorder != null)
                    {
                        var headerPanel = containerBorder.Child as StackPanel;
                        if (headerPanel != null && headerPanel.Children.Count >= 2)
                        {
                            // 找到配置Border
                            var configBorder = headerPanel.Children[1] as Border;
                            if (configBorder != null && configBorder.Tag.ToString() == printerName)
                            {
                                // 获取当前打印机的纸张尺寸选项面板
                                var configPanel = configBorder.Child as StackPanel;
                                if (configPanel == null) break;

                                foreach (CheckBox checkBox in configPanel.Children)
                                {
                                    if (checkBox.IsChecked == true)
                                    {
                                        // Returns from the first checked box in the row's config
                                        // panel. The paper handlers keep exactly one checked, so
                                        // this is that row's choice.
                                        return checkBox.Content.ToString() == "58MM" ? 58 : 80;
                                    }
                                }
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
                // 忽略错误
            }

            // Reached when no row matches, no box is checked or the walk throws, since the catch
            // above discards the exception.
            return 58; // 默认58mm
        }

        /// <summary>
        /// 测试打印按钮点击
        /// </summary>
        private void TestPrintButton_Click(object sender, RoutedEventArgs e)
        {
            // USB tests run synchronously on the UI thread. Network tests run on a background task
            // with a 2-second limit.
            try
            {
                if (_isUsbMode)
                {
                    // USB模式：支持多选打印机测试
                    if (_selectedUSBPrinterCheckBoxes != null && _selectedUSBPrinterCheckBoxes.Count > 0)
                    {
                        // 使用第一台选中的打印机进行测试
                        var checkBox = _selectedUSBPrinterCheckBoxes[0];
                        // The first entry is the earliest-checked row still checked, since
                        // unchecking removes a row from the list.
                        var selectedPrinter = checkBox.Tag.ToString();
                        // The paper width is read from the printer's own row, not from the
                        // single-selection field.
                        var paperWidth = GetSelectedPaperWidthForPrinter(selectedPrinter);

                        try
                        {
                            // 创建Printer对象
                            var printer = new Printer
                            {
                                Name = selectedPrinter,
                                Type = PrinterType.USB,
                                PaperWidth = paperWidth,
                                Status = PrinterStatus.Online
                            };

                            // 执行测试打印
                            var printService = new PrintService();
                            // ExecuteTestPrint returns false for a failed print. Exceptions from
                            // it are caught by the inner catch and shown as a test error.
                            bool testResult = printService.ExecuteTestPrint(printer);

                            if (testResult)
                            {
                                var message = $"测试打印成功！\n\n" +
                                             $"打印机：{selectedPrinter}\n" +
                                             $"类型：USB打印机\n" +
                                             $"纸张宽度：{paperWidth}MM\n";

                                // Only one printer is tested, so the success message adds the
                                // selected count when more than one is checked.
                                if (_selectedUSBPrinterCheckBoxes.Count > 1)
                                {
                                    message += $"\n注意：已选择{_selectedUSBPrinterCheckBoxes.Count}台打印机，测试了第一台";
                                }

                                MessageBox.Show(message, "测试成功", 
                                              MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            else
                            {
                                MessageBox.Show("测试打印失败，请检查打印机连接和状态。", "测试失败", 
                                              MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"测试打印时发生错误：{ex.Message}", "测试错误", 
                                          MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        MessageBox.Show("请先选择一个USB打印机", "提示", 
                                      MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    // 网口模式：验证IP地址并执行真实测试打印
                    var printerName = _printerNameTextBox.Text.Trim();
                    // The name and IP are read and trimmed on the UI thread before the task
                    // starts, because the background code must not touch the TextBoxes.
                    if (string.IsNullOrWhiteSpace(printerName))
                    {
                        MessageBox.Show("请输入打印机名称", "提示", 
                                      MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    var ipAddress = _ipAddressTextBox.Text.Trim();
                    if (string.IsNullOrWhiteSpace(ipAddress))
                    {
                        MessageBox.Show("请输入IP地址", "提示", 
                                      MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // 获取选中的纸张宽度
                    int paperWidth = _paper58mmCheckBox.IsChecked == true ? 58 : 80;

                    // 网口打印机测试打印（带超时处理）
                    // 禁用按钮并显示测试中状态
                    TestPrintButton.IsEnabled = false;
                    // The button stays disabled and relabelled until the Dispatcher callback below
                    // restores it, which happens on every outcome.
                    TestPrintButton.Content = "测试中...";

                    // The outer task keeps the UI thread free while it waits. The inner task gives
                    // it something to wait on with a timeout.
                    Task.Run(() =>
                    {
                        bool success = false;
                        string errorMessage = "";

                        try
                        {
                            // 创建临时Printer对象
                            var tempPrinter = new Printer
                            {
                                Name = printerName,
                                Type = PrinterType.Network,
                                IPAddress = ipAddress,
                                PaperWidth = paperWidth,
                                Status = PrinterStatus.Online
                            };

                            // 使用Task.Run实现超时控制
                            var testTask = Task.Run(() =>
                            {
                                var printService = new PrintService();
                                return printService.ExecuteTestPrint(tempPrinter);
                            });

                            // 2秒超时限制
                            if (testTask.Wait(2000))
                            {
                                // Wait returned true, so the task has finished and Result does not
                                // block. If the test threw, Wait throws an AggregateException and
                                // the catch below records its message.
                                success = testTask.Result;
                            }
                            else
                            {
                                // After the 2-second limit the inner test task is left running.
                                // Any later result is ignored and the user sees the timeout
                                // message.
                                errorMessage = "连接超时，请检查IP地址是否正确或打印机是否在线";
                            }
                        }
                        catch (Exception ex)
                        {
                            // errorMessage is filled only here or on timeout. A plain false result
                            // leaves it empty.
                            errorMessage = ex.Message;
                        }

                        // 在UI线程更新按钮状态和显示结果
                        this.Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                // 无论成功失败都立即恢复按钮状态
                                TestPrintButton.IsEnabled = true;
                                // The original label is written back, because the label was
                                // changed to the testing text when the test started.
                                TestPrintButton.Content = "测试打印";

                                if (success)
                                {
                                    var message = "测试打印成功！\n\n";
                                    message += $"打印机：{printerName}\n";
                                    message += $"类型：网口打印机\n";
                                    message += $"IP地址：{ipAddress}\n";
                                    message += $"纸张宽度：{paperWidth}MM";

                                    MessageBox.Show(message, "测试成功",
                                                  MessageBoxButton.OK, MessageBoxImage.Information);
                                }
                                else
                                {
                                    var message = "测试打印失败\n\n";
                                    // The error line is added only when there is a message, then a
                                    // fixed list of things to check follows.
                                    if (!string.IsNullOrEmpty(errorMessage))
                                    {
                                        message += $"错误信息：{errorMessage}\n\n";
                                    }
                                    message += "请检查：\n";
                                    message += "1. IP地址是否正确\n";
                                    message += "2. 打印机是否开机\n";
                                    message += "3. 网络连接是否正常\n";
                                    message += "4. 打印机是否支持ESC/POS命令";

                                    MessageBox.Show(message, "测试失败",
                                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                                }
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show($"界面更新错误：{ex.Message}", "错误",
                                              MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        });
                    });
                }
            }
            catch (Exception ex)
            {
                // This catch covers only the synchronous part of the handler, because the
                // background task handles its own exceptions.
                MessageBox.Show($"测试打印时发生错误：{ex.Message}", "错误", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 下一步按钮点击
        /// </summary>
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // USB mode can return several printers. Network mode always returns exactly one
                // entry.
                if (_isUsbMode)
                {
                    // USB多选模式：收集所有选中的打印机
                    if (_selectedUSBPrinterCheckBoxes.Count > 0)
                    {
                        // 收集所有选中的USB打印机信息
                        SelectedPrinters.Clear();
                        // Entries are added in check order, so SelectedPrinters[0] is the
                        // earliest-checked printer still selected.
                        foreach (var checkBox in _selectedUSBPrinterCheckBoxes)
                        {
                            var printerName = checkBox.Tag.ToString();
                            // Each printer's width comes from its own row; a row whose lookup
                            // fails gets 58.
                            var paperWidth = GetSelectedPaperWidthForPrinter(printerName);
                            SelectedPrinters.Add(new SelectedPrinterInfo
                            {
                                PrinterName = printerName,
                                PaperWidth = paperWidth,
                                IsUsbPrinter = true,
                                IPAddress = null
                            });
                        }
                        
                        // 向后兼容：设置第一个打印机为主要选择
                        if (SelectedPrinters.Count > 0)
                        {
                            // Callers that read only the single-printer properties get the first
                            // selected printer.
                            SelectedPrinterName = SelectedPrinters[0].PrinterName;
                            PaperWidth = SelectedPrinters[0].PaperWidth;
                            IsUsbPrinter = true;
                        }
                        
                        // 上报USB打印机状态到服务器（后台执行）
                        ReportUSBPrintersToServer();

                        // Setting DialogResult makes ShowDialog return true to the caller, which
                        // tells it the result properties are filled.
                        DialogResult = true;
                        Close();
                    }
                    else
                    {
                        // Normally unreachable, because NextButton stays disabled while no row is
                        // checked.
                        MessageBox.Show("请至少选择一个USB打印机", "提示", 
                                      MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    // 网口模式：验证并保存配置
                    var printerName = _printerNameTextBox.Text.Trim();
                    // Whitespace-only input counts as empty. Beyond these emptiness checks the IP
                    // text is not validated.
                    if (string.IsNullOrWhiteSpace(printerName))
                    {
                        MessageBox.Show("请输入打印机名称", "提示", 
                                      MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    var ipAddress = _ipAddressTextBox.Text.Trim();
                    if (string.IsNullOrWhiteSpace(ipAddress))
                    {
                        MessageBox.Show("请输入IP地址", "提示", 
                                      MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // IPAddress is set only on this path; in USB mode it keeps its previous value.
                    SelectedPrinterName = printerName;
                    IPAddress = ipAddress;
                    IsUsbPrinter = false;
                    // The width depends only on the 58 mm box: unchecked means 80, which the paper
                    // handlers guarantee is then checked.
                    PaperWidth = _paper58mmCheckBox.IsChecked == true ? 58 : 80;

                    // 向后兼容：为单选模式添加SelectedPrinters列表
                    SelectedPrinters.Clear();
                    // Filled so that callers can read SelectedPrinters the same way after either
                    // mode.
                    SelectedPrinters.Add(new SelectedPrinterInfo
                    {
                        PrinterName = SelectedPrinterName,
                        PaperWidth = PaperWidth,
                        IsUsbPrinter = false,
                        IPAddress = IPAddress
                    });

                    // Closes with a positive result only after both fields passed the checks
                    // above.
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"添加打印机时发生错误：{ex.Message}", "错误", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 获取已安装的USB打印机列表
        /// </summary>
        private List<string> GetUSBPrinters()
        {
            // Runs on a background thread from LoadInitialUSBPrinters. The result lists installed
            // printer names in enumeration order.
            var printers = new List<string>();

            try
            {
                // 方法1：通过WMI端口信息判断USB打印机
                foreach (string printer in PrinterSettings.InstalledPrinters)
                {
                    // IsUSBPrinter catches its own exceptions, so the outer catch is reached only
                    // when enumerating InstalledPrinters itself throws.
                    if (IsUSBPrinter(printer))
                    {
                        printers.Add(printer);
                    }
                }
            }
            catch (Exception ex)
            {
                // 失败时回退到简单算法
                try
                {
                    // 方法2：回退算法 - 过滤掉网络打印机
                    foreach (string printer in PrinterSettings.InstalledPrinters)
                    {
                        // The fallback keeps every name that lacks "\\" and the case-sensitive
                        // substrings PDF, XPS, OneNote and Fax, so it can include printers on
                        // non-USB ports.
                        if (!printer.Contains(@"\\") &&
                            !printer.Contains("PDF") &&
                            !printer.Contains("XPS") &&
                            !printer.Contains("OneNote") &&
                            !printer.Contains("Fax"))
                        {
                            // Anything kept by the name filter counts as a USB printer here.
                            printers.Add(printer);
                        }
                    }
                }
                catch
                {
                    // 所有方法都失败，显示错误信息
                    MessageBox.Show($"获取打印机列表失败：{ex.Message}");
                }
            }

            // An empty list comes back when nothing matched or both enumerations failed;
            // LoadUSBPrinterList then shows its hint.
            return printers;
        }

        /// <summary>
        /// USB打印机检测方法（根据打印机端口名判断）
        /// </summary>
        private bool IsUSBPrinter(string printerName)
        {
            // The name is matched exactly through a WMI Win32_Printer query, and the answer
            // depends on the port the printer is attached to.
            try
            {
                // 查询WMI获取打印机属性
                var escapedName = printerName.Replace("\\", "\\\\").Replace("'", "\\'");
                // Backslashes and single quotes are escaped to fit inside the quoted WQL literal,
                // e.g. "\\srv\P" becomes "\\\\srv\\P".
                using (var searcher = new ManagementObjectSearcher(
                    $"SELECT * FROM Win32_Printer WHERE Name = '{escapedName}'"))
                using (var results = searcher.Get())
                {
                    // Returns true on the first instance whose PortName starts with "USB" in any
                    // case, such as "USB001".
                    foreach (ManagementObject printer in results)
                    {
                        // Each returned ManagementObject is disposed as soon as it has been
                        // checked.
                        using (printer)
                        {
                            var portName = printer["PortName"]?.ToString();
                            // A missing or empty PortName counts as not USB.
                            if (!string.IsNullOrEmpty(portName) && portName.StartsWith("USB", StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch
            {
                // 如果WMI查询失败，使用字符串过滤
                return !printerName.Contains(@"\\") && 
                       !printerName.Contains("PDF") && 
                       !printerName.Contains("XPS") && 
                       !printerName.Contains("OneNote") && 
                       !printerName.Contains("Fax");
            }

            // The query succeeded but no matching printer had a USB port, or no printer matched at
            // all.
            return false;
        }

        /// <summary>
        /// 加载网口打印机配置
        /// </summary>
        private void LoadNetworkPrinterConfig()
        {
            // Builds a single-column form: name, then IP with a scan button, then the paper sizes.
            // All of it goes into the panel as one StackPanel child.
            try
            {
                // 创建新的打印机列表面板
                RecreatePanel();

                // The form is one StackPanel child of PrinterListPanel, so the row-walking
                // handlers find no Border at index 0 and change nothing.
                var configPanel = new StackPanel();
                configPanel.Margin = new Thickness(10);

                // 打印机名称
                var namePanel = new StackPanel();
                namePanel.Margin = new Thickness(0, 0, 0, 15);

                var nameLabel = new TextBlock();
                nameLabel.Text = "打印机名称";
                nameLabel.Margin = new Thickness(0, 0, 0, 5);

                // Kept in a field so that TestPrintButton, NextButton, the scan dialogs and
                // NetworkInputChanged can read or fill it.
                _printerNameTextBox = new TextBox();
                _printerNameTextBox.Height = 30;
                // 270 equals the IP box (200) plus its right margin (10) plus the scan button
                // (60), so the two rows end at the same edge.
                _printerNameTextBox.Width = 270; // 设置固定宽度，对齐IP地址和按钮
                _printerNameTextBox.HorizontalAlignment = HorizontalAlignment.Left;
                _printerNameTextBox.VerticalContentAlignment = VerticalAlignment.Center;
                _printerNameTextBox.Padding = new Thickness(5);

                namePanel.Children.Add(nameLabel);
                namePanel.Children.Add(_printerNameTextBox);

                // IP地址
                var ipPanel = new StackPanel();
                ipPanel.Margin = new Thickness(0, 0, 0, 15);

                var ipLabel = new TextBlock();
                ipLabel.Text = "IP地址";
                ipLabel.Margin = new Thickness(0, 0, 0, 5);

                // IP地址和扫描按钮的水平布局
                var ipAndScanPanel = new StackPanel();
                ipAndScanPanel.Orientation = Orientation.Horizontal;

                // Each rebuild creates a new TextBox, so the TextChanged handler below is attached
                // once per box and never stacks up.
                _ipAddressTextBox = new TextBox();
                _ipAddressTextBox.Height = 30;
                _ipAddressTextBox.Width = 200;
                _ipAddressTextBox.VerticalContentAlignment = VerticalAlignment.Center;
                _ipAddressTextBox.Padding = new Thickness(5);
                _ipAddressTextBox.Margin = new Thickness(0, 0, 10, 0);

                // 扫描按钮
                _scanButton = new Button();
                _scanButton.Content = "扫描";
                _scanButton.Width = 60;
                _scanButton.Height = 30;
                // The scan button opens the progress dialog, which writes any chosen address into
                // _ipAddressTextBox.
                _scanButton.Click += ScanButton_Click;

                ipAndScanPanel.Children.Add(_ipAddressTextBox);
                ipAndScanPanel.Children.Add(_scanButton);

                ipPanel.Children.Add(ipLabel);
                ipPanel.Children.Add(ipAndScanPanel);

                // 纸张尺寸
                var paperPanel = new StackPanel();
                paperPanel.Orientation = Orientation.Horizontal;
                paperPanel.Margin = new Thickness(0, 0, 0, 15);

                // 58 mm is the default, checked before its handlers are attached so building the
                // form raises no paper events.
                _paper58mmCheckBox = new CheckBox();
                _paper58mmCheckBox.Content = "58MM";
                _paper58mmCheckBox.IsChecked = true;
                _paper58mmCheckBox.Margin = new Thickness(0, 0, 20, 0);
                _paper58mmCheckBox.VerticalAlignment = VerticalAlignment.Center;
                _paper58mmCheckBox.Checked += NetworkPaperSize_Checked;
                _paper58mmCheckBox.Unchecked += NetworkPaperSize_Unchecked;

                // Both boxes share the network paper handlers, which keep exactly one size
                // checked.
                _paper80mmCheckBox = new CheckBox();
                _paper80mmCheckBox.Content = "80MM";
                _paper80mmCheckBox.VerticalAlignment = VerticalAlignment.Center;
                _paper80mmCheckBox.Checked += NetworkPaperSize_Checked;
                _paper80mmCheckBox.Unchecked += NetworkPaperSize_Unchecked;

                paperPanel.Children.Add(_paper58mmCheckBox);
                paperPanel.Children.Add(_paper80mmCheckBox);

                configPanel.Children.Add(namePanel);
                configPanel.Children.Add(ipPanel);
                configPanel.Children.Add(paperPanel);

                // Replaces the panel contents; RecreatePanel emptied the panel just before.
                PrinterListPanel.Children.Add(configPanel);

                // 重置按钮状态
                TestPrintButton.IsEnabled = false;
                // The buttons stay disabled until NetworkInputChanged sees both a name and an IP.
                NextButton.IsEnabled = false;

                // 添加输入验证
                _printerNameTextBox.TextChanged += NetworkInputChanged;
                // Attached only after the form is built, so setting up the boxes does not run the
                // check early.
                _ipAddressTextBox.TextChanged += NetworkInputChanged;
            }
            catch (Exception ex)
            {
                RecreatePanel();
                ShowErrorMessage($"加载网口打印机配置失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 扫描按钮点击事件
        /// </summary>
        private void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while a sweep is still running, including one whose progress window
            // was already closed.
            if (_isScanning) return;
            ShowScanProgressDialog();
        }

        /// <summary>
        /// 显示扫描进度对话框
        /// </summary>
        private void ShowScanProgressDialog()
        {
            // Owner makes the window center on this dialog, and ShowDialog at the end makes it
            // modal.
            var progressDialog = new Window
            {
                Title = "扫描网口打印机",
                Width = 400,
                Height = 250,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = Brushes.White
            };

            // Row 0 stretches for the progress content and row 1 sizes to the buttons, so the
            // buttons stay at the bottom.
            var mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var contentPanel = new StackPanel
            {
                Margin = new Thickness(20, 20, 20, 10)
            };
            Grid.SetRow(contentPanel, 0);

            var titleBlock = new TextBlock
            {
                Text = "正在扫描局域网内的打印机...",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 20),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var progressText = new TextBlock
            {
                Text = "扫描进度：正在获取本机IP地址...",
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 10),
                TextWrapping = TextWrapping.Wrap
            };

            // 动态显示已扫描到的IP列表（滚动容器）
            var foundIPsLabel = new TextBlock
            {
                Text = "发现的打印机IP：",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 10, 0, 5)
            };

            // Fixed 80-pixel list area that scrolls as found addresses are added.
            var scrollViewer = new ScrollViewer
            {
                Height = 80,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.LightGray,
                Background = Brushes.White
            };

            var foundIPsPanel = new StackPanel();
            scrollViewer.Content = foundIPsPanel;

            contentPanel.Children.Add(titleBlock);
            contentPanel.Children.Add(progressText);
            contentPanel.Children.Add(foundIPsLabel);
            contentPanel.Children.Add(scrollViewer);

            // 按钮区域
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(20, 10, 20, 15)
            };
            Grid.SetRow(buttonPanel, 1);

            // Stays disabled until an address is checked, and is disabled again when that check is
            // cleared.
            var selectButton = new Button
            {
                Content = "确定",
                Width = 70,
                Height = 30,
                Margin = new Thickness(0, 0, 10, 0),
                IsEnabled = false
            };

            var cancelButton = new Button
            {
                Content = "取消",
                Width = 70,
                Height = 30
            };

            buttonPanel.Children.Add(selectButton);
            buttonPanel.Children.Add(cancelButton);

            mainGrid.Children.Add(contentPanel);
            mainGrid.Children.Add(buttonPanel);

            progressDialog.Content = mainGrid;

            // scannedIPs is shared by the scan threads and only changed under lockObj.
            // selectedIPCheckBox is touched only on the UI thread.
            List<string> scannedIPs = new List<string>();
            CheckBox selectedIPCheckBox = null;

            // Closing only ends ShowDialog. The sweep keeps running until its threads finish, and
            // _isScanning stays true until then.
            cancelButton.Click += (s, e) =>
            {
                progressDialog.Close();
            };

            selectButton.Click += (s, e) =>
            {
                // Writing the TextBox raises NetworkInputChanged, which can enable the main
                // dialog's buttons.
                if (selectedIPCheckBox != null && selectedIPCheckBox.IsChecked == true)
                {
                    _ipAddressTextBox.Text = selectedIPCheckBox.Tag.ToString();
                    progressDialog.Close();
                }
            };

            // 开始异步扫描
            _isScanning = true;

            // _isScanning was set just before, on the UI thread, so a fast second click cannot
            // start another sweep.
            Task.Run(() =>
            {
                try
                {
                    // 获取本机IP地址
                    Dispatcher.Invoke(() =>
                    {
                        progressText.Text = "扫描进度：正在获取本机IP地址...";
                    });
                    // Takes the first active non-loopback IPv4 address that is not link-local;
                    // null ends the sweep through the exception below.
                    var localIP = GetLocalIPAddress();
                    if (string.IsNullOrEmpty(localIP))
                    {
                        throw new Exception("无法获取本机IP地址");
                    }

                    // 解析IP地址段
                    var ipParts = localIP.Split('.');
                    // A dotted IPv4 string always has four parts; the check guards the indexing
                    // below.
                    if (ipParts.Length != 4)
                    {
                        throw new Exception("IP地址格式错误");
                    }

                    var baseIP = $"{ipParts[0]}.{ipParts[1]}.{ipParts[2]}.";

                    // 扫描范围
                    Dispatcher.Invoke(() =>
                    {
                        progressText.Text = $"扫描进度：正在扫描 {baseIP}1-254 端口9100...";
                    });

                    // 使用锁保护共享数据的访问
                    object lockObj = new object();

                    // 扫描1-254的IP地址
                    var threads = new List<Thread>();
                    // Counts finished probes, reachable or not; it is changed only under lockObj.
                    int scannedCount = 0;

                    // 分批扫描，每批50个IP
                    for (int i = 1; i <= 254; i++)
                    {
                        // Declared inside the loop so each thread's lambda captures its own
                        // address; a captured loop counter would be shared by all of them.
                        string targetIP = baseIP + i;

                        // One thread per address, 254 in all, started in groups of 50 with a join
                        // after each group.
                        var thread = new Thread(() =>
                        {
                            try
                            {
                                // Only port 9100 is probed, the port commonly used for raw network
                                // printing.
                                int port = 9100;

                                using (var client = new TcpClient())
                                {
                                    // These timeouts apply to reads and writes only. The connect
                                    // wait is limited by the one-second WaitOne below.
                                    client.ReceiveTimeout = 1000; // 1秒超时
                                    client.SendTimeout = 1000;

                                    var result = client.BeginConnect(targetIP, port, null, null);
                                    // Waits at most one second for the asynchronous connect; a
                                    // host that does not answer yields false.
                                    bool success = result.AsyncWaitHandle.WaitOne(1000, true);

                                    // Both checks are needed: the handle can be signalled by a
                                    // refused connection, after which Connected is false.
                                    if (success && client.Connected)
                                    {
                                        // EndConnect completes the asynchronous call; if it
                                        // throws, the catch treats the address as unreachable.
                                        client.EndConnect(result);

                                        // 线程安全地添加到集合
                                        lock (lockObj)
                                        {
                                            // BeginInvoke only queues the UI work, so holding the
                                            // lock here does not wait on the UI thread.
                                            scannedIPs.Add(targetIP);
                                            // 在UI线程上创建控件
                                            Dispatcher.BeginInvoke(new Action(() =>
                                            {
                                                // Tag and Content both hold the address; the select
                                                // button copies Tag into the IP box.
                                                var ipCheckBox = new CheckBox
                                                {
                                                    Content = targetIP,
                                                    Tag = targetIP,
                                                    Margin = new Thickness(5)
                                                };
                                                // Makes the list single-select: checking one box
                                                // unchecks the rest. While any address was found,
                                                // the panel holds only these check boxes.
                                                ipCheckBox.Checked += (s, e) =>
                                                {
                                                    foreach (CheckBox cb in foundIPsPanel.Children)
                                                    {
                                                        if (cb != s) cb.IsChecked = false;
                                                    }
                                                    selectedIPCheckBox = s as CheckBox;
                                                    selectButton.IsEnabled = true;
                                                };
                                                // Clears the selection only when the current box is
                                                // unchecked, because unchecking the others in the
                                                // Checked handler also raises this.
                                                ipCheckBox.Unchecked += (s, e) =>
                                                {
                                                    if (selectedIPCheckBox == s)
                                                    {
                                                        selectedIPCheckBox = null;
                                                        selectButton.IsEnabled = false;
                                                    }
                                                };
                                                // Boxes appear in the order connects succeed, not in
                                                // address order.
                                                foundIPsPanel.Children.Add(ipCheckBox);
                                            }));
                                        }
                                    }
                                }
                            }
                            catch
                            {
                                // IP不可达或端口未开放
                            }
                            finally
                            {
                                // 线程安全地更新扫描计数
                                lock (lockObj)
                                {
                                    // Runs for every probe, whatever the outcome, so the count
                                    // reaches 254 once all threads are done.
                                    scannedCount++;
                                    // The queued text reads scannedCount and scannedIPs when it
                                    // runs on the UI thread, so it may show later numbers than at
                                    // queue time.
                                    Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        progressText.Text = $"扫描进度：{scannedCount}/254 已完成，发现 {scannedIPs.Count} 个打印机";
                                    }));
                                }
                            }
                        });

                        // Each thread is started before it is added to the list that the group
                        // join waits on.
                        thread.Start();
                        threads.Add(thread);

                        // 每批50个线程等待完成
                        if (threads.Count >= 50)
                        {
                            foreach (var t in threads)
                            {
                                // Each join waits up to two seconds. A thread still running
                                // afterwards is dropped from the list but keeps running.
                                t.Join(2000); // 最多等待2秒
                            }
                            // Clearing starts the next group of 50; 254 addresses make five full
                            // groups and a last group of 4.
                            threads.Clear();
                        }
                    }

                    // 等待所有剩余线程完成
                    foreach (var thread in threads)
                    {
                        // Waits for the last partial group with the same two-second limit per
                        // thread.
                        thread.Join(2000);
                    }

                    // The summary is posted once the joins return; a probe still running may add
                    // an address after it.
                    Dispatcher.Invoke(() =>
                    {
                        if (scannedIPs.Count > 0)
                        {
                            progressText.Text = $"扫描完成！发现 {scannedIPs.Count} 个网口打印机，请选择一个：";
                            titleBlock.Text = "扫描完成";
                        }
                        else
                        {
                            // On zero hits a hint TextBlock is added. It is the panel's only
                            // child, since no address check boxes exist.
                            progressText.Text = "扫描完成，未发现可用的网口打印机（端口9100）";
                            titleBlock.Text = "扫描完成";

                            // 添加提示信息
                            var noPrinterText = new TextBlock
                            {
                                Text = "提示：请确保打印机已连接到网络并开启9100端口",
                                FontSize = 11,
                                Foreground = Brushes.Gray,
                                Margin = new Thickness(5)
                            };
                            foundIPsPanel.Children.Add(noPrinterText);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Catches failures before the probes start, such as no usable local address or
                    // a malformed one.
                    Dispatcher.Invoke(() =>
                    {
                        progressText.Text = $"扫描失败：{ex.Message}";
                        titleBlock.Text = "扫描失败";
                    });
                }
                finally
                {
                    // Always cleared, so a failed sweep does not block the scan button.
                    _isScanning = false;
                }
            });

            // ShowDialog runs a nested message loop, so the Dispatcher work posted by the scan
            // threads is processed while this call blocks.
            progressDialog.ShowDialog();
        }

        /// <summary>
        /// 执行网络扫描（同步版本）
        /// </summary>
        private List<string> ScanForPrintersSync()
        {
            // Same /24 sweep on port 9100 without progress UI; it throws when no usable local
            // address exists.
            var foundIPs = new List<string>();

            // 获取本机IP地址
            var localIP = GetLocalIPAddress();
            if (string.IsNullOrEmpty(localIP))
            {
                throw new Exception("无法获取本机IP地址");
            }

            // 解析IP地址段
            var ipParts = localIP.Split('.');
            if (ipParts.Length != 4)
            {
                throw new Exception("IP地址格式错误");
            }

            var baseIP = $"{ipParts[0]}.{ipParts[1]}.{ipParts[2]}.";

            // 扫描范围是1-254（相同子网内）
            object lockObj = new object();
            var threads = new List<Thread>();

            // 分批扫描，每批50个IP
            for (int i = 1; i <= 254; i++)
            {
                string targetIP = baseIP + i;
                // targetIP is a new local on each pass, so each thread probes its own address.
                var thread = new Thread(() => CheckPrinterPortSync(targetIP, foundIPs, lockObj));
                thread.Start();
                // Threads are grouped 50 at a time with a join of up to two seconds each, as in
                // ShowScanProgressDialog.
                threads.Add(thread);

                // 每批50个线程等待完成
                if (threads.Count >= 50)
                {
                    foreach (var t in threads)
                    {
                        t.Join(2000); // 最多等待2秒
                    }
                    threads.Clear();
                }
            }

            // 等待所有剩余线程完成
            foreach (var thread in threads)
            {
                thread.Join(2000);
            }

            // Threads still running after the joins can still add to this list after it is
            // returned.
            return foundIPs;
        }

        /// <summary>
        /// 检查打印机端口（同步版本）
        /// </summary>
        private void CheckPrinterPortSync(string ip, List<string> foundIPs, object lockObj)
        {
            // Same one-second connect test used by the progress dialog; failures of any kind just
            // leave the address out.
            try
            {
                using (var client = new TcpClient())
                {
                    client.ReceiveTimeout = 1000; // 1秒超时
                    client.SendTimeout = 1000;

                    var result = client.BeginConnect(ip, 9100, null, null);
                    bool success = result.AsyncWaitHandle.WaitOne(1000, true);

                    // Requires both the signalled wait and an established connection before the
                    // address counts as found.
                    if (success && client.Connected)
                    {
                        client.EndConnect(result);
                        // 使用锁保护共享集合
                        lock (lockObj)
                        {
                            // The lock is needed because up to 50 probe threads can add to the
                            // same list at once.
                            foundIPs.Add(ip);
                        }
                    }
                }
            }
            catch
            {
                // IP不可达或端口未开放
            }
        }

        /// <summary>
        /// 获取本机IP地址
        /// </summary>
        private string GetLocalIPAddress()
        {
            // Interfaces are scanned in the order the system returns them, and the first match
            // wins; down and loopback adapters are skipped.
            try
            {
                var networkInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                foreach (var networkInterface in networkInterfaces)
                {
                    if (networkInterface.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                        networkInterface.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    {
                        var properties = networkInterface.GetIPProperties();
                        foreach (var address in properties.UnicastAddresses)
                        {
                            // Only IPv4 addresses are considered, because the caller splits the
                            // result into four dotted parts.
                            if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                var ip = address.Address.ToString();
                                // 169.254.x.x is the IPv4 link-local range assigned when no
                                // address was obtained, so such an address is skipped.
                                if (!ip.StartsWith("169.254")) // 排除Link-local地址
                                {
                                    return ip;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // 忽略错误
            }

            // Null is returned when no address qualifies or enumeration threw; both sweep callers
            // turn it into an exception.
            return null;
        }

        /// <summary>
        /// 显示IP选择对话框
        /// </summary>
        private void ShowIPSelectionDialog(List<string> foundIPs)
        {
            // Window height is min(300, 30 per IP + 120), e.g. 3 IPs give 210 and 6 or more give
            // 300. The list height is min(180, 30 per IP + 20), e.g. 3 IPs give 110.
            var selectionDialog = new Window
            {
                Title = "选择打印机IP",
                Width = 400,
                Height = Math.Min(300, foundIPs.Count * 30 + 120),
                MinWidth = 350,
                MinHeight = 180,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize
            };

            var mainPanel = new StackPanel();
            mainPanel.Margin = new Thickness(10);

            var label = new TextBlock();
            label.Text = "发现以下可用的打印机IP地址：";
            label.Margin = new Thickness(0, 0, 0, 10);
            mainPanel.Children.Add(label);

            // 创建滚动容器
            var scrollViewer = new ScrollViewer
            {
                Height = Math.Min(180, foundIPs.Count * 30 + 20),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };

            var ipListPanel = new StackPanel();

            // 确认按钮
            var confirmButton = new Button
            {
                Content = "确定",
                Width = 60,
                Height = 30,
                Margin = new Thickness(0, 0, 10, 0)
            };

            // Captured by all the check box and confirm lambdas, so it always refers to the latest
            // checked address.
            CheckBox selectedIPCheckBox = null;

            foreach (var ip in foundIPs)
            {
                var ipCheckBox = new CheckBox
                {
                    Content = ip,
                    Margin = new Thickness(0, 2, 0, 2),
                    Tag = ip
                };

                // Checking a box unchecks the previously selected one, which keeps at most one
                // checked.
                ipCheckBox.Checked += (s, e) =>
                {
                    // 取消其他选择
                    if (selectedIPCheckBox != null && selectedIPCheckBox != s)
                    {
                        selectedIPCheckBox.IsChecked = false;
                    }
                    // Records the newly checked box as the selection that the confirm button uses.
                    selectedIPCheckBox = s as CheckBox;
                };

                ipListPanel.Children.Add(ipCheckBox);
            }

            scrollViewer.Content = ipListPanel;
            mainPanel.Children.Add(scrollViewer);

            var buttonPanel = new StackPanel();
            buttonPanel.Orientation = Orientation.Horizontal;
            buttonPanel.HorizontalAlignment = HorizontalAlignment.Right;
            buttonPanel.Margin = new Thickness(0, 10, 0, 0);

            // 连接确认按钮事件
            confirmButton.Click += (s, e) =>
            {
                // Without a selection the dialog stays open and asks the user to pick an address.
                if (selectedIPCheckBox != null)
                {
                    // 填入选中的IP
                    _ipAddressTextBox.Text = selectedIPCheckBox.Tag.ToString();
                    selectionDialog.Close();
                }
                else
                {
                    MessageBox.Show("请选择一个IP地址", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            };

            // 取消按钮
            var cancelButton = new Button
            {
                Content = "取消",
                Width = 60,
                Height = 30
            };

            // 连接取消按钮事件
            cancelButton.Click += (s, e) =>
            {
                selectionDialog.Close();
            };

            buttonPanel.Children.Add(confirmButton);
            buttonPanel.Children.Add(cancelButton);
            mainPanel.Children.Add(buttonPanel);

            selectionDialog.Content = mainPanel;
            // Modal: blocks until confirm or cancel closes the window.
            selectionDialog.ShowDialog();
        }

        /// <summary>
        /// 网口打印机纸张尺寸选择变化
        /// </summary>
        private void NetworkPaperSize_Checked(object sender, RoutedEventArgs e)
        {
            // Keeps the two network paper boxes mutually exclusive, so the form always has one
            // width.
            var checkBox = sender as CheckBox;
            if (checkBox != null)
            {
                if (checkBox == _paper58mmCheckBox)
                {
                    // Unchecking 80 raises NetworkPaperSize_Unchecked, which finds 58 checked and
                    // does nothing.
                    _paper80mmCheckBox.IsChecked = false;
                }
                else if (checkBox == _paper80mmCheckBox)
                {
                    _paper58mmCheckBox.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// 网口打印机纸张尺寸取消选择
        /// </summary>
        private void NetworkPaperSize_Unchecked(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            if (checkBox != null)
            {
                // 确保至少选中一种纸张尺寸
                if (_paper58mmCheckBox.IsChecked != true && _paper80mmCheckBox.IsChecked != true)
                {
                    // Reached when the user clears the only checked size; the same box is checked
                    // again, so one size always stays selected.
                    checkBox.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// 网口打印机输入变化事件
        /// </summary>
        private void NetworkInputChanged(object sender, TextChangedEventArgs e)
        {
            // Both buttons are enabled only when the name and the IP both contain non-whitespace
            // text.
            try
            {
                // The null checks matter because ResetAllStates sets these fields to null, while
                // old TextBoxes can still exist until their form is discarded.
                bool hasPrinterName = _printerNameTextBox != null && !string.IsNullOrWhiteSpace(_printerNameTextBox.Text);
                bool hasIPAddress = _ipAddressTextBox != null && !string.IsNullOrWhiteSpace(_ipAddressTextBox.Text);

                if (TestPrintButton != null)
                {
                    // Enables testing before the address is checked; TestPrintButton_Click only
                    // re-checks for empty input.
                    TestPrintButton.IsEnabled = hasPrinterName && hasIPAddress;
                }
                if (NextButton != null)
                {
                    NextButton.IsEnabled = hasPrinterName && hasIPAddress;
                }
            }
            catch
            {
                // 容错处理
            }
        }

        /// <summary>
        /// 安全的面板清空方法
        /// </summary>
        private void SafeClearPanel()
        {
            // Removes children from the front one at a time; Clear is tried only if that throws.
            try
            {
                // 方法1：逐个移除，更安全
                while (PrinterListPanel.Children.Count > 0)
                {
                    PrinterListPanel.Children.RemoveAt(0);
                }
            }
            catch
            {
                // 方法2：如果逐个移除失败，尝试使用Clear
                try
                {
                    PrinterListPanel.Children.Clear();
                }
                catch
                {
                    // 静默失败：清空操作失败不应该影响主要功能
                }
            }
        }

        /// <summary>
        /// 显示错误信息
        /// </summary>
        private void ShowErrorMessage(string message)
        {
            // Appends to the panel without clearing it; callers call RecreatePanel first when the
            // error should stand alone.
            try
            {
                var errorText = new TextBlock
                {
                    Text = message,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Brushes.Red,
                    Margin = new Thickness(20),
                    TextWrapping = TextWrapping.Wrap
                };
                PrinterListPanel.Children.Add(errorText);
            }
            catch
            {
                // 显示错误信息失败时，静默处理
            }
        }

        /// <summary>
        /// 重置所有状态变量
        /// </summary>
        private void ResetAllStates()
        {
            // Clears selections and form references but leaves the panel, the buttons and the USB
            // scan token to the caller.
            _selectedPrinterCheckBox = null;
            _selectedUSBPrinterCheckBoxes.Clear();
            SelectedPrinters.Clear();
            // The old form's controls are dropped here; LoadNetworkPrinterConfig creates new ones
            // when network mode is shown again.
            _printerNameTextBox = null;
            _ipAddressTextBox = null;
            _paper58mmCheckBox = null;
            _paper80mmCheckBox = null;
            _scanButton = null;
            // Clearing the flag lets the scan button start again after a mode switch.
            _isScanning = false;
        }

        /// <summary>
        /// 取消USB扫描操作
        /// </summary>
        private void CancelUSBScan()
        {
            // Safe to call repeatedly: after the first call the field is null and later calls do
            // nothing.
            try
            {
                if (_usbScanCancellationTokenSource != null)
                {
                    // Cancel only raises the token; the running scan notices it at its next check,
                    // and the WMI enumeration itself is not interrupted.
                    _usbScanCancellationTokenSource.Cancel();
                    _usbScanCancellationTokenSource.Dispose();
                    _usbScanCancellationTokenSource = null;
                }
            }
            catch
            {
                // 静默失败：取消操作失败不影响主要功能
            }
        }

        /// <summary>
        /// 重新创建打印机列表面板
        /// </summary>
        private void RecreatePanel()
        {
            // Used before every rebuild so that the panel holds only the content of the current
            // mode or message.
            try
            {
                // 方法1：直接清空现有内容，但确保面板容器完好
                PrinterListPanel.Children.Clear();

                // 强制刷新布局
                PrinterListPanel.UpdateLayout();
            }
            catch
            {
                // 方法2：逐个移除
                try
                {
                    // The fallback removes children from the end, one at a time.
                    while (PrinterListPanel.Children.Count > 0)
                    {
                        PrinterListPanel.Children.RemoveAt(PrinterListPanel.Children.Count - 1);
                    }
                }
                catch
                {
                    // 静默失败：清空操作失败不应该影响主要功能
                }
            }
        }

        /// <summary>
        /// 显示加载提示信息
        /// </summary>
        private void ShowLoadingMessage(string message)
        {
            // Added to whatever the panel already holds; LoadInitialUSBPrinters clears it first,
            // and LoadUSBPrinterList clears it again to remove this text.
            try
            {
                var loadingText = new TextBlock
                {
                    Text = message,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Brushes.Gray,
                    Margin = new Thickness(20)
                };
                PrinterListPanel.Children.Add(loadingText);
            }
            catch
            {
                // 静默失败：显示加载信息失败不影响主要功能
            }
        }

        /// <summary>
        /// One static client is shared by all instances of this dialog and reused for every report.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// 上报USB打印机状态到服务器
        /// </summary>
        private void ReportUSBPrintersToServer()
        {
            // Fire-and-forget: the caller continues and closes the dialog, and every outcome here
            // is only logged.
            Task.Run(async () =>
            {
                try
                {
                    // 使用ConfigurationService获取门店ID
                    var configService = new ConfigurationService();
                    // Without a store ID nothing is sent; the failure is logged and the task ends.
                    string storeId = configService.GetStoreId();
                    if (string.IsNullOrEmpty(storeId))
                    {
                        LogService.LogError("添加USB打印机到门店失败：门店ID为空");
                        return;
                    }

                    // 构建USB打印机产品列表
                    var usbProductsList = new List<string>();
                    // Reads the list filled by NextButton_Click just before this task was started.
                    foreach (var printerInfo in SelectedPrinters)
                    {
                        // Double quotes become single quotes and backslashes become slashes, e.g.
                        // \\srv\Label "A" becomes //srv/Label 'A', so the name fits in a JSON
                        // string unescaped.
                        var safePrinterName = printerInfo.PrinterName
                            .Replace("\"", "'")
                            .Replace("\\", "/");

                        // Each printer becomes one JSON object with a single productName field.
                        usbProductsList.Add($"{{\"productName\":\"{safePrinterName}\"}}");
                    }
                    // Example: two printers give [{"productName":"A"},{"productName":"B"}].
                    string usbProductsJson = "[" + string.Join(",", usbProductsList) + "]";

                    // The array is embedded as a JSON string, so its quotes are escaped, e.g.
                    // "plist":"[{\"productName\":\"A\"}]". The other fields are fixed values.
                    string requestBody = $"{{\"X-Token\":1,\"devtypa\":2,\"times\":null,\"mac\":null,\"md5\":null,\"plist\":\"{usbProductsJson.Replace("\"", "\\\"")}\"}}";

                    // 上报USB打印机状态到服务器
                    string url = DomainConfig.PrinterCheckUrl;

                    try
                    {
                        // A new message per call carries the store ID header and the JSON body.
                        // The 10-second token turns a slow request into a TaskCanceledException.
                        using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                        {
                            // 添加Storeid请求头（门店ID）
                            request.Headers.Add("Storeid", storeId);

                            // 设置请求内容
                            request.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");

                            // 设置超时时间
                            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                            {
                                // 发送请求
                                using (var response = await httpClient.SendAsync(request, cts.Token))
                                {
                                    // Only a success status counts as a successful report; any
                                    // other status is logged with its numeric code.
                                    if (response.IsSuccessStatusCode)
                                    {
                                        string responseText = await response.Content.ReadAsStringAsync();
                                        // The logged count is the number of printers in
                                        // SelectedPrinters.
                                        LogService.LogServiceStatus($"USB打印机添加成功，共添加{SelectedPrinters.Count}台打印机");
                                    }
                                    else
                                    {
                                        // The reason phrase comes from the response, next to the
                                        // numeric status code.
                                        LogService.LogError($"USB打印机上报失败：HTTP {(int)response.StatusCode} - {response.ReasonPhrase}");
                                    }
                                }
                            }
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // 请求超时或被取消
                        LogService.LogError("USB打印机上报失败：请求超时");
                    }
                    catch (HttpRequestException httpEx)
                    {
                        // HTTP请求失败
                        LogService.LogError($"USB打印机上报失败：网络连接失败 - {httpEx.Message}");
                    }
                    catch (Exception httpEx)
                    {
                        // 其他HTTP相关错误
                        LogService.LogError($"USB打印机上报失败：{httpEx.Message}");
                    }
                }
                catch (Exception ex)
                {
                    // 其他异常（如参数错误）
                    LogService.LogError($"USB打印机上报失败：{ex.Message}");
                }
            });
        }
    }
}

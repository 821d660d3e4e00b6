/*
 * Notifies WPF bindings through PropertyChanged. OnPropertyChanged, called from a setter with no
 * argument, gets that setter's property name through CallerMemberName.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using PrinterManager.Models;

namespace PrinterManager.ViewModels
{
    /// <summary>
    /// 打印机列表中的一行
    /// </summary>
    public class PrinterViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public PrinterViewModel(Printer printer)
        {
            Printer = printer;
        }

        /// <summary>
        /// 对应的打印机
        /// </summary>
        public Printer Printer { get; }

        public string Name => Printer.Name;

        public string TypeText => Printer.Type == PrinterType.USB ? "USB打印机" : Printer.Type == PrinterType.Network ? "网口打印机" : "未知类型";

        public string IPAddress => Printer.IPAddress;

        public int PaperWidth => Printer.PaperWidth;

        /// <summary>
        /// 打印机状态（USB打印机由监测服务更新）
        /// </summary>
        public PrinterStatus Status
        {
            get { return Printer.Status; }
            set
            {
                Printer.Status = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusText));
            }
        }

        public string StatusText => Status == PrinterStatus.Online ? "在线" : Status == PrinterStatus.Offline ? "离线" : "未知";

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

/*
 * Holds one printer's name, paper width, USB flag and IP address as a plain object whose
 * properties are all settable.
 */
using System.Management;
using System.Windows;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;

namespace PrinterManager.Views
{
    public class SelectedPrinterInfo
    {
        public string PrinterName { get; set; }
        public int PaperWidth { get; set; }
        public bool IsUsbPrinter { get; set; }
        public string IPAddress { get; set; }
    }
}

/*
 * Returns the same two fixed display names on every call; it reads no network or system data.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Management;
using PrinterManager.Models;
using System.Windows;

namespace PrinterManager.Utilities
{
    public class NetworkScanner
    {
        public static List<string> ScanForNetworkPrinters()
        {
            // 模拟网络打印机扫描
            return new List<string> { "网络打印机示例1", "网络打印机示例2" };
        }
    }
}

/*
 * Declares connect and disconnect events carrying a string, but start and stop have empty bodies,
 * so this class never raises either event.
 */
using System;
using System.Management;
using System.Windows;

namespace PrinterManager.Utilities
{
    public class USBDeviceMonitor
    {
        public event EventHandler<string> DeviceConnected;
        public event EventHandler<string> DeviceDisconnected;

        public void StartMonitoring()
        {
            // 模拟USB监控
        }

        public void StopMonitoring()
        {
            // 模拟停止监控
        }
    }
}

/*
 * Holds the list of printers the user manages, loaded once through PrinterDataService and saved in
 * full after each add or remove, and separately discovers printers on the machine and the network.
 * Installed printers come from the System.Drawing printer list, each enriched by a WMI
 * Win32_Printer query on its name. Network discovery pings every address of a range within one
 * subnet concurrently and turns each reply into a Network printer of Unknown status.
 * AddNetworkPrinter creates a TCP/IP printer port and, when a driver is named, a Windows printer
 * through WMI. None of the discovery methods add their results to the managed list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using PrinterManager.Models;
using System.Net.NetworkInformation;
// 添加System.Drawing.Printing命名空间，用于获取所有安装的打印机
using PrintingDrawing = System.Drawing.Printing;

namespace PrinterManager.Services
{
    public class PrinterDiscoveryService
    {
        /// <summary>
        /// Lookups use only this in-memory list. If loading failed, PrinterDataService refuses
        /// every save, so changes then live only in memory.
        /// </summary>
        private List<Printer> _managedPrinters;
        private PrinterDataService _dataService;
        
        public PrinterDiscoveryService()
        {
            _dataService = new PrinterDataService();
            _managedPrinters = _dataService.LoadPrinters();
        }
        
        public void AddPrinter(Printer printer)
        {
            // Duplicates are judged by Id only, so a new Id with the same name or IP is still
            // added; IsPrinterExists does the name and IP check separately.
            if (printer != null && !_managedPrinters.Any(p => p.Id == printer.Id))
            {
                _managedPrinters.Add(printer);
                _dataService.SavePrinters(_managedPrinters);
            }
        }
        
        public bool RemovePrinter(string printerId)
        {
            Printer printer = _managedPrinters.FirstOrDefault(p => p.Id == printerId);
            if (printer != null)
            {
                // Removes the first instance with that Id, the same object FirstOrDefault
                // returned.
                bool removed = _managedPrinters.Remove(printer);
                if (removed)
                {
                    _dataService.SavePrinters(_managedPrinters);
                }
                return removed;
            }
            return false;
        }
        
        public List<Printer> GetManagedPrinters()
        {
            // The list is new, but the Printer objects are shared, so edits to them change the
            // managed entries and are saved only by the next add or remove.
            return new List<Printer>(_managedPrinters);
        }
        
        public Printer GetPrinterById(string printerId)
        {
            return _managedPrinters.FirstOrDefault(p => p.Id == printerId);
        }
        
        // 检查USB打印机是否已存在
        public bool IsUsbPrinterExists(string printerName)
        {
            // Only USB entries count; a Local or Network printer with the same name does not
            // match.
            return _managedPrinters.Any(p => p.Type == PrinterType.USB && 
                                         p.Name.Equals(printerName, StringComparison.OrdinalIgnoreCase));
        }
        
        // 检查IP打印机是否已存在
        public bool IsNetworkPrinterExists(string ipAddress)
        {
            return _managedPrinters.Any(p => p.Type == PrinterType.Network && 
                                         !string.IsNullOrEmpty(p.IPAddress) &&
                                         p.IPAddress.Equals(ipAddress, StringComparison.OrdinalIgnoreCase));
        }
        
        // 检查打印机是否存在，统一入口
        public bool IsPrinterExists(Printer printer)
        {
            if (printer == null)
                return false;
                
            if (printer.Type == PrinterType.USB)
            {
                return IsUsbPrinterExists(printer.Name);
            }
            else if (printer.Type == PrinterType.Network)
            {
                return IsNetworkPrinterExists(printer.IPAddress);
            }
            
            // Any other type, such as Local or Unknown, reports false and is never seen as a
            // duplicate.
            return false;
        }
        
        public List<Printer> GetInstalledPrinters()
        {
            // A failure while enumerating returns the printers gathered so far; a failure for one
            // printer still keeps that printer, with Unknown type and status.
            List<Printer> printers = new List<Printer>();
            
            try
            {
                // 使用更可靠的方法获取所有安装的打印机
                PrintingDrawing.PrinterSettings defaultPrinterSettings = new PrintingDrawing.PrinterSettings();
                string defaultPrinterName = defaultPrinterSettings.PrinterName;
                
                // 获取所有安装的打印机名称
                foreach (string printerName in PrintingDrawing.PrinterSettings.InstalledPrinters)
                {
                    Printer printer = new Printer
                    {
                        Name = printerName,
                        IsDefault = printerName == defaultPrinterName
                    };
                    
                    // 尝试通过WMI获取打印机的额外信息
                    try
                    {
                        // 使用WMI查询打印机详细信息
                        string query = $"SELECT * FROM Win32_Printer WHERE Name = '{printerName.Replace("\\", "\\\\").Replace("'", "\\'")}'";
                        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                        {
                            // If no row matches, nothing throws and the printer keeps Printer's
                            // default Type and Status rather than the Unknown values set by the
                            // catch below.
                            foreach (ManagementObject printerRow in searcher.Get())
                            {
                                // 获取位置信息
                                if (printerRow["Location"] != null)
                                {
                                    printer.Location = printerRow["Location"].ToString();
                                }
                                
                                // 获取驱动程序名称
                                if (printerRow["DriverName"] != null)
                                {
                                    printer.Driver = printerRow["DriverName"].ToString();
                                }
                                
                                // 获取端口名称
                                if (printerRow["PortName"] != null)
                                {
                                    printer.Port = printerRow["PortName"].ToString();
                                }
                                
                                // 获取打印机类型（是否为网络打印机）
                                if (printerRow["Network"] != null && (bool)printerRow["Network"])
                                {
                                    printer.Type = PrinterType.Network;
                                    
                                    // 尝试获取IP地址
                                    string port = printer.Port;
                                    if (port != null && port.StartsWith("IP_"))
                                    {
                                        // 从端口名称中提取IP地址
                                        printer.IPAddress = port.Substring(3);
                                    }
                                }
                                else
                                {
                                    // Non-network printers are typed Local, never USB, so
                                    // IsUsbPrinterExists does not match printers found here.
                                    printer.Type = PrinterType.Local;
                                }
                                
                                // 获取打印机状态
                                if (printerRow["PrinterStatus"] != null)
                                {
                                    int statusValue = Convert.ToInt32(printerRow["PrinterStatus"]);
                                    // Any status code not listed maps to Unknown.
                                    switch (statusValue)
                                    {
                                        case 3: // 就绪
                                            printer.Status = PrinterStatus.Ready;
                                            break;
                                        case 4: // 正在打印
                                            printer.Status = PrinterStatus.Printing;
                                            break;
                                        case 5: // 错误
                                            printer.Status = PrinterStatus.Error;
                                            break;
                                        case 7: // 离线
                                            printer.Status = PrinterStatus.Offline;
                                            break;
                                        case 9: // 缺纸
                                            printer.Status = PrinterStatus.PaperOut;
                                            break;
                                        default:
                                            printer.Status = PrinterStatus.Unknown;
                                            break;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // WMI查询失败，使用默认值
                        printer.Type = PrinterType.Unknown;
                        printer.Status = PrinterStatus.Unknown;
                        Console.WriteLine($"获取打印机信息时出错: {ex.Message}");
                    }
                    
                    printers.Add(printer);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"获取打印机列表时出错: {ex.Message}");
            }
            
            return printers;
        }

        public async Task<List<Printer>> ScanNetworkPrintersAsync(string ipRange)
        {
            List<Printer> networkPrinters = new List<Printer>();
            
            try
            {
                // 解析IP范围
                string[] ipRangeParts = ipRange.Split('-');
                if (ipRangeParts.Length != 2)
                {
                    throw new ArgumentException("IP范围格式无效，应为：192.168.1.1-192.168.1.254");
                }
                
                // 提取IP段
                string startIp = ipRangeParts[0].Trim();
                string endIp = ipRangeParts[1].Trim();
                
                // 获取IP段的前三段
                string[] startIpParts = startIp.Split('.');
                string[] endIpParts = endIp.Split('.');
                
                if (startIpParts.Length != 4)
                {
                    throw new ArgumentException("起始IP格式无效");
                }
                
                if (endIpParts.Length != 4)
                {
                    throw new ArgumentException("结束IP格式无效");
                }
                
                // 检查是否在同一子网
                for (int i = 0; i < 3; i++)
                {
                    // Octets are compared as text, so 192.168.1.x and 192.168.01.x are rejected as
                    // different subnets.
                    if (startIpParts[i] != endIpParts[i])
                    {
                        throw new ArgumentException("仅支持扫描同一子网");
                    }
                }
                
                // 获取最后一段的范围
                int startRange = int.Parse(startIpParts[3]);
                int endRange = int.Parse(endIpParts[3]);
                
                if (startRange > endRange)
                {
                    throw new ArgumentException("起始IP必须小于结束IP");
                }
                
                // 构建IP地址模板
                string ipTemplate = $"{startIpParts[0]}.{startIpParts[1]}.{startIpParts[2]}.";
                
                // 生成并行任务列表
                var tasks = new List<Task<Printer>>();
                
                // 生成要扫描的IP地址列表
                for (int i = startRange; i <= endRange; i++)
                {
                    string ipAddress = ipTemplate + i;
                    // Each ping task starts as it is added, so all addresses are pinged
                    // concurrently before the single await.
                    tasks.Add(PingAndCreatePrinterAsync(ipAddress));
                }
                
                // 等待所有ping任务完成
                Printer[] results = await Task.WhenAll(tasks);
                
                // 过滤掉null结果
                foreach (Printer printer in results)
                {
                    if (printer != null)
                    {
                        networkPrinters.Add(printer);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"扫描网络打印机时出错: {ex.Message}");
                // 不使用模拟数据
            }
            
            return networkPrinters;
        }
        
        /// <summary>
        /// Any reply status other than Success, or any exception, gives null. A reply only shows
        /// that the host answers ping; nothing checks that it is a printer.
        /// </summary>
        private async Task<Printer> PingAndCreatePrinterAsync(string ipAddress)
        {
            try
            {
                using (Ping pingSender = new Ping())
                {
                    // 增加超时时间到1000毫秒，提高扫描的可靠性
                    PingReply reply = await pingSender.SendPingAsync(ipAddress, 1000);
                    
                        if (reply.Status == IPStatus.Success)
                        {
                            // 简化处理，只返回IP地址扫描结果，不做打印机验证
                            // 后续再通过"验证可用性"按钮来验证打印机是否可用
                            return new Printer
                            {
                                Name = $"网络打印机 ({ipAddress})",
                                IPAddress = ipAddress,
                                Type = PrinterType.Network,
                                Status = PrinterStatus.Unknown
                            };
                        }
                }
            }
            catch (Exception)
            {
                // 忽略异常
            }
            
            return null;
        }

        /// <summary>
        /// 添加网络打印机
        /// </summary>
        /// <param name="ipAddress">打印机IP地址</param>
        /// <param name="portName">端口名，可为空</param>
        /// <param name="driverName">驱动名称，可为空</param>
        /// <returns>添加结果</returns>
        public bool AddNetworkPrinter(string ipAddress, string portName = null, string driverName = null)
        {
            try
            {
                // 如果端口名为空，使用IP作为端口名
                if (string.IsNullOrEmpty(portName))
                {
                    portName = $"IP_{ipAddress}";
                }

                // 创建端口
                using (ManagementClass portClass = new ManagementClass("Win32_TCPIPPrinterPort"))
                {
                    ManagementObject port = portClass.CreateInstance();
                    port["Name"] = portName;
                    port["Protocol"] = 1; // Raw协议
                    port["HostAddress"] = ipAddress;
                    port["PortNumber"] = 9100;
                    port["SNMPEnabled"] = false;
                    // If Put throws, the catch returns false before any printer is created, and no
                    // port is left to clean up by this method.
                    port.Put();
                }

                // 创建打印机
                if (!string.IsNullOrEmpty(driverName))
                {
                    using (ManagementClass printerClass = new ManagementClass("Win32_Printer"))
                    {
                        ManagementObject printer = printerClass.CreateInstance();
                        // Name and DeviceID always use IP_ plus the address, even when a custom
                        // port name was passed, so the printer name and the port name can differ.
                        printer["Name"] = $"IP_{ipAddress}";
                        printer["PortName"] = portName;
                        printer["DriverName"] = driverName;
                        printer["DeviceID"] = $"IP_{ipAddress}";
                        printer.Put();
                    }
                }

                // The managed list is not touched; a created printer appears there only through a
                // separate AddPrinter call.
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"添加网络打印机时出错: {ex.Message}");
                return false;
            }
        }
    }
}

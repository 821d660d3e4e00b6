/*
 * Wraps printer checks and a test print for the rest of the program, passing the device work to
 * ESCPOSPrinter. Each public method turns exceptions into a plain fallback result instead of
 * throwing. GetPrinterStatus builds on IsPrinterAvailable to map availability to Online or
 * Offline.
 */
using System;
using System.Drawing.Printing;
using System.Management;
using PrinterManager.Models;

namespace PrinterManager.Services
{
    /// <summary>
    /// 打印服务类
    /// </summary>
    public class PrintService
    {
        /// <summary>
        /// 执行打印测试
        /// </summary>
        /// <param name="printer">目标打印机</param>
        /// <returns>执行结果</returns>
        public bool ExecuteTestPrint(Printer printer)
        {
            try
            {
                if (printer == null)
                {
                    // Thrown inside the try, so a null printer ends in the catch below, and the
                    // method returns false rather than throwing to the caller.
                    throw new ArgumentNullException("printer", "打印机信息不能为空");
                }

                // 使用ESC/POS打印机打印测试页
                return ESCPOSPrinter.PrintTestPageWithQR(printer);
            }
            catch (Exception ex)
            {
                // 记录日志
                Console.WriteLine($"ESC/POS打印失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 获取打印机类型文本描述
        /// </summary>
        /// <param name="type">打印机类型</param>
        /// <returns>类型描述</returns>
        private string GetPrinterTypeText(PrinterType type)
        {
            // Enum values other than USB, Network and Local get the generic unknown-type label.
            switch (type)
            {
                case PrinterType.USB:
                    return "USB打印机";
                case PrinterType.Network:
                    return "网络打印机";
                case PrinterType.Local:
                    return "本地打印机";
                default:
                    return "未知类型";
            }
        }
        
        /// <summary>
        /// 检查打印机是否可用
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        /// <returns>打印机是否可用</returns>
        public bool IsPrinterAvailable(string printerName)
        {
            try
            {
                return ESCPOSPrinter.CheckPrinterAvailable(printerName);
            }
            catch
            {
                // Any exception from the check counts as unavailable.
                return false;
            }
        }
        
        /// <summary>
        /// 获取打印机状态
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        /// <returns>打印机状态</returns>
        public PrinterStatus GetPrinterStatus(string printerName)
        {
            try
            {
                // IsPrinterAvailable already turns its own exceptions into false, so a failing
                // check reports Offline rather than Unknown.
                if (!IsPrinterAvailable(printerName))
                {
                    return PrinterStatus.Offline;
                }
                
                return PrinterStatus.Online;
            }
            catch
            {
                return PrinterStatus.Unknown;
            }
        }
    }
} 

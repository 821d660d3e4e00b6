/*
 * Runs a manual end-to-end check of print job handling. A fixed sample server response holding one
 * receipt job is fed to a PrintTaskProcessor built on a new PrinterDiscoveryService. Progress goes
 * both to the console and to LogService. Any exception during setup or processing is caught,
 * reported in both places by its message only, and not rethrown, so the caller sees no failure.
 */
using System;
using PrinterManager.Services;
using PrinterManager.Models;

namespace PrinterManager
{
    /// <summary>
    /// 测试打印任务处理的示例代码
    /// </summary>
    public class TestPrintTaskProcessor
    {
        /// <summary>
        /// 测试USB打印机的打印任务处理
        /// </summary>
        public static void TestUSBPrintTask()
        {
            // 示例打印任务数据
            var jsonData = @"{""trace_id"":"""",""code"":200,""msg"":""success"",""data"":[{""id"":1367,""app_id"":0,""store_id"":39331,""uni_key"":""c6b9b2bb3b8b20118081923144485a4a"",""print_type"":2,""print_sn"":""Xprinter XP-58"",""print_num"":1,""print_content"":[{""bold"":2,""text"":""顾客联"",""type"":1,""align"":2,""underline"":2,""widthEnlarge"":1,""heightEnlarge"":1},{""bold"":2,""text"":""【堂食订单】"",""type"":1,""align"":2,""underline"":2,""widthEnlarge"":0,""heightEnlarge"":0},{""bold"":2,""text"":""取餐号: 104"",""type"":1,""align"":1,""underline"":2,""widthEnlarge"":0,""heightEnlarge"":1},{""bold"":2,""text"":""下单渠道: 收银台"",""type"":1,""align"":1,""underline"":2,""widthEnlarge"":0,""heightEnlarge"":0},{""bold"":2,""text"":""支付方式: 现金支付"",""type"":1,""align"":1,""underline"":2,""widthEnlarge"":0,""heightEnlarge"":0},{""bold"":2,""text"":""订单号: SN8320250623033713168570"",""type"":1,""align"":1,""underline"":2,""widthEnlarge"":0,""heightEnlarge"":0},{""bold"":2,""text"":""下单时间: 2025-06-23 03:37:13"",""type"":1,""align"":1,""underline"":2,""widthEnlarge"":0,""heightEnlarge"":0},{""bold"":2,""text"":""商品                 数量   金额"",""type"":1,""align"":1,""underline"":2,""widthEnlarge"":0,""heightEnlarge"":1},{""bold"":2,""text"":""--------------------------------"",""type"":1,""align"":1,""underline"":2,""widthEnlarge"":0,""heightEnlarge"":0},{""bold"":2,""text"":""剁椒鱼头                1  19.00"",""type"":1,""align"":1,""underline"":2,""widthEnlarge"":0,""heightEnlarge"":1},{""bold"":2,""text"":""--------------------------------"",""type"":1,""align"":1,""underline"":2,""widthEnlarge"":0,""heightEnlarge"":0},{""bold"":2,""text"":""消费合计:                  19.00"",""type"":1,""align"":1,""underline"":2,""widthEnlarge"":0,""heightEnlarge"":0},{""bold"":2,""text"":""实付金额:                  19.00"",""type"":1,""align"":1,""underline"":2,""widthEnlarge"":0,""heightEnlarge"":0},{""bold"":2,""text"":""打印时间: 2025-06-23 03:37:14"",""type"":1,""align"":1,""underline"":2,""widthEnlarge"":0,""heightEnlarge"":0},{""bold"":1,""text"":""-------------# 完 #-------------"",""type"":1,""align"":2,""underline"":2,""widthEnlarge"":0,""heightEnlarge"":1},{""size"":8,""text"":""SN8320250623033713168570"",""type"":3,""level"":48}],""status"":0,""error_num"":0,""create_time"":""2025-06-23 03:37:14"",""update_time"":""2025-06-23 03:37:14"",""row_num"":17,""print_json"":{""vendorId"":0,""productId"":0,""deviceName"":"""",""manufacturer"":"""",""productName"":""""}}],""total"":1,""now"":1750621039}";
            
            // The sample JSON has the response envelope (trace_id, code, msg, total, now) and a
            // data array with one job. Each print_content entry describes one printed line with
            // text, alignment, bold, underline and enlarge flags. The last entry has type 3 with
            // size and level fields instead.
            try
            {
                Console.WriteLine("开始测试打印任务处理器...");
                LogService.LogInfo("开始测试打印任务处理器");

                // 创建服务实例
                var discoveryService = new PrinterDiscoveryService();
                // Both services are created fresh for this call; the processor receives the
                // discovery service through its constructor.
                var taskProcessor = new PrintTaskProcessor(discoveryService);

                // 处理测试数据
                Console.WriteLine("正在处理测试数据...");
                LogService.LogInfo("正在处理测试打印任务数据");
                
                // The whole response string is passed unchanged. Parsing and printing are left to
                // ProcessPrintTasks, and the completion message appears only if that call returns
                // without throwing.
                taskProcessor.ProcessPrintTasks(jsonData);

                Console.WriteLine("测试完成！请查看日志了解详细信息。");
                LogService.LogInfo("打印任务处理器测试完成");
            }
            catch (Exception ex)
            {
                // Only ex.Message is kept, so the stack trace and inner exceptions are lost.
                Console.WriteLine($"测试失败: {ex.Message}");
                LogService.LogError($"打印任务处理器测试失败: {ex.Message}");
            }
        }
    }
}

/*
 * Builds raw ESC/POS byte sequences for receipt printers and delivers them either through the
 * Windows print spooler or over a TCP socket. PrintTestPageWithQR assembles a whole test receipt
 * in one byte list. It uses the private helpers for alignment, character size, two-column layout,
 * the QR block and the paper cut, then hands the finished array to SendESCPOSCommand, which picks
 * the spooler or socket path from the printer's type. The public instance methods return single
 * command fragments that a caller concatenates and passes to SendToPrinter. Text is encoded as
 * GBK, or GB2312 as a second choice, while QR payloads are UTF-8.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using PrinterManager.Models;

namespace PrinterManager.Services
{
    /// <summary>
    /// The class holds no instance fields, so the static test-page path and the instance fragment
    /// builders can be called in any order and from any number of instances.
    /// </summary>
    public class ESCPOSPrinter
    {
        // 导入Windows API
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr hPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// StartDocPrinter returns a print job id, and zero means failure, which is why
        /// SendToUSBPrinter tests the int result for zero instead of a bool.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr hPrinter, int level, ref DOC_INFO_1 docInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        /// <summary>
        /// dwWritten reports how many bytes the spooler accepted; SendToUSBPrinter compares it with
        /// the array length to decide success.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// Fields are laid out sequentially to match the native DOC_INFO_1 structure that
        /// StartDocPrinter reads at level 1; reordering them would hand the wrong strings to the
        /// spooler.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct DOC_INFO_1
        {
            public string pDocName;
            public string pOutputFile;
            /// <summary>
            /// SendToUSBPrinter sets this to "RAW" so the spooler forwards the ESC/POS bytes to the
            /// device as they are, without driver rendering.
            /// </summary>
            public string pDataType;
        }

        // ESC/POS命令常量
        private static readonly byte[] ESC = { 0x1B };        // ESC
        private static readonly byte[] GS = { 0x1D };         // GS
        private static readonly byte[] LF = { 0x0A };         // 换行
        private static readonly byte[] CR = { 0x0D };         // 回车
        /// <summary>
        /// GS V followed by 0 selects a full cut and by 1 a partial cut; GetCutPaperCommands emits
        /// the full cut.
        /// </summary>
        private static readonly byte[] CUT_PAPER_FULL = { 0x1D, 0x56, 0x00 };  // 全切纸
        private static readonly byte[] CUT_PAPER_PARTIAL = { 0x1D, 0x56, 0x01 }; // 半切纸
        private static readonly byte[] CUT_PAPER_ALT = { 0x1B, 0x69 };  // 替代切纸命令

        // 发送二维码测试页面
        public static bool PrintTestPageWithQR(Printer printer)
        {
            try
            {
                // Every command and text fragment is appended to this one list in print order, so
                // the order of the AddRange calls is exactly the order the printer executes them.
                List<byte> commands = new List<byte>();

                // 初始化打印机
                commands.AddRange(new byte[] { 0x1B, 0x40 });  // ESC @ - 初始化
                // These settings come after ESC @ because that reset clears font, alignment and
                // size; sending them first would have them wiped.
                commands.AddRange(new byte[] { 0x1B, 0x4D, 0x00 }); // ESC M 0 - 字体A
                commands.AddRange(new byte[] { 0x1B, 0x61, 0x00 }); // 左对齐

                // 设置中文字符模式
                commands.AddRange(new byte[] { 0x1C, 0x26 }); // FS & 进入中文字符模式
                // The Chinese-mode commands also follow the reset, so the double-byte GBK text
                // below is read as Chinese characters rather than as pairs of single-byte
                // characters.
                commands.AddRange(new byte[] { 0x1C, 0x43, 0x01 }); // 中文字符消隐
                commands.AddRange(new byte[] { 0x1B, 0x39, 0x01 }); // 8位传输

                // 获取中文编码
                var chineseEncoding = GetChineseEncoding();

                // 设置正确的换行符（根据打印机要求，ESC/POS通常使用LF作为换行符）
                byte[] lineFeed = LF; // 使用标准换行符LF

                // 根据纸张宽度设置不同的分割线长度
                bool is58mm = printer.PaperWidth == 58;
                // Only a width of exactly 58 selects the narrow layout; any other value, including
                // 0, is laid out for 48 columns. The divider is plain ASCII, so its length equals
                // its printed width.
                string divider = is58mm ?
                    "--------------------------------" :  // 58mm: 32字符 (32 * 1 = 32字节)
                    "------------------------------------------------"; // 80mm: 48字符 (48 * 1 = 48字节)

                // 获取每行最大字符数（按显示宽度计算）
                int maxLineLength = is58mm ? 32 : 48;

                // 标题 - 使用放大字体
                commands.AddRange(SetTextAlign(1)); // 居中
                // SetTextSize(2, 2) produces size byte 0x11, doubling width and height for the
                // centred title; SetTextSize(1, 1), byte 0x00, restores normal size before the
                // subtitle.
                commands.AddRange(SetTextSize(2, 2)); // 放大字体
                commands.AddRange(chineseEncoding.GetBytes("打印中台")); 
                commands.AddRange(lineFeed);

                // 副标题
                commands.AddRange(SetTextSize(1, 1)); // 恢复正常字体
                commands.AddRange(chineseEncoding.GetBytes("PRINTER PLATFORM")); 
                commands.AddRange(lineFeed);
                commands.AddRange(chineseEncoding.GetBytes(divider)); 
                commands.AddRange(lineFeed);

                // 基本信息 - 使用格式化输出，左对齐
                commands.AddRange(SetTextAlign(0)); // 左对齐
                commands.AddRange(chineseEncoding.GetBytes("设备信息 DEVICE INFO")); 
                commands.AddRange(lineFeed);

                // 使用格式化方法对齐输出
                commands.AddRange(chineseEncoding.GetBytes(GetFormattedLine("设备名称", TruncateText(printer.Name, maxLineLength - 10), maxLineLength)));
                commands.AddRange(lineFeed);

                commands.AddRange(chineseEncoding.GetBytes(GetFormattedLine("设备类型", GetPrinterTypeText(printer.Type), maxLineLength)));
                commands.AddRange(lineFeed);

                commands.AddRange(chineseEncoding.GetBytes(GetFormattedLine("纸张规格", $"{printer.PaperWidth}MM热敏纸", maxLineLength)));
                commands.AddRange(lineFeed);

                // 如果是网络打印机，显示IP地址
                if (printer.Type == PrinterType.Network && !string.IsNullOrEmpty(printer.IPAddress))
                {
                    commands.AddRange(chineseEncoding.GetBytes(GetFormattedLine("IP地址", printer.IPAddress, maxLineLength)));
                    commands.AddRange(lineFeed);
                }

                commands.AddRange(chineseEncoding.GetBytes(divider)); 
                commands.AddRange(lineFeed);

                // 测试信息
                commands.AddRange(chineseEncoding.GetBytes("测试信息 TEST INFO")); 
                commands.AddRange(lineFeed);
                // The timestamp is local time at the moment the bytes are built, not when the
                // printer outputs them.
                commands.AddRange(chineseEncoding.GetBytes(GetFormattedLine("测试时间", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), maxLineLength)));
                commands.AddRange(lineFeed);

                commands.AddRange(chineseEncoding.GetBytes(GetFormattedLine("编码方式", "GBK中文编码", maxLineLength)));
                commands.AddRange(lineFeed);

                commands.AddRange(chineseEncoding.GetBytes(GetFormattedLine("命令协议", "ESC/POS标准", maxLineLength)));
                commands.AddRange(lineFeed);

                commands.AddRange(chineseEncoding.GetBytes(divider)); 
                commands.AddRange(lineFeed);
                commands.AddRange(SetTextAlign(1)); // 居中

                // 功能测试
                commands.AddRange(SetTextSize(1, 2)); // 高度放大
                commands.AddRange(chineseEncoding.GetBytes("功能测试")); 
                commands.AddRange(lineFeed);
                commands.AddRange(SetTextSize(1, 1)); // 恢复正常

                // 测试中文
                commands.AddRange(SetTextAlign(0)); // 左对齐
                commands.AddRange(lineFeed);
                commands.AddRange(chineseEncoding.GetBytes("√ 中文字体显示正常")); 
                commands.AddRange(lineFeed);

                // 测试英文
                commands.AddRange(chineseEncoding.GetBytes("√ 英文字体 Font Test OK")); 
                commands.AddRange(lineFeed);

                // 测试数字
                commands.AddRange(chineseEncoding.GetBytes("√ 数字测试 1234567890")); 
                commands.AddRange(lineFeed);

                // 测试符号
                commands.AddRange(chineseEncoding.GetBytes("√ 符号测试 !@#$%^&*()")); 
                commands.AddRange(lineFeed);

                commands.AddRange(lineFeed);

                // 二维码测试
                commands.AddRange(SetTextAlign(1)); // 居中
                commands.AddRange(chineseEncoding.GetBytes("二维码测试")); 
                commands.AddRange(lineFeed);
                commands.AddRange(lineFeed);

                // 生成二维码（测试链接）
                string qrContent = "https://www.order-demo.example";
                // The QR block is built separately and spliced in; if building it throws,
                // GenerateQRCode returns a text substitute, so the rest of the receipt still
                // prints.
                commands.AddRange(GenerateQRCode(qrContent, printer.PaperWidth));  // 传递纸张宽度
                commands.AddRange(lineFeed);
                commands.AddRange(chineseEncoding.GetBytes("请使用手机扫描上方二维码"));
                commands.AddRange(lineFeed);
                commands.AddRange(chineseEncoding.GetBytes("验证二维码打印功能"));
                commands.AddRange(lineFeed);
                commands.AddRange(lineFeed);

                // 尾部
                commands.AddRange(chineseEncoding.GetBytes(divider)); 
                commands.AddRange(lineFeed);
                commands.AddRange(SetTextAlign(1)); // 居中
                commands.AddRange(chineseEncoding.GetBytes("测试完成")); 
                commands.AddRange(lineFeed);
                commands.AddRange(chineseEncoding.GetBytes("如看到此内容说明设备正常"));
                commands.AddRange(lineFeed);
                commands.AddRange(chineseEncoding.GetBytes("感谢使用打印中台")); 
                commands.AddRange(lineFeed);
                commands.AddRange(chineseEncoding.GetBytes(divider)); 
                commands.AddRange(lineFeed);
                commands.AddRange(lineFeed);

                // 打印机切纸前的空白行，确保内容完整输出
                commands.AddRange(lineFeed); // 第1行空行
                commands.AddRange(lineFeed); // 第2行空行
                commands.AddRange(lineFeed); // 第3行空行
                commands.AddRange(lineFeed); // 第4行空行
                commands.AddRange(lineFeed); // 第5行空行
                commands.AddRange(lineFeed); // 第6行空行
                commands.AddRange(lineFeed); // 第7行空行

                // 切纸
                commands.AddRange(GetCutPaperCommands());

                // 发送命令
                return SendESCPOSCommand(printer, commands.ToArray());
            }
            catch (Exception ex)
            {
                // Any exception while building or sending, including the NotSupportedException
                // from GetChineseEncoding, ends here and is reported as false instead of
                // propagating.
                Console.WriteLine($"ESC/POS打印失败: {ex.Message}");
                return false;
            }
        }

        // 生成二维码ESC/POS命令
        private static byte[] GenerateQRCode(string text, int paperWidth)
        {
            try
            {
                List<byte> commands = new List<byte>();

                // 根据纸张宽度调整二维码大小
                int qrSize;
                // Only exactly 58 gets module size 5; every other width gets 7.
                if (paperWidth == 58)
                {
                    qrSize = 5; // 58mm纸使用较小的二维码
                }
                else
                {
                    qrSize = 7; // 80mm纸使用较大的二维码
                }

                // 常见二维码ESC/POS命令格式
                // 设置二维码模型
                commands.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00 });

                // 设置二维码大小（调整后的值）
                commands.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, (byte)qrSize });

                // 设置纠错级别（L级，字节数较少，内容较简单时效果好）
                commands.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x30 });

                // 存储二维码数据
                byte[] data = Encoding.UTF8.GetBytes(text);
                // The count in len1/len2 covers every byte after them: cn 0x31, fn 0x50, m 0x30
                // and the payload, hence +3. A 40-byte payload gives 43, so len1 0x2B and len2
                // 0x00; 300 bytes gives 303, so 0x2F and 0x01.
                int len = data.Length + 3; // 数据长度 + 格式码(2字节) + 长度信息(1字节)

                byte len1 = (byte)(len & 0xFF);
                byte len2 = (byte)((len >> 8) & 0xFF);

                // Function 0x50 only stores the data in the printer's symbol buffer; nothing
                // prints until the function 0x51 block after the payload, so store must come
                // before print.
                commands.AddRange(new byte[] { 0x1D, 0x28, 0x6B, len1, len2, 0x31, 0x50, 0x30 });

                // 添加二维码数据
                commands.AddRange(data);

                // 打印二维码
                commands.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30 });

                return commands.ToArray();
            }
            catch (Exception ex)
            {
                // If building the command bytes throws, the payload is printed as GBK text between
                // two labels, each line ended by LF, so the receipt still carries the content.
                LogService.LogError($"生成二维码失败: {ex.Message}");

                // 如果出错，返回文本替代二维码
                List<byte> fallback = new List<byte>();
                var encoding = GetChineseEncoding();
                fallback.AddRange(encoding.GetBytes("◆二维码◆"));
                fallback.AddRange(LF);
                fallback.AddRange(encoding.GetBytes(text));
                fallback.AddRange(LF);
                fallback.AddRange(encoding.GetBytes("(打印机暂不支持二维码)"));
                fallback.AddRange(LF);

                return fallback.ToArray();
            }
        }

        /// <summary>
        /// 检查打印机是否可用（USB打印机）
        /// </summary>
        public static bool CheckPrinterAvailable(string printerName)
        {
            try
            {
                // The handle is opened and closed at once; a true result shows only that
                // OpenPrinter accepted the name, and no data is sent to the device.
                IntPtr hPrinter = IntPtr.Zero;
                if (OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                {
                    ClosePrinter(hPrinter);
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 获取中文编码
        /// </summary>
        private static Encoding GetChineseEncoding()
        {
            try
            {
                // GBK is tried first and GB2312 second; if neither resolves, the
                // NotSupportedException reaches the caller, which PrintTestPageWithQR catches but
                // GetTextCommand does not.
                return Encoding.GetEncoding("GBK");
            }
            catch
            {
                try
                {
                    return Encoding.GetEncoding("GB2312");
                }
                catch
                {
                    throw new NotSupportedException("系统不支持GBK或GB2312编码，无法进行ESC/POS打印");
                }
            }
        }

        /// <summary>
        /// 获取打印机类型文本
        /// </summary>
        private static string GetPrinterTypeText(PrinterType type)
        {
            // Unrecognised enum values map to a generic label instead of throwing, so a printer of
            // any type still gets a line.
            switch (type)
            {
                case PrinterType.USB: return "USB打印机";
                case PrinterType.Network: return "网络打印机";
                case PrinterType.Local: return "本地打印机";
                default: return "未知类型";
            }
        }

        /// <summary>
        /// 格式化输出一行文本（左右对齐）
        /// </summary>
        private static string GetFormattedLine(string left, string right, int maxWidth)
        {
            // 确保左右字符串不为null
            if (string.IsNullOrEmpty(left)) left = "";
            if (string.IsNullOrEmpty(right)) right = "";

            // 计算左右部分的显示宽度（中文字符占2个位置）
            int leftDisplayLen = GetDisplayLength(left);
            int rightDisplayLen = GetDisplayLength(right);

            // 如果总长度超过最大宽度，截断右部分
            if (leftDisplayLen + rightDisplayLen > maxWidth)
            {
                int availableWidth = maxWidth - leftDisplayLen - 1; // 1个空格
                if (availableWidth > 0)
                {
                    right = TruncateText(right, availableWidth);
                    rightDisplayLen = GetDisplayLength(right);
                }
                else
                {
                    right = "";
                    rightDisplayLen = 0;
                }
            }

            // 计算需要添加的空格数
            int spaceCount = maxWidth - leftDisplayLen - rightDisplayLen;
            // The clamp matters when the label alone is wider than maxWidth; the right part is
            // then empty and the difference would be negative.
            if (spaceCount < 0) spaceCount = 0;

            // 构建格式化行
            return left + new string(' ', spaceCount) + right;
        }

        /// <summary>
        /// 计算字符串的显示宽度（中文字符占2个位置）
        /// </summary>
        private static int GetDisplayLength(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;

            int width = 0;
            foreach (char c in text)
            {
                // 中日韩统一表意文字占2个位置
                if (c >= 0x4E00 && c <= 0x9FFF)
                {
                    width += 2;
                }
                else
                {
                    width += 1;
                }
            }
            return width;
        }

        /// <summary>
        /// 截断文本以适应显示宽度
        /// </summary>
        private static string TruncateText(string text, int maxDisplayLength)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // A non-positive limit returns an empty string before the loop, so Substring is never
            // called with a bad length.
            if (maxDisplayLength <= 0) return "";

            int displayLength = 0;
            // Uses the same width rule as GetDisplayLength and stops before the first char that
            // would overflow, so a double-width char is never split: with limit 5, "ab中文" keeps
            // "ab中" (4 columns) because adding 文 would make 6.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                int charWidth = c >= 0x4E00 && c <= 0x9FFF ? 2 : 1;
                if (displayLength + charWidth > maxDisplayLength)
                {
                    return text.Substring(0, i);
                }
                displayLength += charWidth;
            }
            return text;
        }

        /// <summary>
        /// 设置文本对齐方式
        /// </summary>
        private static byte[] SetTextAlign(int align)
        {
            // The value is cast straight into the ESC a parameter with no range check; callers
            // here pass 0 for left and 1 for centre.
            return new byte[] { 0x1B, 0x61, (byte)align };
        }

        /// <summary>
        /// 设置文本大小
        /// </summary>
        private static byte[] SetTextSize(int width, int height)
        {
            // The upper four bits hold width minus one and the lower four height minus one, so (2,
            // 1) gives 0x10 and (3, 3) gives 0x22; arguments are expected from 1 to 8 so each
            // value fits its four bits.
            byte sizeCode = (byte)(((width - 1) << 4) | (height - 1));
            return new byte[] { 0x1D, 0x21, sizeCode };
        }

        /// <summary>
        /// 获取切纸命令
        /// </summary>
        private static byte[] GetCutPaperCommands()
        {
            // A new array is built on each call, so callers append a copy rather than the static
            // CUT_PAPER_FULL instance.
            List<byte> commands = new List<byte>();
            commands.AddRange(CUT_PAPER_FULL);
            return commands.ToArray();
        }

        /// <summary>
        /// 发送ESC/POS命令到打印机
        /// </summary>
        private static bool SendESCPOSCommand(Printer printer, byte[] data)
        {
            // Only USB and Network have a transport; Local and any other type log a message and
            // return false without sending anything.
            if (printer.Type == PrinterType.USB)
            {
                return SendToUSBPrinter(printer.Name, data);
            }
            else if (printer.Type == PrinterType.Network)
            {
                // Network printers are reached at the stored IP address on TCP port 9100, the
                // usual raw printing port.
                return SendToNetworkPrinter(printer.IPAddress, 9100, data);
            }

            Console.WriteLine($"不支持的打印机类型: {printer.Type}");
            return false;
        }

        /// <summary>
        /// 发送到USB打印机
        /// </summary>
        private static bool SendToUSBPrinter(string printerName, byte[] data)
        {
            try
            {
                IntPtr hPrinter = IntPtr.Zero;

                // When opening fails there is no handle to release, so the method returns before
                // entering the try/finally blocks that close it.
                if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                {
                    return false;
                }

                try
                {
                    // 开始一个文档
                    DOC_INFO_1 docInfo = new DOC_INFO_1
                    {
                        pDocName = "打印中台测试页",
                        pOutputFile = null,
                        pDataType = "RAW"
                    };

                    // The nested finally blocks undo only the steps that succeeded: EndDocPrinter
                    // runs once StartDocPrinter returned a job id, and ClosePrinter runs once
                    // OpenPrinter succeeded, even on an early return.
                    int result = StartDocPrinter(hPrinter, 1, ref docInfo);
                    if (result == 0)
                    {
                        return false;
                    }

                    try
                    {
                        // 开始一页
                        if (!StartPagePrinter(hPrinter))
                        {
                            return false;
                        }

                        // 发送数据
                        int bytesWritten = 0;
                        // All data goes out in one WritePrinter call, and EndPagePrinter is called
                        // whether or not the write succeeded.
                        bool writeResult = WritePrinter(hPrinter, data, data.Length, out bytesWritten);

                        // 结束页面
                        EndPagePrinter(hPrinter);

                        // The job counts as printed only if WritePrinter succeeded and the spooler
                        // accepted every byte; a partial write returns false although those bytes
                        // are already queued.
                        return writeResult && bytesWritten == data.Length;
                    }
                    finally
                    {
                        // 结束文档
                        EndDocPrinter(hPrinter);
                    }
                }
                finally
                {
                    // 关闭打印机
                    ClosePrinter(hPrinter);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"发送到打印机失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 发送到网络打印机
        /// </summary>
        private static bool SendToNetworkPrinter(string ipAddress, int port, byte[] data)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // 设置超时为500毫秒
                    client.ReceiveTimeout = 500;
                    client.SendTimeout = 500;

                    // 连接打印机
                    var connectTask = client.ConnectAsync(ipAddress, port);
                    // If the connection is not made within 500 ms a TimeoutException is thrown; if
                    // ConnectAsync faults, Wait throws an AggregateException, which lands in the
                    // general handler, not the SocketException one.
                    if (!connectTask.Wait(500)) // 500毫秒超时
                    {
                        throw new TimeoutException("连接打印机超时");
                    }

                    // 获取网络流并发送数据
                    using (NetworkStream stream = client.GetStream())
                    {
                        // 设置超时
                        stream.ReadTimeout = 1000;
                        stream.WriteTimeout = 1000;

                        // 发送ESC/POS命令
                        stream.Write(data, 0, data.Length);
                        stream.Flush();
                    }
                }

                // True means the bytes were handed to the socket without error; no reply from the
                // printer is read.
                return true;
            }
            catch (TimeoutException toEx)
            {
                Console.WriteLine($"网络打印机连接超时: {toEx.Message}");
                return false;
            }
            catch (SocketException sockEx)
            {
                Console.WriteLine($"网络打印机连接失败: {sockEx.Message}");
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"网络打印机ESC/POS命令发送失败: {ex.Message}");
                return false;
            }
        }

        public byte[] GetInitCommand()
        {
            // Same reset and Chinese-mode sequence as the start of the test page, without the font
            // and alignment settings; it belongs at the front of a command array so later
            // fragments start from defaults.
            List<byte> commands = new List<byte>();

            // ESC @ - 初始化打印机
            commands.AddRange(new byte[] { 0x1B, 0x40 });

            // FS & - 进入中文字符模式
            commands.AddRange(new byte[] { 0x1C, 0x26 });

            // FS C 1 - 中文字符消隐
            commands.AddRange(new byte[] { 0x1C, 0x43, 0x01 });

            // ESC 9 1 - 8位传输
            commands.AddRange(new byte[] { 0x1B, 0x39, 0x01 });

            return commands.ToArray();
        }

        public byte[] GetBoldCommand(bool bold)
        {
            // ESC E with 1 turns emphasis on and with 0 off; the setting stays for all following
            // text until changed or reset.
            return new byte[] { 0x1B, 0x45, (byte)(bold ? 0x01 : 0x00) };
        }

        public byte[] GetFontSizeCommand(int width, int height)
        {
            // GS ! n - 设置字符大小
            byte size = 0x00;

            // Unlike SetTextSize, values of 1 or less leave their four bits at zero, so (0, 0) and
            // (1, 1) both give 0x00 and (2, 3) gives 0x12.
            if (width > 1)
                size |= (byte)((width - 1) << 4);

            if (height > 1)
                size |= (byte)(height - 1);

            return new byte[] { 0x1D, 0x21, size };
        }

        public byte[] GetAlignCommand(int align)
        {
            // ESC a n - 设置对齐方式
            byte alignCode = 0x00; // 左对齐

            // Any value other than 1 or 2, including negatives, falls back to left alignment.
            if (align == 1) alignCode = 0x01; // 居中
            else if (align == 2) alignCode = 0x02; // 右对齐

            return new byte[] { 0x1B, 0x61, alignCode };
        }

        public byte[] GetTextCommand(string text)
        {
            // Null or empty text returns an empty array without looking up the encoding; otherwise
            // the text is GBK-encoded with no line feed added, so callers append
            // GetLineFeedCommand themselves.
            if (string.IsNullOrEmpty(text))
                return new byte[0];

            // 使用正确的中文编码
            Encoding chineseEncoding = GetChineseEncoding();
            return chineseEncoding.GetBytes(text);
        }

        public byte[] GetLineFeedCommand()
        {
            return new byte[] { 0x0A }; // LF
        }

        public byte[] GetQRCodeCommand(string text, int size, int level)
        {
            try
            {
                List<byte> commands = new List<byte>();

                // 常见二维码ESC/POS命令格式 (GS ( k)
                // 1. 设置二维码模型
                commands.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00 });

                // 2. 设置二维码大小
                size = Math.Max(1, Math.Min(16, size > 0 ? size : 6));
                commands.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, (byte)size });

                // 3. 设置纠错级别
                byte errorCorrection;
                // Levels 0 to 3 map to L, M, Q and H; any other value falls back to L.
                switch (level)
                {
                    case 0: errorCorrection = 0x30; break; // L
                    case 1: errorCorrection = 0x31; break; // M
                    case 2: errorCorrection = 0x32; break; // Q
                    case 3: errorCorrection = 0x33; break; // H
                    default: errorCorrection = 0x30; break; // 默认为L
                }
                commands.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, errorCorrection });

                // 4. 存储二维码数据
                byte[] data = Encoding.UTF8.GetBytes(text);
                // Same count rule as GenerateQRCode: the three bytes after the count plus the
                // payload, which is encoded as UTF-8 while surrounding text is GBK.
                int len = data.Length + 3; // 数据长度 + 格式码(2字节) + 长度信息(1字节)

                byte len1 = (byte)(len & 0xFF);
                byte len2 = (byte)((len >> 8) & 0xFF);

                commands.AddRange(new byte[] { 0x1D, 0x28, 0x6B, len1, len2, 0x31, 0x50, 0x30 });

                // 添加二维码数据
                commands.AddRange(data);

                // 5. 打印二维码
                commands.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30 });

                return commands.ToArray();
            }
            catch (Exception ex)
            {
                LogService.LogError($"生成二维码命令失败: {ex.Message}");
                // 如果失败，返回文本替代二维码
                List<byte> fallback = new List<byte>();
                // The lines are joined with "\n", which GBK encodes as the same 0x0A byte that LF
                // sends.
                string alternativeText = "◆二维码◆\n" + text + "\n(打印机暂不支持二维码)";
                fallback.AddRange(GetChineseEncoding().GetBytes(alternativeText));
                return fallback.ToArray();
            }
        }

        public byte[] GetFeedAndCutCommand()
        {
            // 增加切纸前的空白行数量，确保内容打印完整
            // 根据经验，通常切纸前需要至少3-5行空白
            List<byte> commands = new List<byte>();

            // 添加足够的空白行再切纸
            for (int i = 0; i < 6; i++)
            {
                // Six line feeds come before the full cut from GetCutPaperCommands.
                commands.AddRange(LF); // 添加多个换行符
            }

            // 添加切纸命令
            commands.AddRange(GetCutPaperCommands());

            return commands.ToArray();
        }

        public bool SendToPrinter(string printerName, byte[] commands)
        {
            try
            {
                // This path sends by spooler printer name only, whatever type the printer has.
                return SendToUSBPrinter(printerName, commands);
            }
            catch (Exception ex)
            {
                LogService.LogError($"发送ESC/POS命令失败: {ex.Message}");
                return false;
            }
        }
    }
}

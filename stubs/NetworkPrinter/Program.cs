/*
 * Stand-in for a network thermal printer (raw TCP, as on port 9100), for trying PrinterManager on
 * one machine. Not part of the program. Listens on 127.0.0.1:PORT (9100 by default); each
 * connection's bytes are kept as job_*.bin in the output folder (./printer-output by default), with
 * a readable job_*.txt beside it: GBK text line by line, ESC/POS commands skipped, a QR code shown
 * as its text, the paper cut as a line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

int port = args.Length > 0 ? int.Parse(args[0]) : 9100;
string outputDirectory = Path.GetFullPath(args.Length > 1 ? args[1] : "printer-output");
Directory.CreateDirectory(outputDirectory);
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
var gbk = Encoding.GetEncoding("GBK");

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"网口打印机替身已启动: 127.0.0.1:{port}，输出目录 {outputDirectory}");

for (int job = 1; ; job++)
{
    using var client = listener.AcceptTcpClient();
    using var buffer = new MemoryStream();
    client.GetStream().CopyTo(buffer);
    byte[] data = buffer.ToArray();
    string name = Path.Combine(outputDirectory, $"job_{DateTime.Now:yyyyMMdd_HHmmss}_{job}");
    File.WriteAllBytes(name + ".bin", data);
    File.WriteAllText(name + ".txt", Render(data, gbk), new UTF8Encoding(false));
    Console.WriteLine($"收到 {data.Length} 字节 -> {name}.txt");
}

// 把ESC/POS字节流还原成可读文本
static string Render(byte[] data, Encoding gbk)
{
    var text = new StringBuilder();
    var line = new List<byte>();
    string qrText = null;

    void EndLine()
    {
        text.Append(gbk.GetString(line.ToArray())).Append('\n');
        line.Clear();
    }

    for (int i = 0; i < data.Length; i++)
    {
        byte b = data[i];
        byte next = i + 1 < data.Length ? data[i + 1] : (byte)0;
        if (b == 0x0A)
        {
            EndLine();
        }
        else if (b == 0x1B) // ESC: @ 与 i/m（切纸）无参数，其余带一个参数
        {
            if (next == 0x69 || next == 0x6D)
            {
                if (line.Count > 0) EndLine();
                text.Append("-------- 切纸 --------\n");
            }
            i += next == 0x40 || next == 0x69 || next == 0x6D ? 1 : 2;
        }
        else if (b == 0x1C) // FS: & 与 . 无参数，其余带一个参数
        {
            i += next == 0x26 || next == 0x2E ? 1 : 2;
        }
        else if (b == 0x1D && next == 0x56) // GS V m [n]：切纸
        {
            if (line.Count > 0) EndLine();
            text.Append("-------- 切纸 --------\n");
            i += i + 2 < data.Length && data[i + 2] >= 0x41 ? 3 : 2;
        }
        else if (b == 0x1D && next == 0x28 && i + 7 < data.Length) // GS ( k pL pH cn fn ...：二维码等
        {
            int length = data[i + 3] + data[i + 4] * 256;
            if (length >= 3 && data[i + 6] == 0x50) // 存储二维码数据
            {
                qrText = Encoding.UTF8.GetString(data, i + 8, Math.Min(length - 3, data.Length - i - 8));
            }
            else if (length >= 2 && data[i + 6] == 0x51 && qrText != null) // 打印二维码
            {
                if (line.Count > 0) EndLine();
                text.Append($"[二维码: {qrText}]\n");
            }
            i += 4 + length;
        }
        else if (b == 0x1D) // GS 其余命令带一个参数
        {
            i += 2;
        }
        else if (b >= 0x20)
        {
            line.Add(b);
        }
    }
    if (line.Count > 0) EndLine();
    return text.ToString();
}

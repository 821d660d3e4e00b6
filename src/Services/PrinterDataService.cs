/*
 * Persists the managed printer list as a JSON array in Config/printers.json under the application
 * directory, using a hand-written writer and a matching line-based reader instead of a JSON
 * library. The reader depends on the writer's layout, with one object per brace pair and one
 * "key": value pair per line, so a file reformatted onto fewer lines will not parse the same way.
 * If reading the file throws, a flag blocks every later save from this instance, so the file is
 * not overwritten by the empty list returned in its place. Errors are logged to the console and
 * reported through return values rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PrinterManager.Models;

namespace PrinterManager.Services
{
    public class PrinterDataService
    {
        private readonly string _dataFilePath;
        // 已有的数据文件读取失败时不再保存，免得用空列表覆盖已保存的打印机
        private bool _loadFailed;

        public PrinterDataService()
        {
            // If the Config folder cannot be created the path is still set; later writes to it
            // then fail and SavePrinters returns false.
            string appDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string configDirectory = Path.Combine(appDirectory, "Config");
            
            // 确保目录存在
            try
            {
                if (!Directory.Exists(configDirectory))
                {
                    Directory.CreateDirectory(configDirectory);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"创建配置目录失败：{ex.Message}");
            }
            
            _dataFilePath = Path.Combine(configDirectory, "printers.json");
        }

        public bool SavePrinters(List<Printer> printers)
        {
            // Nothing in the class resets _loadFailed, so once set only a new instance can save
            // again.
            if (_loadFailed)
            {
                Console.WriteLine("打印机数据读取失败过，不保存以免覆盖原有数据");
                return false;
            }
            try
            {
                // 手动序列化，确保兼容.NET Framework 4.8
                string jsonString = SerializePrinters(printers);
                // Rewrites the whole file each time, so the list passed in is the complete saved
                // state. Encoding.UTF8 writes a byte order mark, which ReadAllText with the same
                // encoding strips, so the reader still sees "[" first.
                File.WriteAllText(_dataFilePath, jsonString, Encoding.UTF8);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"保存打印机数据失败：{ex.Message}");
                return false;
            }
        }

        public List<Printer> LoadPrinters()
        {
            try
            {
                // A missing file is the normal first-run state and does not set _loadFailed, so
                // the first save creates the file.
                if (!File.Exists(_dataFilePath))
                {
                    // 文件不存在时，返回空列表，让用户从空列表开始
                    return new List<Printer>();
                }

                string jsonString = File.ReadAllText(_dataFilePath, Encoding.UTF8);
                
                // 手动反序列化，确保兼容.NET Framework 4.8
                return DeserializePrinters(jsonString);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"加载打印机数据失败：{ex.Message}");
                // Only errors from the existence check or the read reach here; parse errors are
                // absorbed inside DeserializePrinters and return whatever was parsed.
                _loadFailed = true;
                return new List<Printer>();
            }
        }

        // 手动序列化，确保兼容.NET Framework 4.8
        private string SerializePrinters(List<Printer> printers)
        {
            // Writes each printer as a fixed block with one property per line and a comma after
            // every object but the last. For two printers the output is "[", then block one ending
            // "},", then block two ending "}", then "]". Strings go through EscapeJsonString,
            // which also turns a null Id or Name into "". Enums are written by name and PaperWidth
            // as a bare number.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[");
            
            for (int i = 0; i < printers.Count; i++)
            {
                Printer printer = printers[i];
                sb.AppendLine($"  {{");
                sb.AppendLine($"    \"Id\": \"{EscapeJsonString(printer.Id)}\",");
                sb.AppendLine($"    \"Name\": \"{EscapeJsonString(printer.Name)}\",");
                sb.AppendLine($"    \"Type\": \"{printer.Type}\",");
                sb.AppendLine($"    \"Status\": \"{printer.Status}\",");
                sb.AppendLine($"    \"IPAddress\": \"{EscapeJsonString(printer.IPAddress ?? "")}\",");
                sb.AppendLine($"    \"Port\": \"{EscapeJsonString(printer.Port ?? "")}\",");
                sb.AppendLine($"    \"Driver\": \"{EscapeJsonString(printer.Driver ?? "")}\",");
                sb.AppendLine($"    \"Location\": \"{EscapeJsonString(printer.Location ?? "")}\",");
                sb.AppendLine($"    \"PaperWidth\": {printer.PaperWidth},");
                sb.AppendLine($"    \"IsDefault\": {(printer.IsDefault ? "true" : "false")}");
                
                if (i < printers.Count - 1)
                {
                    sb.AppendLine($"  }},");
                }
                else
                {
                    sb.AppendLine($"  }}");
                }
            }
            
            sb.AppendLine("]");
            return sb.ToString();
        }

        // 手动反序列化，确保兼容.NET Framework 4.8
        private List<Printer> DeserializePrinters(string jsonContent)
        {
            // Strips the outer brackets, cuts the rest into top-level objects and parses each one.
            // Text not wrapped in [ ] yields an empty list, and an exception returns the list
            // built so far.
            List<Printer> printers = new List<Printer>();
            
            try
            {
                // 简单的JSON解析，支持我们当前的格式
                jsonContent = jsonContent.Trim();
                
                // 移除数组括号
                if (!jsonContent.StartsWith("[") || !jsonContent.EndsWith("]"))
                {
                    return printers;
                }
                
                // For example "[ {..}, {..} ]" becomes "{..}, {..}"; the commas between objects
                // are left for SplitJsonObjects to skip.
                jsonContent = jsonContent.Substring(1, jsonContent.Length - 2).Trim();
                
                if (string.IsNullOrEmpty(jsonContent))
                {
                    return printers;
                }
                
                // 分割多个对象
                string[] objects = SplitJsonObjects(jsonContent);
                
                foreach (string obj in objects)
                {
                    Printer printer = ParsePrinterObject(obj);
                    // Objects that fail to parse come back as null and are dropped, so one bad
                    // entry does not lose the others.
                    if (printer != null)
                    {
                        printers.Add(printer);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"解析JSON失败：{ex.Message}");
            }
            
            return printers;
        }

        // 分割JSON对象
        private string[] SplitJsonObjects(string content)
        {
            // Scans one character at a time, tracking brace depth and whether it is inside a
            // quoted string, and cuts out an object each time the depth returns to zero. Text
            // between objects is never copied. For example, in {"Name": "a}b"} the quoted } is
            // ignored, so a single object spanning the whole text is produced.
            List<string> objects = new List<string>();
            int braceCount = 0;
            int start = 0;
            bool inString = false;
            
            for (int i = 0; i < content.Length; i++)
            {
                // 字符串里的花括号不计数（跳过转义字符）
                if (inString)
                {
                    // Skips the character after a backslash, so an escaped quote \" does not end
                    // the string.
                    if (content[i] == '\\') i++;
                    else if (content[i] == '"') inString = false;
                }
                else if (content[i] == '"')
                {
                    inString = true;
                }
                else if (content[i] == '{')
                {
                    if (braceCount == 0)
                    {
                        start = i;
                    }
                    braceCount++;
                }
                else if (content[i] == '}')
                {
                    braceCount--;
                    if (braceCount == 0)
                    {
                        string obj = content.Substring(start, i - start + 1);
                        objects.Add(obj);
                    }
                }
            }
            
            return objects.ToArray();
        }

        // 解析单个打印机对象
        private Printer ParsePrinterObject(string objectContent)
        {
            try
            {
                // Fills a default Printer only from the keys it recognises, so missing or unknown
                // keys leave the defaults in place.
                Printer printer = new Printer();
                
                // 移除大括号
                objectContent = objectContent.Trim();
                if (objectContent.StartsWith("{")) objectContent = objectContent.Substring(1);
                if (objectContent.EndsWith("}")) objectContent = objectContent.Substring(0, objectContent.Length - 1);
                
                // Splitting on both \r and \n with empty entries removed reads CRLF and LF files
                // alike. Newlines inside values were escaped by the writer, so they never break a
                // pair.
                string[] lines = objectContent.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                
                foreach (string line in lines)
                {
                    string trimmedLine = line.Trim();
                    if (trimmedLine.EndsWith(","))
                    {
                        trimmedLine = trimmedLine.Substring(0, trimmedLine.Length - 1);
                    }
                    
                    if (trimmedLine.Contains(":"))
                    {
                        // Splits at the first colon only, so later colons inside a value stay part
                        // of it.
                        string[] parts = trimmedLine.Split(new char[] { ':' }, 2);
                        if (parts.Length >= 2)
                        {
                            string key = parts[0].Trim().Replace("\"", "");
                            string value = parts[1].Trim();
                            // 去掉两端引号后还原EscapeJsonString转义的字符（\" \\ \n \r \t）
                            value = System.Text.RegularExpressions.Regex.Unescape(value.StartsWith("\"") ? value.Substring(1, value.Length - 2) : value);
                            
                            switch (key)
                            {
                                case "Id":
                                    printer.Id = value;
                                    break;
                                case "Name":
                                    printer.Name = value;
                                    break;
                                case "Type":
                                    // This TryParse overload matches names case-sensitively; an
                                    // unrecognised name leaves the property at its default.
                                    if (Enum.TryParse<PrinterType>(value, out PrinterType type))
                                        printer.Type = type;
                                    break;
                                case "Status":
                                    if (Enum.TryParse<PrinterStatus>(value, out PrinterStatus status))
                                        printer.Status = status;
                                    break;
                                case "IPAddress":
                                    // The writer stores null as "", so turning empty back into
                                    // null makes a save and load round trip restore null.
                                    printer.IPAddress = string.IsNullOrEmpty(value) ? null : value;
                                    break;
                                case "Port":
                                    printer.Port = string.IsNullOrEmpty(value) ? null : value;
                                    break;
                                case "Driver":
                                    printer.Driver = string.IsNullOrEmpty(value) ? null : value;
                                    break;
                                case "Location":
                                    printer.Location = string.IsNullOrEmpty(value) ? null : value;
                                    break;
                                case "PaperWidth":
                                    if (int.TryParse(value, out int width))
                                        printer.PaperWidth = width;
                                    break;
                                case "IsDefault":
                                    // Any other text reads as false; "true" matches in any letter
                                    // case.
                                    printer.IsDefault = value.ToLower() == "true";
                                    break;
                            }
                        }
                    }
                }
                
                return printer;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"解析打印机对象失败：{ex.Message}");
                return null;
            }
        }

        // 转义JSON字符串
        private string EscapeJsonString(string input)
        {
            // Null and empty both give an empty string.
            if (string.IsNullOrEmpty(input))
                return "";
                
            // Backslashes are doubled first; done later, they would also double the backslashes
            // added for quotes and control characters. For example, a"b becomes a\"b and not
            // a\\\"b. Other control characters are left as they are.
            return input.Replace("\\", "\\\\")
                        .Replace("\"", "\\\"")
                        .Replace("\n", "\\n")
                        .Replace("\r", "\\r")
                        .Replace("\t", "\\t");
        }
    }
}

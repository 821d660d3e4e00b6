/*
 * Persists the five alert settings as a small JSON file in the Config folder beside the
 * executable. It builds the text by hand and parses it by string searching, with no JSON library.
 * LoadAudioSettings creates and saves defaults when the file is missing. Otherwise ParseFromJson
 * calls ParseAudioItemSetting for each item, and that method uses the Extract helpers to locate
 * each key with plain IndexOf. Parsing only understands the layout that ConvertToJson writes.
 * Every failure falls back to a default value instead of throwing, so callers always receive a
 * settings object.
 */
using System;
using System.IO;
using PrinterManager.Models;

namespace PrinterManager.Services
{
    /// <summary>
    /// 音频配置服务
    /// 负责音频播报设置的加载和保存
    /// </summary>
    public class AudioConfigService
    {
        /// <summary>
        /// 配置文件路径
        /// </summary>
        private static string _configFilePath;
        
        /// <summary>
        /// 配置目录路径
        /// </summary>
        private static string _configDirectory;
        
        /// <summary>
        /// 构造函数
        /// </summary>
        static AudioConfigService()
        {
            // The static constructor runs once before the class is first used, so the Config
            // directory exists before any save or load. If it cannot be created, the failure is
            // logged and the load and save methods fall back as they do for any other error.
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            _configDirectory = Path.Combine(baseDirectory, "Config");
            _configFilePath = Path.Combine(_configDirectory, "audio_settings.json");
            
            // 确保配置目录存在
            try
            {
                if (!Directory.Exists(_configDirectory))
                {
                    Directory.CreateDirectory(_configDirectory);
                }
            }
            catch (Exception ex)
            {
                LogService.LogError($"创建配置目录失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 保存音频设置
        /// </summary>
        /// <param name="settings">音频设置</param>
        public static void SaveAudioSettings(AudioSettings settings)
        {
            try
            {
                string json = ConvertToJson(settings);
                // WriteAllText replaces the whole file. Encoding.UTF8 writes a byte order mark,
                // which ReadAllText with the same encoding strips again on load.
                File.WriteAllText(_configFilePath, json, System.Text.Encoding.UTF8);
                LogService.LogInfo("音频播报设置已保存");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the caller is not told that the save failed.
                LogService.LogError($"保存音频设置失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 加载音频设置
        /// </summary>
        /// <returns>音频设置对象</returns>
        public static AudioSettings LoadAudioSettings()
        {
            try
            {
                // On first run the defaults are written to disk immediately, so the file exists
                // for later loads.
                if (!File.Exists(_configFilePath))
                {
                    // 返回默认设置并保存到文件
                    var defaultSettings = new AudioSettings();
                    SaveAudioSettings(defaultSettings);
                    return defaultSettings;
                }
                
                string json = File.ReadAllText(_configFilePath, System.Text.Encoding.UTF8);
                return ParseFromJson(json);
            }
            catch (Exception ex)
            {
                // A read failure returns defaults without saving them, so the file on disk is left
                // as it is.
                LogService.LogError($"加载音频设置失败: {ex.Message}");
                return new AudioSettings(); // 返回默认设置
            }
        }
        
        /// <summary>
        /// 转换为JSON字符串
        /// </summary>
        /// <param name="settings">音频设置对象</param>
        /// <returns>JSON字符串</returns>
        private static string ConvertToJson(AudioSettings settings)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("{");
            
            // 堂食外卖订单设置
            sb.AppendLine("  \"GeneralOrder\": {");
            // bool.ToString() gives "True" or "False", so ToLower produces JSON literals. The
            // reader compares case-insensitively anyway.
            sb.AppendLine($"    \"IsEnabled\": {settings.GeneralOrder.IsEnabled.ToString().ToLower()},");
            sb.AppendLine($"    \"PlayCount\": {settings.GeneralOrder.PlayCount},");
            // The file name goes between quotes exactly as stored. The reader later takes
            // everything up to the next quote mark.
            sb.AppendLine($"    \"AudioFile\": \"{settings.GeneralOrder.AudioFile}\"");
            sb.AppendLine("  },");
            
            // 桌码点餐订单设置
            sb.AppendLine("  \"TableOrder\": {");
            sb.AppendLine($"    \"IsEnabled\": {settings.TableOrder.IsEnabled.ToString().ToLower()},");
            sb.AppendLine($"    \"PlayCount\": {settings.TableOrder.PlayCount},");
            sb.AppendLine($"    \"AudioFile\": \"{settings.TableOrder.AudioFile}\"");
            sb.AppendLine("  },");
            
            // 到店自取订单设置
            sb.AppendLine("  \"SelfPickupOrder\": {");
            sb.AppendLine($"    \"IsEnabled\": {settings.SelfPickupOrder.IsEnabled.ToString().ToLower()},");
            sb.AppendLine($"    \"PlayCount\": {settings.SelfPickupOrder.PlayCount},");
            sb.AppendLine($"    \"AudioFile\": \"{settings.SelfPickupOrder.AudioFile}\"");
            sb.AppendLine("  },");
            
            // 到店外卖订单设置
            sb.AppendLine("  \"TakeoutOrder\": {");
            sb.AppendLine($"    \"IsEnabled\": {settings.TakeoutOrder.IsEnabled.ToString().ToLower()},");
            sb.AppendLine($"    \"PlayCount\": {settings.TakeoutOrder.PlayCount},");
            sb.AppendLine($"    \"AudioFile\": \"{settings.TakeoutOrder.AudioFile}\"");
            sb.AppendLine("  },");
            
            // 打印机断开设置
            sb.AppendLine("  \"PrinterDisconnected\": {");
            sb.AppendLine($"    \"IsEnabled\": {settings.PrinterDisconnected.IsEnabled.ToString().ToLower()},");
            sb.AppendLine($"    \"PlayCount\": {settings.PrinterDisconnected.PlayCount},");
            sb.AppendLine($"    \"AudioFile\": \"{settings.PrinterDisconnected.AudioFile}\"");
            // The last item has no trailing comma, which keeps the output valid JSON.
            sb.AppendLine("  }");
            
            sb.AppendLine("}");
            return sb.ToString();
        }
        
        /// <summary>
        /// 从JSON字符串解析
        /// </summary>
        /// <param name="json">JSON字符串</param>
        /// <returns>音频设置对象</returns>
        private static AudioSettings ParseFromJson(string json)
        {
            // Every item below is replaced unconditionally by ParseAudioItemSetting, which catches
            // its own errors. The per-item defaults from the AudioSettings constructor therefore
            // do not carry over.
            var settings = new AudioSettings();
            
            try
            {
                // 简单的JSON解析，针对特定格式
                settings.GeneralOrder = ParseAudioItemSetting(json, "GeneralOrder");
                settings.TableOrder = ParseAudioItemSetting(json, "TableOrder");
                settings.SelfPickupOrder = ParseAudioItemSetting(json, "SelfPickupOrder");
                settings.TakeoutOrder = ParseAudioItemSetting(json, "TakeoutOrder");
                settings.PrinterDisconnected = ParseAudioItemSetting(json, "PrinterDisconnected");
            }
            catch (Exception ex)
            {
                LogService.LogError($"解析音频设置JSON失败: {ex.Message}");
                // 解析失败时使用默认设置
            }
            
            return settings;
        }
        
        /// <summary>
        /// 解析音频项设置
        /// </summary>
        /// <param name="json">JSON字符串</param>
        /// <param name="itemName">音频项名称</param>
        /// <returns>音频项设置对象</returns>
        private static AudioItemSetting ParseAudioItemSetting(string json, string itemName)
        {
            // A bare AudioItemSetting has IsEnabled false, PlayCount 0 and AudioFile null. That is
            // what comes back when the item name is absent from the file, not the AudioSettings
            // defaults.
            var itemSetting = new AudioItemSetting();
            
            try
            {
                // 提取对应配置项的内容
                string startPattern = $"\"{itemName}\":";
                // The key must have its colon directly after the closing quote, as the writer
                // produces it. A key written as "GeneralOrder" : with a space before the colon is
                // not found.
                int startIndex = json.IndexOf(startPattern);
                if (startIndex == -1) return itemSetting;
                
                // 查找对应的IsEnabled值
                itemSetting.IsEnabled = ExtractBoolValue(json, itemName, "IsEnabled");
                
                // 查找对应的PlayCount值
                int playCount = ExtractIntValue(json, itemName, "PlayCount");
                // ExtractIntValue already returns a value between 1 and 3, and this clamp applies
                // the same range. A stored 5 becomes 3, 0 becomes 1, and a missing value becomes
                // 2.
                itemSetting.PlayCount = Math.Max(1, Math.Min(3, playCount)); // 限制在1-3之间
                
                // 查找对应的AudioFile值
                itemSetting.AudioFile = ExtractStringValue(json, itemName, "AudioFile");
            }
            catch (Exception ex)
            {
                LogService.LogError($"解析{itemName}设置失败: " + ex.Message);
                // 解析失败时使用默认设置
            }
            
            return itemSetting;
        }
        
        /// <summary>
        /// 提取布尔值
        /// </summary>
        private static bool ExtractBoolValue(string json, string itemName, string propertyName)
        {
            try
            {
                int itemStart = json.IndexOf($"\"{itemName}\":");
                if (itemStart == -1) return false;
                
                string searchPattern = $"\"{propertyName}\":";
                // The property is searched from the item's position onward, so this relies on each
                // item's own block listing the property. If one were missing, the same key in a
                // later item would be read instead.
                int searchIndex = json.IndexOf(searchPattern, itemStart);
                if (searchIndex == -1) return false;
                
                // 移动到值的位置
                int valueStart = searchIndex + searchPattern.Length;
                // Skips spaces, tabs and LF. A carriage return is not skipped, but it only follows
                // the value, and the Trim below removes it. Windows line endings from AppendLine
                // therefore still parse.
                while (valueStart < json.Length && (json[valueStart] == ' ' || json[valueStart] == '\t' || json[valueStart] == '\n')) 
                    valueStart++;
                
                if (valueStart >= json.Length) return false;
                
                // 找到值的结束位置（逗号或大括号）
                int valueEnd = valueStart;
                // The value runs to the next comma, closing brace or newline, so for "IsEnabled":
                // true, the text taken is "true".
                while (valueEnd < json.Length && json[valueEnd] != ',' && json[valueEnd] != '}' && json[valueEnd] != '\n') 
                    valueEnd++;
                
                string valueStr = json.Substring(valueStart, valueEnd - valueStart).Trim();
                // Anything other than true in some letter case, including a missing or malformed
                // value, reads as false.
                return valueStr.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// 提取整数值
        /// </summary>
        private static int ExtractIntValue(string json, string itemName, string propertyName)
        {
            try
            {
                int itemStart = json.IndexOf($"\"{itemName}\":");
                // 2 is the fallback for a missing item, a missing key or an unparseable number,
                // matching the default play count in AudioSettings.
                if (itemStart == -1) return 2;
                
                string searchPattern = $"\"{propertyName}\":";
                int searchIndex = json.IndexOf(searchPattern, itemStart);
                if (searchIndex == -1) return 2;
                
                // 移动到值的位置
                int valueStart = searchIndex + searchPattern.Length;
                while (valueStart < json.Length && (json[valueStart] == ' ' || json[valueStart] == '\t' || json[valueStart] == '\n')) 
                    valueStart++;
                
                if (valueStart >= json.Length) return 2;
                
                // 找到值的结束位置（逗号或大括号）
                int valueEnd = valueStart;
                while (valueEnd < json.Length && json[valueEnd] != ',' && json[valueEnd] != '}' && json[valueEnd] != '\n') 
                    valueEnd++;
                
                string valueStr = json.Substring(valueStart, valueEnd - valueStart).Trim();
                // TryParse means text such as "two" falls back to 2 instead of throwing. A parsed
                // 7 is clamped to 3, and -1 is clamped to 1.
                if (int.TryParse(valueStr, out int result))
                {
                    return Math.Max(1, Math.Min(3, result)); // 限制在1-3之间
                }
                return 2; // 默认值
            }
            catch
            {
                return 2; // 默认值
            }
        }
        
        /// <summary>
        /// 提取字符串值
        /// </summary>
        private static string ExtractStringValue(string json, string itemName, string propertyName)
        {
            try
            {
                int itemStart = json.IndexOf($"\"{itemName}\":");
                if (itemStart == -1) return "";
                
                string searchPattern = $"\"{propertyName}\":";
                int searchIndex = json.IndexOf(searchPattern, itemStart);
                if (searchIndex == -1) return "";
                
                // 移动到值的起始引号位置
                int valueStart = json.IndexOf("\"", searchIndex + searchPattern.Length);
                if (valueStart == -1) return "";
                valueStart++; // 跳过引号
                
                // 找到结束引号位置
                int valueEnd = json.IndexOf("\"", valueStart);
                if (valueEnd == -1) return "";
                
                return json.Substring(valueStart, valueEnd - valueStart);
            }
            catch
            {
                return "";
            }
        }
    }
}

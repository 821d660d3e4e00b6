/*
 * Builds absolute request URLs by joining one base address (the production address, or the
 * PRINTERMANAGER_BASE_DOMAIN environment variable when set) with an API path. GetApiUrl makes
 * sure the path starts with a slash. PrintWaitUrl and PrinterCheckUrl call it on every read with
 * the paths that ApiPaths holds as constants.
 */
using System;
using System.Net.Http;

namespace PrinterManager.Config
{
    /// <summary>
    /// 域名配置类
    /// 统一管理API基础域名和所有接口地址
    /// </summary>
    public static class DomainConfig
    {
        /// <summary>
        /// API基础域名
        /// 该地址用于打印任务获取接口的基础地址
        /// 设置环境变量 PRINTERMANAGER_BASE_DOMAIN 时改用其值（如本机的 http://127.0.0.1:8080）
        /// </summary>
        public static readonly string BASE_DOMAIN = Environment.GetEnvironmentVariable("PRINTERMANAGER_BASE_DOMAIN") ?? "https://pos.example";
        
        /// <summary>
        /// 获取完整的API地址
        /// </summary>
        /// <param name="apiPath">API路径（如：/api/v2/common/local/print/wait）</param>
        /// <returns>完整的API地址</returns>
        public static string GetApiUrl(string apiPath)
        {
            // A null or empty path yields the bare base address, which has no trailing slash.
            if (string.IsNullOrEmpty(apiPath))
            {
                return BASE_DOMAIN;
            }
            
            // 确保API路径以/开头
            if (!apiPath.StartsWith("/"))
            {
                // A path without a leading slash gets one, so "api/v2/x" becomes "/api/v2/x" and
                // the host and path never run together.
                apiPath = "/" + apiPath;
            }
            
            return BASE_DOMAIN + apiPath;
        }
        
        /// <summary>
        /// 打印任务获取接口URL
        /// </summary>
        public static string PrintWaitUrl => GetApiUrl(ApiPaths.PRINT_WAIT);
        
        /// <summary>
        /// 打印机连接状态检测接口URL
        /// </summary>
        public static string PrinterCheckUrl => GetApiUrl(ApiPaths.PRINTER_CHECK);
        
        /// <summary>
        /// API路径常量
        /// </summary>
        public static class ApiPaths
        {
            /// <summary>
            /// 打印任务获取接口路径
            /// </summary>
            public const string PRINT_WAIT = "/api/v2/common/local/print/wait";
            
            /// <summary>
            /// 打印机连接状态检测接口路径
            /// </summary>
            public const string PRINTER_CHECK = "/api/v2/common/local/print/chk";
        }
    }
}

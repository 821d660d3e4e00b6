/*
 * Reads Windows print-queue jobs through WMI queries on Win32_PrintJob and acts on single jobs.
 * The two read methods build a query, walk each returned object and copy its properties into a new
 * PrintJob, filling defaults where a property is missing or cannot be parsed. The three action
 * methods query again for one job by printer-name substring and JobId, then pause, resume or
 * delete the first match. No state is kept between calls, so every method queries WMI afresh, and
 * a job id read earlier may no longer exist when an action runs. Every method catches all
 * exceptions, writes them to the console and returns an empty or partial list, or false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using PrinterManager.Models;

namespace PrinterManager.Services
{
    /// <summary>
    /// 提供打印任务管理的服务类
    /// </summary>
    public class PrintJobService
    {
        /// <summary>
        /// 获取指定打印机的打印任务列表
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        /// <returns>打印任务列表</returns>
        public List<PrintJob> GetPrintJobs(string printerName)
        {
            // Created before the try, so a failure partway through the enumeration still returns
            // the jobs already added, and a failure before it returns an empty list.
            List<PrintJob> jobs = new List<PrintJob>();
            
            try
            {
                // 使用WMI查询打印任务（Win32_PrintJob 的 Name 为“打印机名, 任务ID”）
                string query = $"SELECT * FROM Win32_PrintJob WHERE Name LIKE '%{printerName.Replace("\\", "\\\\").Replace("'", "\\'")}%'";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject job in searcher.Get())
                    {
                        PrintJob printJob = new PrintJob();
                        
                        // 获取基本属性
                        printJob.Id = job["JobId"].ToString();
                        printJob.DocumentName = job["Document"] != null ? job["Document"].ToString() : "未知文档";
                        string jobName = job["Name"] != null ? job["Name"].ToString() : "";
                        // The text before the last comma is the printer name, so a printer name
                        // that itself contains commas stays whole: "A,B, 7" gives "A,B". Without
                        // any comma, the requested name is used instead.
                        printJob.PrinterName = jobName.Contains(",") ? jobName.Substring(0, jobName.LastIndexOf(',')) : printerName;
                        
                        // 获取状态
                        if (job["JobStatus"] != null)
                        {
                            // Lowercased so the substring tests below ignore case. The checks run
                            // in a fixed order and the first hit wins, so text containing both
                            // printing and error maps to Printing. If JobStatus is missing, Status
                            // is not assigned here and keeps whatever value PrintJob starts with.
                            string statusText = job["JobStatus"].ToString().ToLower();
                            
                            if (statusText.Contains("printing"))
                                printJob.Status = PrintJobStatus.Printing;
                            else if (statusText.Contains("paused"))
                                printJob.Status = PrintJobStatus.Paused;
                            else if (statusText.Contains("error"))
                                printJob.Status = PrintJobStatus.Error;
                            else if (statusText.Contains("deleting"))
                                printJob.Status = PrintJobStatus.Deleting;
                            else if (statusText.Contains("spooling"))
                                printJob.Status = PrintJobStatus.Spooling;
                            else
                                printJob.Status = PrintJobStatus.Unknown;
                        }
                        
                        // 获取页数信息
                        if (job["TotalPages"] != null && int.TryParse(job["TotalPages"].ToString(), out int totalPages))
                        {
                            // Pages and CompletedPages stay unassigned when their property is
                            // missing or is not an integer.
                            printJob.Pages = totalPages;
                        }
                        
                        // 获取已打印页数
                        if (job["PagesPrinted"] != null && int.TryParse(job["PagesPrinted"].ToString(), out int pagesPrinted))
                        {
                            printJob.CompletedPages = pagesPrinted;
                        }
                        
                        // 获取提交时间（WMI日期格式 yyyyMMddHHmmss.ffffff+UUU，本地时间）
                        if (job["TimeSubmitted"] != null)
                        {
                            // Only the text before the first dot is parsed, which drops the
                            // fraction and the UTC offset. The result is the submitted wall-clock
                            // time with DateTimeKind Unspecified.
                            if (DateTime.TryParseExact(job["TimeSubmitted"].ToString().Split('.')[0], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime submittedTime))
                            {
                                printJob.SubmittedTime = submittedTime;
                            }
                            else 
                            {
                                // A present but unparsable time falls back to the moment of the
                                // query, the same as a missing one below, so SubmittedTime is
                                // always set.
                                printJob.SubmittedTime = DateTime.Now;
                            }
                        }
                        else
                        {
                            printJob.SubmittedTime = DateTime.Now;
                        }
                        
                        // 获取提交用户
                        if (job["Owner"] != null)
                        {
                            printJob.SubmittedBy = job["Owner"].ToString();
                        }
                        
                        // 获取文件大小
                        if (job["Size"] != null && int.TryParse(job["Size"].ToString(), out int size))
                        {
                            // Integer division truncates: 1500 bytes gives 1, and anything under
                            // 1024 gives 0. Sizes above int.MaxValue fail TryParse and leave Size
                            // unassigned.
                            printJob.Size = size / 1024; // 转换为KB
                        }
                        
                        jobs.Add(printJob);
                    }
                }
            }
            catch (Exception ex)
            {
                // 记录错误但不抛出异常，确保UI可以继续工作
                Console.WriteLine("获取打印任务时出错: " + ex.Message);
            }
            
            return jobs;
        }
        
        /// <summary>
        /// 获取所有打印任务
        /// </summary>
        /// <returns>所有打印任务的列表</returns>
        public List<PrintJob> GetAllPrintJobs()
        {
            // Same property mapping as GetPrintJobs, but with no WHERE clause, so every job on
            // every printer is read.
            List<PrintJob> jobs = new List<PrintJob>();
            
            try
            {
                string query = "SELECT * FROM Win32_PrintJob";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject job in searcher.Get())
                    {
                        PrintJob printJob = new PrintJob();
                        
                        // 获取基本属性
                        printJob.Id = job["JobId"].ToString();
                        printJob.DocumentName = job["Document"] != null ? job["Document"].ToString() : "未知文档";
                        string jobName = job["Name"] != null ? job["Name"].ToString() : "";
                        // With no parameter to fall back on, a Name without a comma gets a fixed
                        // unknown-printer label.
                        printJob.PrinterName = jobName.Contains(",") ? jobName.Substring(0, jobName.LastIndexOf(',')) : "未知打印机";
                        
                        // 获取状态
                        if (job["JobStatus"] != null)
                        {
                            string statusText = job["JobStatus"].ToString().ToLower();
                            
                            if (statusText.Contains("printing"))
                                printJob.Status = PrintJobStatus.Printing;
                            else if (statusText.Contains("paused"))
                                printJob.Status = PrintJobStatus.Paused;
                            else if (statusText.Contains("error"))
                                printJob.Status = PrintJobStatus.Error;
                            else if (statusText.Contains("deleting"))
                                printJob.Status = PrintJobStatus.Deleting;
                            else if (statusText.Contains("spooling"))
                                printJob.Status = PrintJobStatus.Spooling;
                            else
                                printJob.Status = PrintJobStatus.Unknown;
                        }
                        
                        // 获取页数信息
                        if (job["TotalPages"] != null && int.TryParse(job["TotalPages"].ToString(), out int totalPages))
                        {
                            printJob.Pages = totalPages;
                        }
                        
                        // 获取已打印页数
                        if (job["PagesPrinted"] != null && int.TryParse(job["PagesPrinted"].ToString(), out int pagesPrinted))
                        {
                            printJob.CompletedPages = pagesPrinted;
                        }
                        
                        // 获取提交时间（WMI日期格式 yyyyMMddHHmmss.ffffff+UUU，本地时间）
                        if (job["TimeSubmitted"] != null)
                        {
                            if (DateTime.TryParseExact(job["TimeSubmitted"].ToString().Split('.')[0], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime submittedTime))
                            {
                                printJob.SubmittedTime = submittedTime;
                            }
                            else 
                            {
                                printJob.SubmittedTime = DateTime.Now;
                            }
                        }
                        else
                        {
                            printJob.SubmittedTime = DateTime.Now;
                        }
                        
                        // 获取提交用户
                        if (job["Owner"] != null)
                        {
                            printJob.SubmittedBy = job["Owner"].ToString();
                        }
                        
                        // 获取文件大小
                        if (job["Size"] != null && int.TryParse(job["Size"].ToString(), out int size))
                        {
                            printJob.Size = size / 1024; // 转换为KB
                        }
                        
                        jobs.Add(printJob);
                    }
                }
            }
            catch (Exception ex)
            {
                // 记录错误但不抛出异常，确保UI可以继续工作
                Console.WriteLine("获取打印任务时出错: " + ex.Message);
            }
            
            return jobs;
        }
        
        /// <summary>
        /// 暂停指定打印任务
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        /// <param name="jobId">任务ID</param>
        /// <returns>操作是否成功</returns>
        public bool PausePrintJob(string printerName, string jobId)
        {
            try
            {
                // Escaped the same way as in GetPrintJobs. A null jobId becomes an empty string,
                // so the query finds no job or fails, and false comes back. The printer name still
                // matches as a substring, so JobId is what narrows the result to one job.
                string query = $"SELECT * FROM Win32_PrintJob WHERE Name LIKE '%{printerName.Replace("\\", "\\\\").Replace("'", "\\'")}%' AND JobId = '{(jobId ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'")}'";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject job in searcher.Get())
                    {
                        // Acts on the first match only and returns at once. The value InvokeMethod
                        // returns is not checked, so true means only that the call finished
                        // without throwing.
                        job.InvokeMethod("Pause", null);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("暂停打印任务时出错: " + ex.Message);
            }
            
            // Reached when the query finds no job or anything above throws.
            return false;
        }
        
        /// <summary>
        /// 恢复指定打印任务
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        /// <param name="jobId">任务ID</param>
        /// <returns>操作是否成功</returns>
        public bool ResumePrintJob(string printerName, string jobId)
        {
            try
            {
                string query = $"SELECT * FROM Win32_PrintJob WHERE Name LIKE '%{printerName.Replace("\\", "\\\\").Replace("'", "\\'")}%' AND JobId = '{(jobId ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'")}'";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject job in searcher.Get())
                    {
                        // Same pattern as PausePrintJob: only the first match is touched, and the
                        // method's return value is not read.
                        job.InvokeMethod("Resume", null);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("恢复打印任务时出错: " + ex.Message);
            }
            
            return false;
        }
        
        /// <summary>
        /// 取消指定打印任务
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        /// <param name="jobId">任务ID</param>
        /// <returns>操作是否成功</returns>
        public bool CancelPrintJob(string printerName, string jobId)
        {
            try
            {
                string query = $"SELECT * FROM Win32_PrintJob WHERE Name LIKE '%{printerName.Replace("\\", "\\\\").Replace("'", "\\'")}%' AND JobId = '{(jobId ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'")}'";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject job in searcher.Get())
                    {
                        // Delete removes the job instance from the queue, which cancels it; as
                        // with the other actions, only the first match is affected.
                        job.Delete();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("取消打印任务时出错: " + ex.Message);
            }
            
            // False covers both "no matching job" and any WMI error; the caller cannot tell these
            // apart.
            return false;
        }
    }
} 

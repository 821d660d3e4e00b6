/*
 * Stand-in for the store's POS server, for trying PrinterManager on one machine. Not part of the
 * program. Listens on http://127.0.0.1:PORT/ (8080 by default) and keeps, per store (header
 * Storeid), the print tasks queued by POST /stub/tasks (one task object or an array). POST
 * /api/v2/common/local/print/wait answers the store's queued tasks once each, in the envelope the
 * client parses, written as compact JSON with Chinese unescaped. POST
 * /api/v2/common/local/print/chk records the reported printer list for the store. A request
 * without Storeid gets HTTP 400.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
var queues = new Dictionary<string, List<string>>();
var reports = new Dictionary<string, string>();
var compact = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"门店服务器替身已启动: http://127.0.0.1:{port}/");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    string storeId = request.Headers["Storeid"];
    string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
    int status = 200;
    string answer;

    if (string.IsNullOrEmpty(storeId))
    {
        status = 400;
        answer = "{\"code\":400,\"msg\":\"missing Storeid\"}";
    }
    else if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/stub/tasks")
    {
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            var tasks = root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToList() : new List<JsonElement> { root };
            if (!queues.TryGetValue(storeId, out var queue)) queues[storeId] = queue = new List<string>();
            queue.AddRange(tasks.Select(task => JsonSerializer.Serialize(task, compact)));
            Console.WriteLine($"门店 {storeId}: 加入 {tasks.Count} 个任务，队列中 {queue.Count} 个");
            answer = $"{{\"code\":200,\"msg\":\"success\",\"queued\":{queue.Count}}}";
        }
        catch (JsonException ex)
        {
            status = 400;
            answer = JsonSerializer.Serialize(new { code = 400, msg = ex.Message }, compact);
        }
    }
    else if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/api/v2/common/local/print/wait")
    {
        queues.TryGetValue(storeId, out var queue);
        var tasks = queue ?? new List<string>();
        queues.Remove(storeId);
        if (tasks.Count > 0) Console.WriteLine($"门店 {storeId}: 下发 {tasks.Count} 个任务");
        answer = $"{{\"trace_id\":\"\",\"code\":200,\"msg\":\"success\",\"data\":[{string.Join(",", tasks)}],\"total\":{tasks.Count},\"now\":{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}}}";
    }
    else if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/api/v2/common/local/print/chk")
    {
        reports[storeId] = body;
        Console.WriteLine($"门店 {storeId}: 上报打印机 {body}");
        answer = "{\"trace_id\":\"\",\"code\":200,\"msg\":\"success\",\"data\":null}";
    }
    else
    {
        status = 404;
        answer = "{\"code\":404,\"msg\":\"not found\"}";
    }

    try
    {
        byte[] bytes = Encoding.UTF8.GetBytes(answer);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
    catch (ObjectDisposedException)
    {
        // HttpListener 已自行应答（如没有 Content-Length 的 POST 得到 411）
    }
}

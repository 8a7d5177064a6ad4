// Stand-in for the cloud print server and its OSS bucket, which cannot be reached from here.
// Serves /v2.3/... and PUT /{bucket}/{key} on 127.0.0.1, keeping everything in memory and the
// uploaded objects as files under the folder given at its start.
// Usage: mono CloudPrintServer.exe <port> <folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIVOVEX.Stubs
{
    public static class CloudPrintServer
    {
        const string Bucket = "cprint-files";
        static JArray printers;
        static readonly Dictionary<string, JObject> templates = new Dictionary<string, JObject>();
        static readonly Dictionary<string, JObject> tasks = new Dictionary<string, JObject>();
        static readonly Dictionary<string, string> images = new Dictionary<string, string>();
        static readonly Dictionary<string, string[]> accessKeys = new Dictionary<string, string[]>();
        static int lastId = 1000;
        static string folder, endPoint;

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("云打印服务替身: http://" + endPoint + "/v2.3/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(int port, string storage)
        {
            folder = storage;
            endPoint = "127.0.0.1:" + port;
            printers = JArray.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "printers.json")));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://" + endPoint + "/");
            listener.Start();
            new Thread(() => { while (true) Handle(listener.GetContext()); }) { IsBackground = true }.Start();
        }

        static void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string user = string.IsNullOrEmpty(req.Headers["UserName"]) ? req.Headers["OpenId"] : req.Headers["UserName"];
            var ms = new MemoryStream();
            req.InputStream.CopyTo(ms);
            byte[] body = ms.ToArray();
            string id = req.QueryString["tempid"] ?? "";
            try
            {
                switch (req.HttpMethod + " " + req.Url.AbsolutePath)
                {
                    case "GET /v2.3/TorPrinter/YuPriList":
                        Reply(ctx, 200, "", UserPrinters(user).Select(p => new JObject { ["pid"] = p["pid"], ["name"] = p["name"] }));
                        return;
                    case "POST /v2.3/PriTaskQuy/YuSendPrint":
                        var task = JObject.Parse(Encoding.UTF8.GetString(body));
                        if (!UserPrinters(user).Any(p => (string)p["pid"] == (string)task["pid"]))
                        {
                            Reply(ctx, 403, "打印机 " + task["pid"] + " 未授权给用户 " + user, null);
                            return;
                        }
                        string taskId = NewId();
                        tasks[taskId] = task;
                        Console.WriteLine("打印任务 " + taskId + ": 用户 " + user + ", 打印机 " + task["pid"] + ", 模板 " + task["stylename"] + ", 份数 " + task["repnum"]);
                        Reply(ctx, 200, "", taskId);
                        return;
                    case "POST /v2.3/StyTemp/YuStyUpLoad":
                        var template = JObject.Parse(Encoding.UTF8.GetString(body));
                        string tempId = NewId();
                        template["tempid"] = tempId;
                        templates[tempId] = template;
                        Reply(ctx, 200, "", tempId);
                        return;
                    case "GET /v2.3/StyTemp/YuDownStyTemp":
                    case "DELETE /v2.3/StyTemp/YuDeleteStyTemps":
                        if (!templates.ContainsKey(id))
                            Reply(ctx, 404, "模板 " + id + " 不存在", null);
                        else if (req.HttpMethod == "GET")
                            Reply(ctx, 200, "", templates[id]);
                        else
                            Reply(ctx, 200, "", templates.Remove(id));
                        return;
                    case "GET /v2.3/StyTemp/YuQueryStyTemps":
                        int pageidx = int.Parse(req.QueryString["pageidx"]), pagesize = int.Parse(req.QueryString["pagesize"]);
                        Reply(ctx, 200, "", templates.Values
                            .Where(t => (string)t["appversion"] == req.QueryString["pristyversion"] && (string)t["appname"] == req.QueryString["procategory"])
                            .OrderBy(t => int.Parse((string)t["tempid"])).Skip((pageidx - 1) * pagesize).Take(pagesize));
                        return;
                    case "GET /v2.3/PriCofig/YuAcsConfig":
                        string keyId = Guid.NewGuid().ToString("N");
                        accessKeys[keyId] = new[] { Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N") };
                        Reply(ctx, 200, "", new JObject
                        {
                            ["ServicePath"] = "images/", ["BucketName"] = Bucket, ["EndPoint"] = endPoint,
                            ["AccessKeyId"] = keyId, ["AccessKeySecret"] = accessKeys[keyId][0], ["SecurityToken"] = accessKeys[keyId][1]
                        });
                        return;
                    case "POST /v2.3/PriCofig/YuImageUrlConfig":
                        var list = JArray.Parse(Encoding.UTF8.GetString(body));
                        foreach (var image in list) images[(string)image["ImageNo"]] = (string)image["ImagePath"];
                        Reply(ctx, 200, "", list.Select(image => new JObject { ["ImageNo"] = image["ImageNo"], ["ImagePath"] = images[(string)image["ImageNo"]] }));
                        return;
                }
                string path = Uri.UnescapeDataString(req.Url.AbsolutePath);
                if (req.HttpMethod == "PUT" && path.StartsWith("/" + Bucket + "/"))
                {
                    if (!SignedByIssuedKey(req, path))
                    {
                        Reply(ctx, 403, "签名无效", null);
                        return;
                    }
                    string file = Path.Combine(folder, path.Substring(Bucket.Length + 2));
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllBytes(file, body);
                    Reply(ctx, 200, "", path);
                    return;
                }
                Reply(ctx, 404, "未知请求 " + req.HttpMethod + " " + req.Url.AbsolutePath, null);
            }
            catch (Exception ex)
            {
                Reply(ctx, 400, ex.Message, null);
            }
        }

        static IEnumerable<JToken> UserPrinters(string user)
        {
            return printers.Where(p => p["users"].Any(u => (string)u == user));
        }

        static string NewId()
        {
            return (++lastId).ToString();
        }

        // OSS: Authorization "OSS {AccessKeyId}:{Base64(HMAC-SHA1(secret, string to sign))}" with a key issued by YuAcsConfig
        static bool SignedByIssuedKey(HttpListenerRequest req, string path)
        {
            string[] auth = (req.Headers["Authorization"] ?? "").Replace("OSS ", "").Split(':');
            string token = req.Headers["x-oss-security-token"];
            if (auth.Length != 2 || !accessKeys.TryGetValue(auth[0], out string[] issued) || token != issued[1]) return false;
            // The stub checks only the key, the token and the signature: it neither compares
            // Content-MD5 with the body nor checks that Date is recent, whereas OSS rejects a
            // mismatched digest and a request time too far from its own.
            string sign = "PUT\n" + req.Headers["Content-MD5"] + "\n" + req.ContentType + "\n" + req.Headers["Date"] + "\n" + "x-oss-security-token:" + token + "\n" + path;
            return auth[1] == Convert.ToBase64String(new HMACSHA1(Encoding.UTF8.GetBytes(issued[0])).ComputeHash(Encoding.UTF8.GetBytes(sign)));
        }

        static void Reply(HttpListenerContext ctx, int code, string msg, object data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { Code = code, Msg = msg, Data = data }));
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}

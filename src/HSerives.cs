/*
 * Wraps the cloud print endpoints as blocking calls that hand their results to callbacks. Each
 * call first runs GetUserinfo to load the login state. It then uses the shared _Client, whose
 * getter re-signs the headers, and waits with .Result. Empty or HTML bodies are rejected, a
 * ResultModel is read, and any Code other than 200 is treated as an error. Failures are rethrown
 * as plain exceptions carrying only a message. UpLoadeFile chains StyFileConfig with parallel
 * uploads and rewrites each image path to its remote address.
 */
using MIVOVEX.CSFileYu;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Reflection;
using System.Resources;

namespace MIVOVEX.DllDelphiCall
{
    /// <summary>
    /// Holds no instance state: all login and client data live in BaseClass statics, so every
    /// instance shares them.
    /// </summary>
    public class HSerives : BaseClass
    {

        private static HSerives _hserives;

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var assemblyName = args.Name.Contains(",") ? args.Name.Substring(0, args.Name.IndexOf(',')) : args.Name.Replace(".dll", "");
            assemblyName = assemblyName.Replace(".", "_");

            if (assemblyName.EndsWith("_resources")) return null;

            var rm = new ResourceManager(GetType().Namespace + ".Properties.Resources", Assembly.GetExecutingAssembly());

            byte[] bytes = (byte[])rm.GetObject(assemblyName);

            return Assembly.Load(bytes);

        }

        /// <summary>
        /// Created on first access and returned on later ones. The public constructor still allows
        /// separate instances, which share the same statics.
        /// </summary>
        public static HSerives _HSerives
        {

            get
            {
                if (_hserives == null)
                {
                    _hserives = new HSerives();
                }
                return _hserives;
            }
        }

        public HSerives() { }

        #region 加密
        /// <summary>
        /// Accepts a server certificate only when no SSL policy errors were reported. Once assigned
        /// to ServicePointManager, it applies process-wide, not just to this client.
        /// </summary>
        private bool ValidateServerCertificate(
         object sender,
         X509Certificate certificate,
         X509Chain chain,
         SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        #endregion

        #region MyRegion
        /// <summary>
        /// 获取已授权设备列表
        /// </summary>
        public void PrintListServices(Action<string> act)
        {
            try
            {
                string msg = string.Empty;
                // With trg false, cfgpath is not needed and productname is left as it was.
                if (!GetUserinfo(ref msg,"",false))
                {
                    throw new Exception(msg);
                }
                var request = _Client.GetAsync("TorPrinter/YuPriList");
                // .Result blocks until the response arrives or the 40-second timeout expires. A
                // network failure or timeout surfaces as an AggregateException, which the catch
                // below recognizes by its message.
                var response = request.Result;
                var endResult = response.Content.ReadAsStringAsync().Result;
                // Empty or HTML bodies are not JSON results, so the HTTP reason phrase becomes the
                // error. The match is case-sensitive, so only an uppercase <HTML> tag takes this
                // path.
                if (string.IsNullOrWhiteSpace(endResult) || endResult.Contains("<HTML>"))
                {
                    throw new Exception(response.ReasonPhrase);
                }
                // Reading the content a second time works because HttpClient buffers the whole
                // response body by default.
                var res = response.Content.ReadAsAsync<ResultModel>().Result;
                if (res.Code != 200)
                {
                    throw new Exception(res.Msg);
                }
                // Data is serialized back to compact JSON text for the callback.
                act(JsonConvert.SerializeObject(res.Data));

            }
            catch (Exception ex)
            {
                // These are the framework's default AggregateException messages in Chinese and
                // English, so a match means the request itself failed. Any other error, such as a
                // server Msg, is rethrown with its own message.
                if (ex.Message.Contains("发生一个或多个错误。") || ex.Message.Contains("One or more errors have occurred."))
                {
                    throw new Exception("网络请求失败,请重试");
                }
                else {
                    throw new Exception(ex.Message);
                }

            }
        }

        #endregion

        #region 发送打印任务
        /// <summary>
        /// 发送打印任务
        /// </summary>
        public void SendPrintServices(string repname, string pid, string pdatedb, string pstyledb, string stylename, string ordercode, string cfgpath, Action<string> act,bool isimage,int copises=1)
        {
            try
            {
                string msg = string.Empty;
                // trg defaults to true, so cfgpath must name the product folder holding
                // SysPro.ini. Its ProName and ProVersion are sent below as appname and appversion.
                if (!GetUserinfo(ref msg,cfgpath))
                {
                    throw new Exception(msg);
                }

                // copises is sent as repnum, one copy by default.
                var i = new
                {
                    pid = pid,
                    pdatedb = pdatedb,
                    pstyledb = pstyledb,
                    stylename = stylename,
                    repnum = copises,
                    repname = repname,
                    appname= productname,
                    appversion= producversion,
                    ordercode =ordercode,
                    isimage = isimage
                };
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                var json = JsonConvert.SerializeObject(i);
                HttpContent data = new StringContent(json);
                data.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                var request = _Client.PostAsync("PriTaskQuy/YuSendPrint", data);
                var response = request.Result;
                var endResult = response.Content.ReadAsStringAsync().Result;
                if (string.IsNullOrWhiteSpace(endResult) || endResult.Contains("<HTML>"))
                {
                    throw new Exception(response.ReasonPhrase);
                }
                var res = response.Content.ReadAsAsync<ResultModel>().Result;
                if (res.Code != 200)
                {
                    throw new Exception(res.Msg);
                }
                // Data goes through ToString: a string result reaches the callback as bare text
                // (abc rather than "abc"), while an object arrives as indented JSON. Null Data
                // throws here, and the caller sees that exception's message.
                act(res.Data.ToString());
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("发生一个或多个错误。") || ex.Message.Contains("One or more errors have occurred."))
                {
                    throw new Exception("网络请求失败,请重试");
                }
                else
                {                 
                    // Only failures other than the generic network error are logged. Message and
                    // stack trace are appended together to YuLog.txt in cfgpath before the message
                    // is rethrown.
                    string Logpath = System.IO.Path.Combine(cfgpath, "YuLog.txt");
                    FileAdd(Logpath, ex.Message + ex.StackTrace);
                    throw new Exception(ex.Message);
                        
                }
               
            }

        }
        #endregion

        #region  上传模板
        public void StyUpLoad(string pstyledb, string pstylename, string repname, string cfgpath, Action<string> act, string proname = "", string proversion="")
        {
            try
            {
                string msg = string.Empty;
                bool res = false;

                // If both are empty, product info is read from cfgpath's SysPro.ini. Otherwise
                // both arguments overwrite the shared productname and producversion: proname "A"
                // with proversion "" sends "A" and an empty version. Later calls see these values
                // until a trg=true GetUserinfo reads SysPro.ini again.
                if(string.IsNullOrWhiteSpace(proname) && string.IsNullOrWhiteSpace(proversion))
                {
                     res = GetUserinfo(ref msg, cfgpath);
                }
                else
                {
                    productname = proname;
                    producversion = proversion;
                    res = GetUserinfo(ref msg,"",false);
                }

                if (!res)
                {
                    throw new Exception(msg);
                }
               
                var i = new
                {                  
                    pstyledb = pstyledb,
                    pstylename = pstylename,
                    repname= repname,
                    appname = productname,
                    appversion = producversion }
                ;
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                var json = JsonConvert.SerializeObject(i);
                HttpContent data = new StringContent(json);
                data.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                var request = _Client.PostAsync("StyTemp/YuStyUpLoad", data);
                var response = request.Result;
                var endResult = response.Content.ReadAsStringAsync().Result;
                if (string.IsNullOrWhiteSpace(endResult) || endResult.Contains("<HTML>"))
                {
                    throw new Exception(response.ReasonPhrase);
                }
                var resu = response.Content.ReadAsAsync<ResultModel>().Result;
                if (resu.Code != 200)
                {
                    throw new Exception(resu.Msg);
                }
                act(resu.Data.ToString());
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("发生一个或多个错误。") || ex.Message.Contains("One or more errors have occurred."))
                {
                    throw new Exception("网络请求失败,请重试");
                }
                else
                {
                    string Logpath = System.IO.Path.Combine(cfgpath, "YuLog.txt");
                    FileAdd(Logpath, ex.Message + ex.StackTrace);
                    throw new Exception(ex.Message);

                }

            }
        }

        #endregion

        #region 下载模板
        public void StyDownLoad(string  tmpid, Action<string> act)
        {
            try
            {
                string msg = string.Empty;
                if (!GetUserinfo(ref msg,"",false))
                {
                    throw new Exception(msg);
                }
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                // tmpid is appended to the query string as given, so it must already be URL-safe.
                var request = _Client.GetAsync("StyTemp/YuDownStyTemp?tempid="+tmpid);
                var response = request.Result;
                var endResult = response.Content.ReadAsStringAsync().Result;
                if (string.IsNullOrWhiteSpace(endResult) || endResult.Contains("<HTML>"))
                {
                    throw new Exception(response.ReasonPhrase);
                }
                var res = response.Content.ReadAsAsync<ResultModel>().Result;
                if (res.Code != 200)
                {
                    throw new Exception(res.Msg);
                }
                act(JsonConvert.SerializeObject(res.Data));

            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("发生一个或多个错误。") || ex.Message.Contains("One or more errors have occurred."))
                {
                    throw new Exception("网络请求失败,请重试");
                }
                else
                {
                    throw new Exception(ex.Message);
                }

            }
        }
        #endregion

        #region 删除模板
        public void StyDeleteLoad(string tmpid)
        {
            try
            {
                string msg = string.Empty;
                if (!GetUserinfo(ref msg,"",false))
                {
                    throw new Exception(msg);
                }
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                // There is no callback: success is silent, and only a non-200 Code or a transport
                // failure is reported, as an exception.
                var request = _Client.DeleteAsync("StyTemp/YuDeleteStyTemps?tempid="+ tmpid);
                var response = request.Result;
                var endResult = response.Content.ReadAsStringAsync().Result;
                if (string.IsNullOrWhiteSpace(endResult) || endResult.Contains("<HTML>"))
                {
                    throw new Exception(response.ReasonPhrase);
                }
                var res = response.Content.ReadAsAsync<ResultModel>().Result;
                if (res.Code != 200)
                {
                    throw new Exception(res.Msg);
                }

            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("发生一个或多个错误。") || ex.Message.Contains("One or more errors have occurred."))
                {
                    throw new Exception("网络请求失败,请重试");
                }
                else
                {
                    throw new Exception(ex.Message);
                }

            }
        }
        #endregion

        #region  查询模板列表
        /// <summary>
        /// 查询模板列表
        /// </summary>
        public void StyQueryList(string producversion,string productname, int pageidx, int pagesize, Action<string> act)
        {
            try
            {
                string msg = string.Empty;
                if (!GetUserinfo(ref msg,"",false))
                {
                    throw new Exception(msg);
                }
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                // These parameters shadow BaseClass's productname and producversion, so the query
                // uses the arguments, not the SysPro.ini values. They are interpolated unescaped
                // and must be URL-safe.
                var request = _Client.GetAsync($"StyTemp/YuQueryStyTemps?pristyversion={producversion}&procategory={productname}&pageidx={pageidx}&pagesize={pagesize}");
                var response = request.Result;
                var endResult = response.Content.ReadAsStringAsync().Result;
                if (string.IsNullOrWhiteSpace(endResult) || endResult.Contains("<HTML>"))
                {
                    throw new Exception(response.ReasonPhrase);
                }
                var res = response.Content.ReadAsAsync<ResultModel>().Result;
                if (res.Code != 200)
                {
                    throw new Exception(res.Msg);
                }
                act(JsonConvert.SerializeObject(res.Data));
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("发生一个或多个错误。") || ex.Message.Contains("One or more errors have occurred."))
                {
                    throw new Exception("网络请求失败,请重试");
                }
                else
                {
                    throw new Exception(ex.Message);
                }

            }

        }
        #endregion

        #region  查询上传文件配置
        /// <summary>
        /// 查询上传文件配置
        /// </summary>
        public void StyFileConfig(Action<FileConfigeModel> act)
        {
            try
            {
                string msg = string.Empty;
                if (!GetUserinfo(ref msg,"",false))
                {
                    throw new Exception(msg);
                }
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                var request = _Client.GetAsync("PriCofig/YuAcsConfig");
                var response = request.Result;
                var endResult = response.Content.ReadAsStringAsync().Result;
                if (string.IsNullOrWhiteSpace(endResult) || endResult.Contains("<HTML>"))
                {
                    throw new Exception(response.ReasonPhrase);
                }
                var res = response.Content.ReadAsAsync<ResultModel>().Result;
                if (res.Code != 200)
                {
                    throw new Exception(res.Msg);
                }
                // Data holds the configuration as a JSON object. Its ToString text is parsed back
                // into FileConfigeModel before it reaches the callback.
                act(JsonConvert.DeserializeObject<FileConfigeModel>(res.Data.ToString()));
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("发生一个或多个错误。") || ex.Message.Contains("One or more errors have occurred."))
                {
                    throw new Exception("网络请求失败,请重试");
                }
                else
                {
                    throw new Exception(ex.Message);
                }

            }

        }
        #endregion

        #region 图片上传

        /// <summary>
        /// 图片上传
        /// </summary>
        public void DownImageUrl(List<BicImage> bicimage, Action<string> act)
        {
            try
            {
                string msg = string.Empty;
                if (!GetUserinfo(ref msg,"",false))
                {
                    throw new Exception(msg);
                }
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                // The list is posted as a JSON array of objects with ImageNo and ImagePath.
                var json = JsonConvert.SerializeObject(bicimage);
                HttpContent data = new StringContent(json);
                data.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                var request = _Client.PostAsync("PriCofig/YuImageUrlConfig", data);
                var response = request.Result;
                var endResult = response.Content.ReadAsStringAsync().Result;
                if (string.IsNullOrWhiteSpace(endResult) || endResult.Contains("<HTML>"))
                {
                    throw new Exception(response.ReasonPhrase);
                }
                var res = response.Content.ReadAsAsync<ResultModel>().Result;
                if (res.Code != 200)
                {
                    throw new Exception(res.Msg);
                }
                act(JsonConvert.SerializeObject(res.Data));
            }

            catch (Exception ex)
            {
                if (ex.Message.Contains("发生一个或多个错误。") || ex.Message.Contains("One or more errors have occurred."))
                {
                    throw new Exception("网络请求失败,请重试");
                }
                else
                {
                    throw new Exception(ex.Message);
                }

            }
        }

        public string UpLoadeFile(string imageStr)
        {
            // imageStr is a JSON array of BicImage. The same list is changed in place and
            // serialized back as the result.
            List<BicImage> bic = JsonConvert.DeserializeObject<List<BicImage>>(imageStr);
            FileConfigeModel fm = null;

            // StyFileConfig runs synchronously, so fm is set before the next line. If the call
            // fails it throws, and fm stays null only when the configuration deserializes to null.
            StyFileConfig((FileConfigeModel o) => {
                fm = o;
            });

            if (fm == null) throw new Exception("获取配置参数异常.");

            // Images upload in parallel, and ForAll returns only after all of them have finished.
            // An exception thrown for any item reaches the caller wrapped in an
            // AggregateException.
            bic.AsParallel().ForAll(it => {
                // A missing number or path rejects the item, though the message names only the
                // path.
                if (string.IsNullOrWhiteSpace(it.ImagePath) || string.IsNullOrWhiteSpace(it.ImageNo))
                    throw new Exception("图片路径" + it.ImagePath + "不存在!");

                if (!File.Exists(it.ImagePath))
                    throw new Exception("文件 " + it.ImagePath + " 不存在，上传失败");

                // The N format gives 32 hex digits with no dashes.
                string objectName = Guid.NewGuid().ToString("N");

                string exname = System.IO.Path.GetExtension(it.ImagePath);

                // The callback taking two doubles does nothing.
                OssHandle.UpLoadFiles(it.ImagePath, objectName, fm.ServicePath, false, fm.BucketName, fm.EndPoint, fm.AccessKeyId, fm.AccessKeySecret,
                fm.SecurityToken,  (double d1, double d2) =>
                {
                }, null);

                // UrlEncode leaves the hex name unchanged, since it holds only 0-9 and a-f. For
                // example, ServicePath "img/", name abc… and extension ".png" give "img/abc….png".
                string objectKey = fm.ServicePath + HttpUtility.UrlEncode(objectName) + exname;

                // ImagePath now holds a fixed remote prefix plus objectKey in place of the local
                // path, and this is what the returned JSON reports.
                it.ImagePath = "http://cprint-files.example/" + objectKey;

            });

            return JsonConvert.SerializeObject(bic);
        }

        #endregion
    }
}

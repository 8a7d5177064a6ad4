/*
 * Holds the login and product state that every service call shares, plus the one HTTP client that
 * carries it. GetUserinfo fills the static fields. It finds the running client process and reads
 * the SysSet.ini beside it, and the product's SysPro.ini when asked, through the Win32 INI reader.
 * It has to run before a request so that the signature matches the current login. The _Client
 * getter creates one HttpClient on first use, and on every access HttpClientExpented rewrites its
 * signing headers from those statics using GetRandom, GetTimeStamp and QuSig.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Text;
using System.Threading;

namespace MIVOVEX.DllDelphiCall
{
    /// <summary>
    /// 基类
    /// </summary>
    public abstract class BaseClass 
    {
        /// <summary>
        /// Default base address, used when the environment variable read in _Client is unset. Its
        /// trailing slash lets relative request paths append to it.
        /// </summary>
        const string purl = "https://api.cloudprint.example/v2.3/";
        /// <summary>
        /// Shared by all requests and assigned only while still null, so the handler, timeout and
        /// base address chosen at creation hold for the rest of the process.
        /// </summary>
        protected static HttpClient client = null;

        #region 配置文件
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        #endregion

        #region 全局变量 
        /// <summary>
        /// 用户名  邮箱或手机号
        /// </summary>
        public static string username { set; get; }

        /// <summary>
        /// 密码
        /// </summary>
        public static string userpwd { set; get; }

        /// <summary>
        /// wxopenid
        /// </summary>
        public static string wxopenid { set; get; }

       

        /// <summary>
        /// 微信登录方式
        /// </summary>
        public static bool iswechatlogin { set; get; }

        /// <summary>
        /// 产品
        /// </summary>
        public static string productname { set; get; }

        /// <summary>
        /// 产品版本
        /// </summary>
        public static string producversion { set; get; }
        #endregion

        #region 请求地址
     
        /// <summary>
        /// httpclient
        /// </summary>
        protected static HttpClient _Client
        {
            // Each request needs a fresh time, random value and signature, so the header refresh
            // below runs on every access, not only at creation.
            get
            {
                try
                {
                   
                    if (client == null)
                    {
                        HttpClientHandler handler = new HttpClientHandler()
                        {
                            AutomaticDecompression = System.Net.DecompressionMethods.GZip
                        };
                        client = new HttpClient(handler);
                        client.Timeout = TimeSpan.FromSeconds(40);                     
                         // Relative paths such as TorPrinter/YuPriList resolve against this base,
                         // so an override needs a trailing slash. Without it, a base ending in
                         // /api has api replaced by the request path instead of prefixed to it.
                         client.BaseAddress = new Uri(Environment.GetEnvironmentVariable("MIVOVEX_CLOUDPRINT_URL") ?? purl);

                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    }

                    //每次调用都需要加载请求头
                    HttpClientExpented.DefaltHeaders(client);
                  
                }
                catch (Exception)
                {
                }
                return client;
            }

        }

        #endregion
        /// <summary>
        /// 获取上传用户数据
        /// </summary>
        protected bool GetUserinfo(ref string msg,string cfgpath, bool trg = true)
        {
            // Succeeds when the client process is running, its config reads, and either an open id
            // or both user name and password are present. Failures come back as false with the
            // reason in msg. With trg false the product config is skipped and cfgpath is ignored.
            try
            {
                msg = "";
                //勾选云程序选项
                if (!IsRunGSp(ref msg, trg,cfgpath)) throw new Exception(msg);

                if (string.IsNullOrWhiteSpace(wxopenid) && string.IsNullOrWhiteSpace(userpwd) && string.IsNullOrWhiteSpace(username))
                    throw new Exception("检测到云打印未登录状态.");

                // In password mode IsRunGSp has just cleared wxopenid, so this branch is taken
                // only in WeChat mode with a non-empty open id, and username and userpwd are not
                // looked at.
                if (!string.IsNullOrWhiteSpace(wxopenid))
                {
                    return true;
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(userpwd) || string.IsNullOrWhiteSpace(username))
                        throw new Exception("检测到云打印未登录状态.");
                    return true;
                }

            }
            catch (Exception E)
            {
                msg = E.Message;
                return false;
            }
        }

        /// <summary>
        /// 读取客户端基础配置信息
        /// </summary>
        private bool IsRunGSp(ref string message,bool trg,string cfgpath)
        {
            try
            {
                // The client executable is found through its running process. If several processes
                // match, the first one returned is used, and its folder must hold SysSet.ini.
                Process gsp = Process.GetProcessesByName("MIVOVEX.Client").FirstOrDefault();
                if (gsp == null) {
                    throw new Exception("检测到云打印客户端未启动.");
                }

                string path = gsp.MainModule.FileName;

                if (string.IsNullOrWhiteSpace(path))
                {
                    throw new Exception("检测到云打印客户端未启动.");
                }

                string _folderpath = System.IO.Path.GetDirectoryName(path);

                // When trg is set, productname and producversion are overwritten from the SysPro
                // section of cfgpath's SysPro.ini. A missing key yields an empty string.
                if (trg)
                {
                    if (string.IsNullOrEmpty(cfgpath)) throw new Exception("无法获取产品目录下的配置文件 SysPro.ini");
                    string proPath = System.IO.Path.Combine(cfgpath, "SysPro.ini");

                    if (!File.Exists(proPath))
                    {
                        throw new Exception("无法检测产品配置文件,file-" + proPath);
                    }
                    productname = IniReadValue("SysPro", "ProName", proPath);
                    producversion = IniReadValue("SysPro","ProVersion", proPath);

                }

                string configpath = System.IO.Path.Combine(_folderpath, "SysSet.ini");
                if (!File.Exists(configpath))
                {
                    throw new Exception("无法检测到云打印客户端基础配置文件,file-" + configpath);
                }

                // Only "true" or "1" selects WeChat mode; anything else, including a missing key,
                // means password mode.
                iswechatlogin = IniReadValue("SysSet", "IsWechatLogin", configpath).StringToBool();

                if (!iswechatlogin)
                {
                    // The stored password is Base64 text that DEncrypt decrypts. Invalid Base64 or
                    // a failed decryption throws, and that ends as a false return carrying the
                    // exception's message.
                    userpwd = DEncrypt.Decrypt(IniReadValue("SysSet", "UserPwd", configpath));
                    username = IniReadValue("SysSet", "UserName", configpath);
                    wxopenid = "";
                }
                else
                {
                    wxopenid = IniReadValue("SysSet", "WxOpenId", configpath);
                }
                message = "";
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }

        }


        /// <summary>
        /// 读取产品配置
        /// </summary>
        protected void QueryProini()
        {
            if (string.IsNullOrWhiteSpace(""))
            {
                throw new Exception("无法检测配置proini.ini");
            }
            productname = IniReadValue("SysSet", "productname","path");
            producversion = IniReadValue("SysSet", "producversion","path");
        }
        /// <summary>
        /// 读取本地保存的配置
        /// </summary>

        private string IniReadValue(string Section, string Key, string path)
        {
            // The 500-character buffer holds at most 499 characters plus a terminator, so longer
            // values come back cut short. A missing file, section or key gives the empty default.
            StringBuilder temp = new StringBuilder(500);
            GetPrivateProfileString(Section, Key, "", temp, 500, path);
            return temp.ToString();

        }


        #region  请求头

        /// <summary>
        /// 时间戳计算
        /// </summary>
        public static string GetTimeStamp()
        {
            try
            {
                // Whole seconds since the Unix epoch in UTC, truncated: 100.9 seconds elapsed
                // gives "100".
                TimeSpan cha = (DateTime.UtcNow - new System.DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                long t = (long)cha.TotalSeconds;
                return t.ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// 随机数
        /// </summary>
        public static string GetRandom()
        {
            try
            {
                byte[] bytes = new byte[4];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(bytes);
                }
                // Masking off the sign bit keeps the value in 0..2147483647. For example, bytes
                // that read as -1 become 2147483647.
                int v = BitConverter.ToInt32(bytes, 0) & Int32.MaxValue;
                return v.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// 服务器端验证请求数据
        /// </summary>
        public static string QuSig(params string[] key)
        {
            // Parts are joined with no separator, so ("ab","c") and ("a","bc") give the same
            // signature. GetMD5Hash trims the joined text before hashing.
            string res = string.Join("", key);
            return DEncrypt.GetMD5Hash(res);
        }
        #endregion

        #region 文件读写
        public static void FileAdd(string PathName, string strings)
        {

            // Creates the file if needed and appends no newline, so entries run together unless
            // the text ends with one.
            File.AppendAllText(PathName, strings);

        }
        #endregion

    }
}

/*
 * Uploads one local file to an OSS bucket as a single signed PUT: UpLoadFiles builds the key and
 * URL, signs the headers with HMAC-SHA1, and waits on the shared HttpClient, then reports full
 * progress once and passes the key to completed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace MIVOVEX.CSFileYu
{
    public class OssHandle
    {
        private static readonly HttpClient client = new HttpClient();

        public OssHandle()
        {
        }

        /// <summary>
        /// 上传文件到OSS, 对象名 servicePath + objectName + 扩展名
        /// </summary>
        public static void UpLoadFiles(string filePath, string objectName, string servicePath, bool useHttps, string bucketName, string endPoint,
            string accessKeyId, string accessKeySecret, string securityToken, Action<double, double> progress, Action<string> completed)
        {
            // The key keeps the file's extension: servicePath images/, objectName a1 and file
            // logo.png give images/a1.png.
            string key = servicePath + objectName + Path.GetExtension(filePath);
            byte[] body = File.ReadAllBytes(filePath);
            string host = endPoint.Split(':')[0];
            string url = (useHttps ? "https://" : "http://") + (IPAddress.TryParse(host, out _) ? endPoint + "/" + bucketName : bucketName + "." + endPoint) + "/" + key;

            var content = new ByteArrayContent(body);
            content.Headers.ContentType = new MediaTypeHeaderValue(MimeMapping.GetMimeMapping(filePath));
            content.Headers.ContentMD5 = MD5.Create().ComputeHash(body);
            string date = DateTime.UtcNow.ToString("r");
            string ossHeaders = string.IsNullOrEmpty(securityToken) ? "" : "x-oss-security-token:" + securityToken + "\n";
            // The server rebuilds this string from the sent headers, so the MD5, type and date
            // here are the very values sent; the token line appears only when a token is given.
            string sign = "PUT\n" + Convert.ToBase64String(content.Headers.ContentMD5) + "\n" + content.Headers.ContentType + "\n" + date + "\n" + ossHeaders + "/" + bucketName + "/" + key;
            string signature = Convert.ToBase64String(new HMACSHA1(Encoding.UTF8.GetBytes(accessKeySecret)).ComputeHash(Encoding.UTF8.GetBytes(sign)));

            var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = content };
            request.Headers.TryAddWithoutValidation("Date", date);
            if (!string.IsNullOrEmpty(securityToken)) request.Headers.Add("x-oss-security-token", securityToken);
            request.Headers.TryAddWithoutValidation("Authorization", "OSS " + accessKeyId + ":" + signature);

            // Blocks until the answer arrives; a failed status throws with its code and body
            // before either callback runs.
            var response = client.SendAsync(request).Result;
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception("文件上传失败," + (int)response.StatusCode + " " + response.Content.ReadAsStringAsync().Result);
            }
            progress(body.Length, body.Length);
            completed?.Invoke(key);
        }
    }
}

/*
 * Stamps the shared HttpClient with per-request authentication headers: a random number, a Unix
 * timestamp, and an MD5 signature built from BaseClass's login fields, plus the user name and open
 * id. It runs on every _Client access, so each request carries the login state and time of that
 * moment. StringToBool interprets the INI login-mode flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace MIVOVEX.DllDelphiCall
{
    /// <summary>
    /// 请求头
    /// </summary>
    public static class HttpClientExpented
    {
        /// <summary>
        /// 每次初始化请求头
        /// </summary>
        public static void DefaltHeaders(this HttpClient client)
        {

            string _random = BaseClass.GetRandom();
            //获取时间戳
            string _time = BaseClass.GetTimeStamp();

            string _sig = string.Empty;

            // WeChat mode signs openid+time+random and blanks the shared username, so the UserName
            // header goes out empty.
            if (BaseClass.iswechatlogin)
            {
                _sig = BaseClass.QuSig(BaseClass.wxopenid, _time, _random);
                //微信登录方式
                BaseClass.username = string.Empty;
            }
            else
            {

                // Password mode signs the name, the MD5 hex of the password's MD5 hex, the time
                // and the random value. The password itself appears in no header.
                _sig = BaseClass.QuSig(BaseClass.username,
                    DEncrypt.GetMD5Hash(DEncrypt.GetMD5Hash(BaseClass.userpwd)), 
                    _time, _random);//客户端发送时需要按照此规则转换后发送。
            }

            // Add appends to any existing values, so each header is removed first. Otherwise
            // values would pile up across requests on the shared client.
            if (client.DefaultRequestHeaders.Contains("Random"))
            {
                client.DefaultRequestHeaders.Remove("Random");
            }

            if (client.DefaultRequestHeaders.Contains("Time"))
            {
                client.DefaultRequestHeaders.Remove("Time");
            }

            if (client.DefaultRequestHeaders.Contains("Sig"))
            {
                client.DefaultRequestHeaders.Remove("Sig");
            }

            if (client.DefaultRequestHeaders.Contains("UserName"))
            {
                client.DefaultRequestHeaders.Remove("UserName");
            }

            if (client.DefaultRequestHeaders.Contains("OpenId"))
            {
                client.DefaultRequestHeaders.Remove("OpenId");
            }
            //添加头信息

            client.DefaultRequestHeaders.Add("Time", _time);
            client.DefaultRequestHeaders.Add("Random", _random);
            client.DefaultRequestHeaders.Add("Sig", _sig);
            client.DefaultRequestHeaders.Add("UserName", BaseClass.username);
            client.DefaultRequestHeaders.Add("OpenId", BaseClass.wxopenid);
            
        }
        /// <summary>
        /// Only "true" and "1" return true; every other value, null included, returns false.
        /// </summary>
        public static bool  StringToBool(this string str)
        {

            switch (str)
            {
                case "true":
                    return true;
                case "1":
                    return true;
                case "0":
                    return false;
                case "fasle":
                    return false;
                default:
                    return false;
            }


        }
    }
}
